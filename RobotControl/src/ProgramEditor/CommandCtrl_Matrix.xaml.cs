/*
 * Edits a grid step of a robot program. Two up-down fields hold the column and row counts, six
 * text boxes hold the names of the variables for the three corner points, the target position and
 * the two counters, and a description box holds free text. UpdateLogic copies every field of the
 * bound CommandMatrix into these controls. Each change handler writes one control back into its
 * field, between SignalBeginEdit and SignalEndEdit, with SignalCaptionChanged in the middle.
 * Caption builds a one-line summary from the same fields, so every edit that changes a field also
 * signals a caption change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using System.Windows.Controls;
using RobotControl.Programs;
using RobotControl.Kinematic;
using System.ComponentModel.Design;
using System.Windows;
using System.Linq.Expressions;
using RobotControl.DataTypes;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using log4net.Plugin;
using Renci.SshNet.Common;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Exposes six variable-name strings as properties. Each setter compares the new value with the
    /// stored one and raises PropertyChanged with its own property name only when the value really
    /// changes, so assigning the same string twice raises one event at most.
    /// </summary>
    public class CommandCtrl_Matrix_ViewModel : INotifyPropertyChanged
    {
        private string _variablePosA;
        private string _variablePosB;
        private string _variablePosC;
        private string _variableTarget;
        private string _variableCounterX;
        private string _variableCounterY;
        public string VariablePosA
        {
            get
            {
                return _variablePosA;
            }
            set
            {
                // String inequality compares contents, so setting "P1" over an existing "P1"
                // raises nothing.
                if (_variablePosA != value)
                {
                    _variablePosA = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariablePosA)));
                }
            }
        }

        public string VariablePosB
        {
            get
            {
                return _variablePosB;
            }
            set
            {
                if (_variablePosB != value)
                {
                    _variablePosB = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariablePosB)));
                }
            }
        }

        public string VariablePosC
        {
            get
            {
                return _variablePosC;
            }
            set
            {
                if (_variablePosC != value)
                {
                    _variablePosC = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariablePosC)));
                }
            }
        }

        public string VariableTarget
        {
            get
            {
                return _variableTarget;
            }
            set
            {
                if (_variableTarget != value)
                {
                    _variableTarget = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableTarget)));
                }
            }
        }

        public string VariableCounterX
        {
            get
            {
                return _variableCounterX;
            }
            set
            {
                if (_variableCounterX != value)
                {
                    _variableCounterX = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableCounterX)));
                }
            }
        }

        public string VariableCounterY
        {
            get
            {
                return _variableCounterY;
            }
            set
            {
                if (_variableCounterY != value)
                {
                    _variableCounterY = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableCounterY)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
    
    /// <summary>
    /// Interaction logic for CommandCtrl_Matrix.xaml
    /// </summary>
    public partial class CommandCtrl_Matrix : CommandCtrl
    {
        /// <summary>
        /// The step being edited. While it is null, the panel shows an empty description and the
        /// handlers store nothing.
        /// </summary>
        private CommandMatrix MyCommand;
        public CommandMatrix Command
        {
            get
            {
                return MyCommand;
            }
            // Replacing the step refreshes all controls at once, so callers need not call
            // UpdateLogic themselves.
            set
            {
                MyCommand = value;
                UpdateLogic();
            }
        }
        /// <summary>
        /// Exposes the step through the base Command type, for code that works with any panel.
        /// </summary>
        public override Command GenericCommand
        {
            get
            {
                return Command;
            }
        }

        /// <summary>
        /// Fills the controls from MyCommand. IsUpdating is true for the whole refresh and set back
        /// to false at the end.
        /// </summary>
        protected override void UpdateLogic()
        {
            IsUpdating = true;

            // With no step only the description is cleared; the counts and variable names keep
            // whatever they showed.
            if (MyCommand == null)
            {
                MyDescription.Text = "";
            }
            else
            {
                // The counts go into nullable up-down values; the handlers read them back with
                // GetValueOrDefault.
                MyDimX.Value = MyCommand.cntX;
                MyDimY.Value = MyCommand.cntY;

                // Variable names are copied as plain text. The step keeps them as strings, and
                // nothing here checks them.
                VariableA.Text = MyCommand.varPointA;
                VariableB.Text = MyCommand.varPointB;
                VariableC.Text = MyCommand.varPointC;
                VariableTarget.Text = MyCommand.varTargetPos;
                VariableX.Text = MyCommand.varCntX;
                VariableY.Text = MyCommand.varCntY;

                MyDescription.Text = MyCommand.Description;
            }

            IsUpdating = false;
        }

        /// <summary>
        /// Example: for a 3 by 4 grid, "3" and "4" are passed to the resource string
        /// CommandCtrl_Matrix_Caption, followed by the six variable names in the order A, B, C,
        /// target, X counter, Y counter.
        /// </summary>
        public override string Caption
        {
            get
            {
                if(MyCommand==null)
                {
                    return "";
                }
                string x = App.LoadString("CommandCtrl_Matrix_Caption", MyCommand.cntX.ToString(), MyCommand.cntY.ToString(), MyCommand.varPointA, MyCommand.varPointB, MyCommand.varPointC, MyCommand.varTargetPos, MyCommand.varCntX, MyCommand.varCntY);
                // The description is appended after " - " only when it is not the empty string,
                // giving for example "<summary> - pallet row".
                if (MyCommand.Description != "")
                {
                    x += " - " + MyCommand.Description;
                }
                return x;
            }
        }

        /// <summary>
        /// InitializeComponent must run before UpdateLogic, because the refresh writes into the
        /// named controls it creates. The field is set directly, not through Command, so
        /// UpdateLogic runs only once.
        /// </summary>
        public CommandCtrl_Matrix(CommandMatrix command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            InitializeComponent();

            MyCommand = command;

            UpdateLogic();
        }

        /// <summary>
        /// Every handler below follows the same order: begin the edit, store the control's value in
        /// one field of the step, signal the caption change because Caption reads that field, then
        /// end the edit.
        /// </summary>
        private void MyDescription_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // The description is stored as typed, including an empty string, which Caption
                // treats as no description.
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
                // An empty up-down yields null, which is stored as a count of 0.
                MyCommand.cntX = MyDimX.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyDimY_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // Same as the column count: an empty field stores 0 rows.
                MyCommand.cntY = MyDimY.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }

        }

        private void VariableA_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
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
                // The Y counter variable name is the last argument passed into the caption text.
                MyCommand.varCntY = VariableY.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
