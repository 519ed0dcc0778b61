/*
 * Starts the local core process and checks that it accepts a TCP connection, answers a CRI
 * message, forwards its output and stops. A second test starts a core through CoreManager for the
 * shipped example project and checks the project and robot files placed in its data folder. Each
 * test uses a port of its own.
 */
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using RobotControl.Hardware;
using Xunit;

namespace RobotControl.Tests;

/// <summary>The local core that a simulation starts (CoreProcessController, CoreManager), here the robot controller stand-in.</summary>
public class LocalCoreTests
{
    [Fact]
    public void LocalCore_StartsServesAndStops()
    {
        // The newest build of the executable anywhere below the bin folder is taken.
        string exe = Directory.GetFiles(Path.Combine(UpdaterTests.Root, "RobotControl/bin"), "RobotControllerStandIn.exe", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        string data = Directory.CreateTempSubdirectory("core").FullName;
        var output = new List<CoreProcessController.LogEntry>();
        var core = new CoreProcessController();
        // The list is locked when filled and when read, since output may arrive while the test is
        // checking it.
        core.OutputAvailable += entries => { lock (output) output.AddRange(entries); };

        Assert.True(core.Start(exe, 39301, data));
        try
        {
            using var client = new TcpClient();
            // The process needs time to open its port: up to 100 tries, 100 ms apart, about 10 s
            // in all.
            for (int i = 0; !client.Connected && i < 100; i++)
            {
                try { client.Connect("127.0.0.1", 39301); } catch (SocketException) { Thread.Sleep(100); }
            }
            var stream = client.GetStream();
            // A request framed by CRISTART and CRIEND; the reply must contain CRISTART too.
            byte[] hello = Encoding.ASCII.GetBytes("CRISTART 1 INFO Hello \"RobotControl\" 11.0.0 2026-01-01T00:00:00 CRIEND");
            stream.Write(hello, 0, hello.Length);
            // A read gives up after 5 s instead of blocking the test.
            stream.ReadTimeout = 5000;
            var buffer = new byte[4096];
            string received = Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
            Assert.Contains("CRISTART", received);
            Assert.True(core.IsRunning);
            // Waits up to 5 s for the first output to arrive before stopping the core.
            for (int i = 0; i < 50 && output.Count == 0; i++)
                Thread.Sleep(100);
        }
        finally
        {
            core.Stop();
        }
        Assert.False(core.IsRunning);
        lock (output) Assert.NotEmpty(output);
    }

    [Fact]
    public void Simulation_OfTheShippedExampleProject_GivesTheCoreItsRobot()
    {
        // As ConnectionSingleton.ConnectSimulation starts the local core (setting LocalCorePath), on a port of its own.
        var cores = new CoreManager();
        Assert.True(cores.StartCore(Path.Combine(AppContext.BaseDirectory, "Data", "Projects", "Example.prj"), 39302));
        try
        {
            // The core's data folder gets its own project file, EmbeddedCtrl.prj, naming the robot
            // type, with the robot file at Robots/type/type.xml below it.
            string data = ConnectionSingleton.DataDirCoreAbsolute;
            var project = XDocument.Load(Path.Combine(data, "Projects", "EmbeddedCtrl.prj")).Root!;
            string type = project.Element("Robot")!.Attribute("Type")!.Value;
            Assert.Equal(("ProjectFile", "Example6Axis"), (project.Name.LocalName, type));
            Assert.True(File.Exists(Path.Combine(data, "Robots", type, type + ".xml")));   // where ConnectRobot loads the robot from
        }
        finally
        {
            cores.StopCore();
        }
    }
}
