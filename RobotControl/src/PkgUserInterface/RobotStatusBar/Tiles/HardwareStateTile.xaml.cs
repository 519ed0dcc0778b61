/*
 * Shows the robot's hardware state as a clickable status tile. The constructor subscribes to the
 * kinematics manager's connection and error-message events, and both handlers lead to Update,
 * which moves the work onto the UI thread. InvokeUpdate then reads the robot's state and picks the
 * texts, visibilities and a color bar severity. It keeps one piece of state across calls,
 * m_wasReferencing, so the meaning of an error code can depend on the code seen before it. A press
 * and release over the tile opens the main window's status info window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RobotControl.PkgUserInterface.RobotStatusBar.Tiles
{
    /// <summary>
    /// Interaktionslogik für HardwareStateTile.xaml
    /// </summary>
    public partial class HardwareStateTile : UserControl
    {
        #region ### Severity ###
        /// <summary>
        /// Chooses the brush in SetColorBar; Hidden, the zero value, hides the bar instead of
        /// coloring it.
        /// </summary>
        enum Severity
        {
            Hidden = 0,
            Info,
            Success,
            Warning,
            Error,
        }
        #endregion

        #region -------- ctor -------
        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="HardwareStateTile"/>-Klasse.
        /// </summary>
        public HardwareStateTile()
        {
            InitializeComponent();

            // Subscribed before the first Update so that every change raised from here on
            // refreshes the tile, while the Update call right after fills in the state that exists
            // at construction.
            Kinematic.KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
            Kinematic.KinematicsManager.Instance.ErrorMessageChanged += OnErrorMessageChanged;
            Update();
        }
        #endregion -------- ctor -------

        #region -------- Eventhandling -------
        private void OnConnectionChanged(bool isConnected)
        {
            Update();
        }

        private void OnErrorMessageChanged()
        {
            Update();
        }

        /// <summary>
        /// Manager events may arrive on a thread other than the UI thread, so CheckAccess decides
        /// whether InvokeUpdate can touch the controls directly or must be marshalled.
        /// Dispatcher.Invoke is synchronous, so the raising thread waits until the tile has been
        /// updated.
        /// </summary>
        private void Update()
        {
            if (Dispatcher.CheckAccess())
            {
                // on the GUI thread: Execute update immediately
                InvokeUpdate();
            }
            else
            {
                // not on the GUI thread: Execute update on GUI thread            
                Dispatcher.Invoke(InvokeUpdate);
            }
        }
        #endregion -------- Eventhandling ------

        #region -------- Functions -------

        private void InvokeUpdate()
        {
            // Not connected covers a missing robot and also a CYVIREL that is null or does not
            // report true. The tile is then disabled and shows only the not-connected text with a
            // red bar.
            if ((Kinematic.KinematicsManager.Instance.Robot == null) || (Kinematic.KinematicsManager.Instance.Robot?.CYVIREL?.IsConnected != true))
            {
                IsEnabled = false;
                HardwareStatusNotConnected.Visibility = Visibility.Visible;
                HardwareStatus.Visibility = Visibility.Collapsed;
                Simulation.Visibility = Visibility.Collapsed;
                SetColorBar(Severity.Error);
            }
            else
            {
                // Robot is known to be non-null from here, and the simulation marker is set
                // independently of the error branches below.
                bool isVirtual = Kinematic.KinematicsManager.Instance.Robot.IsSimulation;
                Simulation.Visibility = isVirtual ? Visibility.Visible : Visibility.Collapsed;
                // Branches on the robot's short error code. Every connected branch enables the
                // tile and shows the translated long text; they differ only in bar color and in
                // how m_wasReferencing is touched.
                if (Kinematic.KinematicsManager.Instance.Robot.ErrorShort == "NoError")
                {
                    IsEnabled = true;
                    HardwareStatus.Text = Kinematic.KinematicsManager.Instance.Robot.ErrorLongTranslated;
                    HardwareStatusNotConnected.Visibility = Visibility.Collapsed;
                    HardwareStatus.Visibility = Visibility.Visible;
                    // A simulated robot with no error gets no bar at all, while real hardware gets
                    // the success color; this branch leaves m_wasReferencing unchanged.
                    if (isVirtual)
                    {
                        SetColorBar(Severity.Hidden); // disabled for virtual
                    }
                    else
                    {
                        SetColorBar(Severity.Success); // green OK
                    }
                }
                else if (Kinematic.KinematicsManager.Instance.Robot.ErrorShort == "MNE")
                {
                    IsEnabled = true;
                    HardwareStatus.Text = Kinematic.KinematicsManager.Instance.Robot.ErrorLongTranslated;
                    HardwareStatusNotConnected.Visibility = Visibility.Collapsed;
                    HardwareStatus.Visibility = Visibility.Visible;

                    SetColorBar(Severity.Warning); // yellow referencing
                    // Remembered so that a following "MNE_LAG" is shown as a warning rather than
                    // falling into the error branch.
                    m_wasReferencing = true;
                }
                else if (m_wasReferencing && (Kinematic.KinematicsManager.Instance.Robot.ErrorShort == "MNE_LAG"))
                {
                    // Reached only when "MNE" has been seen since the last error branch. For
                    // example, "MNE" followed by "MNE_LAG" gives yellow twice, while an "MNE_LAG"
                    // that arrives first gets red.
                    IsEnabled = true;
                    HardwareStatus.Text = Kinematic.KinematicsManager.Instance.Robot.ErrorLongTranslated;
                    HardwareStatusNotConnected.Visibility = Visibility.Collapsed;
                    HardwareStatus.Visibility = Visibility.Visible;

                    SetColorBar(Severity.Warning); // yellow referencing finished, power off
                }
                else
                {
                    IsEnabled = true;
                    HardwareStatus.Text = Kinematic.KinematicsManager.Instance.Robot.ErrorLongTranslated;
                    HardwareStatusNotConnected.Visibility = Visibility.Collapsed;
                    HardwareStatus.Visibility = Visibility.Visible;

                    SetColorBar(Severity.Error); // red error!
                    // Any other code, including an "MNE_LAG" without a preceding "MNE", clears the
                    // flag, so a later "MNE_LAG" stays red until "MNE" appears again.
                    m_wasReferencing = false;
                }
            }
        }
        /// <summary>
        /// Brushes are looked up by resource key with FindResource, which throws if the key cannot
        /// be found in the element's resource scope.
        /// </summary>
        private void SetColorBar(Severity severity)
        {
            switch (severity)
            {
                case Severity.Info:
                    {
                        // INFO
                        ColorBar.Background = (Brush)FindResource("IRC.Brushes.SignalInfo");
                        ColorBar.Visibility = Visibility.Visible;
                        break;
                    }
                case Severity.Success:
                    {
                        // SUCCESS
                        ColorBar.Background = (Brush)FindResource("IRC.Brushes.SignalSuccess");
                        ColorBar.Visibility = Visibility.Visible;
                        break;
                    }
                case Severity.Warning:
                    {
                        // WARNING
                        ColorBar.Background = (Brush)FindResource("IRC.Brushes.SignalWarning");
                        ColorBar.Visibility = Visibility.Visible;
                        break;
                    }
                case Severity.Error:
                    {
                        // ERROR
                        ColorBar.Background = (Brush)FindResource("IRC.Brushes.SignalDanger");
                        ColorBar.Visibility = Visibility.Visible;
                        break;
                    }
                case Severity.Hidden:
                // Visibility.Hidden keeps the bar's layout space instead of collapsing it.
                default:
                    {
                        ColorBar.Visibility = Visibility.Hidden;
                        break;
                    }
            }
        }

        private void OnClick()
        {
            MainWindow.Instance.ShowStatusInfoWindow();
        }
        #endregion -------- Functions ---------

        #region -------- UserControl_Click -------

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Records whether the press started over the tile, so a press elsewhere that is
            // released over the tile does not count as a click.
            m_ClickStarted = IsMouseOver;
        }

        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Both the press and the release must happen over the tile, and the flag is cleared
            // after every release so that an old press cannot combine with a later release.
            if (m_ClickStarted && IsMouseOver)
            {
                OnClick();
            }
            m_ClickStarted = false;
        }
        #endregion -------- UserControl_Click -------

        #region -------- Data Members and Accessors ----------

        private bool m_ClickStarted = false;
        /// <summary>
        /// Set by "MNE" and cleared only by the error branch in InvokeUpdate; it starts false.
        /// </summary>
        private bool m_wasReferencing;
        #endregion -------- Data Members and Accessors----------

    }
}
