/*
 * Editor panel for a switch/case command. The constructor stores the command, subscribes to its
 * ChangeNumberOfElementsEvent and calls UpdateLogic, which only enables the description box and
 * loads the description. The variable, the case count, and the minimum and maximum are pushed into
 * their controls by the Caption getter, which assigns each one only when it differs. Control
 * handlers write values back into the command between SignalBeginEdit and SignalEndEdit. The
 * case-count handler adds or deletes cases until the command matches the spinner.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RobotControl.Programs;
using RobotControl.Kinematic;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaktionslogik für CommandCtrl_SwitchCase.xaml
    /// </summary>
    public partial class CommandCtrl_SwitchCase : CommandCtrl
    {
        private CommandSwitchCase MyCommand;

        /// <summary>
        /// Command
        /// </summary>
        public CommandSwitchCase Command
        {
            get { return MyCommand; }
            // Assigning a command reloads the controls through UpdateLogic. Unlike the
            // constructor, it does not subscribe to ChangeNumberOfElementsEvent.
            set { MyCommand = value; UpdateLogic(); }
        }

        public override Command GenericCommand => Command;

        /// <summary>
        /// Kontrolle aktualisieren
        /// </summary>
        protected override void UpdateLogic()
        {
            IsUpdating = true;
            if (MyCommand == null)
            {
                // With no command, only the description group is disabled. The other groups keep
                // their last values.
                MyDescriptionGroupBox.IsEnabled = false;
            }
            else
            {
                MyDescriptionGroupBox.IsEnabled = true;

                // Description
                MyDescription.Text = MyCommand.Description;
            }
            IsUpdating = false;
        }

        // ***********************

        /// <summary>
        /// Caption des Parent-GroupBox
        /// </summary>
        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                {
                    return ("");
                }

                string caption = App.LoadString("CommandCtrl_SwitchCase_Caption", MyCommand.mySwitchCaseVariable, MyCommand.ValueMin, MyCommand.ValueMax);
                if (MyCommand.Description != "")
                {
                    caption += " - " + MyCommand.Description;
                }

                // Besides building the text, the getter copies the command's values into the
                // controls. Each assignment is guarded because setting a control raises its change
                // handler, which writes back into the command.
                if (MyCommand.mySwitchCaseVariable != MySwichCaseVariable.Text)
                    MySwichCaseVariable.Text = MyCommand.mySwitchCaseVariable;

                // The Value is an int?, so an empty spinner compares unequal here and receives the
                // command's count.
                if (MyNumberOfCases.Value != MyCommand.NumberOfCases)
                    MyNumberOfCases.Value = MyCommand.NumberOfCases;

                if(MyCommand.ValueMin != ValueMin.Value)
                    ValueMin.Value = MyCommand.ValueMin;

                if (MyCommand.ValueMax != ValueMax.Value)
                    ValueMax.Value = MyCommand.ValueMax;


                return (caption);
            }
        }

        //******************************
        #region Konstruktor

        public CommandCtrl_SwitchCase(CommandSwitchCase command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            this.InitializeComponent();
            MyCommand = command;
            // The command must not be null here, because it is dereferenced to subscribe to the
            // event.
            MyCommand.ChangeNumberOfElementsEvent += changeNumberOfCasesHandler;
            UpdateLogic();
        }

        #endregion
        //*****************************
        //*****************************
        // Events

        /// <summary>
        /// Description changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyDescription_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyCaseNumberChanged(object sender, EventArgs e)
        {
            if(MyCommand != null)
            {
                SignalBeginEdit();
                // An empty or zero-or-negative count is forced to 1. That assignment raises
                // ValueChanged again, which re-enters this handler with the value 1.
                if (!MyNumberOfCases.Value.HasValue || MyNumberOfCases.Value < 1)
                {
                    MyNumberOfCases.Value = 1;
                }

                // Counts are brought into line one case at a time. For example, with 4 cases and a
                // spinner value of 2, numberToDelete is 2 and DeleteLastCase runs twice. With a
                // spinner value of 6, numberToAdd is 2 and AddNewCase runs twice.
                if(MyCommand.NumberOfCases > MyNumberOfCases.Value)
                {
                    int numberToDelete = MyCommand.NumberOfCases - (int)MyNumberOfCases.Value;
                    for (int i = 0; i < numberToDelete; i++)
                    {
                        MyCommand.DeleteLastCase(MyCommand.cmdNr);
                    }
                }
                else
                {
                    int numberToAdd = (int)MyNumberOfCases.Value - MyCommand.NumberOfCases;
                    for (int i = 0; i < numberToAdd; i++)
                    {
                        MyCommand.AddNewCase(MyCommand.cmdNr);
                    }
                    // This runs only on the adding branch, including when the counts are already
                    // equal and nothing is added.
                    MyCommand.SetNumberOfCaseElements(MyCommand.NumberOfCases);
                }
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MySwitchCaseVariable_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.mySwitchCaseVariable = MySwichCaseVariable.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Reflects a case count changed on the command side into the spinner. That assignment
        /// raises MyCaseNumberChanged, which finds the counts equal, so it adds no case but still
        /// calls SetNumberOfCaseElements. It records no edit of its own, so the snapshot taken by
        /// the edit that changed the count stays in place.
        /// </summary>
        private void changeNumberOfCasesHandler(object sender, MyCaseNumberChanged e)
        {
                MyNumberOfCases.Value = MyCommand.NumberOfCases;
                SignalCaptionChanged();
        }

        #region MyCaseVariable
        private void MyCaseVariable_ValueMinChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A cleared field keeps the previous minimum instead of falling to zero. For
                // example, 2.5 stays 2.5 when the box is emptied.
                MyCommand.ValueMin = ValueMin.Value.GetValueOrDefault(MyCommand.ValueMin);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyCaseVariable_ValueMaxChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // Same fallback as the minimum: an empty maximum field leaves the command's
                // maximum unchanged.
                MyCommand.ValueMax = ValueMax.Value.GetValueOrDefault(MyCommand.ValueMax);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        #endregion MyCaseVariable
    }
}
