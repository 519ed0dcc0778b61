/*
 * Checks hardware-side code that runs without a device. This covers axis error codes turned into
 * short texts, a hardware state telling errors from warnings, and the remote core log file with
 * its clean-up of old files. It also covers firmware parameters written to and read back from an
 * XML line, a project's robot and tool paths rebased onto local folders, and file transfer through
 * RemoteServices at 127.0.0.1. The board test runs UpdaterTests' static constructor first, since
 * that constructor sets up the board the services talk to.
 */
using System.Runtime.CompilerServices;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Hardware.AmpParameter;
using RobotControl.PkgHardware;
using Xunit;

namespace RobotControl.Tests;

/// <summary>
/// The hardware area's paths that name no WPF type: axis error texts, the remote core log file, the per-device
/// configuration folders of a connection, and the SSH board services against the board stand-in.
/// </summary>
public class HardwareTests
{
    [Theory]
    [InlineData(0, "No Error")]
    [InlineData(0x1203, "TEMP LOWV DEAD NOTREADY")]
    [InlineData(0x0408, "COM ERR")]
    public void AxisErrorCode_IsDecodedIntoShortTexts(int code, string text)
    {
        Assert.Equal(text, new AxisModule { ErrorCode = code }.ErrorCodeStringShort);
    }

    [Theory]
    [InlineData("FRERR_5", true, false)]
    [InlineData("ESTOP", false, true)]
    public void FairinoState_TellsErrorsFromWarnings(string status, bool error, bool warning)
    {
        // A status starting FRERR_ counts as an error, ESTOP as a warning only.
        var state = new PkgHardware.HardwareState.HardwareStateFairino(status);
        Assert.Equal(error, state.IsError());
        Assert.Equal(warning, state.IsWarning());
    }

    [Fact]
    public void RemoteCoreLog_KeepsLinesUntilStartedThenWritesThemInOrder()
    {
        string name = "Cell" + Guid.NewGuid().ToString("N");
        // The using block disposes the logger before the file is searched for and read.
        using (var logger = new RemoteCoreFileLogger())
        {
            // The span is 26 h 5 min 3.042 s; logged before Start, the line is held and later
            // written with hours past 24 kept, as 26:05:03.042.
            logger.OnLogMessageReceived(TimeSpan.FromMilliseconds(26 * 3600000 + 5 * 60000 + 3042), CoreProcessController.LogEntry.Severity.INFO, "before");
            // As the file pattern below shows, the name takes the first 8 characters of the first
            // argument, then the cell name, then more text.
            logger.Start("0123456789", name);
            logger.OnLogMessageReceived(TimeSpan.FromSeconds(1), CoreProcessController.LogEntry.Severity.ERROR, "after");
        }
        string file = Directory.GetFiles(RemoteCoreFileLogger.LogFileTargetPath, "01234567_" + name + "_*.log").Single();
        try
        {
            // Each line is time, tab, severity with a colon, tab, message, with the held line
            // first.
            Assert.Equal(new[] { "26:05:03.042\tINFO:\tbefore", "00:00:01.000\tERROR:\tafter" }, File.ReadAllLines(file));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void RemoteCoreLog_DeletesFilesOlderThanAMonth()
    {
        // Files are named by date, so one dated two months back counts as old and one dated today
        // as recent.
        Directory.CreateDirectory(RemoteCoreFileLogger.LogFileTargetPath);
        string old = Path.Combine(RemoteCoreFileLogger.LogFileTargetPath, $"noID_Cell_{DateTime.Now.AddMonths(-2):yyyy-MM-dd}_10-00-00.log");
        string recent = Path.Combine(RemoteCoreFileLogger.LogFileTargetPath, $"noID_Cell_{DateTime.Now:yyyy-MM-dd}_10-00-00.log");
        File.WriteAllText(old, "");
        File.WriteAllText(recent, "");
        try
        {
            // Creating and disposing a logger, with no Start, removes the old file and leaves the
            // recent one.
            new RemoteCoreFileLogger().Dispose();
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }
        finally
        {
            File.Delete(old);
            File.Delete(recent);
        }
    }

    [Fact]
    public void FirmwareParameter_WithMarkupInItsName_IsReadBackFromItsBackupLine()
    {
        // Quotes, angle brackets and the ampersand in the name must survive escaping in the XML
        // line and come back unchanged.
        string line = new FwParameterV2(2, 7, "Brake <on> & \"hold\"", 3, "mA").ToStringXML();
        var reader = new System.Xml.XmlTextReader(new StringReader(line));
        reader.MoveToContent();
        var parameter = new FwParameterV2(reader);
        Assert.Equal(("Brake <on> & \"hold\"", 3L, "mA"), (parameter.Name, parameter.Value, parameter.Unit));
    }

    [Fact]
    public void ProjectOfADevice_RefersToItsLocalRobotAndToolFolders()
    {
        string dir = Directory.CreateTempSubdirectory("project").FullName;
        string project = Path.Combine(dir, "p.xml");
        File.WriteAllText(project, "<Project><Robot File=\"Robots/R1/R1.xml\"/>"
            + "<Tool File=\"C:\\Data\\Projects\\MyRobots\\dev0\\Tools\\Grip\\g.xml\"/><Program File=\"Programs/a.xml\"/></Project>");

        // The robot file moves straight into the robots folder, losing Robots/R1; the tool keeps
        // the Grip folder that follows Tools in its absolute path; the program path stays as
        // written.
        ConnectionManager.UpdateTemporaryPaths(project, Path.Combine(dir, "robots"), Path.Combine(dir, "tools"));

        var doc = System.Xml.Linq.XDocument.Load(project).Root!;
        Assert.Equal(Path.Combine(dir, "robots", "R1.xml"), doc.Element("Robot")!.Attribute("File")!.Value);
        Assert.Equal(Path.Combine(dir, "tools", "Grip", "g.xml"), doc.Element("Tool")!.Attribute("File")!.Value);
        Assert.Equal("Programs/a.xml", doc.Element("Program")!.Attribute("File")!.Value);
    }

    [Fact]
    public void BoardServices_IdentifyTheBoardAndTransferFiles()
    {
        RuntimeHelpers.RunClassConstructor(typeof(UpdaterTests).TypeHandle); // sets up the board stand-in
        string local = Path.Combine(Directory.CreateTempSubdirectory("board").FullName, "hw.txt");
        string remote = "hwtest-" + Guid.NewGuid().ToString("N") + ".txt";
        File.WriteAllText(local, "from the program");

        var board = new RemoteServices("127.0.0.1");
        // Any board type other than NotConnected shows the services reached the board.
        Assert.NotEqual(BoardType.NotConnected, board.GetBoardType());
        Assert.True(board.UploadFileToRemoteServer(local, remote, true));
        string into = Directory.CreateTempSubdirectory("download").FullName;
        try
        {
            // A folder as target keeps the remote name, a file path such as copy.txt names the
            // copy, and a missing remote file gives false.
            Assert.True(board.DownloadFileFromRemoteServer(remote, into, true));
            Assert.Equal("from the program", File.ReadAllText(Path.Combine(into, remote)));
            Assert.True(board.DownloadFileFromRemoteServer(remote, Path.Combine(into, "copy.txt"), true));
            Assert.True(File.Exists(Path.Combine(into, "copy.txt")));
            Assert.False(board.DownloadFileFromRemoteServer("missing-" + remote, into, true));
        }
        finally
        {
            File.Delete("/home/robot/" + remote);
        }
    }
}
