/*
 * Extras ribbon that switches between the connect and disconnect gamepad buttons and between the
 * mute and unmute buttons for the robot's audio. Joystick and kinematics events are moved onto the
 * UI thread and set the button state. A one-second timer runs only while the ribbon is visible and
 * polls the robot for its audio status. RequestAudioStatusAsync asks the robot for its mute state
 * on a worker thread, waits for a fresh reply and then has UpdateMuteAudio redraw the buttons, so
 * the robot's real state replaces any guess the click handlers made.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Joystick;
using Timer = System.Timers.Timer;

namespace RobotControl.PkgUserInterface.MainView.Ribbon
{
    /// <summary>
    /// Interaction logic for ExtrasRibbon.xaml
    /// </summary>
    public partial class ExtrasRibbon : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Created on first visibility and released when the control unloads; its Elapsed handler
        /// runs on a thread-pool thread, not the UI thread.
        /// </summary>
        private Timer m_timer;


        /// <summary>
        /// Creates the Extras Ribbon view.
        /// </summary>
        public ExtrasRibbon()
        {
            InitializeComponent();
            
            Joystick.Joystick.Instance.IsConnectedChanged += this.OnJoystickIsConnectedChanged;
            this.OnJoystickIsConnectedChanged();

            KinematicsManager.Instance.ConnectionChanged += this.OnConnectionChanged;
            KinematicsManager.Instance.CYVIRELIsActiveChanged += this.OnCYVIRELIsActiveChanged;
            this.Unloaded += this.OnUnloaded;
            this.IsVisibleChanged += OnIsVisibleChanged;

            this.UpdateEnabledButtons();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Disposing and clearing the field lets a later visibility change build a new timer.
            m_timer?.Dispose();
            m_timer = null;
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                if (m_timer == null)
                {
                    m_timer = new Timer();
                    // The interval is in milliseconds, so the audio status is polled about once a
                    // second while the ribbon is shown.
                    m_timer.Interval = 1000;
                    m_timer.Elapsed += this.OnTimerElapsed;
                }

                m_timer.Start();
            }
            else
            {
                m_timer.Stop();
            }
        }

        private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Blocks this pool thread until the status request finishes, which can take several
            // seconds, then on the UI thread keeps the timer running only if the ribbon is still
            // visible.
            this.RequestAudioStatusAsync().Wait();
            this.Dispatcher.Invoke(() => { if (m_timer != null) m_timer.Enabled = this.IsVisible; });
        }


        private void OnJoystickIsConnectedChanged()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(this.OnJoystickIsConnectedChanged);
                return;
            }

            var isConnected = Joystick.Joystick.Instance.IsConnected;
            ButtonConnectGamepad.Visibility = isConnected ? Visibility.Collapsed : Visibility.Visible;
            ButtonDisconnectGamepad.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
        }


        private void OnConnectionChanged(bool isConnected)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                // BeginInvoke queues the call without waiting, so the thread that raised the
                // connection event is not held up by the UI.
                this.Dispatcher.BeginInvoke(new Action<bool>(this.OnConnectionChanged), isConnected);
                return;
            }

            this.UpdateEnabledButtons();
            this.UpdateMuteAudio();
            // Started without awaiting; the result reaches the buttons through UpdateMuteAudio
            // once the reply arrives.
            this.RequestAudioStatusAsync();
        }

        private void OnCYVIRELIsActiveChanged(bool value)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(() => 
                    {
                        this.OnCYVIRELIsActiveChanged(value);
                    })
                );
                return;
            }

            this.UpdateEnabledButtons();
        }


        private void UpdateEnabledButtons()
        {
            var robotMaster = KinematicsManager.Instance.Robot;
            var isConnected = robotMaster?.IsConnected ?? false;
            var isCYVIRELActive = robotMaster?.CYVIREL.IsConnectionActive ?? false;
            
            // Both audio buttons need a connected robot with an active CYVIREL connection; a missing
            // robot counts as neither.
            this.ButtonMuteAudio.IsEnabled = isConnected && isCYVIRELActive;
            this.ButtonUnmuteAudio.IsEnabled = isConnected && isCYVIRELActive;
        }

        private Task RequestAudioStatusAsync()
        {
            return Task.Factory.StartNew(() => 
                {
                    var robotMaster = KinematicsManager.Instance.Robot;
                    if (robotMaster?.IsConnected == true)
                    {
                        // The timestamp of the last mute reply is read before the request so that
                        // a newer reply can be recognised.
                        var lastTimeStamp = robotMaster.CYVIREL.IsMutedLastReceived;
                        robotMaster.CYVIREL.RequestAudioStatus();
                        var now = DateTime.Now;
                        var start = now;
                        var timeOut = TimeSpan.FromSeconds(5);
                        // Checks every 500 ms while no newer reply has arrived and the timeout has
                        // not passed; the buttons are refreshed afterwards even when no robot is
                        // connected.
                        while (robotMaster.CYVIREL.IsMutedLastReceived <= lastTimeStamp && now - start < timeOut)
                        {
                            Thread.Sleep(TimeSpan.FromMilliseconds(500));
                            now = DateTime.Now;
                        }
                    }

                    this.UpdateMuteAudio();
                }
            );
        }

        private void UpdateMuteAudio()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(this.UpdateMuteAudio));
                return;
            }

            var robotMaster = KinematicsManager.Instance.Robot;
            if (robotMaster?.IsConnected == true)
            {
                // Exactly one of the two buttons is visible: mute while the robot is unmuted,
                // unmute while it is muted.
                this.ButtonMuteAudio.Visibility = robotMaster.CYVIREL.IsMuted ? Visibility.Collapsed : Visibility.Visible;
                this.ButtonUnmuteAudio.Visibility = robotMaster.CYVIREL.IsMuted ? Visibility.Visible : Visibility.Collapsed;
                this.ButtonMuteAudio.IsEnabled = robotMaster.CYVIREL.IsConnectionActive;
                this.ButtonUnmuteAudio.IsEnabled = robotMaster.CYVIREL.IsConnectionActive;
            }
            else
            {
                // Without a connected robot the ribbon shows a disabled mute button.
                this.ButtonMuteAudio.Visibility = Visibility.Visible;
                this.ButtonUnmuteAudio.Visibility = Visibility.Collapsed;
                this.ButtonMuteAudio.IsEnabled = false;
                this.ButtonUnmuteAudio.IsEnabled = false;
            }
        }


        private void ButtonConnectGamepad_Click(object sender, RoutedEventArgs e)
        {
            Joystick.Joystick.Instance.Connect(false);
        }

        private void ButtonDisconnectGamepad_Click(object sender, RoutedEventArgs e)
        {
            Joystick.Joystick.Instance.Disconnect(false);
        }


        private void ButtonMuteAudio_Click(object sender, RoutedEventArgs e)
        {
            // The buttons are swapped at once for quick feedback; the status request below then
            // corrects them from the robot's actual reply.
            this.ButtonMuteAudio.Visibility = Visibility.Collapsed;
            this.ButtonUnmuteAudio.Visibility = Visibility.Visible;

            var robotMaster = KinematicsManager.Instance.Robot;
            if (robotMaster?.IsConnected == true)
            {
                robotMaster.CYVIREL.MuteAudio(true);
                this.RequestAudioStatusAsync();
            }
        }

        private void ButtonUnmuteAudio_Click(object sender, RoutedEventArgs e)
        {
            this.ButtonMuteAudio.Visibility = Visibility.Visible;
            this.ButtonUnmuteAudio.Visibility = Visibility.Collapsed;

            var robotMaster = KinematicsManager.Instance.Robot;
            if (robotMaster?.IsConnected == true)
            {
                robotMaster.CYVIREL.MuteAudio(false);
                this.RequestAudioStatusAsync();
            }
        }

    }
}
