using System.Diagnostics;
using Xunit;

namespace RobotControl.Tests;

/// <summary>
/// The updater (Hardware/src/LorviRel) started as the program runs: under Mono and Xvfb, against the board
/// stand-in (this machine's OpenSSH server, set up by tests/board-standin.sh).
/// </summary>
public class UpdaterTests
{
    private const string Home = "/home/robot/";
    internal static readonly string Root = FindRoot();

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries to the folder that holds the solution file.
        while (!File.Exists(Path.Combine(dir!.FullName, "RobotControl.sln")))
            dir = dir.Parent;
        return dir.FullName;
    }

    static UpdaterTests()
    {
        Run("bash", Path.Combine(Root, "tests/board-standin.sh"));
    }

    private static (int code, string output) Run(string file, string args)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        // A two-minute limit turns a hung process into a failed test instead of a stalled run.
        Assert.True(p.WaitForExit(120000), "timed out: " + args);
        return (p.ExitCode, output);
    }

    /// <summary>A copy of the updater's build output, so a test can change its configuration file.</summary>
    private static string UpdaterCopy(string boardAddress = "127.0.0.1")
    {
        // Takes the most recently written LorviRel.exe from any build configuration folder.
        string built = Directory.GetFiles(Path.Combine(Root, "Hardware/src/LorviRel/bin"), "LorviRel.exe", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        string dir = Directory.CreateTempSubdirectory("updater").FullName;
        // The trailing '/.' copies the folder's contents, hidden files included, into the
        // temporary folder.
        Run("cp", $"-r {Path.GetDirectoryName(built)}/. {dir}");
        string config = Path.Combine(dir, "LorviRel.exe.config");
        // Swaps the quoted default board address in the config, so a test can aim the updater at a
        // host where nothing listens.
        File.WriteAllText(config, File.ReadAllText(config).Replace("\"127.0.0.1\"", $"\"{boardAddress}\""));
        return dir;
    }

    private static (int code, string output) Updater(string dir, string args) =>
        Run("xvfb-run", $"-a mono {dir}/LorviRel.exe {args}");

    private static void ResetBoard(bool installed)
    {
        // Clears everything an install leaves behind: the program, the data, archives, backups and
        // the log.
        Run("bash", $"-c \"rm -rf {Home}RobotControl {Home}Data {Home}*.zip {Home}RobotControl_20* /var/log/RobotControl.log\"");
        if (installed)
            Run("su", $"robot -c \"mkdir -p {Home}RobotControl && echo old > {Home}RobotControl/RobotControl\"");
    }

    [Fact]
    public void Help_PrintsTheParameters()
    {
        var (code, output) = Updater(UpdaterCopy(), "-help");
        Assert.Equal(0, code);
        Assert.Contains("-install <configuration>", output);
    }

    [Fact]
    public void InvalidParameter_ShowsAnErrorAndInstallsNothing()
    {
        ResetBoard(false);
        string dir = UpdaterCopy();
        // the error is a message box: wait for its OK button, press it, and report the exit code
        var (code, output) = Run("xvfb-run", $"-a bash -c \"mono {dir}/LorviRel.exe -install -bogus & xdotool search --sync --name '^OK$' >/dev/null && xdotool key Return; wait $!; echo exit=$?\"");
        // The updater's -1 exit code shows up as 255, the low byte of the process status.
        Assert.Contains("exit=255", output);
        Assert.False(Directory.Exists(Home + "RobotControl"));
    }

    [Fact]
    public void Install_WithConfiguration_BacksUpInstallsUnpacksAndLogs()
    {
        ResetBoard(true);
        var (code, _) = Updater(UpdaterCopy(), "-install Example/Example.zip");
        Assert.Equal(0, code);
        Assert.NotEqual("old\n", File.ReadAllText(Home + "RobotControl/RobotControl"));
        Assert.True(File.GetUnixFileMode(Home + "RobotControl/RobotControl").HasFlag(UnixFileMode.UserExecute));
        Assert.True(File.Exists(Home + "Data/ExampleConfiguration.txt"));
        // Exactly one backup archive of the previous install must be created.
        Assert.Single(Directory.GetFiles(Home, "RobotControl_20*.tar.gz"));
        Assert.Contains("with configuration Example/Example.zip", File.ReadAllText("/var/log/RobotControl.log"));
    }

    [Fact]
    public void Install_Expert_BinaryOnly_SkipsTheBackup()
    {
        ResetBoard(true);
        var (code, _) = Updater(UpdaterCopy(), "-expert -install");
        Assert.Equal(0, code);
        Assert.NotEqual("old\n", File.ReadAllText(Home + "RobotControl/RobotControl"));
        // Expert mode makes no backup, and a binary-only install unpacks no data folder.
        Assert.Empty(Directory.GetFiles(Home, "RobotControl_20*"));
        Assert.False(Directory.Exists(Home + "Data"));
    }

    [Fact]
    public void Install_NothingListening_ExitsWithMinusOne()
    {
        ResetBoard(false);
        var (code, _) = Updater(UpdaterCopy("127.0.0.9"), "-install");
        // Again -1 seen as 255: with no board reachable, nothing is installed.
        Assert.Equal(255, code);
        Assert.False(Directory.Exists(Home + "RobotControl"));
    }
}
