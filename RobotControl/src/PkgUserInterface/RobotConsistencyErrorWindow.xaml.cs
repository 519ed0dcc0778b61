/*
 * Shows a modal dialog that compares the connected robot's configuration with the configuration
 * stored in a program, in two columns with differing rows highlighted. ConfigurationSet holds the
 * robot name, type, gripper and velocity setting, and its Equals compares the type only by its
 * last path segment. The constructor fills both columns, strips the programs base directory from
 * the filename shown, and then colours the rows. Show can be called from any thread; it runs the
 * dialog on the main window's dispatcher and returns true when the user pressed Yes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for RobotConsistencyErrorWindow.xaml
    /// </summary>
    public partial class RobotConsistencyErrorWindow : Window
    {
        /// <summary>
        /// The constructor turns null strings into "", so comparisons and Split never see null;
        /// m_velocitySetting, unlike the others, stays writable after construction.
        /// </summary>
        public class ConfigurationSet : IEquatable<ConfigurationSet>
        {
            readonly public string m_robotName;
            readonly public string m_robotType;
            readonly public string m_gripperType;
            public VelocitySetting m_velocitySetting;

            public ConfigurationSet(string robotName, string robotType, string gripperType, VelocitySetting velocitySetting)
            {
                m_robotName = robotName != null ? robotName : "";
                m_robotType = robotType != null ? robotType : "";
                m_gripperType = gripperType != null ? gripperType : "";
                m_velocitySetting = velocitySetting;
            }

            /// <summary>
            /// The robot type is compared only by the text after the last '\' or '/', so
            /// "Robots\Arm.xml" equals "Arm.xml". When ignoreVelocitySetting is true, a difference
            /// in velocity is accepted. An empty type splits into one empty element, so the index
            /// Length - 1 is always valid.
            /// </summary>
            public bool Equals(ConfigurationSet other, bool ignoreVelocitySetting)
            {
                if (other == null)
                    return false;

                // Project stores the relative path of the robot.
                var projectRobotTypeParts = other.m_robotType.Split('\\', '/');
                var currentRobotTypeParts = this.m_robotType.Split('\\', '/');

                var projectRobotTypeFilename = projectRobotTypeParts[projectRobotTypeParts.Length - 1];
                var currentRobotTypeFilename = currentRobotTypeParts[currentRobotTypeParts.Length - 1];

                return (this.m_robotName == other.m_robotName &&
                        currentRobotTypeFilename == projectRobotTypeFilename &&
                        this.m_gripperType == other.m_gripperType &&
                        (this.m_velocitySetting == other.m_velocitySetting || ignoreVelocitySetting));
            }

            /// <summary>
            /// Implements IEquatable, and this overload always includes the velocity setting in the
            /// comparison.
            /// </summary>
            public bool Equals(ConfigurationSet other)
            {
                return Equals(other, false);
            }
        }

        /// <summary>
        /// This holds the connected robot's values, shown in the left column; m_program holds the
        /// program's values, shown in the right column.
        /// </summary>
        private readonly ConfigurationSet m_robot;
        private readonly ConfigurationSet m_program;
        private readonly string m_Filename;

        #region private methods

        /// <summary>
        /// Each row pair is painted with a danger or normal foreground brush, applied as a resource
        /// reference so that a later change to the brush resource reaches both text blocks. The
        /// robot type is compared here as the full string, not by its last segment as in Equals, so
        /// two paths that differ only in their directory are still highlighted.
        /// </summary>
        private void UpdateColors()
        {
            if (m_robot.m_robotName != m_program.m_robotName)
            {
                Robot_Name.SetResourceReference(Control.ForegroundProperty, "IRC.Brushes.SignalDanger");
                Program_Name.SetResourceReference(Control.ForegroundProperty, "IRC.Brushes.SignalDanger");
            }
            else
            {
                Robot_Name.SetResourceReference(Control.ForegroundProperty, "IRC.Brushes.Foreground");
                Program_Name.SetResourceReference(Control.ForegroundProperty, "IRC.Brushes.Foreground");
            }

            if (m_robot.m_robotType != m_program.m_robotType)
            {
                Robot_Type.SetResourceReference(Control.ForegroundProperty, "IRC.Brushes.SignalDanger");
                Program_Type.SetResourceReference(Control.ForegroundProperty, "IRC.Brushes.SignalDanger");
            }
            else
            {
                Robot_Type.SetResourceReference(Control.ForegroundProperty, "IRC.Brushes.Foreground");
                Program_Type.SetResourceReference(Control.ForegroundProperty, "IRC.Brushes.Foreground");
            }

            if (m_robot.m_gripperType != m_program.m_gripperType)
            {
                Robot_Gripper.SetResourceReference(Control.ForegroundProperty, "IRC.Brushes.SignalDanger");
                Program_Gripper.SetResourceReference(Control.ForegroundProperty, "IRC.Brushes.SignalDanger");
            }
            else
            {
                Robot_Gripper.SetResourceReference(Control.ForegroundProperty, "IRC.Brushes.Foreground");
                Program_Gripper.SetResourceReference(Control.ForegroundProperty, "IRC.Brushes.Foreground");
            }

            // The velocity rows are highlighted only when the values differ and are not both at or
            // below zero as int: 0 against -1 counts as a match, while 0 against a positive value
            // is flagged.
            if (m_robot.m_velocitySetting != m_program.m_velocitySetting
                && !((int)m_robot.m_velocitySetting <= 0 && (int)m_program.m_velocitySetting <= 0))
            {
                Robot_VelocitySetting.SetResourceReference(Control.ForegroundProperty, "IRC.Brushes.SignalDanger");
                Program_VelocitySetting.SetResourceReference(Control.ForegroundProperty, "IRC.Brushes.SignalDanger");
            }
            else
            {
                Robot_VelocitySetting.SetResourceReference(Control.ForegroundProperty, "IRC.Brushes.Foreground");
                Program_VelocitySetting.SetResourceReference(Control.ForegroundProperty, "IRC.Brushes.Foreground");
            }
        }

        #endregion


        #region public and override methods

        /// <summary>
        /// Requires non-null robot and program. The filename must start with ProgramsBaseDir
        /// followed by one separator, e.g. base "B" and "B\Sub\X.prog" shows "Sub\X.prog"; a
        /// filename shorter than the base plus one character makes Substring throw.
        /// </summary>
        public RobotConsistencyErrorWindow(ConfigurationSet robot, ConfigurationSet program, string filename)
        {
            InitializeComponent();

            m_robot = robot;
            m_program = program;
            m_Filename = filename;

            // Robot
            Robot_Name.Text = m_robot.m_robotName;
            Robot_Type.Text = m_robot.m_robotType;
            Robot_Gripper.Text = m_robot.m_gripperType;
            Robot_VelocitySetting.Text = VelocitySettingToString(m_robot.m_velocitySetting);

            // Project
            Program_Name.Text = m_program.m_robotName;
            Program_Type.Text = m_program.m_robotType;
            Program_Gripper.Text = m_program.m_gripperType;
            Program_VelocitySetting.Text = VelocitySettingToString(m_program.m_velocitySetting);

            var programsBaseDir = DataTypes.PathSingleton.Instance.ProgramsBaseDir;
            ProgramFilename.Text = m_Filename.Substring(programsBaseDir.Length + 1);

            UpdateColors();
        }

        /// <summary>
        /// Any value other than the two voltage settings is shown as empty text.
        /// </summary>
        private static string VelocitySettingToString(VelocitySetting velocitySetting)
        {
            switch (velocitySetting)
            {
                case VelocitySetting.Voltage24V:
                    return App.LoadString("RobotStatusCtrl24V");

                case VelocitySetting.Voltage48V:
                    return App.LoadString("RobotStatusCtrl48V");

                default:
                    return "";
            }
        }

        /// <summary>
        /// Yes stores false and No stores true, and InvokeShow inverts this, so Show returns true
        /// for Yes and false for No.
        /// </summary>
        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        /// <summary>
        /// Setting Owner makes the dialog modal to the main window and lets CenterOwner place it
        /// over that window; only a DialogResult of false yields true.
        /// </summary>
        private static Boolean InvokeShow(ConfigurationSet robot, ConfigurationSet program, string filename)
        {
            var owner = MainWindow.Instance;

            bool? result = new RobotConsistencyErrorWindow(robot, program, filename)
            {
                Owner = owner
            }.ShowDialog();

            return result.HasValue && result == false;
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the calling thread until the user closes the dialog, so a
        /// background caller waits for the answer.
        /// </summary>
        public static Boolean Show(ConfigurationSet robot, ConfigurationSet program, string filename)
        {
            bool result = true; // If Dispatcher invokation fails -> Standard answer is true

            if (!MainWindow.Instance.Dispatcher.CheckAccess())
            {
                MainWindow.Instance.Dispatcher.Invoke(() =>
                {
                    result = InvokeShow(robot, program, filename);
                });
            }
            else
            {
                result = InvokeShow(robot, program, filename);
            }
            return result;
        }
        #endregion
    }
}
