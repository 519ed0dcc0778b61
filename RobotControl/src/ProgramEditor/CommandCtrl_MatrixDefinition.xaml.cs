/*
 * Edits a matrix-definition program step: a name, X and Y counts and three point variables. The
 * command object is the one state everything here shares. UpdateLogic copies it into the controls,
 * and each change handler copies one control back into it. Each handler brackets its write with
 * SignalBeginEdit and SignalEndEdit, with SignalCaptionChanged in between. Caption builds the
 * displayed text from the same fields. The view model class holds string copies of the name and
 * the three point variables and raises change notifications for them.
 */
using RobotControl.Programs;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// ViewModel for editing matrix definition commands.
    /// </summary>
    public class CommandCtrl_MatrixDefinition_ViewModel : INotifyPropertyChanged
    {
        private string matrixName;
        /// <summary>
        /// Raises PropertyChanged only when the new string differs by value, so assigning the same
        /// text again notifies nobody; the three point-variable properties below follow the same
        /// pattern.
        /// </summary>
        public string MatrixName
        {
            get { return matrixName; }
            set
            {
                if (matrixName != value)
                {
                    matrixName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MatrixName)));
                }
            }
        }

        private string variablePosA;
        public string VariablePosA
        {
            get { return variablePosA; }
            set
            {
                if (variablePosA != value)
                {
                    variablePosA = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariablePosA)));
                }
            }
        }

        private string variablePosB;
        public string VariablePosB
        {
            get { return variablePosB; }
            set
            {
                if (variablePosB != value)
                {
                    variablePosB = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariablePosB)));
                }
            }
        }

        private string variablePosC;
        public string VariablePosC
        {
            get { return variablePosC; }
            set
            {
                if (variablePosC != value)
                {
                    variablePosC = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariablePosC)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Interaction logic for CommandCtrl_MatrixDefinition.xaml
    /// </summary>
    public partial class CommandCtrl_MatrixDefinition : CommandCtrl
    {
        private CommandMatrixDefinition MyCommand;
        /// <summary>
        /// Replacing the command immediately refreshes every control from it, and the change
        /// handlers below then write into the new object.
        /// </summary>
        public CommandMatrixDefinition Command
        {
            get { return MyCommand; }
            set
            {
                MyCommand = value;
                UpdateLogic();
            }
        }
        /// <summary>
        /// Exposes the typed command to the base class as its general command type.
        /// </summary>
        public override Command GenericCommand { get { return Command; } }

        protected override void UpdateLogic()
        {
            // IsUpdating stays true for the whole refresh and is reset only at the end, so it
            // brackets every control write below.
            IsUpdating = true;
            if (MyCommand == null)
            {
                // With no command only the description is cleared; the name, count and variable
                // boxes keep whatever they showed before.
                MyDescription.Text = "";
            }
            else
            {
                // Set Logic Meaning
                tbMatrixName.Text = MyCommand.MatrixName;
                // Setting these values can raise the change handlers below, which then write the
                // same values back into MyCommand.
                MyDimX.Value = MyCommand.CntX;
                MyDimY.Value = MyCommand.CntY;
                VariableA.Text = MyCommand.varPointA;
                VariableB.Text = MyCommand.varPointB;
                VariableC.Text = MyCommand.varPointC;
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

                // The six values fill the loaded caption template in this order: name, X count, Y
                // count, then points A, B and C.
                string c = App.LoadString("CommandCtrl_MatrixDefinition_Caption", MyCommand.MatrixName, MyCommand.CntX.ToString(), MyCommand.CntY.ToString(), MyCommand.varPointA, MyCommand.varPointB, MyCommand.varPointC);

                // The description is appended only when it is not the empty string, giving
                // "<caption> - <description>".
                if (MyCommand.Description != "")
                {
                    c += " - " + MyCommand.Description;
                }

                return c;
            }
        }

        public CommandCtrl_MatrixDefinition(CommandMatrixDefinition command, Kinematic.KinematicInfo kinematicInfo)
            : base(kinematicInfo)
        {
            // The controls are built before MyCommand is assigned, so change events raised while
            // the layout loads find it null and leave the command untouched.
            InitializeComponent();
            MyCommand = command;
            UpdateLogic();
        }

        private void tbMatrixName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                // Every edit here follows the same order: begin the edit, store the value, signal
                // the caption change, end the edit.
                SignalBeginEdit();
                MyCommand.MatrixName = tbMatrixName.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyDescription_TextChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyDimX_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A cleared spin box has a null Value, which is stored as 0 rather than leaving
                // the old count.
                MyCommand.CntX = MyDimX.Value ?? 0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyDimY_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.CntY = MyDimY.Value ?? 0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void VariableA_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // Point variables are stored exactly as typed; no check is made that the text
                // names an existing variable.
                MyCommand.varPointA = VariableA.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void VariableB_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.varPointB = VariableB.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void VariableC_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.varPointC = VariableC.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
