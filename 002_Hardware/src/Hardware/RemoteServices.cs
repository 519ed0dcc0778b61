using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Net.NetworkInformation;

using Renci.SshNet;
using log4net;

namespace RobotControl.Hardware {
  public class RemoteServices {
    public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    public string IpAddress = "192.168.3.11";
    private string LinuxUser = "";
    private string LinuxPwd = "";
    private static readonly string[] users = { "root", "robot" };
    private static readonly string[] passwords = { "", "ROBOT_PASSWORD_PLACEHOLDER" };
    public BoardType BoardType = BoardType.NotConnected;
    private static readonly Regex ShellExecuteRegexExpect = new Regex(@"\n.*[$#]", RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex ShellExecuteRegexCommandOutput = new Regex(@"[^\n]*\n(.*)\n[^\n]*[$#]", RegexOptions.Compiled | RegexOptions.Singleline);

    private ConnectionInfo SshConnectionInfo = null;
    public RemoteServices() {
    }
    public string HomeDir {
      get {
        return "/home/" + LinuxUser + "/";
      }
    }
    public bool NeedsSudo {
      get {
        return BoardType == BoardType.Raspberry;
      }
    }

    private static string ShellQuote(string value) {
      return "'" + (value ?? "").Replace("'", "'\\''") + "'";
    }

    public bool Ping(bool flagStatusBox) {
      bool ret = false;
      string sLog = "Ping for robot control on IP ";
      sLog += this.IpAddress;

      Ping pinger = new Ping();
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
        MessageBox.Show(sMessage);
      }
      return ret;
    }

    public bool ExecuteCommand(string command, bool flagSilent, bool sudo, out string output, TimeSpan timeout) {
      output = "";
      bool isRaspberry = BoardType == BoardType.Raspberry;
      sudo &= isRaspberry;
      try {
        using(SshClient client = new SshClient(SshConnectionInfo)) {
          client.Connect();
          if(client.IsConnected) {
            if(!flagSilent) {
              log.InfoFormat("Executing command: {0}", command);
            }
            ShellStream stream = client.CreateShellStream("terminal", 80, 24, 800, 600, 1024);
            stream.Expect(new Regex(@"rob?ot@"));
            if(sudo)
              ShellSwithToRoot(LinuxPwd, stream);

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
      stream.Flush();
      stream.WriteLine(command);
      string result = stream.Expect(ShellExecuteRegexExpect, timeout);
      if(result == null || result.Length == 0)
        return "";

      Match m = ShellExecuteRegexCommandOutput.Match(result);
      if(m.Groups.Count < 2 || !m.Groups[1].Success) {
        return "";
      }
      string ret = m.Groups[1].Value;
      ret = ret.Trim(new[] { ' ', '\t', '\r' });
      return ret;
    }

    private void ShellSwithToRoot(string password, ShellStream stream) {
      if(BoardType != BoardType.Raspberry || LinuxUser == "root")
        return;
      string combinedOutput = stream.Expect(new Regex(@"[$>]"));
      stream.WriteLine("sudo su");
      combinedOutput = stream.Expect(new Regex(@"([$#>:])"));
      if(combinedOutput.Contains(": ")) {
        stream.WriteLine(password);
        combinedOutput = stream.Expect(new Regex(@"[$#>]"));
      }
    }

    public bool CompressTar(string folder, string tarFile, bool flagSilent) {
      string command = "tar -c " + ShellQuote(folder) + " -zf " + ShellQuote(tarFile);
      string resultString;
      try {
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
      if(!force)
        command = "killall RobotControl TinyCtrl";
      else
        command = "killall -9 RobotControl TinyCtrl";
      string resultString;
      try {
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

    public bool UploadFileToRemoteServer(string source, string target, bool flagSilent, bool sudo, bool allowOverwrite = true) {
      if(!File.Exists(source)) {
        string s = "Cannot upload file, file not found not found: " + source;
        throw new Exception(s);
      }

      sudo = sudo && NeedsSudo;
      string uploadTarget = "";
      try {
        uploadTarget = target;
        if(sudo)
          uploadTarget = HomeDir + Guid.NewGuid().ToString(); // when using sudo: upload somewhere in the user's home directory, then copy

        using(SftpClient client = new SftpClient(SshConnectionInfo)) {
          client.Connect();
          if(client.IsConnected) {
            if(!allowOverwrite && client.Exists(target)) {
              log.InfoFormat("File {0} exists, skipping it", target);
              return false;
            }
            if(!client.Exists(HomeDir))
              throw new Exception("Could not find home directory");

            using(FileStream fs = new FileStream(source, FileMode.Open)) {
              client.UploadFile(fs, uploadTarget);
            }
          } else {
            throw new Exception("Could not connect via SSH");
          }
        }

        // when using sudo: move the file from the home dir to the target
        if(sudo) {
          string command = String.Format("mv {0} {1}", ShellQuote(uploadTarget), ShellQuote(target));
          string output;
          if(!ExecuteCommand(command, flagSilent, sudo, out output, TimeSpan.FromSeconds(1))) {
            log.Error("Failed to copy file with root permissions:");
            log.Error(output);
          }
        }

        if(!flagSilent) {
          log.InfoFormat("Binary file {0} uploaded to remote system {1}", source, target);
        }
        return true;
      } catch(Exception e) {
        log.ErrorFormat("Could not upload binary file {0} to remote system {1}: {2}", source, uploadTarget, e.Message);
      }
      return false;
    }

    public bool DownloadFileFromeRemoteServer(string source, string target, bool flagSilent, bool bCheckSource = true) {
      bool retVal = false;
      try {
        using(SftpClient client = new SftpClient(SshConnectionInfo)) {
          client.Connect();
          if(client.IsConnected) {
            if(!client.Exists(HomeDir))
              throw new Exception("Could not find home directory");

            if(client.Exists(source)) {
              target = Path.Combine(target, Path.GetFileName(source));
              using(FileStream fs = new FileStream(target, FileMode.Create)) {
                client.DownloadFile(source, fs);
              }
            } else {
              throw new Exception("File does not exist");
            }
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

    public bool OpenFileInEditor(string target, bool flagSilent) {
      try {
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
      BoardType = BoardType.NotConnected;
      for(int idx = 0; idx < users.Length; ++idx) {
        ConnectionInfo connInfo = new PasswordConnectionInfo(IpAddress, users[idx], passwords[idx]);
        BoardType board = IdentifyBoard(connInfo);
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

    private BoardType IdentifyBoard(ConnectionInfo connInfo) {
      BoardType type = BoardType.NotConnected;
      try {
        using(SftpClient client = new SftpClient(connInfo)) {
          client.Connect();
          if(client.IsConnected) {
            type = BoardType.Unknown;
            string[] issue = client.ReadAllLines("/etc/issue");
            foreach(var line in issue) {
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
              createCommandOutput = createCommandOutput.Split('\n')[1];
              availableMemory = Int32.Parse(createCommandOutput);
            } else {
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
            foreach(var file in client.ListDirectory(HomeDir)) {
              if(file.IsRegularFile && file.Name.StartsWith("RobotControl_20") &&
                (file.Name.EndsWith(".tar.gz") || file.Name.EndsWith(".tar"))) {
                string fileName = Path.Combine(targetDir, file.Name);
                log.Info("Copying " + file.FullName + " to " + fileName);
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
        ExecuteCommand("/home/robot/RobotControl/EmbeddedConfigurator -v", true, false, out output, TimeSpan.FromSeconds(1));
        var idx = output.IndexOf("Version");
        if(idx > -1) {
          char[] splittingChars = new char[] { ' ', '.', '\n' };
          var tokens = output.Substring(idx).Split(splittingChars, StringSplitOptions.RemoveEmptyEntries);
          bool ok1 = Int32.TryParse(tokens[1], out major);
          bool ok2 = Int32.TryParse(tokens[2], out minor);
          if(!ok1 || !ok2) {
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
        Regex re = new Regex(@"^\s*(\d+)[^:]*:\d{2}:\d{2}\s+(.+)$", RegexOptions.Multiline | RegexOptions.Compiled);
        foreach(Match match in re.Matches(output)) {
          if(match.Groups.Count < 3)
            continue;
          string pidString = match.Groups[1].Value;
          string name = match.Groups[2].Value;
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
        string logEntry = $"{DateTime.Now.ToString("R")} - {message}";
        string output;
        ExecuteCommand($"echo {ShellQuote(logEntry)} | cat {updateLogPath} - | tail -n 1000 > {updateLogPath}.tmp && mv {updateLogPath}.tmp {updateLogPath} && sync", true, true, out output, TimeSpan.FromSeconds(2));
      } catch(Exception e) {
        log.ErrorFormat("Failed to write to update log: {0}", e.Message);
      }
    }

    public void EnableSound() {
      log.Info("Checking sound interface...");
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
            ShellSwithToRoot(LinuxPwd, stream);

            // ################## PERFORM BOOT.CONFIG FILE CHECK ########################
            string configBootCheck = ShellExecuteCommand("cat /boot/config.txt | grep -c -E \"^dtparam=audio=on\"", stream, TimeSpan.FromSeconds(5));
            bool ok;
            int numConfigs;
            ok = Int32.TryParse(configBootCheck.Trim(), out numConfigs) && numConfigs > 0;
            if(ok) {
              log.Info("Boot configuration already configured");
            } else {
              log.Info("Configuring boot configuration...");
              ShellExecuteCommand("mount -o remount,rw /dev/mmcblk0p1 /boot", stream, TimeSpan.FromSeconds(5));
              var nonConfigBootCheck = ShellExecuteCommand("cat /boot/config.txt | grep -c -E \"^#?dtparam=audio=\"", stream, TimeSpan.FromSeconds(5));
              bool ok2;
              int numEntries;
              ok2 = Int32.TryParse(nonConfigBootCheck.Trim(), out numEntries) && numEntries > 0;
              if(ok2) {
                ShellExecuteCommand("cat /boot/config.txt | sed \"s/.*dtparam=audio=.*$/dtparam=audio=on/g\" >> /tmp/bootConfig.txt", stream, TimeSpan.FromSeconds(5));
                ShellExecuteCommand("mv /tmp/bootConfig.txt /boot/config.txt", stream, TimeSpan.FromSeconds(5));
              } else {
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
            ShellSwithToRoot(LinuxPwd, stream);

            if(BoardType == BoardType.Raspberry) {
              // ################## PERFORM UDEV RULES CONFIG CHECK ########################

              log.Info("Updating udev rules for Raspberry..");

              var currentRules = new List<string>();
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
  }
}
