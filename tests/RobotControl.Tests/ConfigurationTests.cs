using System.Text;
using System.Xml;
using RobotControl.DataTypes;
using RobotControl.Kinematic.Tools;
using RobotControl.PkgUserInterface.Joystick;
using Xunit;
using FilterMode = RobotControl.DataTypes.StartUpConfiguration.FirmwareParameterFilterMode;

namespace RobotControl.Tests;

/// <summary>
/// The configuration screens' rules that load no WPF type: the gamepad layout as the gamepad page
/// sends it, the change check of the PLC page, the 3D files that go with a tool file, the
/// firmware-parameter filter kept in the start-up file and the last connection read from it.
/// </summary>
public class ConfigurationTests
{
    [Fact]
    public void ToolFile_NamesThe3DFilesTransferredWithIt()
    {
        // The shipped example tool: no 3D model, its tool centre point 100 mm along z.
        var example = ToolFactory.Load(Path.Combine(AppContext.BaseDirectory, "Data", "Tools", "ExampleTool.xml"));
        Assert.IsType<ToolStatic>(example);
        Assert.Empty(example.GetKinematic().Get3DFiles());
        Assert.Equal(100, example.GetTransformation().GetTranslation().z);

        // Two models: each comes with its collision model, the standard one also with its material.
        string file = Path.Combine(Path.GetTempPath(), $"Tool-{Guid.NewGuid():N}.xml");
        try
        {
            File.WriteAllText(file, """
                <Tool><INTERFACE Protocol="none" /><KINEMATIC Motion="Digital" />
                <CAD FileStandard="Grip/open.obj" FileActive="Grip/closed.obj" /></Tool>
                """);
            Assert.Equal(new[] { "Grip/closed.obj", "Grip/closedColl.obj", "Grip/open.mtl", "Grip/open.obj", "Grip/openColl.obj" },
                ToolFactory.Load(file)!.GetKinematic().Get3DFiles().OrderBy(f => f, StringComparer.Ordinal));

            File.WriteAllText(file, "<Tool><INTERFACE Protocol=\"vacuum\" /></Tool>");   // a protocol it does not know
            Assert.Null(ToolFactory.Load(file));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void GamepadLayout_IsSentAsAxesAndButtonsWithReadableActions()
    {
        var joystick = Joystick.Instance;
        try
        {
            joystick.UseFallbackConfiguration();
            joystick.AnalogAxes[2].Bias = 100;   // the right stick's vertical axis, keys 2 and 3

            // As GamepadConfigurationControl.Apply writes it for a custom layout.
            var stream = new MemoryStream();
            using (var writer = new XmlTextWriter(stream, Encoding.ASCII))
            {
                writer.WriteStartElement("Joypad");
                joystick.ToXml(writer);
                writer.WriteEndElement();
            }
            var doc = new XmlDocument();
            doc.LoadXml(Encoding.ASCII.GetString(stream.ToArray()));

            var axes = doc.SelectNodes("Joypad/Axis")!.Cast<XmlElement>().ToDictionary(a => a.GetAttribute("Num"), a => a.GetAttribute("Bias"));
            Assert.Equal(new[] { "0", "1", "2", "3", "4", "5" }, axes.Keys.OrderBy(k => k));
            Assert.Equal(("100", "100", "-1"), (axes["2"], axes["3"], axes["4"]));
            var buttons = doc.SelectNodes("Joypad/Button")!.Cast<XmlElement>().Select(b => int.Parse(b.GetAttribute("Num")));
            Assert.Equal(Enumerable.Range(0, 10).Concat(Enumerable.Range(1000, 4)), buttons.OrderBy(n => n));

            foreach (XmlElement element in doc.SelectNodes("Joypad/*/*")!)
                Assert.Equal(element.Name, JoystickAction.ParseXml(element)?.XmlName);
            var jog = (JogAction)JoystickAction.ParseXml((XmlElement)doc.SelectSingleNode("Joypad/Axis[@Num='1']/Jog")!)!;
            Assert.Equal((1, JogAction.CartAxis.X, true), (jog.JointAxis, jog.CartesianAxis, jog.InvertJoint));
        }
        finally
        {
            joystick.UseFallbackConfiguration();
        }
    }

    [Fact]
    public void PlcMapping_AnyEditedChannelOrFlagIsAChange()
    {
        // PLCConfigurationControl compares the loaded mapping with the edited one to decide Apply.
        Assert.True(new PLCInterfaceConfig().Equals(new PLCInterfaceConfig()));
        Assert.False(new PLCInterfaceConfig().Equals(null));
        foreach (var field in typeof(PLCInterfaceConfig).GetFields())
        {
            var edited = new PLCInterfaceConfig();
            field.SetValue(edited, field.FieldType == typeof(bool) ? true : 3);
            Assert.False(new PLCInterfaceConfig().Equals(edited), field.Name);
        }
    }

    [Fact]
    public void FirmwareParameterFilter_IsKeptInTheStartUpFile()
    {
        string file = Path.Combine(Path.GetTempPath(), $"StartUp-{Guid.NewGuid():N}.xml");
        try
        {
            var config = new StartUpConfiguration(file);   // a missing file is created with the defaults
            Assert.Equal(FilterMode.Basic, config.FirmwareParameterFilter);
            config.FirmwareParameterFilter = FilterMode.All;
            config.Write();
            Assert.Equal(FilterMode.All, new StartUpConfiguration(file).FirmwareParameterFilter);

            var doc = new XmlDocument();
            doc.Load(file);
            Assert.NotNull(doc.SelectSingleNode("RobotControlModule/Graphics"));   // settings of others are kept
            File.WriteAllText(file, File.ReadAllText(file).Replace("FirmwareParameterFilter=\"All\"", "FirmwareParameterFilter=\"Expert\""));
            Assert.Equal(FilterMode.Basic, new StartUpConfiguration(file).FirmwareParameterFilter);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Theory]
    [InlineData("simulation", true)]
    [InlineData("hardware", false)]
    public void LastConnection_IsReadAtStart_SoConnectCanRepeatIt(string type, bool simulation)
    {
        string file = Path.Combine(Path.GetTempPath(), $"StartUp-{Guid.NewGuid():N}.xml");
        try
        {
            // As StartUpReader.UpdateProjectFile writes it; the Blackboard reads the file once at start.
            File.WriteAllText(file, $"<RobotControlModule><StartUp Project=\"Example.prj\" LastConnectionType=\"{type}\" /></RobotControlModule>");
            _ = new StartUpConfiguration(file);
            var connection = ConnectionSingleton.Instance;   // the Motion ribbon's Connect asks it
            Assert.Equal((ConnectionSingleton.LastConnection.Core, simulation, true),
                (connection.LastConnectionType, connection.LastLocalWasSimulation, connection.IsReconnectAvailable()));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void GamepadJog_ACartesianChangeBeyondATenthOfAPercentIsSentAgain()
    {
        // The gamepad sends the jog vector again only when AxisDelta.Equals finds a change above
        // 0.001 on some axis, Cartesian ones as the joints.
        var sent = new AxisDelta();
        var moved = new AxisDelta();
        moved.CartTrans.x = 0.02f;
        Assert.False(moved.Equals(sent));
        moved.CartTrans.x = 0.0005f;
        Assert.True(moved.Equals(sent));
    }
}
