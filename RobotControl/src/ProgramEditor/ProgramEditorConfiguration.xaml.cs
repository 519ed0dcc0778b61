/*
 * Provides a dialog for editing default values that new program commands take from the Blackboard
 * singleton. The constructor builds the UI and then copies the current defaults into the input
 * fields. Save writes every field back, using a fixed fallback for empty ones, and closes the
 * dialog. Cancel closes without writing anything.
 */
using System.Windows;

using RobotControl.DataTypes;
using RobotControl.Kinematic;

namespace RobotControl.ProgramEditor
{
    public partial class ProgramEditorConfiguration
    {
        public ProgramEditorConfiguration()
        {
            InitializeComponent();
            Init();
        }

        private void Init()
        {
            tbVelPercent.Value = Blackboard.Instance.DefaultVelPercent;
            tbVelMMs.Value = Blackboard.Instance.DefaultVelMms;
            tbAccel.Value = Blackboard.Instance.DefaultAcceleration;
            tbSmoothing.Value = Blackboard.Instance.DefaultSmoothing;
            tbSetVelVelocity.Value = Blackboard.Instance.DefaultVelModeVelocity;
            tbSetVelAcceleration.Value = Blackboard.Instance.DefaultVelModeAcceleration;
            // The digital output number is stored zero-based and shown one-based, so a stored 20
            // appears as 21.
            tbDOut.Value = Blackboard.Instance.DefaultDIONum + 1;
            tbWaitDuration.Value = Blackboard.Instance.DefaultWaitDuration;
            // The cartesian velocity field is capped at the robot's maximum cartesian velocity, or
            // at 5000 when no robot or kinematic info is available.
            tbVelMMs.Maximum = KinematicsManager.Instance.Robot?.KinematicInfo?.VelocityMaxCart ?? 5000;
            tbFwdPercent.Value = Blackboard.Instance.DefaultVelFwd;
            tbLatPercent.Value = Blackboard.Instance.DefaultVelLat;
            tbRotPercent.Value = Blackboard.Instance.DefaultVelRot;
            tbXOffset.Value = Blackboard.Instance.DefaultXOffset;
            tbYOffset.Value = Blackboard.Instance.DefaultYOffset;
            tbHOffset.Value = Blackboard.Instance.DefaultHOffset;
        }

        private void bSave_Click(object sender, RoutedEventArgs e)
        {
            // Each ?? supplies the value stored when its field is empty, for example 40 for the
            // velocity percentage.
            Blackboard.Instance.DefaultVelPercent = tbVelPercent.Value ?? 40;
            Blackboard.Instance.DefaultVelMms = tbVelMMs.Value ?? 100;
            Blackboard.Instance.DefaultAcceleration = tbAccel.Value ?? 40;
            Blackboard.Instance.DefaultSmoothing = tbSmoothing.Value ?? 0;
            Blackboard.Instance.DefaultVelModeVelocity = tbSetVelVelocity.Value ?? 25;
            Blackboard.Instance.DefaultVelModeAcceleration = tbSetVelAcceleration.Value ?? 50;
            // Converts back to zero-based. An empty field stores 21 - 1 = 20.
            Blackboard.Instance.DefaultDIONum = (tbDOut.Value ?? 21)-1;
            Blackboard.Instance.DefaultWaitDuration = tbWaitDuration.Value ?? 5;
            Blackboard.Instance.DefaultVelFwd = tbFwdPercent.Value ?? 20;
            Blackboard.Instance.DefaultVelLat = tbLatPercent.Value ?? 20;
            Blackboard.Instance.DefaultVelRot = tbRotPercent.Value ?? 20;
            Blackboard.Instance.DefaultXOffset = tbXOffset.Value ?? 0.4;
            Blackboard.Instance.DefaultYOffset = tbYOffset.Value ?? 0;
            Blackboard.Instance.DefaultHOffset = tbHOffset.Value ?? 0;

            Close();
        }

        /// <summary>
        /// Discards any edits, since nothing is written back to the Blackboard.
        /// </summary>
        private void bCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
