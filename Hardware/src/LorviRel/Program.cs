/*
 * Reads the command-line flags, applies the chosen branding and then runs the Form1 window with
 * the expert, install and configuration settings. Flags may use one or two dashes. An unknown
 * flag, or both branding flags together, shows a message box and returns without opening the form.
 * -help prints to the console borrowed from the parent process and exits with code 0.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Reflection;
using log4net.Config;
using log4net;

namespace LorviRel
{
    static class Program
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The value -1 makes AttachConsole join the parent process console, so the Console output
        /// of PrintHelp appears in the shell that started the program.
        /// </summary>
        private const Int32 ATTACH_PARENT_PROCESS = -1;
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try { AttachConsole(ATTACH_PARENT_PROCESS); } catch (EntryPointNotFoundException) { } // Mono has no kernel32 console API

            bool belbefen = false, talsania = false, expert = false, install = false;
            String config = "";

            for (int i = 0; i < args.Length; i++)
            {
                // Every "--" becomes "-", so "--install" and "-install" both match.
                var arg = args[i].Replace("--", "-");
                if (arg.Equals("-belbefen"))
                {
                    belbefen = true;
                }
                else if (arg.Equals("-talsania"))
                {
                    talsania = true;
                }
                else if (arg.Equals("-expert"))
                {
                    expert = true;
                    log.Info("Commandline: Enabling expert mode (no backup requirement)");
                }
                else if (arg.Equals("-install"))
                {
                    install = true;
                    // The next argument counts as the configuration only if it does not start with
                    // "-", and i++ keeps it from being parsed as a flag. For example, "-install
                    // 24V\REBEL\REBEL-6DOF-02.zip" sets config, while "-install -expert" leaves
                    // config empty and still enables expert mode.
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                    {
                        config = args[i + 1];
                        i++;
                        log.InfoFormat("Commandline: Enabling automatic complete update with configuration \"{0}\"", config);
                    }
                    else
                    {
                        log.Info("Commandline: Enabling automatic binary only update");
                    }
                    // The exit code starts at -1 in install mode, so the process reports failure
                    // unless later code sets it to something else.
                    Environment.ExitCode = -1;
                }
                else if (arg.Equals("-help"))
                {
                    PrintHelp();
                    // Exit stops the process at once, so arguments after -help are never checked
                    // and no window opens.
                    Environment.Exit(0);
                }
                else
                {
                    MessageBox.Show("ERROR: Invalid parameter: " + arg);
                    return;
                }
            }
            // If neither flag is given, SetBranding is not called and BrandingInfo keeps its
            // current setting.
            if (belbefen & talsania)
            {
                MessageBox.Show("ERROR: Too many branding flags");
                return;
            }
            else if (belbefen)
            {
                RobotControl_Updater.BrandingInfo.Instance.SetBranding(RobotControl_Updater.Brand.BELBEFEN);
            }
            else if (talsania)
            {
                RobotControl_Updater.BrandingInfo.Instance.SetBranding(RobotControl_Updater.Brand.TALSANIA);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Run blocks until the form closes.
            Application.Run(new Form1(expert, install, config));
        }

        private static void PrintHelp()
        {
            Console.WriteLine("ZenreNex " + Form1.version);
            Console.WriteLine("");

            Console.WriteLine("Commandline parameters:");
            Console.WriteLine("-belbefen\t\t\t\tUse BELBEFEN branding (default)");
            Console.WriteLine("-talsania\t\t\t\tUse talsania branding");
            Console.WriteLine("-expert\t\t\t\tExpert mode, removes backup requirement");
            Console.WriteLine("-install\t\t\tInstalls the robot control binary automatically");
            Console.WriteLine("-install <configuration>\tInstalls the robot control binary and configuration automatically. <configuration> must be a configuration relative to the \"Data\\Configurations\\\" path, e.g. \"24V\\REBEL\\REBEL-6DOF-02.zip\". In this mode -1 is returned on error and 0 on success. Use -expert to skip update creation.");
            Console.WriteLine("-help\t\t\t\tPrints this help text");
        }
    }
}
