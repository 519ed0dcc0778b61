/*
 * Edits a gripper command in a WPF form: UpdateLogic copies the command's description and target
 * aperture into the controls, and the two change handlers copy edited values back into the
 * command. Each write-back sits between SignalBeginEdit and SignalEndEdit, with a caption change
 * signalled in between, so listeners can read the new Caption built from targetPos and
 * Description. A null command leaves both group boxes disabled and the caption empty.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RobotControl.Kinematic;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor
{
    public partial class CommandCtrl_Gripper : CommandCtrl
    {
        private CommandGripper MyCommand;

        public CommandCtrl_Gripper(CommandGripper command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            InitializeComponent();

            MyCommand = command;

            // Fills the controls from the command right after construction, so the form shows the
            // command's values before any edit.
            UpdateLogic();
        }

        public override Command GenericCommand
        {
            get { return MyCommand; }
        }

        protected override void UpdateLogic()
        {
            IsUpdating = true;

            // With no command, the controls are reset to empty text and zero so no earlier values
            // stay visible.
            if (MyCommand == null)
            {
                MyDescriptionGroupBox.IsEnabled = false;
                MyParametersGroupBox.IsEnabled = false;

                MyDescription.Text = "";
                MyAperture.Value = 0;
            }
            else
            {
                MyDescriptionGroupBox.IsEnabled = true;
                MyParametersGroupBox.IsEnabled = true ;

                MyDescription.Text = MyCommand.Description;
                MyAperture.Value = MyCommand.targetPos;
            }

            IsUpdating = false;
        }

        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                {
                    return "";
                }

              string Result = "";
              
              // The localized caption takes the target position as its argument; " - " and the
              // description are added only when the description is non-empty.
              Result += App.LoadString("CommandCtrl_Gripper_Caption", MyCommand.targetPos.ToString());
              if (MyCommand.Description != "")
              {
                Result += " - " + MyCommand.Description;
              }

              return Result;
            }
        }

        private void MyAperture_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // GetValueOrDefault stores 0 when the aperture box holds no value.
                MyCommand.targetPos = MyAperture.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                // Uses the same begin, update, caption, end sequence as the aperture handler, so
                // both kinds of edit notify the same way.
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

    }
}
