/*
 * Edits a speech command through a WPF panel. The constructor stores the command and calls
 * UpdateLogic, which copies the text, voice settings, wait flag, volume, pan and description into
 * the controls; each control's handler writes its value back. Every write is bracketed by
 * SignalBeginEdit, SignalCaptionChanged and SignalEndEdit in that order. The wave form is shown by
 * its position in a combo box, so WaveFormToIndex and IndexToWaveForm translate in both directions
 * and must match the combo's item order.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

using RobotControl.Programs;
using RobotControl.Kinematic;
using System;
using System.Collections.Generic;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for CommandCtrl_Speak.xaml
    /// </summary>
    public partial class CommandCtrl_Speak : CommandCtrl
    {
        /// <summary>
        /// The command being edited. When it is null, the text box is cleared and every handler
        /// leaves the command alone.
        /// </summary>
        CommandSpeak MyCommand = null;

        /// <summary>
        /// constructor
        /// </summary>
        public CommandCtrl_Speak(CommandSpeak command, KinematicInfo kinematicInfo)
            : base(kinematicInfo)
        {
            InitializeComponent();

            MyCommand = command;
            // Must follow InitializeComponent, because it writes into the named controls created
            // there.
            UpdateLogic();
        }

        /// <summary>
        /// get the root command
        /// </summary>
        public override Command GenericCommand
        {
            get
            {
                return MyCommand;
            }
        }

        /// <summary>
        /// Maps a wave form to its combo position: NOISE 0, PULSE 1, SAW 2, SIN 3, SQUARE 4 and
        /// WARBLE 6. TRIANGLE and any other value reach 5 through the default case.
        /// </summary>
        private int WaveFormToIndex(Programs.WaveForm wave)
        {
            switch (wave)
            {
                case WaveForm.SAW:
                    return 2;
 
                case WaveForm.SIN:
                    return 3;

                case WaveForm.SQUARE:
                    return 4;

                case WaveForm.PULSE:
                    return 1;

                case WaveForm.NOISE:
                    return 0;

                case WaveForm.WARBLE:
                    return 6;

                default:
                    return 5;
            }
        }

        /// <summary>
        /// Reverses WaveFormToIndex for positions 0 to 6; for example, SIN goes to 3 and back to
        /// SIN. Any other position, including -1, yields TRIANGLE.
        /// </summary>
        private Programs.WaveForm IndexToWaveForm(int idx)
        {
            switch (idx)
            {
                case 0: return WaveForm.NOISE;
                case 1: return WaveForm.PULSE;
                case 2: return WaveForm.SAW;
                case 3: return WaveForm.SIN;
                case 4: return WaveForm.SQUARE;
                case 5: return WaveForm.TRIANGLE;
                case 6: return WaveForm.WARBLE;
            }

            return Programs.WaveForm.TRIANGLE;

        }

        /// <summary>
        /// update the logic and update the data to reflect the UI
        /// </summary>
        protected override void UpdateLogic()
        {
            IsUpdating = true;

            if (MyCommand == null)
            {
                // A null command clears only the text; the other controls keep their current
                // values.
                MyTextControl.Text = "";
            }
            else
            {
                MyTextControl.Text = MyCommand.Text;

                MySpeedControl.Value = MyCommand.Speed;
                MyDeclinationControl.Value = MyCommand.Declination;
                // Frequency is stored unsigned and cast to int for the numeric control.
                MyFrequencyControl.Value = (int)MyCommand.Frequency;
                // Shows the wave form by combo position, so a combo whose item order differs from
                // WaveFormToIndex would display the wrong entry.
                MyWaveFormCombo.SelectedIndex = WaveFormToIndex(MyCommand.WaveForm);

                // The check box shows waiting, which is the inverse of IsAsync.
                MyWaitCheckBox.IsChecked = !MyCommand.IsAsync;
                // Volume and pan are stored as fractions and shown times 100; for example, Pan
                // 0.25 shows as 25.
                MyVolumeSlider.Value = MyCommand.Volume * 100;
                MyBalanceSlider.Value = MyCommand.Pan * 100;
                MyDescription.Text = MyCommand.Description;
            }
            IsUpdating = false;
        }

        /// <summary>
        /// Current caption
        /// </summary>
        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                {
                    return "";
                }

                string retStr = "";

                // The caption is the localised resource text filled with the spoken text, followed
                // by " - " and the description when the description is not empty.
                retStr = App.LoadString("CommandCtrl_Speak_Caption", MyCommand.Text);

                if (MyCommand.Description != "")
                {
                    retStr = retStr + " - " + MyCommand.Description;
                }

                return retStr;
            }
        }

        private void MyDescription_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyTextControl_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Text = MyTextControl.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MySpeedControl_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // The control's value is nullable. When the field is empty, GetValueOrDefault
                // supplies 10 as the speed.
                MyCommand.Speed = (float)MySpeedControl.Value.GetValueOrDefault(10);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyDeclinationControl_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // An empty declination field falls back to 0.5.
                MyCommand.Declination = (float)MyDeclinationControl.Value.GetValueOrDefault(0.5);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyWaveFormCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                
                // With no selected item, the wave form is left unchanged. The caption and end
                // signals still fire, so every SignalBeginEdit is paired with a SignalEndEdit.
                if (MyWaveFormCombo.SelectedItem != null)
                {
                    int value = MyWaveFormCombo.SelectedIndex;

                    // IndexToWaveForm returns TRIANGLE for unknown positions, and the catch branch
                    // also ends at TRIANGLE by passing -1.
                    try
                    {
                        MyCommand.WaveForm = IndexToWaveForm(value);
                    }
                    catch (Exception)
                    {
                        MyCommand.WaveForm = IndexToWaveForm(-1);
                    }

                }

                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyFrequencyControl_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // An empty frequency field falls back to 1330; the value is cast to uint for
                // storage.
                MyCommand.Frequency = (uint)MyFrequencyControl.Value.GetValueOrDefault(1330);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Checked means the program waits for the speech, so IsAsync becomes false; the Unchecked
        /// handler below sets it back to true.
        /// </summary>
        private void MyWaitCheckBox_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.IsAsync = false;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyWaitCheckBox_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.IsAsync = true;
                SignalCaptionChanged();
                SignalEndEdit();
            }            
        }

        private void MyVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A slider value of 75 gives 0.01 * 75 = 0.75, which reverses the times-100
                // scaling in UpdateLogic.
                MyCommand.Volume = (float)(0.01 * MyVolumeSlider.Value);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyBalanceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if(MyCommand != null)
            {
                SignalBeginEdit();
                // A balance slider value of 40 gives a pan of 0.4, the same scaling as volume.
                MyCommand.Pan = (float)(0.01 * MyBalanceSlider.Value);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
