using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using RobotControl.Hardware;
using RobotControl_Updater;

[assembly: log4net.Config.XmlConfigurator]

namespace LorviRel
{
    /// <summary>
    /// The updater's window: installs the robot-control binary, and a configuration if one is given, onto the robot board.
    /// With -install it runs unattended and closes with exit code 0 on success and -1 on failure.
    /// </summary>
    public class Form1 : Form
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public static readonly string version = "1.0.0";

        private readonly bool expert;
        private readonly string config;
        private readonly TextBox tbAddress = new TextBox { Left = 10, Top = 10, Width = 200 };
        private readonly Button bInstall = new Button { Left = 220, Top = 8, Width = 100, Text = "Install" };
        private readonly Label lResult = new Label { Left = 10, Top = 40, Width = 310, Height = 60 };

        public Form1(bool expert, bool install, string config)
        {
            this.expert = expert;
            this.config = config;
            Text = BrandingInfo.Instance.Brand + " Updater " + version;
            Width = 350;
            Height = 150;
            tbAddress.Text = ConfigurationManager.AppSettings["BoardAddress"] ?? new RemoteServices().IpAddress;
            bInstall.Click += (sender, e) => lResult.Text = Install() ? "Installation successful" : "Installation failed: " + lResult.Text;
            Controls.AddRange(new Control[] { tbAddress, bInstall, lResult });
            if (install)
            {
                Shown += (sender, e) =>
                {
                    Environment.ExitCode = Install() ? 0 : -1;
                    Close();
                };
            }
        }

        private bool Fail(string message)
        {
            log.Error(message);
            lResult.Text = message;
            return false;
        }

        private bool Install()
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string binary = Path.Combine(appDir, ConfigurationManager.AppSettings["RobotControlBinary"] ?? "RobotControl");
            string configFile = config == "" ? "" : Path.Combine(appDir, "Data", "Configurations", config.Replace('\\', Path.DirectorySeparatorChar));
            if (!File.Exists(binary))
                return Fail("Robot control binary not found: " + binary);
            if (configFile != "" && !File.Exists(configFile))
                return Fail("Configuration not found: " + configFile);

            var remote = new RemoteServices { IpAddress = tbAddress.Text.Trim() };
            if (!remote.IdentifyBoard())
                return Fail("Could not connect to the robot board at " + remote.IpAddress);

            string installDir = remote.HomeDir + "RobotControl";
            if (!expert && remote.CheckRemoteFileExists(installDir) &&
                !remote.CompressTar("RobotControl", "RobotControl_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".tar.gz", false))
                return Fail("Could not back up the current installation");

            remote.KillAllRobotControl(false, true);
            remote.CreatePath(installDir, true);
            if (!remote.UploadFileToRemoteServer(binary, installDir + "/RobotControl", false, true) ||
                !remote.SetExecutable(installDir + "/RobotControl", false, true))
                return Fail("Could not install the robot control binary");

            if (configFile != "")
            {
                string remoteZip = remote.HomeDir + Path.GetFileName(configFile);
                if (!remote.UploadFileToRemoteServer(configFile, remoteZip, false, true) || !remote.Extract(remoteZip, false))
                    return Fail("Could not install the configuration " + config);
            }

            remote.WriteUpdateLog("Robot control updated by updater " + version + (config == "" ? "" : " with configuration " + config));
            log.Info("Installation successful");
            return true;
        }
    }
}
