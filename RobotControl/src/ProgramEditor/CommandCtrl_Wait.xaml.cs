/*
 * Edits a wait step that either pauses for a fixed time or waits for a condition expression,
 * chosen by the type index in a combo box. Index 0 shows the timeout field with its unit label and
 * hides the condition box; any other index does the reverse and switches the label text. The step
 * stores the time as whole milliseconds while the up-down shows seconds, so values are scaled by
 * 0.001 when shown and by 1000 when stored. Every handler brackets its write to the step with
 * SignalBeginEdit and SignalEndEdit and signals a caption change in between.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using RobotControl.Programs;
using RobotControl.Kinematic;
using RobotControl.DataTypes;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Holds a condition string that raises PropertyChanged only when a different value is
    /// assigned.
    /// </summary>
    public class CommandCtrl_Wait_ViewModel : INotifyPropertyChanged
    {
        private string _condition;
        public string Condition
        {
            get
            {
                return _condition;
            }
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


    public partial class CommandCtrl_Wait : CommandCtrl
    {
        private CommandWait MyCommand;

        public CommandCtrl_Wait(CommandWait command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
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

        /// <summary>
        /// Shows the step in the controls, with IsUpdating true throughout and set back to false at
        /// the end.
        /// </summary>
        protected override void UpdateLogic()
        {
            IsUpdating = true;

            if (MyCommand == null)
            {
                // With no step, the timeout shows DefaultWaitDuration cast to double without the
                // 0.001 scaling, and the type falls back to index 0. The control visibilities are
                // left as they are.
                MyTimeout.Value = (double) Blackboard.Instance.DefaultWaitDuration;
                MyCondition.Text = "";
                MyTypeComboBox.SelectedIndex = 0;
                MyDescription.Text = "";
            }
            else
            {
                // Visibility and label are set from the stored type before the values are filled
                // in, using the same switch as the combo box handler.
                switch (MyCommand.type)
                {
                    case 0:
                        MyTimeout.Visibility = System.Windows.Visibility.Visible;
                        MyUnits.Visibility = System.Windows.Visibility.Visible;
                        MyCondition.Visibility = System.Windows.Visibility.Hidden;
                        MyCaption.Text = App.LoadString("CommandCtrl_Wait_Duration");
                        break;
                    default:
                        MyTimeout.Visibility = System.Windows.Visibility.Hidden;
                        MyUnits.Visibility = System.Windows.Visibility.Hidden;
                        MyCondition.Visibility = System.Windows.Visibility.Visible;
                        MyCaption.Text = App.LoadString("CommandCtrl_Wait_Expression");
                        break;
                }
                
                // Example: a waitTime of 1500 ms appears as 1.5 seconds.
                MyTimeout.Value = 0.001 * (double)MyCommand.waitTime;
                MyCondition.Text = MyCommand.expression;
                MyTypeComboBox.SelectedIndex = MyCommand.type;
                MyDescription.Text = MyCommand.Description;
            }

            IsUpdating = false;
        }

        /// <summary>
        /// Example: type 0 with a waitTime of 2500 formats CommandCtrl_Wait_Caption_Timeout with
        /// the seconds value 2.5. Any other type formats CommandCtrl_Wait_Caption_Condition with
        /// the expression text. A non-empty description follows after " - ".
        /// </summary>
        public override string Caption
        {
            get
            {
                if(MyCommand==null)
                {
                    return "";
                }
                string s = "";

                switch (MyCommand.type)
                {
                    case 0:
                        s = App.LoadString("CommandCtrl_Wait_Caption_Timeout", (0.001 * MyCommand.waitTime).ToString());
                        break;
                    default:
                        s = App.LoadString("CommandCtrl_Wait_Caption_Condition", MyCommand.expression);
                        break;
                }

                
                if (MyCommand.Description != "")
                {
                    s += " - " + MyCommand.Description;
                }
                return s;
            }
        }

        /// <summary>
        /// Changing the type keeps both waitTime and expression in the step; only which input is
        /// visible changes.
        /// </summary>
        private void MyTypeComboBox_SelectedIndexChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyCommand != null)
            {

                if (MyCommand != null)
                {
                    SignalBeginEdit();

                    // The combo box index is stored directly as the type, so the order of its
                    // items decides that the first item means a timed wait.
                    MyCommand.type = MyTypeComboBox.SelectedIndex;

                    switch (MyCommand.type)
                    {
                        case 0:
                            MyTimeout.Visibility = System.Windows.Visibility.Visible;
                            MyUnits.Visibility = System.Windows.Visibility.Visible;
                            MyCondition.Visibility = System.Windows.Visibility.Hidden;
                            MyCaption.Text = App.LoadString("CommandCtrl_Wait_Duration");
                            break;
                        default:
                            MyTimeout.Visibility = System.Windows.Visibility.Hidden;
                            MyUnits.Visibility = System.Windows.Visibility.Hidden;
                            MyCondition.Visibility = System.Windows.Visibility.Visible;
                            MyCaption.Text = App.LoadString("CommandCtrl_Wait_Expression");
                            break;
                    }
                    SignalCaptionChanged();
                    SignalEndEdit();
                }
            }
        }

        private void MyTimeout_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // Seconds become milliseconds, and the cast drops any fraction: 2.5 gives 2500,
                // 0.0015 gives 1, and an empty field gives 0.
                MyCommand.waitTime = (long) (1000m * (decimal) MyTimeout.Value.GetValueOrDefault());
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyCondition_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // The expression text is stored as typed; nothing here parses or checks it.
                MyCommand.expression = MyCondition.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // An empty description is stored as the empty string, which Caption then leaves
                // out.
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
