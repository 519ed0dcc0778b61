/*
 * Edits a CommandStop through a single description text box, shown as a group that is disabled
 * when no command is held. UpdateLogic copies the description into the box, and TextChanged copies
 * edits back inside a begin/end edit pair. Caption is built from that same description.
 */
using System.Windows;
using System.Windows.Controls;
using RobotControl.Programs;
using RobotControl.Kinematic;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for CommandCtrl_Stop.xaml
    /// </summary>
    public partial class CommandCtrl_Stop : CommandCtrl
    {
        private CommandStop MyCommand = null;

        public CommandCtrl_Stop(CommandStop command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            // The controls must exist before UpdateLogic fills them, so InitializeComponent comes
            // first.
            InitializeComponent();
            MyCommand = command;
            UpdateLogic();
        }

        public override Command GenericCommand
        { 
            get 
            { 
                return MyCommand; 
            } 
        }

        protected override void UpdateLogic()
        {
            // IsUpdating is true only while the text box is being loaded from the command.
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
                if (MyCommand == null) { return ""; }
                string Result = "";
                // With a null command or an empty description the caption is empty, and a
                // description "halt" gives " - halt".
                if (MyCommand.Description != "") { Result += " - " + MyCommand.Description; }

                return Result;
            }
        }

        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                // The caption depends on the description just written, so its change is announced
                // before SignalEndEdit closes the edit.
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
