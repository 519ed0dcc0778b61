/*
 * Edits the head of a loop block: counted (opMode 0, loopCnt passes) or repeated while a condition
 * holds (opMode 1, expression), the variable the loop writes when it is done, and the description.
 * UpdateLogic fills the controls from the command and shows the count or the condition by mode;
 * each handler writes its value back between SignalBeginEdit and SignalEndEdit. The end of the
 * block is its own line (CommandCtrl_EndLoop).
 */
using System.Windows;
using System.Windows.Controls;
using RobotControl.Kinematic;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for CommandCtrl_Loop.xaml
    /// </summary>
    public partial class CommandCtrl_Loop : CommandCtrl
    {
        /// <summary>
        /// The loop head being edited, or null; only the constructor assigns it.
        /// </summary>
        private CommandLoop MyCommand;

        public CommandCtrl_Loop(CommandLoop command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            InitializeComponent();
            MyCommand = command;
            UpdateLogic();
        }

        public override Command GenericCommand => MyCommand;

        protected override void UpdateLogic()
        {
            // Setting the index, count and texts below fires their handlers, which write the same
            // values back into the command; IsUpdating is raised around these assignments.
            IsUpdating = true;
            if (MyCommand == null)
            {
                MyParametersGroupBox.IsEnabled = false;
                // With no command the counted mode and a zero count are shown, so
                // UpdateModeVisibility below shows the count field rather than the condition.
                MyModeComboBox.SelectedIndex = 0;
                MyCount.Value = 0;
                MyCondition.Text = "";
                MyStorageVariable.Text = "";
                MyDescriptionGroupBox.IsEnabled = false;
                MyDescription.Text = "";
            }
            else
            {
                MyParametersGroupBox.IsEnabled = true;
                // Any opMode other than 0 is shown as the condition mode, index 1.
                MyModeComboBox.SelectedIndex = MyCommand.opMode == 0 ? 0 : 1;
                MyCount.Value = MyCommand.loopCnt;
                MyCondition.Text = MyCommand.expression;
                MyStorageVariable.Text = MyCommand.storageVariable;
                MyDescriptionGroupBox.IsEnabled = true;
                MyDescription.Text = MyCommand.Description;
            }
            // Runs after the index is set, because the visibility is read from the combo box
            // rather than from the command; this covers the null case as well.
            UpdateModeVisibility();
            IsUpdating = false;
        }

        /// <summary>
        /// Shows the count for a counted loop and the condition otherwise.
        /// </summary>
        private void UpdateModeVisibility()
        {
            // Index 0 is the counted loop; every other index, including -1 when nothing is
            // selected, shows the condition instead.
            bool counted = MyModeComboBox.SelectedIndex == 0;
            MyCountLabel.Visibility = counted ? Visibility.Visible : Visibility.Collapsed;
            MyCount.Visibility = counted ? Visibility.Visible : Visibility.Collapsed;
            MyConditionLabel.Visibility = counted ? Visibility.Collapsed : Visibility.Visible;
            MyCondition.Visibility = counted ? Visibility.Collapsed : Visibility.Visible;
        }

        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                    return "";

                // Only the parameter of the active mode appears: a counted loop shows loopCnt, a
                // conditional one the expression, while the other value stays stored unseen in the
                // command.
                string caption = MyCommand.opMode == 0
                    ? App.LoadString("CommandCtrl_Loop_Caption_Count", MyCommand.loopCnt)
                    : App.LoadString("CommandCtrl_Loop_Caption_Condition", MyCommand.expression);
                if (MyCommand.Description != "")
                    caption += " - " + MyCommand.Description;
                return caption;
            }
        }

        private void MyModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Visibility is updated before the null check, so the fields follow the combo box
            // whether or not a command is loaded.
            UpdateModeVisibility();
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // Switching mode leaves loopCnt and expression untouched, so switching back shows
                // the earlier count or condition again.
                MyCommand.opMode = MyModeComboBox.SelectedIndex == 0 ? 0 : 1;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A cleared count box has no value and is ignored, so the command keeps its last
            // count.
            if (MyCommand != null && MyCount.Value.HasValue)
            {
                SignalBeginEdit();
                MyCommand.loopCnt = MyCount.Value.Value;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyCondition_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.expression = MyCondition.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyStorageVariable_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // The storage variable is not part of the caption, yet the caption change is
                // signalled here as in the other handlers.
                MyCommand.storageVariable = MyStorageVariable.Text;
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
