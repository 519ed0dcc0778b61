/*
 * Shows one CommandIf in two text boxes and writes each box's edits back into it. Assigning
 * Command, or building the control, copies expression and Description into the boxes, with
 * IsUpdating raised for the duration. Each text change stores the box text, then signals a caption
 * change between begin-edit and end-edit signals.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using RobotControl.Kinematic;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor
{
    // ViewModel z implementacją INotifyPropertyChanged
    public class CommandCtrl_If_ViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the condition text; the setter raises PropertyChanged only when the string value
        /// really differs, so re-setting identical text notifies nobody.
        /// </summary>
        private string _condition;
        public string Condition
        {
            get => _condition;
            set
            {
                if (_condition != value)
                {
                    _condition = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Condition)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public partial class CommandCtrl_If : CommandCtrl
    {
        /// <summary>
        /// Null means no step is attached; UpdateLogic then disables and clears both boxes.
        /// </summary>
        private CommandIf MyCommand = null;

        public CommandIf Command
        {
            get => MyCommand;
            set
            {
                MyCommand = value;
                // Runs on every assignment, even of the same reference, so the boxes always
                // reflect the step's current values.
                UpdateLogic();
            }
        }

        public override Command GenericCommand => Command;

        protected override void UpdateLogic()
        {
            // True only while the boxes are being filled from the step.
            IsUpdating = true;

            if (MyCommand == null)
            {
                MyConditionGroupBox.IsEnabled = false;
                MyCondition.Text = "";
                MyDescriptionGroupBox.IsEnabled = false;
                MyDescription.Text = "";
            }
            else
            {
                MyConditionGroupBox.IsEnabled = true;
                MyCondition.Text = MyCommand.expression;
                MyDescriptionGroupBox.IsEnabled = true;
                MyDescription.Text = MyCommand.Description;
            }

            IsUpdating = false;
        }

        public override string Caption
        {
            get
            {
                if (MyCommand == null) return "";

                // The localized template is formatted with the step's expression as its single
                // argument.
                string caption = App.LoadString("CommandCtrl_If_Caption", new object[] { MyCommand.expression });

                // An empty description adds no separator; for example, Description "open gripper"
                // appends " - open gripper".
                if (MyCommand.Description != "")
                {
                    caption += " - " + MyCommand.Description;
                }

                return caption;
            }
        }

        public CommandCtrl_If(CommandIf command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            // Must run before UpdateLogic, which reads the named controls that this call creates.
            InitializeComponent();

            MyCommand = command;
            UpdateLogic();
        }

        private void MyCondition_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                // The step is changed before SignalCaptionChanged so that Caption already reads
                // the new expression; the begin/end signals enclose the write and the refresh as
                // one edit.
                SignalBeginEdit();
                MyCommand.expression = MyCondition.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyDescription_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // Description feeds the caption's suffix, so the caption is signalled here too.
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
