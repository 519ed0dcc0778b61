/*
 * Teaches a user frame from three points of the tool: A the origin, B a point on the X axis and
 * C a point in the XY plane. Each Teach stores the robot's current Cartesian position (base frame)
 * in the controller's position variable #userframe-a, -b or -c; Define then has the controller
 * build the frame of the given name from these three variables (CMD DefineUserFrame), which
 * replaces a frame of that name. Define needs all three points taught in this wizard, so points
 * left from an earlier frame are not used by mistake. The window is not modal: the robot is
 * jogged from the main window in between.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using log4net;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for UserFrameWizard.xaml
    /// </summary>
    public partial class UserFrameWizard : Window
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The position variables of the three points, as the controller names them.
        /// </summary>
        private static readonly string[] PointVariables = { "#userframe-a", "#userframe-b", "#userframe-c" };

        /// <summary>
        /// Which of the points A, B, C were taught in this wizard.
        /// </summary>
        private readonly bool[] m_taught = new bool[3];

        /// <summary>
        /// Opens the wizard for the frame of the given name, or for a new frame when it is null.
        /// </summary>
        public UserFrameWizard(string frameName)
        {
            InitializeComponent();

            if (!string.IsNullOrEmpty(frameName))
            {
                tbName.Text = frameName;
                tbName.IsReadOnly = true;
            }

            KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
            KinematicsManager.Instance.PositionVariableAdded += OnPositionVariableChanged;
            KinematicsManager.Instance.PositionVariableChanged += OnPositionVariableChanged;
            KinematicsManager.Instance.UserFramesChanged += OnUserFramesChanged;
            Closed += OnClosed;

            UpdateState();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            KinematicsManager.Instance.ConnectionChanged -= OnConnectionChanged;
            KinematicsManager.Instance.PositionVariableAdded -= OnPositionVariableChanged;
            KinematicsManager.Instance.PositionVariableChanged -= OnPositionVariableChanged;
            KinematicsManager.Instance.UserFramesChanged -= OnUserFramesChanged;
        }

        private void OnConnectionChanged(bool isConnected)
        {
            UpdateState();
        }

        private void OnPositionVariableChanged(string variableName, PositionVariable newValue)
        {
            if (PointVariables.Contains(variableName))
            {
                UpdateState();
            }
        }

        private void OnUserFramesChanged()
        {
            UpdateState();
        }

        private static RobotMaster ConnectedRobot
        {
            get
            {
                RobotMaster robot = KinematicsManager.Instance.Robot;
                return robot?.IsConnected == true ? robot : null;
            }
        }

        /// <summary>
        /// A frame name the controller accepts: not empty, without blanks, and not one of the
        /// reserved frames, which start with '#'.
        /// </summary>
        private static bool IsValidName(string name)
        {
            return !string.IsNullOrEmpty(name) && !name.Any(char.IsWhiteSpace) && !name.StartsWith("#", StringComparison.Ordinal);
        }

        /// <summary>
        /// Shows the taught points and enables the buttons; may be called from any thread.
        /// </summary>
        private void UpdateState()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UpdateState));
                return;
            }

            RobotMaster robot = ConnectedRobot;
            TextBlock[] pointTexts = { tPointA, tPointB, tPointC };
            for (int i = 0; i < PointVariables.Length; i++)
            {
                pointTexts[i].Text = m_taught[i] && robot != null ? FormatPoint(robot, PointVariables[i]) : "";
            }

            string name = tbName.Text.Trim();
            bool nameValid = IsValidName(name);
            tNotConnected.Visibility = robot == null ? Visibility.Visible : Visibility.Collapsed;
            tNameInvalid.Visibility = nameValid || name.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            tNameExists.Visibility = robot != null && nameValid && !tbName.IsReadOnly && robot.CYVIREL.GetUserFrames().ContainsKey(name) ? Visibility.Visible : Visibility.Collapsed;

            bTeachA.IsEnabled = bTeachB.IsEnabled = bTeachC.IsEnabled = robot != null;
            bDefine.IsEnabled = robot != null && nameValid && m_taught.All(taught => taught);
        }

        /// <summary>
        /// The position of the point variable as the controller reports it; empty while its answer
        /// is outstanding.
        /// </summary>
        private static string FormatPoint(RobotMaster robot, string variableName)
        {
            if (!robot.CYVIREL.Variables.PositionVariableNames.Contains(variableName))
            {
                return "";
            }
            PositionVariable point = robot.CYVIREL.Variables.GetPositionVariable(variableName);
            return string.Format(CultureInfo.CurrentCulture, "X {0:F1}   Y {1:F1}   Z {2:F1}", point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Stores the robot's current position in the point's variable.
        /// </summary>
        private void Teach(int point)
        {
            RobotMaster robot = ConnectedRobot;
            if (robot == null)
            {
                UpdateState();
                return;
            }

            RobotState state = robot.RobotState;
            robot.CYVIREL.SendCmdSetVariablePosCart(PointVariables[point],
                state.mat.X, state.mat.Y, state.mat.Z, state.A, state.B, state.C,
                state.axis[6], state.axis[7], state.axis[8]);
            log.InfoFormat("User frame point {0} taught at {1:F1} {2:F1} {3:F1}", PointVariables[point], state.mat.X, state.mat.Y, state.mat.Z);
            m_taught[point] = true;
            UpdateState();
        }

        private void bTeachA_Click(object sender, RoutedEventArgs e)
        {
            Teach(0);
        }

        private void bTeachB_Click(object sender, RoutedEventArgs e)
        {
            Teach(1);
        }

        private void bTeachC_Click(object sender, RoutedEventArgs e)
        {
            Teach(2);
        }

        private void tbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateState();
        }

        private void bDefine_Click(object sender, RoutedEventArgs e)
        {
            RobotMaster robot = ConnectedRobot;
            string name = tbName.Text.Trim();
            if (robot == null || !IsValidName(name) || !m_taught.All(taught => taught))
            {
                UpdateState();
                return;
            }

            robot.CYVIREL.SendCmdDefineUserFrame(name);
            log.InfoFormat("User frame {0} defined", name);
            Close();
        }

        private void bCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
