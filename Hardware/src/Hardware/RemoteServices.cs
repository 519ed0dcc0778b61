/*
 * Wraps SSH and SFTP access (SSH.NET) to a Linux robot control board. It identifies the board by
 * trying a fixed list of logins, then runs shell commands, moves files, and configures the board's
 * sound, udev rules and WiFi. IdentifyBoard must run first, directly or through GetBoardType or
 * GetRemoteServicesWithBoard, because it sets SshConnectionInfo, BoardType, LinuxUser and
 * LinuxPwd, which the other calls read. Each call opens its own connection and closes it before
 * returning. Interactive commands go through ExecuteCommand, which can switch to root with sudo su
 * and cuts the command's output out from between two prompts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Threading.Tasks;

using Renci.SshNet;
using log4net;

namespace RobotControl.Hardware {
  /// <summary>
  /// One instance holds the login for one board. After IpAddress changes, GetBoardType identifies
  /// the new board before its login is used again.
  /// </summary>
  public class RemoteServices {
    /// <summary>
    /// GetCurrentMethod runs inside the static initializer, so DeclaringType is this class and
    /// every log line is tagged with it.
    /// </summary>
    public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Board address used by Ping, by IdentifyBoard and in log messages. Assigning a new value
    /// makes the next GetBoardType identify the board again.
    /// </summary>
    public string IpAddress = "192.168.3.11";
    /// <summary>
    /// Set only by a successful IdentifyBoard. Until then it is empty, which makes HomeDir read
    /// "/home//".
    /// </summary>
    private string LinuxUser = "";
    /// <summary>
    /// Password of the identified login; ShellSwithToRoot types it when sudo su asks for one.
    /// </summary>
    private string LinuxPwd = "";
    /// <summary>
    /// users and passwords are parallel arrays. IdentifyBoard tries pair idx in array order and
    /// keeps the first pair that reaches a board. Index 1 also supplies UserDefault and
    /// PasswordDefault.
    /// </summary>
    private static readonly string[] users = { "root", "robot" };
    /// <summary>
    /// The loop in IdentifyBoard is bounded by users.Length, so this array needs at least as many
    /// entries as users.
    /// </summary>
    private static readonly string[] passwords = { "", "ROBOT_PASSWORD_PLACEHOLDER" };
    /// <summary>
    /// Stays NotConnected until identification. NeedsSudo, ExecuteCommand's sudo handling and
    /// several Raspberry-only operations branch on it.
    /// </summary>
    public BoardType BoardType = BoardType.NotConnected;
    /// <summary>
    /// Expect waits until the buffer holds a newline followed, at any distance, by a '$' or '#',
    /// which is normally the prompt after the command's output. Because '.' also matches newlines
    /// here, output that itself contains '$' or '#' after a newline ends the wait at that point.
    /// </summary>
    private static readonly Regex ShellExecuteRegexExpect = new Regex(@"\n.*[$#]", RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Group 1 takes everything after the first line, which is the echoed command, up to the last
    /// newline before a line ending in '$' or '#', which is the prompt. Example:
    /// "ls\r\na\r\nb\r\nrobot@x:~$" yields "a\r\nb\r", and the later Trim turns that into "a\r\nb".
    /// </summary>
    private static readonly Regex ShellExecuteRegexCommandOutput = new Regex(@"[^\n]*\n(.*)\n[^\n]*[$#]", RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>Address whose board IdentifyBoard last looked for; GetBoardType identifies again when IpAddress differs.</summary>
    private string identifiedAddress = null;

    /// <summary>Login of the identified board; null until IdentifyBoard succeeds and after ResetConnectionInfo.</summary>
    public ConnectionInfo SshConnectionInfo { get; private set; } = null;

    /// <summary>The board user and its password, offered as defaults for an SSH login.</summary>
    public static string UserDefault => users[1];
    public static string PasswordDefault => passwords[1];

    /// <summary>The controller folder on the board: the updater's install folder, and the login directory as fallback (both end with "/").</summary>
    public string LinuxControlDirConfig => HomeDir + "RobotControl/";
    public string LinuxControlDirAuto => HomeDir;

    /// <summary>BoardType under its other name: None is a board that could not be reached (BoardType.NotConnected).</summary>
    public static class RemoteBoardType {
      public const BoardType None = BoardType.NotConnected;
    }

    /// <summary>WiFi mode as iwconfig reports it (the live state of the interface).</summary>
    public enum WiFiModeIwconfig { Disabled, Master, Managed, Unknown }

    /// <summary>WiFi mode configured on the board; NotAvailable when the board offers no WiFi configuration.</summary>
    public enum WiFiMode { AccessPoint, Disabled, Infrastructure, NotAvailable, Unknown }

    /// <summary>NetworkManager connection profile that holds the WiFi configuration made here, and its interface.</summary>
    private const string WiFiConnection = "RobotControl-WiFi";
    /// <summary>
    /// The wireless interface used by iwconfig, by the interface check in DetectWiFiMode and as
    /// ifname in ConfigureWiFi.
    /// </summary>
    private const string WiFiInterface = "wlan0";
    /// <summary>
    /// The wired interface queried by GetEthernetAdapterInfo.
    /// </summary>
    private const string EthernetInterface = "eth0";

    /// <summary>
    /// Keeps the default IpAddress. No connection is made until IdentifyBoard runs.
    /// </summary>
    public RemoteServices() {
    }

    /// <summary>
    /// Only stores the address. SshConnectionInfo stays null, so operations fail until the board is
    /// identified.
    /// </summary>
    public RemoteServices(string address) {
      IpAddress = address;
    }

    /// <summary>
    /// Services for the board at address (the default address when null) with the board already identified.
    /// </summary>
    public static RemoteServices GetRemoteServicesWithBoard(string address) {
      // A null address keeps the field's default value rather than storing null.
      RemoteServices services = address == null ? new RemoteServices() : new RemoteServices(address);
      // The bool result is dropped. Callers see a failed identification as BoardType.NotConnected.
      services.IdentifyBoard();
      return services;
    }

    /// <summary>
    /// The board type at IpAddress; identifies the board first when that has not been done for this address.
    /// </summary>
    public BoardType GetBoardType() {
      // identifiedAddress is set at the start of IdentifyBoard whether or not it succeeds. A
      // failed attempt is therefore not repeated for the same address until IpAddress changes or
      // ResetConnectionInfo runs.
      if(identifiedAddress != IpAddress)
        IdentifyBoard();
      return BoardType;
    }

    /// <summary>
    /// Forgets the login, so that the next GetBoardType identifies the board again.
    /// </summary>
    public void ResetConnectionInfo() {
      // LinuxUser and LinuxPwd keep their old values; only the next successful IdentifyBoard
      // overwrites them.
      SshConnectionInfo = null;
      identifiedAddress = null;
      BoardType = BoardType.NotConnected;
    }
    public string HomeDir {
      get {
        // Built from the identified login, so user "robot" gives "/home/robot/". The trailing
        // slash lets callers append names directly.
        return "/home/" + LinuxUser + "/";
      }
    }
    public bool NeedsSudo {
      get {
        // Only gates the upload-then-move path of UploadFileToRemoteServer. ExecuteCommand applies
        // the same Raspberry test to its own sudo flag.
        return BoardType == BoardType.Raspberry;
      }
    }

    private static string ShellQuote(string value) {
      // Wraps the value in single quotes so the shell treats it as one literal word. Each embedded
      // quote becomes '\'' (close, escaped quote, reopen): it's becomes 'it'\''s'. Null becomes
      // ''.
      return "'" + (value ?? "").Replace("'", "'\\''") + "'";
    }

    public bool Ping(bool flagStatusBox) {
      bool ret = false;
      string sLog = "Ping for robot control on IP ";
      sLog += this.IpAddress;

      Ping pinger = new Ping();
      // Synchronous ICMP echo that blocks the caller until a reply arrives or the timeout passes.
      // An exception from Send, for example for a host name that cannot be resolved, is not caught
      // here.
      PingReply reply = pinger.Send(this.IpAddress);
      if(reply.Status == IPStatus.Success) {
        ret = true;
        sLog += " - successful";
      } else {
        sLog += " - failure!";
      }
      log.Info(sLog);

      if(flagStatusBox) {
        string sMessage = "Ping Remote Control on ";
        sMessage += this.IpAddress;
        sMessage += Environment.NewLine;
        sMessage += Environment.NewLine;

        if(ret)
          sMessage += "Successful";
        else
          sMessage += "Error, could not reach the remote computer!";
        // A modal box, so the calling UI thread waits until the user closes it.
        MessageBox.Show(sMessage);
      }
      return ret;
    }

    /// <summary>
    /// Opens a fresh SSH session with an interactive shell for every command. outCharWidth sets the
    /// terminal's column count; callers with long command lines or long output lines pass 320 or
    /// 1024. true only means the command was sent: it carries neither the exit status nor a
    /// timeout, after which output is simply "".
    /// </summary>
    public bool ExecuteCommand(string command, bool flagSilent, bool sudo, out string output, TimeSpan timeout, uint outCharWidth = 80) {
      output = "";
      bool isRaspberry = BoardType == BoardType.Raspberry;
      // sudo is honoured only on Raspberry boards; elsewhere the command runs as the login user.
      sudo &= isRaspberry;
      try {
        // With SshConnectionInfo still null (board not identified), creating or connecting the
        // client throws, the catch logs it, and the result is false.
        using(SshClient client = new SshClient(SshConnectionInfo)) {
          client.Connect();
          // If Connect returns without a connection, nothing runs and the method still returns
          // true with empty output.
          if(client.IsConnected) {
            if(!flagSilent) {
              log.InfoFormat("Executing command: {0}", command);
            }
            ShellStream stream = client.CreateShellStream("terminal", outCharWidth, 24, 800, 600, 1024);
            // Waits for the login prompt ("root@" or "robot@"; the 'b' is optional in the pattern)
            // so the command is not typed before the shell is ready.
            stream.Expect(new Regex(@"rob?ot@"));
            if(sudo)
              ShellSwithToRoot(LinuxPwd, stream);

            // Only text is passed back. Callers that need success or failure inspect this output
            // themselves, as ConfigureWiFi does with "Error".
            output = ShellExecuteCommand(command, stream, timeout);
          }
        }

        return true;
      } catch(Exception e) {
        log.ErrorFormat("Could not execute command {0}: {1}", command, e.Message);
      }
      return false;
    }

    private static string ShellExecuteCommand(string command, ShellStream stream, TimeSpan timeout) {
      // Pushes out anything still buffered for writing before the command line is sent.
      stream.Flush();
      stream.WriteLine(command);
      // SSH.NET's Expect returns null when the timeout elapses without a match, which is handled
      // as "no output".
      string result = stream.Expect(ShellExecuteRegexExpect, timeout);
      if(result == null || result.Length == 0)
        return "";

      Match m = ShellExecuteRegexCommandOutput.Match(result);
      // A command with no output gives "cmd\r\nprompt$", which holds only one newline. The pattern
      // needs two, so nothing matches and "" is returned.
      if(m.Groups.Count < 2 || !m.Groups[1].Success) {
        return "";
      }
      string ret = m.Groups[1].Value;
      // Only the ends are trimmed, and newlines are not in the trim set, so multi-line output
      // keeps its inner "\r\n" separators.
      ret = ret.Trim(new[] { ' ', '\t', '\r' });
      return ret;
    }

    private void ShellSwithToRoot(string password, ShellStream stream) {
      // Switching is needed only on Raspberry boards, and a root login is already root.
      if(BoardType != BoardType.Raspberry || LinuxUser == "root")
        return;
      // Consumes the ordinary user prompt before sudo su is sent, so the next Expect sees only
      // sudo's reaction.
      string combinedOutput = stream.Expect(new Regex(@"[$>]"));
      stream.WriteLine("sudo su");
      // Stops at the first of a root prompt ('#'), another prompt, or the ':' of a password
      // prompt.
      combinedOutput = stream.Expect(new Regex(@"([$#>:])"));
      // Tests for ": " rather than ':', so a root prompt such as "root@host:/home/robot#", whose
      // colon is followed by '/', does not trigger typing the password. sudo's password prompt
      // ends in ": ".
      if(combinedOutput.Contains(": ")) {
        stream.WriteLine(password);
        combinedOutput = stream.Expect(new Regex(@"[$#>]"));
      }
    }

    public bool CompressTar(string folder, string tarFile, bool flagSilent) {
      // -c creates an archive, -z gzips it and -f names the output file. Both paths are
      // shell-quoted, so spaces survive. This runs as the login user.
      string command = "tar -c " + ShellQuote(folder) + " -zf " + ShellQuote(tarFile);
      string resultString;
      try {
        // The five-minute value is only how long the shell prompt is awaited. A longer run leaves
        // output empty, but the call still counts as sent.
        if(!ExecuteCommand(command, flagSilent, false, out resultString, TimeSpan.FromMinutes(5)))
          return false;

        if(!flagSilent) {
          log.InfoFormat("Compressed data file: {0}", command);
        }
        return true;
      } catch(Exception e) {
        log.ErrorFormat("Could not compress data file: {0}", e.Message);
      }
      return false;
    }

    public bool KillAllRobotControl(bool flagSilent, bool sudo, bool force = false) {
      string command;
      // Plain killall sends SIGTERM so both programs can shut down; force sends SIGKILL, which
      // cannot be handled.
      if(!force)
        command = "killall RobotControl TinyCtrl";
      else
        command = "killall -9 RobotControl TinyCtrl";
      string resultString;
      try {
        // One second is enough to wait for the prompt, because killall does not wait for the
        // processes to end.
        if(!ExecuteCommand(command, flagSilent, sudo, out resultString, TimeSpan.FromSeconds(1)))
          return false;

        if(!flagSilent) {
          log.InfoFormat("killall RobotControl executed on remote system");
        }
        return true;
      } catch(Exception e) {
        log.ErrorFormat("Could not start kill on remote system: {0}", e.Message);
      }
      return false;
    }

    public bool KillThread(string threadID, bool flagSilent, bool sudo) {
      // Quoting keeps threadID as a single argument to kill, so a value with spaces or shell
      // characters is not split or expanded.
      string command = "kill " + ShellQuote(threadID);
      string resultString;
      try {
        if(!ExecuteCommand(command, flagSilent, sudo, out resultString, TimeSpan.FromSeconds(1)))
          return false;

        if(!flagSilent) {
          log.InfoFormat("kill {0} started on remote system..", threadID);
        }
        return true;
      } catch(Exception e) {
        log.ErrorFormat("Could not start kill on remote system: {0}", e.Message);
      }
      return false;
    }

    public bool Extract(string zipFile, bool flagSilent) {
      // -o overwrites existing files without asking. Files are extracted into the fresh login
      // shell's starting directory unless zipFile's archive paths say otherwise.
      string command = "unzip -o " + ShellQuote(zipFile);
      string resultString;
      try {
        if(!ExecuteCommand(command, flagSilent, false, out resultString, TimeSpan.FromMinutes(1)))
          return false;

        if(!flagSilent) {
          log.InfoFormat("Unzipped data file: {0}", command);
        }
        return true;
      } catch(Exception e) {
        log.ErrorFormat("Could not unzip file: {0}", e.Message);
      }
      return false;
    }

    public bool SetExecutable(string target, bool flagSilent, bool sudo) {
      // Mode 777 gives read, write and execute permission to owner, group and everyone else.
      string command = String.Format("chmod 777 {0}", ShellQuote(target));
      string resultString;
      try {
        if(!ExecuteCommand(command, flagSilent, sudo, out resultString, TimeSpan.FromSeconds(1)))
          return false;
        return true;
      } catch(Exception e) {
        log.ErrorFormat("Could not make file '{0}' executable: {1}", target, e.Message);
      }
      return false;
    }

    public bool UploadFileToRemoteServer(string source, string target, bool flagSilent = false, bool sudo = false, bool allowOverwrite = true) {
      // Checked before the try block, so a missing local file reaches the caller as an exception
      // instead of a false result.
      if(!File.Exists(source)) {
        string s = "Cannot upload file, file not found not found: " + source;
        throw new Exception(s);
      }

      // Elevation only applies where NeedsSudo holds. On other boards the file is written straight
      // to target with the login user's rights.
      sudo = sudo && NeedsSudo;
      string uploadTarget = "";
      try {
        uploadTarget = target;
        if(sudo)
          uploadTarget = HomeDir + Guid.NewGuid().ToString(); // when using sudo: upload somewhere in the user's home directory, then copy

        using(SftpClient client = new SftpClient(SshConnectionInfo)) {
          client.Connect();
          if(client.IsConnected) {
            // Tests the final target, not the temporary name, so an existing file is kept and
            // reported as false on both paths.
            if(!allowOverwrite && client.Exists(target)) {
              log.InfoFormat("File {0} exists, skipping it", target);
              return false;
            }
            // Also fails when the board was never identified, because HomeDir is then "/home//".
            if(!client.Exists(HomeDir))
              throw new Exception("Could not find home directory");

            using(FileStream fs = new FileStream(source, FileMode.Open)) {
              // SFTP writes with the login user's rights. When sudo is set, this writes the
              // GUID-named file that the root mv below then puts in place.
              client.UploadFile(fs, uploadTarget);
            }
          } else {
            throw new Exception("Could not connect via SSH");
          }
        }

        // when using sudo: move the file from the home dir to the target
        if(sudo) {
          // Runs through the root shell, which can write where the login user cannot. mv replaces
          // an existing target and removes the temporary name.
          string command = String.Format("mv {0} {1}", ShellQuote(uploadTarget), ShellQuote(target));
          string output;
          if(!ExecuteCommand(command, flagSilent, sudo, out output, TimeSpan.FromSeconds(1))) {
            log.Error("Failed to copy file with root permissions:");
            log.Error(output);
            return false;
          }
        }

        if(!flagSilent) {
          log.InfoFormat("Binary file {0} uploaded to remote system {1}", source, target);
        }
        return true;
      } catch(Exception e) {
        // uploadTarget is logged because on the sudo path it names the temporary file that may
        // still be in the home directory.
        log.ErrorFormat("Could not upload binary file {0} to remote system {1}: {2}", source, uploadTarget, e.Message);
      }
      return false;
    }

    /// <summary>
    /// The remote file must exist, otherwise an exception is thrown and caught below and the result
    /// is false. A local file of the same name is replaced, because FileMode.Create truncates it.
    /// </summary>
    public bool DownloadFileFromeRemoteServer(string source, string target, bool flagSilent, bool bCheckSource = true) {
      bool retVal = false;
      try {
        using(SftpClient client = new SftpClient(SshConnectionInfo)) {
          client.Connect();
          if(client.IsConnected) {
            if(!client.Exists(HomeDir))
              throw new Exception("Could not find home directory");

            if(client.Exists(source)) {
              // If target is an existing local folder, the remote file name is appended: source
              // "/home/robot/a.log" with folder "logs" becomes "logs/a.log" (joined with the local
              // path separator).
              if(Directory.Exists(target))
                target = Path.Combine(target, Path.GetFileName(source));
              using(FileStream fs = new FileStream(target, FileMode.Create)) {
                client.DownloadFile(source, fs);
              }
            } else {
              throw new Exception("File does not exist");
            }
            // Reached only after DownloadFile has returned, so true means the whole file was
            // written.
            retVal = true;
          } else {
            throw new Exception("Could not connect via SSH");
          }
        }

        if(!flagSilent) {
          log.InfoFormat("File {0} downloaded from remote system {1}", source, target);
        }
      } catch(Exception e) {
        log.ErrorFormat("Could not download file {0} from remote system: {1}", source, e.Message);
      }
      return retVal;
    }

    /// <summary>
    /// Downloads the remote file source to the local file target (into the folder target when that is an existing folder).
    /// </summary>
    public bool DownloadFileFromRemoteServer(string source, string target, bool flagSilent = false, bool bCheckSource = true) {
      // Forwards to DownloadFileFromeRemoteServer, supplying defaults for the flags.
      return DownloadFileFromeRemoteServer(source, target, flagSilent, bCheckSource);
    }

    public bool OpenFileInEditor(string target, bool flagSilent) {
      try {
        // target is a local path. Process.Start hands it to the Windows shell, which opens it with
        // the program associated with its file type.
        System.Diagnostics.Process.Start(target);

        if(!flagSilent) {
          log.InfoFormat("Opened {0} in editor", target);
        }
        return true;
      } catch(Exception e) {
        log.ErrorFormat("Could not start editor: {0}", e.Message);
      }
      return false;
    }

    public bool IdentifyBoard() {
      log.Info("Trying to identify board");
      // Cleared before the attempts, so a failed identification leaves NotConnected and a null
      // login instead of the previous board's values.
      BoardType = BoardType.NotConnected;
      SshConnectionInfo = null;
      // Recorded even if no login works, which stops GetBoardType from retrying on every call.
      identifiedAddress = IpAddress;
      for(int idx = 0; idx < users.Length; ++idx) {
        ConnectionInfo connInfo = new PasswordConnectionInfo(IpAddress, users[idx], passwords[idx]);
        BoardType board = IdentifyBoard(connInfo);
        // Unknown also counts as found: a login worked but /etc/issue matched neither marker.
        if(board != BoardType.NotConnected) {
          BoardType = board;
          SshConnectionInfo = connInfo;
          LinuxUser = users[idx];
          LinuxPwd = passwords[idx];
          break;
        }
      }
      log.Info("Identified: " + BoardType.ToString());
      return BoardType != BoardType.NotConnected;
    }

    /// <summary>
    /// Uses an SFTP login as the probe. Once connected the result is at least Unknown, and
    /// /etc/issue may raise it to Raspberry or Phytec. If reading /etc/issue throws after the
    /// connection, Unknown is still returned.
    /// </summary>
    private BoardType IdentifyBoard(ConnectionInfo connInfo) {
      BoardType type = BoardType.NotConnected;
      try {
        using(SftpClient client = new SftpClient(connInfo)) {
          client.Connect();
          if(client.IsConnected) {
            type = BoardType.Unknown;
            string[] issue = client.ReadAllLines("/etc/issue");
            foreach(var line in issue) {
              // Lines are checked in file order and the first line holding either marker decides.
              if(line.Contains("Raspbian")) {
                type = BoardType.Raspberry;
                break;
              }
              if(line.Contains("Phytec")) {
                type = BoardType.Phytec;
                break;
              }
            }
          }
        }
      } catch(Renci.SshNet.Common.SshAuthenticationException) {
        // invalid password
      } catch(Exception e) {
        log.Error("Exception while trying to identify board: " + e.Message);
      }

      return type;
    }

    /// <summary>
    /// Returns the free space of the root file system in df's 1 KiB blocks, or -1 when it cannot be
    /// read. A number beyond Int32 range makes Parse throw, which also ends in -1.
    /// </summary>
    public int QueryAvailableMemory() {
      log.Info("Reading available memory");
      int availableMemory = -1;
      try {
        using(SshClient client = new SshClient(SshConnectionInfo)) {
          client.Connect();
          if(client.IsConnected) {
            SshCommand command;
            if(BoardType == BoardType.Raspberry) {
              command = client.CreateCommand("df --output=avail /");
              string createCommandOutput = command.Execute();
              // With fewer than two lines, indexing throws and the catch turns it into -1.
              createCommandOutput = createCommandOutput.Split('\n')[1];
              availableMemory = Int32.Parse(createCommandOutput);
            } else {
              // Finds the "available use%" pair, then keeps its leading digits. "/dev/root ext4
              // 15000000 5000000 9000000 36% /" gives "9000000 36%", then "9000000". Earlier
              // number pairs fail because no '%' follows them.
              command = client.CreateCommand("df -T / | grep -o -E \"[[:digit:]]*[[:blank:]]*[[:digit:]]*%\" | grep -o -E \"^[[:digit:]]*\"");
              string createCommandOutput = command.Execute();
              createCommandOutput = createCommandOutput.Split('\n')[0];
              availableMemory = Int32.Parse(createCommandOutput);
            }
          }
        }
      } catch(Exception e) {
        log.Error("Exception while trying to read available memory: " + e.Message);
      }

      if(availableMemory >= 0)
        log.InfoFormat("Available memory: {0}MB", (availableMemory / 1024).ToString());
      else
        log.Info("Could not read available memory");
      return availableMemory;
    }

    /// <summary>
    /// Returns an empty list both for an empty folder and after an error. An error additionally
    /// shows a message box.
    /// </summary>
    public List<Renci.SshNet.Sftp.ISftpFile> ListDirectory(string directory) {
      List<Renci.SshNet.Sftp.ISftpFile> entries = new List<Renci.SshNet.Sftp.ISftpFile>();
      try {
        using(SftpClient client = new SftpClient(SshConnectionInfo)) {
          client.Connect();
          if(client.IsConnected) {
            entries.AddRange(client.ListDirectory(directory));
          }
        }
      } catch(Exception e) {
        string errorMessage = string.Format("Error while listing directory '{0}': {1}", directory, e.Message);
        log.Error(errorMessage);
        MessageBox.Show(errorMessage, "Error");
      }
      return entries;
    }

    public void CreatePath(string path, bool sudo) {
      // try to create directory recursively (also if it already exists)
      string output;
      // mkdir -p also creates missing parents and succeeds when the folder already exists. The
      // command is not logged (silent), and a failure is only logged, never thrown.
      if(!ExecuteCommand($"mkdir -p {ShellQuote(path)}", true, sudo, out output, TimeSpan.FromSeconds(2))) {
        log.ErrorFormat("Error while creating path \"{0}\"", path);
      }
    }

    public int CopyAllBackups(string targetDir) {
      log.Info("Copying all backups from embedded control to " + targetDir);
      int filesCopied = 0;
      try {
        using(SftpClient client = new SftpClient(SshConnectionInfo)) {
          client.Connect();
          if(client.IsConnected) {
            // Only the top level of the login directory is searched, for regular files named
            // RobotControl_20… that end in .tar or .tar.gz.
            foreach(var file in client.ListDirectory(HomeDir)) {
              if(file.IsRegularFile && file.Name.StartsWith("RobotControl_20") &&
                (file.Name.EndsWith(".tar.gz") || file.Name.EndsWith(".tar"))) {
                string fileName = Path.Combine(targetDir, file.Name);
                log.Info("Copying " + file.FullName + " to " + fileName);
                // CreateNew throws if the local file already exists. Because the catch is outside
                // the loop, the remaining backups are skipped and the count so far is returned.
                using(FileStream fs = new FileStream(fileName, FileMode.CreateNew)) {
                  client.DownloadFile(file.FullName, fs);
                  filesCopied++;
                }
              }
            }
          }
        }
      } catch(Exception e) {
        string errorMessage = "Error while copying backups: " + e.Message;
        log.Error(errorMessage);
        MessageBox.Show(errorMessage, "Error");
      }
      return filesCopied;
    }

    public void DeleteAllBackups() {
      log.Info("Deleting all backups from embedded control");
      try {
        using(SftpClient client = new SftpClient(SshConnectionInfo)) {
          client.Connect();
          if(client.IsConnected) {
            // Same filter as CopyAllBackups. The first failing delete ends the loop, leaving later
            // matches in place.
            foreach(var file in client.ListDirectory(HomeDir)) {
              if(file.IsRegularFile && file.Name.StartsWith("RobotControl_20") &&
                (file.Name.EndsWith(".tar.gz") || file.Name.EndsWith(".tar"))) {
                log.Info("Deleting " + file.FullName);
                client.DeleteFile(file.FullName);
              }
            }
          }
        }
      } catch(Exception e) {
        string errorMessage = "Error while deleting backups: " + e.Message;
        log.Error(errorMessage);
        MessageBox.Show(errorMessage, "Error");
      }
    }

    public bool GetEmbeddedConfiguratorVersion(out int major, out int minor) {
      major = 0;
      minor = 0;

      if(BoardType == BoardType.Raspberry) {
        string output;
        // The result is not checked: after a failure output is "", IndexOf gives -1, and the
        // method returns false.
        ExecuteCommand("/home/robot/RobotControl/EmbeddedConfigurator -v", true, false, out output, TimeSpan.FromSeconds(1));
        var idx = output.IndexOf("Version");
        if(idx > -1) {
          char[] splittingChars = new char[] { ' ', '.', '\n' };
          // Splits from "Version" onwards on spaces, dots and newlines: "Version 2.7\n" gives
          // ["Version","2","7"], so major is 2 and minor is 7.
          var tokens = output.Substring(idx).Split(splittingChars, StringSplitOptions.RemoveEmptyEntries);
          bool ok1 = Int32.TryParse(tokens[1], out major);
          bool ok2 = Int32.TryParse(tokens[2], out minor);
          if(!ok1 || !ok2) {
            // Partly parsed numbers are reset, so false always comes with 0.0.
            major = minor = 0;
          }
          return ok1 && ok2;
        }
      } else {
        log.Error("Tried to get embedded configurator version but is not supported by this board type");
      }
      return false;
    }

    public Dictionary<int, string> GetProcessList() {
      // map of process PID -> process name
      Dictionary<int, string> processList = new Dictionary<int, string>();

      string output;
      if(ExecuteCommand("ps -e", true, false, out output, TimeSpan.FromSeconds(5))) {
        // Each ps -e line is "PID TTY TIME CMD". [^:]* crosses the TTY column and the hour digits,
        // ":\d{2}:\d{2}" matches the rest of TIME, and the remainder is the name. "  123 ?
        // 00:00:05 sshd" gives 123 and "sshd". The header line has no leading digits, so it is
        // skipped.
        Regex re = new Regex(@"^\s*(\d+)[^:]*:\d{2}:\d{2}\s+(.+)$", RegexOptions.Multiline | RegexOptions.Compiled);
        foreach(Match match in re.Matches(output)) {
          if(match.Groups.Count < 3)
            continue;
          string pidString = match.Groups[1].Value;
          string name = match.Groups[2].Value;
          // The shell's lines end in "\r\n". In Multiline mode '$' matches before '\n', so the
          // captured name still carries '\r'.
          name = name.Trim(new char[] { '\r' });
          int pid;
          if(Int32.TryParse(pidString, out pid))
            processList.Add(pid, name);
        }
      } else {
        log.Error("Could not get process list");
      }
      return processList;
    }

    public bool IsProcessRunning(string processName) {
      var processes = GetProcessList();
      // search for process name in list of running processes
      return processes.ContainsValue(processName);
    }

    public bool CheckRemoteFileExists(string path) {
      try {
        using(SftpClient client = new SftpClient(SshConnectionInfo)) {
          client.Connect();
          if(client.IsConnected) {
            // false covers both a missing path and a failure to connect or query. A failure
            // additionally shows a message box.
            return client.Exists(path);
          }
        }
      } catch(Exception e) {
        string errorMessage = "Error while checking remote file '" + path + "': " + e.Message;
        log.Error(errorMessage);
        MessageBox.Show(errorMessage, "Error");
      }
      return false;
    }

    public void WriteUpdateLog(string message) {
      try {
        string updateLogPath = "/var/log/RobotControl.log";
        // The "R" format writes an RFC 1123 style timestamp in front of the message.
        string logEntry = $"{DateTime.Now.ToString("R")} - {message}";
        string output;
        // cat prints the existing log and then stdin ("-"), so the new entry ends up last. tail
        // keeps the newest 1000 lines, the temporary file replaces the log, and sync writes it to
        // storage. If the log is missing, cat reports the error and still passes the entry on, so
        // the log is created with that single line. The entry is shell-quoted.
        ExecuteCommand($"echo {ShellQuote(logEntry)} | cat {updateLogPath} - | tail -n 1000 > {updateLogPath}.tmp && mv {updateLogPath}.tmp {updateLogPath} && sync", true, true, out output, TimeSpan.FromSeconds(2));
      } catch(Exception e) {
        log.ErrorFormat("Failed to write to update log: {0}", e.Message);
      }
    }

    public void EnableSound() {
      log.Info("Checking sound interface...");
      // The edited files and modules are only handled for Raspberry boards.
      if(BoardType != BoardType.Raspberry) {
        log.Warn("Could not enable sound interface, board type is wrong or not identified");
        return;
      }
      try {
        using(SshClient client = new SshClient(SshConnectionInfo)) {
          client.Connect();
          if(client.IsConnected) {

            ShellStream stream = client.CreateShellStream("terminal", 80, 24, 800, 600, 1024);
            stream.Expect(new Regex(@"rob?ot@"));
            // All edits below go to root-owned files, so the one shell is switched to root first
            // and reused for every step.
            ShellSwithToRoot(LinuxPwd, stream);

            // ################## PERFORM BOOT.CONFIG FILE CHECK ########################
            string configBootCheck = ShellExecuteCommand("cat /boot/config.txt | grep -c -E \"^dtparam=audio=on\"", stream, TimeSpan.FromSeconds(5));
            bool ok;
            int numConfigs;
            // grep -c prints the number of matching lines. "0" or text that does not parse counts
            // as not configured.
            ok = Int32.TryParse(configBootCheck.Trim(), out numConfigs) && numConfigs > 0;
            if(ok) {
              log.Info("Boot configuration already configured");
            } else {
              log.Info("Configuring boot configuration...");
              // Remounts /boot read-write so the edits below can be written even when it is
              // mounted read-only.
              ShellExecuteCommand("mount -o remount,rw /dev/mmcblk0p1 /boot", stream, TimeSpan.FromSeconds(5));
              var nonConfigBootCheck = ShellExecuteCommand("cat /boot/config.txt | grep -c -E \"^#?dtparam=audio=\"", stream, TimeSpan.FromSeconds(5));
              bool ok2;
              int numEntries;
              ok2 = Int32.TryParse(nonConfigBootCheck.Trim(), out numEntries) && numEntries > 0;
              if(ok2) {
                // sed turns any existing line containing "dtparam=audio=", commented out or with
                // another value, into "dtparam=audio=on". The edited copy goes to /tmp and then
                // replaces the original.
                ShellExecuteCommand("cat /boot/config.txt | sed \"s/.*dtparam=audio=.*$/dtparam=audio=on/g\" >> /tmp/bootConfig.txt", stream, TimeSpan.FromSeconds(5));
                ShellExecuteCommand("mv /tmp/bootConfig.txt /boot/config.txt", stream, TimeSpan.FromSeconds(5));
              } else {
                // No such line exists at all, so one is appended.
                ShellExecuteCommand("echo \"dtparam=audio=on\" >> /boot/config.txt", stream, TimeSpan.FromSeconds(5));
              }
              log.Info("Done");
            }

            // ################## PERFORM ENVIRONMENTVARIABLES FILE CHECK ########################
            string configEnvCheck = ShellExecuteCommand("cat /etc/environment | grep -c -E \"^ALSA_CONFIG_DIR=/usr/share/alsa\"", stream, TimeSpan.FromSeconds(5));
            bool ok1;
            int numConfig;
            ok1 = Int32.TryParse(configEnvCheck.Trim(), out numConfig) && numConfig > 0;
            if(ok1) {
              log.Info("Environment variable already set");
            } else {
              log.Info("Setting environment variable..");
              var nonConfigEnvCheck = ShellExecuteCommand("cat /etc/environment | grep -c -E \"^#?ALSA_CONFIG_DIR=\"", stream, TimeSpan.FromSeconds(5));
              bool ok2;
              int numEntries;
              ok2 = Int32.TryParse(nonConfigEnvCheck.Trim(), out numEntries) && numEntries > 0;
              if(ok2) {
                // '|' is the sed delimiter here because the replacement text contains '/'.
                ShellExecuteCommand("cat /etc/environment | sed \"s|.*ALSA_CONFIG_DIR=.*$|ALSA_CONFIG_DIR=/usr/share/alsa|g\" >> /tmp/environmentVariables.txt", stream, TimeSpan.FromSeconds(5));
                ShellExecuteCommand("mv /tmp/environmentVariables.txt /etc/environment", stream, TimeSpan.FromSeconds(5));
              } else {
                ShellExecuteCommand("echo \"ALSA_CONFIG_DIR=/usr/share/alsa\" >> /etc/environment", stream, TimeSpan.FromSeconds(5));
              }
              log.Info("Done");
            }
            // ################## PERFORM AUDIOCHIP CONFIG CHECK ########################
            string audioChipCheck = ShellExecuteCommand("cat /etc/modules | grep -c -E \"^snd-bcm2835\"", stream, TimeSpan.FromSeconds(5));
            bool ok3;
            int numAudioChips;
            ok3 = Int32.TryParse(audioChipCheck.Trim(), out numAudioChips) && numAudioChips > 0;
            if(ok3) {
              log.Info("Audio Chip already activated");
            } else {
              log.Info("Activating audio chip..");
              // Appends the module name to /etc/modules only when no line starts with it.
              ShellExecuteCommand("echo \"snd-bcm2835\" >> /etc/modules", stream, TimeSpan.FromSeconds(5));
              log.Info("Done");
            }
            // check if alsa base configuration exists
            if(!CheckRemoteFileExists("/etc/modprobe.d/alsa-base.conf")) {
              ShellExecuteCommand("touch /etc/modprobe.d/alsa-base.conf", stream, TimeSpan.FromSeconds(5));
              ShellExecuteCommand("echo \"# This sets the index value of the cards but does not reorder them\" >> /etc/modprobe.d/alsa-base.conf", stream, TimeSpan.FromSeconds(5));
              ShellExecuteCommand("echo \" options snd_usb_audio index=0 \" >> /etc/modprobe.d/alsa-base.conf", stream, TimeSpan.FromSeconds(5));
              ShellExecuteCommand("echo \"options snd_bcm2835 index=1\" >> /etc/modprobe.d/alsa-base.conf", stream, TimeSpan.FromSeconds(5));
              ShellExecuteCommand("echo \"# This does the reordering\" >> /etc/modprobe.d/alsa-base.conf", stream, TimeSpan.FromSeconds(5));
              ShellExecuteCommand("echo \"options snd slots=snd_usb_audio,snd_bcm2835\" >> /etc/modprobe.d/alsa-base.conf", stream, TimeSpan.FromSeconds(5));
            }
          }
        }
      } catch(Exception e) {
        log.ErrorFormat("Could not enable sound interface: {0}", e.Message);
      }
    }

    public void UpdateUDEVRules() {
      try {
        using(SshClient client = new SshClient(SshConnectionInfo)) {
          client.Connect();
          if(client.IsConnected) {

            ShellStream stream = client.CreateShellStream("terminal", 80, 24, 800, 600, 1024);
            stream.Expect(new Regex(@"rob?ot@"));
            // The root shell is opened for any identified board, but the rule edits only happen on
            // Raspberry boards.
            ShellSwithToRoot(LinuxPwd, stream);

            if(BoardType == BoardType.Raspberry) {
              // ################## PERFORM UDEV RULES CONFIG CHECK ########################

              log.Info("Updating udev rules for Raspberry..");

              var currentRules = new List<string>();
              // A listing error shows a message box and yields an empty list. Both files are then
              // touched, which for an existing file only updates its timestamp.
              var entries = ListDirectory("/etc/udev/rules.d");
              foreach(var entry in entries)
                currentRules.Add(entry.Name);

              // 50-phidget-usb.rules
              if(!currentRules.Contains("50-phidget-usb.rules")) {
                log.InfoFormat("File {0} does not exist. Creating..", "/etc/udev/rules.d/50-phidget-usb.rules");
                ShellExecuteCommand("touch /etc/udev/rules.d/50-phidget-usb.rules", stream, TimeSpan.FromSeconds(5));
              } else {
                log.InfoFormat("Udev Rule {0} already exists.", "50-phidget-usb.rules");
              }

              // C# \\\" becomes \" for the shell, which passes a literal quote to grep. The
              // pattern has no spaces, so it stays a single argument. A count of 0, or output that
              // does not parse, means the rule line is appended.
              var isSet_PhidgetRule = ShellExecuteCommand("cat /etc/udev/rules.d/50-phidget-usb.rules | grep -c SUBSYSTEM==\\\"usb\\\",ATTR{idVendor}=\\\"06c2\\\",ATTR{idProduct}==\\\"003f\\\",TAG+=\\\"uaccess\\\"", stream, TimeSpan.FromSeconds(5));
              bool ok;
              int numbConfig;
              ok = Int32.TryParse(isSet_PhidgetRule.Trim(), out numbConfig) && numbConfig > 0;
              if(!ok) {
                ShellExecuteCommand("echo SUBSYSTEM==\\\"usb\\\",ATTR{idVendor}=\\\"06c2\\\",ATTR{idProduct}==\\\"003f\\\",TAG+=\\\"uaccess\\\" >> /etc/udev/rules.d/50-phidget-usb.rules", stream, TimeSpan.FromSeconds(5));
                log.Info("echo SUBSYSTEM==\\\"usb\\\",ATTR{idVendor}=\\\"06c2\\\",ATTR{idProduct}==\\\"003f\\\",TAG+=\\\"uaccess\\\" >> /etc/udev/rules.d/50-phidget-usb.rules");
              } else {
                log.Info("Phidget rule already exists..");
              }

              // Same check and append as above, for the second product value.
              var isSet_PhidgetRule2 = ShellExecuteCommand("cat /etc/udev/rules.d/50-phidget-usb.rules | grep -c SUBSYSTEM==\\\"usb\\\",ATTR{idVendor}=\\\"06c2\\\",ATTR{idProduct}==\\\"0046\\\",TAG+=\\\"uaccess\\\"", stream, TimeSpan.FromSeconds(5));
              bool ok2;
              int numbConfig2;
              ok2 = Int32.TryParse(isSet_PhidgetRule2.Trim(), out numbConfig2) && numbConfig2 > 0;
              if(!ok2) {
                ShellExecuteCommand("echo SUBSYSTEM==\\\"usb\\\",ATTR{idVendor}=\\\"06c2\\\",ATTR{idProduct}==\\\"0046\\\",TAG+=\\\"uaccess\\\" >> /etc/udev/rules.d/50-phidget-usb.rules", stream, TimeSpan.FromSeconds(5));
                log.Info("echo SUBSYSTEM==\\\"usb\\\",ATTR{idVendor}=\\\"06c2\\\",ATTR{idProduct}==\\\"0046\\\",TAG+=\\\"uaccess\\\" >> /etc/udev/rules.d/50-phidget-usb.rules");
              } else {
                log.Info("Phidget rule already exists..");
              }

              // 99-usb-autocopy.rules
              if(!currentRules.Contains("99-usb-autocopy.rules")) {
                log.InfoFormat("File {0} does not exist. Creating..", "/etc/udev/rules.d/99-usb-autocopy.rules");
                ShellExecuteCommand("touch /etc/udev/rules.d/99-usb-autocopy.rules", stream, TimeSpan.FromSeconds(5));
              } else {
                log.InfoFormat("Udev Rule {0} already exists.", "99-usb-autocopy.rules");
              }

              var isSet_USBCopyRule = ShellExecuteCommand("cat /etc/udev/rules.d/99-usb-autocopy.rules | grep -c ACTION==\\\"add\\\",SUBSYSTEM==\\\"block\\\",KERNEL==\\\"sd[a-z][0-9]\\\",ENV{ID_BUS}==\\\"usb\\\",RUN+=\\\"/usr/local/bin/usb-autocopy.sh /dev/%k\\\"", stream, TimeSpan.FromSeconds(5));
              bool ok3;
              int numbConfig3;
              ok3 = Int32.TryParse(isSet_USBCopyRule.Trim(), out numbConfig3) && numbConfig3 > 0;
              if(!ok3) {
                ShellExecuteCommand("echo ACTION==\\\"add\\\",SUBSYSTEM==\\\"block\\\",KERNEL==\\\"sd[a-z][0-9]\\\",ENV{ID_BUS}==\\\"usb\\\",RUN+=\\\"/usr/local/bin/usb-autocopy.sh /dev/%k\\\" >> /etc/udev/rules.d/99-usb-autocopy.rules", stream, TimeSpan.FromSeconds(5));
                log.Info("echo ACTION==\\\"add\\\",SUBSYSTEM==\\\"block\\\",KERNEL==\\\"sd[a-z][0-9]\\\",ENV{ID_BUS}==\\\"usb\\\",RUN+=\\\"/usr/local/bin/usb-autocopy.sh /dev/%k");
                // Only the autocopy branch reloads udev, so its new rule applies without a reboot.
                ShellExecuteCommand("udevadm control --reload", stream, TimeSpan.FromSeconds(5));
              } else {
                log.Info("Copy USB Logs rule already exists..");
              }
            }
          }
        }
      } catch(Exception e) {
        log.ErrorFormat("Could not Update udev rules: {0}", e.Message);
      }
    }

    /// <summary>
    /// Logs the IPv4 addresses of the board's interfaces, in the background.
    /// </summary>
    public Task LogRemoteIPAddressesAsync() {
      // Runs on a thread-pool thread and returns at once; the returned Task ends after the log
      // entry is written.
      return Task.Run(() => {
        string output;
        // The awk program is single-quoted, so $2 and $4 reach awk instead of the shell. Each
        // output line is "interface address/prefix", and the lines are joined with ", " for the
        // log.
        if(ExecuteCommand("ip -o -4 addr show | awk '{print $2, $4}'", true, false, out output, TimeSpan.FromSeconds(5), 320))
          log.InfoFormat("IP addresses of the robot control at {0}: {1}", IpAddress, output.Replace("\r", "").Replace("\n", ", "));
        else
          log.ErrorFormat("Could not read the IP addresses of the robot control at {0}", IpAddress);
      });
    }

    /// <summary>
    /// Writes the board's file system buffers to its storage.
    /// </summary>
    public bool SyncFilesystem() {
      string output;
      return ExecuteCommand("sync", true, false, out output, TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Powers the board off; the command returns before the shutdown starts.
    /// </summary>
    public bool Shutdown() {
      log.InfoFormat("Shutting down the robot control at {0}", IpAddress);
      string output;
      // The sleep and the detached background start let the shell print its next prompt first, so
      // ExecuteCommand can return before the connection drops. This runs as root on Raspberry
      // boards.
      return ExecuteCommand("nohup sh -c 'sleep 1; shutdown -h now' >/dev/null 2>&1 &", false, true, out output, TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Restarts the board; the command returns before the reboot starts.
    /// </summary>
    public bool Reboot() {
      log.InfoFormat("Rebooting the robot control at {0}", IpAddress);
      string output;
      // Same detached start as Shutdown, with reboot instead.
      return ExecuteCommand("nohup sh -c 'sleep 1; reboot' >/dev/null 2>&1 &", false, true, out output, TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Stops the robot control software and starts the installed binary (LinuxControlDirConfig + "RobotControl") again, detached from the session.
    /// </summary>
    public bool RestartRobotControl() {
      log.InfoFormat("Restarting the robot control software at {0}", IpAddress);
      // killall -w waits until the old processes have exited. ';' lets the start proceed even when
      // nothing was running, and cd && starts only if the folder exists. setsid and nohup detach
      // the program so closing the SSH shell does not end it. stdin comes from /dev/null.
      string command = String.Format("killall -w RobotControl TinyCtrl; cd {0} && setsid nohup ./RobotControl >/dev/null 2>&1 < /dev/null &", ShellQuote(LinuxControlDirConfig));
      string output;
      // 15 seconds gives killall -w time to wait before the prompt returns.
      return ExecuteCommand(command, false, true, out output, TimeSpan.FromSeconds(15), 320);
    }

    /// <summary>
    /// The IPv4 address of the board's ethernet adapter with its prefix length ("192.168.3.11/24"); "" if it has none.
    /// </summary>
    public string GetEthernetAdapterInfo() {
      string ipAddress, macAddress;
      // The MAC address is dropped, and "" stands for both "no IPv4 address" and a failed query.
      GetEthernetAdapterInfo(out ipAddress, out macAddress);
      return ipAddress;
    }

    /// <summary>
    /// The IPv4 address with prefix length and the MAC address of the board's ethernet adapter; "" for what is not found.
    /// </summary>
    public bool GetEthernetAdapterInfo(out string ipAddress, out string macAddress) {
      ipAddress = "";
      macAddress = "";
      string output;
      // -o puts each address or link on one line, so "inet address/prefix" and "link/ether mac"
      // can be matched directly. Only the first inet match is used.
      if(!ExecuteCommand("ip -o -4 addr show dev " + EthernetInterface + "; ip -o link show dev " + EthernetInterface, true, false, out output, TimeSpan.FromSeconds(5), 320)) {
        log.Error("Could not read the ethernet adapter of the robot control");
        return false;
      }
      Match ip = Regex.Match(output, @"inet (\S+)");
      Match mac = Regex.Match(output, @"link/ether (\S+)");
      if(ip.Success)
        ipAddress = ip.Groups[1].Value;
      if(mac.Success)
        macAddress = mac.Groups[1].Value;
      // A MAC address found without an IPv4 address still returns false, with macAddress filled.
      return ip.Success;
    }

    /// <summary>
    /// The live state of the WiFi interface as iwconfig reports it; enabled is true for a running access point or a client associated with one.
    /// </summary>
    public bool iwconfig(out WiFiModeIwconfig mode, out bool enabled, out double linkQuality, out double bitrate) {
      string ssid;
      // The SSID is read but not returned.
      return iwconfigCYVIREL(out mode, out enabled, out linkQuality, out bitrate, out ssid);
    }

    /// <summary>
    /// The live WiFi state with the same values the controller reports as WiFiStatus: mode, enabled (connected),
    /// link quality (0..1), bit rate (bit/s) and SSID.
    /// </summary>
    public bool iwconfigCYVIREL(out WiFiModeIwconfig mode, out bool enabled, out double linkQuality, out double bitrate, out string ssid) {
      mode = WiFiModeIwconfig.Unknown;
      enabled = false;
      linkQuality = 0.0;
      bitrate = 0.0;
      ssid = "";
      string output;
      // Run with sudo on Raspberry boards. Output without "IEEE 802.11" means the interface is
      // missing or not wireless, and that output is logged.
      if(!ExecuteCommand("iwconfig " + WiFiInterface, true, true, out output, TimeSpan.FromSeconds(5), 320) || !output.Contains("IEEE 802.11")) {
        log.ErrorFormat("Could not read the WiFi state of the robot control: {0}", output);
        return false;
      }

      Match m = Regex.Match(output, @"Mode:(\S+)");
      string modeText = m.Success ? m.Groups[1].Value : "";
      // Tx-Power=off wins over the reported mode. Modes other than Master and Managed stay
      // Unknown.
      if(output.Contains("Tx-Power=off"))
        mode = WiFiModeIwconfig.Disabled;
      else if(modeText == "Master")
        mode = WiFiModeIwconfig.Master;
      else if(modeText == "Managed")
        mode = WiFiModeIwconfig.Managed;

      // Without Singleline the match stays on one line. The greedy .* runs to the last quote on
      // that line, so an SSID containing quotes is kept whole.
      m = Regex.Match(output, "ESSID:\"(.*)\"");
      if(m.Success)
        ssid = m.Groups[1].Value;
      // An access point counts as enabled while running. A client counts only when iwconfig does
      // not report Not-Associated.
      enabled = mode == WiFiModeIwconfig.Master || (mode == WiFiModeIwconfig.Managed && !output.Contains("Not-Associated"));

      m = Regex.Match(output, @"Link Quality[=:](\d+)/(\d+)");
      // A zero denominator is skipped so no division by zero happens. "Link Quality=35/70" gives
      // 0.5.
      if(m.Success && Int32.Parse(m.Groups[2].Value) > 0)
        linkQuality = Double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) / Double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
      m = Regex.Match(output, @"Bit Rate[=:]([\d.]+) ?([kMG]?)b/s");
      if(m.Success) {
        bitrate = Double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        // "Bit Rate=72.2 Mb/s" gives 72.2 × 1e6 = 72,200,000 bit/s. Without a k, M or G prefix the
        // number is already in bit/s.
        switch(m.Groups[2].Value) {
          case "k": bitrate *= 1e3; break;
          case "M": bitrate *= 1e6; break;
          case "G": bitrate *= 1e9; break;
        }
      }
      return true;
    }

    /// <summary>
    /// The WiFi configuration made here (NetworkManager profile RobotControl-WiFi): its mode, SSID, static address (without prefix)
    /// and router; no profile is Disabled. blocked: the radio is blocked (rfkill); moduleNotLoaded: the board has no WiFi
    /// interface (driver not loaded). NotAvailable with errorMsg when the board cannot be asked or has no NetworkManager.
    /// </summary>
    public WiFiMode DetectWiFiMode(out string ssid, out string staticIPAddress, out string staticRouterIP, out bool blocked, out bool moduleNotLoaded, out string errorMsg) {
      ssid = "";
      staticIPAddress = "";
      staticRouterIP = "";
      blocked = false;
      moduleNotLoaded = false;
      errorMsg = "";

      string output;
      // command -v prints the path of nmcli when it exists and nothing otherwise. A false return
      // here can only mean the SSH command failed.
      if(!ExecuteCommand("command -v nmcli", true, false, out output, TimeSpan.FromSeconds(5))) {
        errorMsg = "Could not connect to the robot control via SSH";
        return WiFiMode.NotAvailable;
      }
      if(!output.Contains("nmcli")) {
        errorMsg = "NetworkManager (nmcli) is not installed on the robot control";
        return WiFiMode.NotAvailable;
      }

      ExecuteCommand("ls /sys/class/net", true, false, out output, TimeSpan.FromSeconds(5), 320);
      // \b boundaries keep the match to the whole interface name, so a listing with only "wlan01"
      // does not count as wlan0. A failed ls leaves output empty and reports the module as not
      // loaded.
      moduleNotLoaded = !Regex.IsMatch(output, @"\b" + WiFiInterface + @"\b");
      ExecuteCommand("rfkill list wifi", true, true, out output, TimeSpan.FromSeconds(5), 320);
      // rfkill prints separate "Soft blocked" and "Hard blocked" lines, and either being "yes"
      // sets blocked.
      blocked = output.Contains("blocked: yes");

      // -t with multiline mode prints one "field:value" line per field. A missing profile prints
      // no fields, which leads to Disabled below.
      ExecuteCommand("nmcli -t -m multiline -f 802-11-wireless.mode,802-11-wireless.ssid,ipv4.addresses,ipv4.gateway connection show " + WiFiConnection,
        true, true, out output, TimeSpan.FromSeconds(5), 320);
      Dictionary<string, string> values = new Dictionary<string, string>();
      foreach(string line in output.Split('\n')) {
        // Splits at the first colon, since the field names contain none. Lines without a field
        // name are skipped.
        int idx = line.IndexOf(':');
        if(idx > 0)
          values[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim().Replace("\\:", ":").Replace("\\\\", "\\");
      }
      string wifiMode;
      if(!values.TryGetValue("802-11-wireless.mode", out wifiMode))
        return WiFiMode.Disabled;

      string value;
      if(values.TryGetValue("802-11-wireless.ssid", out value))
        ssid = value;
      if(values.TryGetValue("ipv4.addresses", out value))
        staticIPAddress = value.Split(',')[0].Split('/')[0].Trim();
      // "--" is how nmcli shows an unset field, so it is left as "".
      if(values.TryGetValue("ipv4.gateway", out value) && value != "--")
        staticRouterIP = value;

      switch(wifiMode) {
        case "ap":
          return WiFiMode.AccessPoint;
        case "infrastructure":
          return WiFiMode.Infrastructure;
        // Modes other than ap and infrastructure, such as adhoc, are reported as Unknown.
        default:
          return WiFiMode.Unknown;
      }
    }

    /// <summary>
    /// Removes the WiFi configuration made here (the RobotControl-WiFi profile).
    /// </summary>
    public bool ConfigureWiFiDisable(bool flagSilent = false) {
      if(!flagSilent)
        log.Info("Disabling WiFi on the robot control");
      string output;
      // Runs as root on Raspberry boards. The wide terminal keeps nmcli's reply on one line.
      return ExecuteCommand("nmcli connection delete " + WiFiConnection, true, true, out output, TimeSpan.FromSeconds(15), 1024);
    }

    /// <summary>
    /// Configures WiFi as access point ssid with WPA2 password and the board's address ipAddress (/24 unless a prefix is given),
    /// handing out addresses to clients.
    /// </summary>
    public bool ConfigureWiFiAccessPoint(string ssid, string password, string ipAddress, bool flagSilent = false) {
      if(!flagSilent)
        log.InfoFormat("Configuring WiFi access point '{0}' with address {1} on the robot control", ssid, ipAddress);
      // Band bg is 2.4 GHz. ipv4.method shared makes NetworkManager serve addresses to clients on
      // this interface.
      string settings = "802-11-wireless.mode ap 802-11-wireless.band bg ipv4.method shared ipv4.addresses " + ShellQuote(WithPrefix(ipAddress));
      return ConfigureWiFi(ssid, password, settings);
    }

    /// <summary>
    /// Configures WiFi as client of network ssid; with ipAddress a static address (/24 unless a prefix is given) and, if given,
    /// the router routerIpAddress, otherwise an address by DHCP.
    /// </summary>
    public bool ConfigureWiFiInfrastructure(string ssid, string password, string ipAddress, string routerIpAddress, bool flagSilent = false) {
      if(!flagSilent)
        log.InfoFormat("Configuring WiFi client of '{0}' with address '{1}' and router '{2}' on the robot control", ssid, ipAddress, routerIpAddress);
      string settings = "802-11-wireless.mode infrastructure ";
      // An empty or null address switches to DHCP, and routerIpAddress is then ignored.
      if(string.IsNullOrEmpty(ipAddress))
        settings += "ipv4.method auto";
      else
        settings += "ipv4.method manual ipv4.addresses " + ShellQuote(WithPrefix(ipAddress));
      // A gateway is written only together with a static address.
      if(!string.IsNullOrEmpty(ipAddress) && !string.IsNullOrEmpty(routerIpAddress))
        settings += " ipv4.gateway " + ShellQuote(routerIpAddress);
      return ConfigureWiFi(ssid, password, settings);
    }

    /// <summary>
    /// Lifts a software block of the WiFi radio.
    /// </summary>
    public bool UnblockWiFi(bool flagSilent = false) {
      if(!flagSilent)
        log.Info("Unblocking WiFi on the robot control");
      string output;
      return ExecuteCommand("rfkill unblock wifi", true, true, out output, TimeSpan.FromSeconds(5));
    }

    private static string WithPrefix(string ipAddress) {
      // An address without '/' gets "/24" appended; one that already has a prefix, such as "/16",
      // is kept as given.
      return ipAddress.Contains("/") ? ipAddress : ipAddress + "/24";
    }

    /// <summary>
    /// Replaces the WiFi profile by one for ssid with WPA2 password and the given mode and address settings; the command is
    /// not logged, as it holds the password.
    /// </summary>
    private bool ConfigureWiFi(string ssid, string password, string settings) {
      // The old profile is deleted first, with its output discarded. ';' lets the add run even
      // when no profile existed. settings is inserted unquoted because it already holds quoted
      // parts. autoconnect yes brings the profile up again after a reboot.
      string command = String.Format("nmcli connection delete {0} >/dev/null 2>&1; nmcli connection add type wifi ifname {1} con-name {0} autoconnect yes ssid {2} {3} wifi-sec.key-mgmt wpa-psk wifi-sec.psk {4}",
        WiFiConnection, WiFiInterface, ShellQuote(ssid), settings, ShellQuote(password));
      string output;
      // Because ExecuteCommand's true only means the command was sent, nmcli's "Error" text in the
      // output is what marks a failed add.
      if(!ExecuteCommand(command, true, true, out output, TimeSpan.FromSeconds(15), 1024) || output.Contains("Error")) {
        log.ErrorFormat("Could not configure WiFi on the robot control: {0}", output);
        return false;
      }
      return true;
    }
  }
}
