/*
 * Round-trips programs through XML. Write wraps commands in a Program element using WriteToXml,
 * and Read walks the text and hands every element other than Program and Header to
 * Command.FromXML. The main test builds a list holding each command type, numbers them, and writes
 * and reads once to settle normalised values; the second round must then give the same types and
 * identical text. Other tests cover the WriteXML listing of a switch chain, defaults for missing
 * attributes, gathering subprograms and path files for upload under their remote names, and errors
 * on malformed files.
 */
using System.Text;
using System.Xml;
using RobotControl.DataTypes;
using RobotControl.Programs;
using Xunit;

namespace RobotControl.Tests;

/// <summary>Program files: every command type written by WriteToXml and read back by Command.FromXML, as the editor saves and loads them; the WriteXML listing of a command chain.</summary>
public class ProgramFileTests
{
    private static string Write(IEnumerable<Command> commands)
    {
        var stream = new MemoryStream();
        using var writer = new XmlTextWriter(stream, Encoding.UTF8) { Formatting = Formatting.Indented };
        writer.WriteStartDocument();
        writer.WriteStartElement("Program");
        foreach (var command in commands)
            Assert.True(command.WriteToXml(writer), command.GetType().Name);
        writer.WriteEndElement();
        writer.WriteEndDocument();
        writer.Flush();
        // The UTF-8 encoding puts a byte order mark before the text, which Read strips.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static List<Command> Read(string xml)
    {
        var commands = new List<Command>();
        // The mark is trimmed because a character before the XML declaration would make the reader
        // fail.
        using var reader = new XmlTextReader(new StringReader(xml.TrimStart('\uFEFF')));
        // FromXML reads the element at the reader's position; Program and Header are containers,
        // not commands.
        while (reader.Read())
            if (reader.NodeType == XmlNodeType.Element && reader.Name != "Program" && reader.Name != "Header")
                commands.Add(Command.FromXML(reader));
        return commands;
    }

    [Fact]
    public void Program_WithEveryCommandType_IsWrittenAndReadBackTheSame()
    {
        var program = new List<Command>
        {
            new CommandLinear(new RobotState(1.5, 2, 3, 10, 20, 30), 100.5, "#base"),
            new CommandJoint(), new CommandJointToCart(new RobotState(1.5, 2, 3, 10, 20, 30), 50, "#base"),
            new CommandRelative(new RobotState(1, 2, 3), 20, CommandRelative.RelMoType.CartBase, "#base"),
            new CommandLoop(), new FakeCommandEndLoop(), new CommandMatrix(), new FakeCommandMatrixEnd(),
            new CommandMatrixDefinition(), new CommandMatrixQuery(), new CommandDIO(), new CommandGripper(),
            new CommandPath(10, "a.xml", "0", "0", "0", "0", "0", "0") { Smoothing = 1.5 },
            new CommandPointSequence(10, 100, "b.xml", "0", "0", "0", "0", "0", "0"),
            new CommandWait(1500), new CommandPltfWait(2.5f), new CommandComment(), new CommandCamera(),
            new CommandCameraTrigger(), new CommandCircular(new RobotState(), 10, "#base"), new CommandPause(),
            new CommandStop(), new CommandSetVelocity(1, 10.5f, 20.5f), new CommandStoreData("position", "p1"),
            new CommandSub("sub.xml"), new CommandSpeak("hi"), new CommandSound("beep"),
            new CommandSwitchCase { ValueMin = 2.5, ValueMax = 3.5 }, new FakeCommandCase { ValueMin = 1.5, ValueMax = 2.5 },
            new FakeCommandDefaultCase(), new FakeCommandEndSwitchCase(), new CommandIf { expression = "DIn1 AND DIn2" },
            new FakeCommandElse(), new FakeCommandEndIf(), new CommandCopyUserFrame("a", "b"),
            new CommandPltfForward(1.5f), new CommandPltfRotate(45.5f), new CommandPltfExecuteProgram(),
            new CommandPltfFollowTrack(), new CommandPltfMoveTo(new Pose(1.5, 2.5, 0.5)), new CommandPltfTargetAlignment(),
            new CommandPltfLateral(0.5f), new CommandPltfConfigureMapping(new Pose(1.5, 2.5, 0.5), "map.pgm") { Freeze = true },
        };
        // Numbering from 1 in list order gives every command a distinct cmdNr.
        for (int i = 0; i < program.Count; i++)
            program[i].cmdNr = i + 1;

        // one round settles the values a command normalises on reading (lower-cased names, float widening)
        string first = Write(Read(Write(program)));
        var back = Read(first);

        // Equal types in equal order show FromXML picks the right class for each element, and
        // equal text shows a full round loses nothing.
        Assert.Equal(program.Select(c => c.GetType()), back.Select(c => c.GetType()));
        Assert.Equal(first, Write(back));
        // the block markers (Fake*) carry no values to validate
        Assert.All(back.Where(c => !c.GetType().Name.StartsWith("Fake")), c => Assert.True(c.valid, c.GetType().Name));
    }

    [Fact]
    public void SwitchCase_ListsTheCommandsAfterItOnceBehindItsEnd_EachTime()
    {
        // WriteXML lists a command and the chain of its successors
        var program = new List<Command> { new CommandSwitchCase { Successor = 1, mySwitchCaseVariable = "n" }, new CommandStop() };
        var stream = new MemoryStream();
        using (var writer = new StreamWriter(stream))
            Assert.Equal(2, program[0].WriteXML(program, writer));
        // Writing again to StreamWriter.Null must give the same count, so the first call left
        // nothing that skips or repeats the chain.
        Assert.Equal(2, program[0].WriteXML(program, StreamWriter.Null));     // and again the next time
        // Only each line's first word is kept: the switch writes its case, default and end markers
        // itself before the Stop that follows it.
        var elements = Encoding.UTF8.GetString(stream.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(' ')[0].Trim());
        Assert.Equal(new[] { "<Switch", "<CaseValue/>", "<DefaultCase/>", "<EndSwitchCase/>", "<Stop" }, elements);
        // The Variable attribute carries mySwitchCaseVariable.
        Assert.Contains("Variable=\"n\" ", Encoding.UTF8.GetString(stream.ToArray()));
    }

    [Fact]
    public void Speak_WithoutWaveForm_LoadsWithTheWaveFormOfANewOne()
    {
        var speak = Assert.IsType<CommandSpeak>(Read("<Program><Speak Nr=\"1\" Text=\"hi\" Descr=\"\"/></Program>").Single());
        // A missing WaveForm attribute leaves the value a new CommandSpeak has.
        Assert.Equal(new CommandSpeak("hi").WaveForm, speak.WaveForm);
    }

    [Fact]
    public void App_WithoutAppAttribute_IsSavedAgain()
    {
        // An App element read without its App attribute is saved with App set to an empty value.
        Assert.Contains("<App Nr=\"1\" App=\"\" Name=\"f\"", Write(Read("<Program><App Nr=\"1\" Name=\"f\" Descr=\"\"/></Program>")));
    }

    [Fact]
    public void Program_IsUploadedWithItsSubprogramsAndPathFiles_UnderTheirNamesBelowThePrograms()
    {
        // as RobotMaster.UploadProgramWithSubPrograms names them for the controller
        string folder = "Upload" + Guid.NewGuid().ToString("N");
        // The folder must lie below ProgramsBaseDir, since remote names start from the folder
        // below it.
        string dir = Directory.CreateDirectory(Path.Combine(PathSingleton.Instance.ProgramsBaseDir, folder)).FullName;
        try
        {
            string main = Path.Combine(dir, "main.xml");
            // The empty Sub adds no file and weld.xml is named twice, so each set ends up with one
            // entry.
            File.WriteAllText(main, "<Program><Header/><Sub File=\"sub/inner.xml\"/><Path File=\"weld.xml\"/><Sub/><PointSequence File=\"weld.xml\"/></Program>");
            ProgramHelper.GetAllSubprograms(main, out HashSet<string> subPrograms, out HashSet<string> pathFiles);
            Assert.Single(subPrograms);
            Assert.Single(pathFiles);
            subPrograms.UnionWith(pathFiles);

            // Remote names use forward slashes and start with the folder below the programs base.
            Assert.Equal(folder + "/main.xml", ProgramHelper.TranslateToRemoteProgramFileName(dir, main));
            Assert.Equal(new[] { folder + "/sub/inner.xml", folder + "/weld.xml" },
                ProgramHelper.TranslateToRemoteProgramFileNames(dir, subPrograms).Values.Order());
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void MalformedProgramFile_IsReported()
    {
        // A non-numeric coordinate and an unknown element name both throw, of whatever exception
        // type.
        Assert.ThrowsAny<Exception>(() => Read("<Program><Linear Nr=\"1\" X=\"abc\"/></Program>"));
        Assert.ThrowsAny<Exception>(() => Read("<Program><NoSuchCommand Nr=\"1\"/></Program>"));
    }
}
