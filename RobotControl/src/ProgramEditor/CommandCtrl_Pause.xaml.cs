/*
 * Edits a pause command, whose only editable value is its description text. UpdateLogic copies the
 * command into the text box with IsUpdating set, disabling and blanking it when there is no
 * command. Typing writes the text back between SignalBeginEdit and SignalEndEdit and raises a
 * caption change.
 */
using System.Windows;
using System.Windows.Controls;
using RobotControl.Kinematic;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for CommandCtrl_Pause.xaml
    /// </summary>
    public partial class CommandCtrl_Pause : CommandCtrl
    {
        private CommandPause MyCommand;

        public CommandCtrl_Pause(CommandPause command, KinematicInfo kinematicInfo):
            base(kinematicInfo)
        {
            this.InitializeComponent();
            MyCommand = command;
            // Must follow InitializeComponent, because UpdateLogic touches the named XAML elements
            // it creates.
            UpdateLogic();
        }

        public override Command GenericCommand
        {
            get { return MyCommand; }
        }

        protected override void UpdateLogic()
        {
            IsUpdating = true;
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
                if (MyCommand == null)
                    return "";

                string result = "";
                // An empty description leaves the caption empty; a description "wait" gives " -
                // wait".
                if (MyCommand.Description != "")
                    result += " - " + MyCommand.Description;
                return result;
            }
        }

        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                // Caption is built from Description, so every text change also changes the
                // caption.
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
