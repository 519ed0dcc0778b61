/*
 * Shows and edits only the description of the line that closes a loop block. UpdateLogic fills the
 * box from the command, and the handler writes each change back between SignalBeginEdit and
 * SignalEndEdit and signals a caption change. The control has no parameters of its own; the loop's
 * count or condition lives on the loop head.
 */
using RobotControl.Kinematic;
using RobotControl.Programs;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor
{
    /// <summary>The control for the FakeCommandEndLoop Command class (the end of a loop block)</summary>
    public partial class CommandCtrl_EndLoop : CommandCtrl
    {
        private FakeCommandEndLoop MyCommand;

        /// <summary>Constructor using the FakeCommandEndLoop command</summary>
        public CommandCtrl_EndLoop(FakeCommandEndLoop command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            InitializeComponent();
            MyCommand = command;
            UpdateLogic();
        }

        public override Command GenericCommand => MyCommand;

        protected override void UpdateLogic()
        {
            IsUpdating = true;
            // With no command the group is disabled and the box cleared; the handler's own null
            // check keeps the clearing from writing into a command.
            if (MyCommand == null)
            {
                MyDescriptionGroupBox.IsEnabled = false;
                MyDescription.Text = "";
            }
            else
            {
                MyDescriptionGroupBox.IsEnabled = true;
                MyDescription.Text = MyCommand.Description;
            }
            IsUpdating = false;
        }

        public override string Caption
        {
            get
            {
                // Unlike the other captions, no loaded text is used: an end line with description
                // "x" shows " - x", and one without a description shows an empty caption.
                if (MyCommand == null || MyCommand.Description == "")
                    return "";
                return " - " + MyCommand.Description;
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
