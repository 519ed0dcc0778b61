/*
 * Loads a gripper from a tool XML written to a temporary folder and checks its type, its
 * flange-to-TCP transform, its motion kinematic, its 3D file list and its state events. It also
 * checks that an unknown protocol or a missing file gives null, that escaped quoted name lists
 * split correctly, and that one command edit steps through UndoBuffer. Snapshot and Restore write
 * a command to XML and read it back in place, so an undo entry holds the command's full state
 * before and after the edit as text.
 */
using System.Xml;
using RobotControl.DataTypes;
using RobotControl.Kinematic.Tools;
using RobotControl.Kinematic.Tools.ToolKinematic;
using RobotControl.ProgramEditor;
using RobotControl.Programs;
using Xunit;

namespace RobotControl.Tests;

/// <summary>
/// Tools read from their files (as the robot's tool change loads them), the controller's quoted name lists
/// (StringUtils), and the program editor's undo and redo of a command edit.
/// </summary>
public class CoreTests
{
    /// <summary>
    /// Each call gets its own folder; the file has the given protocol, a 10 mm y and 120 mm z
    /// offset, a linear motion and two CAD models.
    /// </summary>
    private static string ToolFile(string protocol)
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Gripper.xml");
        File.WriteAllText(file, $"""
            <Tool>
              <INTERFACE Protocol="{protocol}"/>
              <OFFSET OffsetX="0" OffsetY="10" OffsetZ="120" OffsetA="90" OffsetB="0" OffsetC="0"/>
              <KINEMATIC Motion="linear" MotionVel="50" MotionMin="10" MotionMax="50"/>
              <CAD FileBase="Base.obj" FileFinger="Finger.obj"/>
            </Tool>
            """);
        return file;
    }

    [Fact]
    public void Tool_IsLoadedFromItsFile_AndFollowsTheRobotState()
    {
        string file = ToolFile("bus");
        Tool tool = ToolFactory.Load(file)!;

        Assert.IsType<ToolBus>(tool);
        // flange to TCP
        Vector3 tcp = tool.GetTransformation() * new Vector3(0, 0, 0);
        // Mapping the flange origin gives the TCP, which must equal the offset translation (0, 10,
        // 120) within 1e-4.
        Assert.Equal(new[] { 0.0, 10, 120 }, new double[] { tcp.x, tcp.y, tcp.z }, new DoubleTolerance(1e-4));
        // Inverse after forward must bring any point back to itself.
        Vector3 back = tool.GetTransformationInverse() * tool.GetTransformation() * new Vector3(5, 6, 7);
        Assert.Equal(new[] { 5.0, 6, 7 }, new double[] { back.x, back.y, back.z }, new DoubleTolerance(1e-4));
        var kinematic = Assert.IsType<Linear>(tool.GetKinematic());
        // With MotionMin 10 and MotionMax 50, GetPosition(50) gives 30.
        Assert.Equal(30, kinematic.GetPosition(50), 6);
        // Each model brings a collision file with Coll before the extension; of the two, only Base
        // also brings its .mtl.
        Assert.Equal(new[] { "Base.mtl", "Base.obj", "BaseColl.obj", "Finger.obj", "FingerColl.obj" }, kinematic.Get3DFiles().Order());
        // CAD paths are resolved against the tool file's folder.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(file)!, "Base.obj"), kinematic.CADFileBase);

        int changes = 0;
        tool.StateChanged += _ => changes++;
        tool.UpdateState(new RobotState { toolState = 80 }, null!);
        // StateChanged fires only on a change, so the repeated toolState 80 counts once.
        tool.UpdateState(new RobotState { toolState = 80 }, null!);
        Assert.Equal(1, changes);
        // At toolState 80 the tool reads as open, at 20 as closed.
        Assert.True(tool.IsOpen());
        tool.UpdateState(new RobotState { toolState = 20 }, null!);
        Assert.False(tool.IsOpen());
    }

    [Fact]
    public void Tool_WithUnknownProtocolOrMissingFile_IsNotLoaded()
    {
        // An unknown protocol and a missing file both give null rather than an exception.
        Assert.Null(ToolFactory.Load(ToolFile("canopen")));
        Assert.Null(ToolFactory.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml")));
    }

    [Fact]
    public void Tool_WithoutMotionType_KeepsItsModel()
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Fixed.xml");
        // Without a KINEMATIC element the tool gets the Static kinematic and still lists its
        // model, collision file and material.
        File.WriteAllText(file, """<Tool><INTERFACE Protocol="none"/><CAD FileStandard="Fixed.obj"/></Tool>""");
        var kinematic = Assert.IsType<Static>(ToolFactory.Load(file)!.GetKinematic());
        Assert.Equal(new[] { "Fixed.mtl", "Fixed.obj", "FixedColl.obj" }, kinematic.Get3DFiles().Order());
    }

    [Fact]
    public void QuotedNames_AreSplitAndUnescaped()
    {
        // IO names as the controller sends them (LorviRel reads them in pairs of quotes), escaped as LorviRel writes them
        string names = "\"" + StringUtils.EscapeBackslash("Door \"A\"") + "\" \"" + StringUtils.EscapeBackslash(@"C:\x") + "\"";
        // Escaped quotes inside a name do not split it, and each piece comes back unescaped.
        Assert.Equal(new[] { "Door \"A\"", @"C:\x" }, StringUtils.SplitIgnoreEscaped(names, '"', true));
        // every piece is unescaped, the last one too
        Assert.Equal(new[] { "a\"b", "c\"d" }, StringUtils.SplitIgnoreEscaped("a\\\"b c\\\"d", ' '));
    }

    private static string Snapshot(Command command)
    {
        // as CommandCtrlHolder records a command before and after an edit
        using var text = new StringWriter();
        // The writer is not disposed; Flush pushes its buffered output into the StringWriter
        // before the text is taken.
        var writer = new XmlTextWriter(text);
        command.WriteToXml(writer);
        writer.Flush();
        return text.ToString();
    }

    private static void Restore(Command command, string xml)
    {
        // as CommandCtrl.UndoEdit/RedoEdit restores it
        var reader = new XmlTextReader(new StringReader(xml)) { XmlResolver = null };
        // MoveToContent steps to the command's element so ReadXML starts on it.
        reader.MoveToContent();
        command.ReadXML(reader, true);
    }

    [Fact]
    public void CommandEdit_IsUndoneAndRedone_AndANewEditDropsTheRedo()
    {
        var command = new CommandWait(1500) { cmdNr = 3 };
        var undo = new UndoBuffer();
        string before = Snapshot(command);
        command.waitTime = 2500;
        command.Description = "longer";
        // The entry keeps the command number and the full XML before and after the edit.
        undo.Push(new ValueChange(3, before, Snapshot(command)));

        // Pop takes the edit off the undo side; restoring XmlBefore brings back 1500 and the empty
        // description.
        Restore(command, ((ValueChange)undo.Pop()).XmlBefore);
        Assert.Equal((1500L, ""), (command.waitTime, command.Description));
        // The one entry has been popped, so nothing is left to undo.
        Assert.False(undo.CanUndo);
        // Stash returns the entry for redo, and its XmlAfter reapplies 2500 and "longer".
        Restore(command, ((ValueChange)undo.Stash()).XmlAfter);
        Assert.Equal((2500L, "longer"), (command.waitTime, command.Description));

        // Stash put the entry back on the undo side, so this Pop succeeds; the following Push of a
        // new edit drops the redo entry.
        undo.Pop();
        undo.Push(new ValueChange(3, before, before));
        Assert.False(undo.CanRedo);
        undo.Pop();
        // With the undo side empty, Pop throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => undo.Pop());
    }

    /// <summary>
    /// Compares doubles within a tolerance for Assert.Equal on sequences.
    /// </summary>
    private sealed class DoubleTolerance(double tolerance) : IEqualityComparer<double>
    {
        public bool Equals(double x, double y) => Math.Abs(x - y) <= tolerance;
        /// <summary>
        /// A constant hash puts every value in one bucket so only Equals decides; a tolerance match
        /// is not transitive and could not be hashed consistently.
        /// </summary>
        public int GetHashCode(double obj) => 0;
    }
}
