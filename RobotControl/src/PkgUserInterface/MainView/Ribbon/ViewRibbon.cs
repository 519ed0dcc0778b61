/*
 * Drives the view tab: radio buttons pick the scene's left-click mode, and buttons reset the
 * camera, open the scene setup window and open the trail settings dialog. A slider sets the tool
 * trail length. The constructor subscribes to KinematicsManager and SceneManager events, and each
 * handler first moves onto the UI thread before bringing the controls in line with the robot's
 * connection, the left-click mode or the trail length. The slider and
 * SceneManager.TrailLengthPercent update each other in both directions. A write lock held on the
 * UI thread stops each update from echoing back to its source.
 */
using log4net;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Configuration.Scene;
using RobotControl.PkgUserInterface.MainView.Ribbon.Components;
using RobotControl.Scene;
using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;
using MessageBox = RobotControl.PkgUserInterface.Message.MessageDialog;
using MessageBoxButton = RobotControl.PkgUserInterface.Message.MessageDialog.Buttons;

namespace RobotControl.PkgUserInterface.MainView.Ribbon
{
    /// <summary>
    /// Interaction logic for ViewRibbon.xaml
    /// </summary>
    public partial class ViewRibbon : UserControl
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Used as a same-thread reentrancy flag between the slider and the trail length event
        /// rather than for blocking. Its default no-recursion policy is why both sides check
        /// IsWriteLockHeld before entering.
        /// </summary>
        private readonly ReaderWriterLockSlim m_trailLengthLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Kept so that a second click focuses the open scene window instead of opening another
        /// one.
        /// </summary>
        private SceneConfigWindow m_sceneConfigWindow;

        public ViewRibbon()
        {
            InitializeComponent();
            KinematicsManager.Instance.ConnectionChanged += this.OnConnectionChanged;
            KinematicsManager.Instance.CYVIRELIsActiveChanged += this.OnCYVIRELIsActiveChanged;

            SceneManager.Instance.LeftClickFuncChanged += this.UpdateLeftClickFunction;
            // Syncs the radio buttons with the current mode once, since the event only reports
            // later changes.
            this.UpdateLeftClickFunction();

            SceneManager.Instance.ToolTrailLengthChanged += this.OnToolTrailLengthChanged;
            this.UpdateEnabledButtons();
        }

        private void OnConnectionChanged(bool isConnected)
        {
            this.UpdateEnabledButtons();
        }

        private void OnCYVIRELIsActiveChanged(bool value)
        {
            this.UpdateEnabledButtons();
        }

        private void UpdateEnabledButtons()
        {
            // Connection events may arrive on other threads. This call is queued asynchronously,
            // whereas the other handlers use the blocking Invoke.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(this.UpdateEnabledButtons));
                return;
            }

            // The trail and scene controls are enabled only when a robot exists and is connected.
            // A CYVIREL change only triggers this recheck and does not affect the result.
            bool isEnabled = KinematicsManager.Instance.Robot?.IsConnected ?? false;

            this.ButtonSceneElements.IsEnabled = isEnabled;

            this.ButtonResetTrail.IsEnabled = isEnabled;
            this.ButtonTrailInfoMenu.IsEnabled = isEnabled;
            this.ButtonTrailSettings.IsEnabled = isEnabled;
            this.SliderTrailLength.IsEnabled = isEnabled;
            // Shows whether the robot's trail is on (its description file may switch it on).
            this.ButtonShowTrail.IsChecked = SceneManager.Instance.ShowToolTrail;
        }

        private void OnToolTrailLengthChanged(double lengthPercent)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                // Runs synchronously on the UI thread, so the lock checks below see that thread's
                // ownership.
                this.Dispatcher.Invoke(new Action<double>(this.OnToolTrailLengthChanged), lengthPercent);
                return;
            }

            // The write lock is held when this event was raised by the slider's own write to
            // TrailLengthPercent, so the value is not pushed back into the slider.
            if (m_trailLengthLock.IsWriteLockHeld)
            {
                return;
            }

            m_trailLengthLock.EnterWriteLock();
            try
            {
                // SceneManager works in percent and the slider in fractions, so 40 becomes 0.4.
                SliderTrailLength.SetValue(lengthPercent / 100.0);
            }
            finally
            {
                m_trailLengthLock.ExitWriteLock();
            }
        }

        private void SliderTrailLength_ValueChanged(double value)
        {
            // Returns when the change came from OnToolTrailLengthChanged, which holds the lock, or
            // when the lock cannot be taken at once. TimeSpan.Zero makes the attempt non-blocking.
            if (m_trailLengthLock.IsWriteLockHeld ||
                !m_trailLengthLock.TryEnterWriteLock(TimeSpan.Zero))
            {
                return;
            }

            try
            {
                // Converts the fraction back to percent, so 0.25 becomes 25.0. This may raise
                // ToolTrailLengthChanged, which the held lock turns into a no-op.
                SceneManager.Instance.TrailLengthPercent = 100.0 * value;
            }
            finally
            {
                m_trailLengthLock.ExitWriteLock();
            }
        }

        private void UpdateLeftClickFunction()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action(this.UpdateLeftClickFunction));
                return;
            }

            // Checking a radio button raises its Checked handler, which writes the same mode back
            // to SceneManager. Enum values not listed here leave the buttons unchanged.
            switch (SceneManager.Instance.LeftClickFunction)
            {
                case SceneManager.InteractionType.Select:
                    this.ButtonSelect.IsChecked = true;
                    break;
                case SceneManager.InteractionType.Pan:
                    this.ButtonPanView.IsChecked = true;
                    break;
                case SceneManager.InteractionType.Rotate:
                    this.ButtonRotateView.IsChecked = true;
                    break;
                case SceneManager.InteractionType.Zoom:
                    this.ButtonZoomView.IsChecked = true;
                    break;
            }
        }

        private void ButtonSelect_Checked(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.LeftClickFunction = SceneManager.InteractionType.Select;
        }

        private void ButtonPanView_Checked(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.LeftClickFunction = SceneManager.InteractionType.Pan;
        }

        private void ButtonRotateView_Checked(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.LeftClickFunction = SceneManager.InteractionType.Rotate;
        }

        private void ButtonZoomView_Checked(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.LeftClickFunction = SceneManager.InteractionType.Zoom;
        }

        private void ButtonResetViewToRobot_Click(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.ResetCameraToRobot();
        }

        private void ButtonSceneElements_Click(object sender, RoutedEventArgs e)
        {
            // A closed window reports IsLoaded as false, so closing the scene window lets the next
            // click create a fresh one.
            if (m_sceneConfigWindow?.IsLoaded ?? false)
            {
                m_sceneConfigWindow.Focus();
            }
            else
            {
                m_sceneConfigWindow = new SceneConfigWindow();
                m_sceneConfigWindow.Show();
            }
        }

        private void ButtonShowTrail_Checked(object sender, RoutedEventArgs e)
        {
            // Compares with the current state first, so a redundant check or uncheck neither
            // changes SceneManager nor calls ApplyToFile.
            if (!SceneManager.Instance.ShowToolTrail)
            {
                SceneManager.Instance.ShowToolTrail = true;
                TrailSettingsWindow.ApplyToFile();
            }
        }

        private void ButtonShowTrail_Unchecked(object sender, RoutedEventArgs e)
        {
            if (SceneManager.Instance.ShowToolTrail)
            {
                SceneManager.Instance.ShowToolTrail = false;
                TrailSettingsWindow.ApplyToFile();
            }
        }

        private void ButtonResetTrail_Click(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.ClearTrail();
        }

        private void ButtonTrailSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens a modal dialog owned by the main window. Any exception while creating or
                // showing it is logged as a warning and shown in an error dialog instead of
                // propagating.
                var window = new TrailSettingsWindow
                {
                    Owner = MainWindow.Instance
                };
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                MessageBox.ShowError(ex.Message, App.LoadString("TrailSettingsMessageBoxTitle"), true, MessageBoxButton.OK, true);
            }
        }
    }
}
