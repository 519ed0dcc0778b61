/*
 * Edits a matrix-query program step: the matrix name plus four variable names, for the index, the
 * target position and the X and Y counters. UpdateLogic copies the command into the text boxes
 * while IsUpdating is set. Each text box handler writes its text straight back into the command
 * and signals a caption change between SignalBeginEdit and SignalEndEdit. The caption is built
 * from the same five strings plus the description. The view model class mirrors those five strings
 * as change-notifying properties.
 */
using RobotControl.Programs;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor
{

    /// <summary>
    /// ViewModel for editing matrix query commands.
    /// </summary>
    public class CommandCtrl_MatrixQuery_ViewModel : INotifyPropertyChanged
    {
        private string matrixName;
        /// <summary>
        /// Notifies only when the value changes by string equality; VariableIndex, VariableTarget
        /// and the two counter properties repeat this pattern.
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

        private string variableIndex;
        public string VariableIndex
        {
            get { return variableIndex; }
            set
            {
                if (variableIndex != value)
                {
                    variableIndex = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableIndex)));
                }
            }
        }

        private string variableTarget;
        public string VariableTarget
        {
            get { return variableTarget; }
            set
            {
                if (variableTarget != value)
                {
                    variableTarget = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableTarget)));
                }
            }
        }

        private string variableCounterX;
        public string VariableCounterX
        {
            get { return variableCounterX; }
            set
            {
                if (variableCounterX != value)
                {
                    variableCounterX = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableCounterX)));
                }
            }
        }

        private string variableCounterY;
        public string VariableCounterY
        {
            get { return variableCounterY; }
            set
            {
                if (variableCounterY != value)
                {
                    variableCounterY = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableCounterY)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
    
    /// <summary>
    /// Interaction logic for CommandCtrl_MatrixQuery.xaml
    /// </summary>
    public partial class CommandCtrl_MatrixQuery : CommandCtrl
    {
        private CommandMatrixQuery MyCommand;
        /// <summary>
        /// Assigning a new command refreshes all text boxes from it at once, and later edits go to
        /// the new object.
        /// </summary>
        public CommandMatrixQuery Command
        {
            get { return MyCommand; }
            set
            {
                MyCommand = value;
                UpdateLogic();
            }
        }
        public override Command GenericCommand { get { return Command; } }

        protected override void UpdateLogic()
        {
            // Held true for the whole refresh and lowered only after the last control has been
            // set.
            IsUpdating = true;
            if (MyCommand == null)
            {
                // With no command only the description is cleared; the other boxes keep their
                // previous text.
                MyDescription.Text = "";
            }
            else
            {
                // Set Logic Meaning
                tbMatrixName.Text = MyCommand.MatrixName;
                // Each assignment can raise the matching TextChanged handler, which writes the
                // same string back into MyCommand.
                VariableIndex.Text = MyCommand.varIndex;
                VariableTarget.Text = MyCommand.varTargetPos;
                VariableX.Text = MyCommand.varCntX;
                VariableY.Text = MyCommand.varCntY;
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

                // The arguments fill the caption template in order: name, index variable, target
                // variable, X counter, Y counter.
                string c = App.LoadString("CommandCtrl_MatrixQuery_Caption", MyCommand.MatrixName, MyCommand.varIndex, MyCommand.varTargetPos, MyCommand.varCntX, MyCommand.varCntY); ;

                // A non-empty description is appended after " - "; an empty one leaves the caption
                // as loaded.
                if (MyCommand.Description != "")
                {
                    c += " - " + MyCommand.Description;
                }

                return c;
            }
        }

        public CommandCtrl_MatrixQuery(CommandMatrixQuery command, Kinematic.KinematicInfo kinematicInfo)
            : base(kinematicInfo)
        {
            // Components are created while MyCommand is still null, so handlers fired during
            // loading do nothing.
            InitializeComponent();
            MyCommand = command;
            UpdateLogic();
        }

        private void tbMatrixName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.MatrixName = tbMatrixName.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void VariableIndex_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // The text is stored on every change, so a partly typed variable name is held in
                // the command until typing finishes.
                MyCommand.varIndex = VariableIndex.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// This handler takes plain EventArgs, unlike the TextChanged handlers, but keeps the same
        /// begin, store, caption, end order.
        /// </summary>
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

        private void VariableTarget_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.varTargetPos = VariableTarget.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void VariableX_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // The X and Y counter names are independent strings; nothing here requires them to
                // differ.
                MyCommand.varCntX = VariableX.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void VariableY_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.varCntY = VariableY.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
