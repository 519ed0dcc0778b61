/*
 * Keeps a checkbox in step with the robot's audio mute state. When the control loads, it copies
 * the connected robot's mute state into the box, and checking or unchecking it sends MuteAudio(true)
 * or MuteAudio(false).
 */
using RobotControl.Kinematic;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface
{
    public partial class AudioSettings : UserControl
    {
        public AudioSettings()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null && robot.IsConnected) // robot connected
            {
                // If this sets IsChecked to true, the Checked handler also fires and sends
                // MuteAudio(true) once more.
                MuteAudioCheckbox.IsChecked = robot.CYVIREL.IsMuted;
            }
        }

        private void MuteChecked(object sender, RoutedEventArgs e)
        {
            // When there is no robot, the null-conditional sends nothing.
            KinematicsManager.Instance.Robot?.CYVIREL.MuteAudio(true);
        }

        private void MuteUnchecked(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.Robot?.CYVIREL.MuteAudio(false);
        }
    }
}
