/*
 * Edits a math step: the function name and its two operands (numbers or variable names, kept as
 * text), plus the description. UpdateLogic fills the controls from the command; each handler writes
 * its text back between SignalBeginEdit and SignalEndEdit. The function box offers the known names
 * and accepts any other.
 */
using System.Windows.Controls;
using RobotControl.Kinematic;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for CommandCtrl_MathFunction.xaml
    /// </summary>
    public partial class CommandCtrl_MathFunction : CommandCtrl
    {
        private CommandMathFunction MyCommand;

        public CommandCtrl_MathFunction(CommandMathFunction command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            InitializeComponent();
            MyCommand = command;
            UpdateLogic();
        }

        public override Command GenericCommand => MyCommand;

        protected override void UpdateLogic()
        {
            IsUpdating = true;
            MyParametersGroupBox.IsEnabled = MyCommand != null;
            MyDescriptionGroupBox.IsEnabled = MyCommand != null;
            MyFunction.Text = MyCommand?.function ?? "";
            MyFirstOperand.Text = MyCommand?.firstOperandString ?? "";
            MySecondOperand.Text = MyCommand?.secondOperandString ?? "";
            MyDescription.Text = MyCommand?.Description ?? "";
            IsUpdating = false;
        }

        /// <summary>
        /// The function with its operands, as in "add(counter, 1)".
        /// </summary>
        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                    return "";

                string caption = App.LoadString("CommandCtrl_MathFunction_Caption", MyCommand.function, MyCommand.firstOperandString, MyCommand.secondOperandString);
                if (MyCommand.Description != "")
                    caption += " - " + MyCommand.Description;
                return caption;
            }
        }

        private void MyFunction_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.function = MyFunction.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyFirstOperand_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.firstOperandString = MyFirstOperand.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MySecondOperand_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.secondOperandString = MySecondOperand.Text;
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
