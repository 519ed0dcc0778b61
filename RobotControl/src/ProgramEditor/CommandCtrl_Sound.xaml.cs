/*
 * Edits a sound command through a WPF panel. The constructor stores the command and calls
 * UpdateLogic, which copies the command's values into the controls; each control's event handler
 * then writes its value back to the command. Every write runs SignalBeginEdit,
 * SignalCaptionChanged and SignalEndEdit in that order, so the base control learns that an edit
 * started, that the caption may have changed, and that the edit ended. The sound list is read from
 * the robot's audio waves and is refreshed only while that connection is up.
 */
using System.Windows;
using System.Windows.Controls;

using RobotControl.Programs;
using RobotControl.Kinematic;
using System;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for CommandCtrl_Sound.xaml
    /// </summary>
    public partial class CommandCtrl_Sound : CommandCtrl
    {
        /// <summary>
        /// The command being edited. When it is null, UpdateLogic leaves the controls unfilled,
        /// Caption is empty and every handler does nothing.
        /// </summary>
        CommandSound MyCommand = null;

        /// <summary>
        /// constructor
        /// </summary>
        public CommandCtrl_Sound(CommandSound command, KinematicInfo kinematicInfo)
            :base(kinematicInfo)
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
        /// update the logic and update the data to reflect the UI
        /// </summary>
        protected override void UpdateLogic()
        {
            // IsUpdating stays true while the controls are filled from the command, and it is
            // reset only after the last control is set.
            IsUpdating = true;

            if (MyCommand != null)
            {
                // The check box shows waiting, which is the inverse of IsAsync, so an async
                // command shows unchecked.
                MyWaitCheckBox.IsChecked = !MyCommand.IsAsync;
                // The command stores volume and pan as fractions, and the sliders show them times
                // 100. For example, Volume 0.75 shows as 75; the slider handlers divide back.
                MyVolumeSlider.Value = MyCommand.Volume * 100;
                MyBalanceSlider.Value = MyCommand.Pan * 100;
                MyDescription.Text = MyCommand.Description;

                RobotMaster Master = KinematicsManager.Instance.Robot;

                // Comparing with true treats a missing robot as not connected. Without a
                // connection the combo keeps whatever items it already holds.
                if (Master?.CYVIREL.IsConnected == true)
                {
                    MyNameCombo.Items.Clear();
                    foreach(var iter in Master.CYVIREL.AudioWaves)
                    {
                        ComboBoxItem item = new ComboBoxItem();
                        item.Tag = iter;
                        item.Content = iter;
                        MyNameCombo.Items.Add(item);
                    }

                    // Falls back to the first wave when the command's SoundName matches no entry.
                    MyNameCombo.SelectedIndex = 0;

                    // Compares each item's Tag string with SoundName and stops at the first equal
                    // one, so a duplicate name selects its earliest position.
                    for(int index=0; index<Master.CYVIREL.AudioWaves.Count; index++)
                    {
                        if ((MyNameCombo.Items[index] as ComboBoxItem).Tag as string == MyCommand.SoundName)
                        {
                            MyNameCombo.SelectedIndex = index;
                            break;
                        }
                    }
                }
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

                // The caption is the localised resource text filled with the sound name. When the
                // description is not empty, " - " and the description are appended; for example,
                // description "intro" gives the caption text followed by " - intro".
                retStr = App.LoadString("CommandCtrl_Sound_Caption", MyCommand.SoundName);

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

        /// <summary>
        /// Checked means the program waits for the sound, so IsAsync becomes false; the Unchecked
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

        private void m_NameCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.SoundName = MyNameCombo.Tag as string;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Takes the sound name from the chosen item's Tag once the drop-down closes. The type
        /// check skips the write when nothing is selected.
        /// </summary>
        private void MyNameCombo_DropDownClosed(object sender, EventArgs e)
        {
            if (MyCommand != null && MyNameCombo.SelectedItem is ComboBoxItem)
            {
                SignalBeginEdit();
                MyCommand.SoundName = (MyNameCombo.SelectedItem as ComboBoxItem).Tag as string;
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
                // A slider value of 40 gives a pan of 0.4, the same scaling as volume.
                MyCommand.Pan = (float)(0.01 * MyBalanceSlider.Value);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
