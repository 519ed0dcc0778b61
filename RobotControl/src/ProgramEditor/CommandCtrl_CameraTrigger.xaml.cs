/*
 * Edits a camera trigger step: the name of the camera to trigger and the description. UpdateLogic
 * fills both boxes from the command; each handler writes its text back between SignalBeginEdit and
 * SignalEndEdit.
 */
using System.Windows.Controls;
using RobotControl.Kinematic;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for CommandCtrl_CameraTrigger.xaml
    /// </summary>
    public partial class CommandCtrl_CameraTrigger : CommandCtrl
    {
        /// <summary>
        /// The camera trigger being edited, or null; only the constructor assigns it, and with null
        /// both groups are disabled and both boxes are empty.
        /// </summary>
        private CommandCameraTrigger MyCommand;

        public CommandCtrl_CameraTrigger(CommandCameraTrigger command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            InitializeComponent();
            MyCommand = command;
            // Runs after the field is set, so the boxes show the command's values as soon as the
            // control exists.
            UpdateLogic();
        }

        public override Command GenericCommand => MyCommand;

        protected override void UpdateLogic()
        {
            // Setting Text below fires the TextChanged handlers, which write the same strings back
            // into the command; IsUpdating is raised around these assignments.
            IsUpdating = true;
            MyParametersGroupBox.IsEnabled = MyCommand != null;
            MyDescriptionGroupBox.IsEnabled = MyCommand != null;
            MyCameraName.Text = MyCommand?.CameraName ?? "";
            MyDescription.Text = MyCommand?.Description ?? "";
            IsUpdating = false;
        }

        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                    return "";

                // The camera name is the format argument of the loaded string; a non-empty
                // description follows after " - ", so name "cam1" with description "front" gives
                // the loaded text for "cam1" followed by " - front".
                string caption = App.LoadString("CommandCtrl_CameraTrigger_Caption", MyCommand.CameraName);
                if (MyCommand.Description != "")
                    caption += " - " + MyCommand.Description;
                return caption;
            }
        }

        private void MyCameraName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                // Each text change is one edit: the name is replaced, the caption change is
                // signalled, then the edit is closed.
                SignalBeginEdit();
                MyCommand.CameraName = MyCameraName.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
