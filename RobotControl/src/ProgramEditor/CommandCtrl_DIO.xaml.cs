/*
 * Edits one digital-output step of a robot program. UpdateLogic copies the wrapped CommandDIO into
 * the type, channel, state and description controls, and each control's change handler writes its
 * value back into that same command. Every write is wrapped in SignalBeginEdit and SignalEndEdit,
 * with SignalCaptionChanged called between them, so the Caption text can be refreshed; Caption is
 * rebuilt from the command each time it is read. The command keeps the channel zero-based, while
 * the spinner shows it one-based.
 */
using System.Windows;
using System.Windows.Controls;
using RobotControl.Kinematic;
using RobotControl.Programs;



namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaktionslogik für CommandCtrl_DIO.xaml
    /// </summary>
    public partial class CommandCtrl_DIO : CommandCtrl
    {

        /// <summary>
        /// The command being edited, shared by UpdateLogic, Caption and all handlers. When it is
        /// null the panel is disabled and every handler does nothing.
        /// </summary>
        private CommandDIO MyCommand;


        public CommandCtrl_DIO(CommandDIO command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            InitializeComponent();
            this.MyCommand = command;
            UpdateLogic();
        }



        public override Command GenericCommand => this.MyCommand;



        protected override void UpdateLogic()
        {
            this.IsUpdating = true;
            if (this.MyCommand == null)
            {
                this.MyParametersGroupBox.IsEnabled = false;
                this.MyChannelNumericUpDown.Value = 0;
                this.MyStateComboBox.SelectedIndex = 0;
                this.MyTypeComboBox.SelectedIndex = 0;
                this.MyDescriptionGroupBox.IsEnabled = false;
                this.MyDescription.Text = "";
            }
            else
            {
                this.MyParametersGroupBox.IsEnabled = true;
                // Stored channel 0 appears as 1 in the spinner. In both combo boxes, index 0 means
                // true (On, or local DOut) and index 1 means false (Off, or global GSig).
                this.MyChannelNumericUpDown.Value = this.MyCommand.channel + 1;
                this.MyStateComboBox.SelectedIndex = this.MyCommand.state ? 0 : 1;
                this.MyTypeComboBox.SelectedIndex = this.MyCommand.local ? 0 : 1;
                // The spinner's upper limit follows the signal kind: the digital-output count for
                // a local output, the global-signal count otherwise.
                if (this.MyCommand.local) this.MyChannelNumericUpDown.Maximum = RobotMaster.DigitalOutputCountMax;
                else this.MyChannelNumericUpDown.Maximum = RobotMaster.GlobalSignalCountMax;
                this.MyDescriptionGroupBox.IsEnabled = true;
                this.MyDescription.Text = this.MyCommand.Description;
            }

            this.IsUpdating = false;
        }




        public override string Caption
        {
            get
            {
                if (this.MyCommand == null) return "";
                else 
                { 
                    // Fills the localized caption template with the on/off word and a channel name
                    // such as DOut3 for local channel 2. The invariant culture keeps the number
                    // free of culture-specific formatting.
                    string Return = App.LoadString("CommandCtrl_DIO_Caption", 
                        this.MyCommand.state ? App.LoadString("CommandCtrl_DIO_Enable") : 
                        App.LoadString("CommandCtrl_DIO_Disable"), 
                        (this.MyCommand.local ? "DOut" : "GSig") + (this.MyCommand.channel + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)); //The second parameter controls distinction of STATE and SIGNAL(GSIG) commands
                    // A non-empty description is appended after a dash, as in DOut3 - Gripper.
                    if (this.MyCommand.Description != "") Return += " - " + this.MyCommand.Description;
                    return Return;
                }  
            }
        }



        private void MyChannelNumericUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (this.MyCommand != null)
            {
                this.SignalBeginEdit();
                // A cleared spinner yields null, which is read as 1, so the command falls back to
                // channel 0. Otherwise a value of 5 becomes channel 4.
                this.MyCommand.channel = this.MyChannelNumericUpDown.Value.GetValueOrDefault(1) - 1;
                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        private void MyTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.MyCommand != null)
            {
                this.SignalBeginEdit();
                if (this.MyTypeComboBox.SelectedIndex == 0) this.MyCommand.local = true;
                else this.MyCommand.local = false;
                // Switching between DOut and GSig changes the spinner's limit, because the two
                // kinds have separate channel counts.
                if (this.MyCommand.local) this.MyChannelNumericUpDown.Maximum = RobotMaster.DigitalOutputCountMax;
                else this.MyChannelNumericUpDown.Maximum = RobotMaster.GlobalSignalCountMax;
                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        private void MyStateComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.MyCommand != null)
            {
                this.SignalBeginEdit();
                // Index 0 (On) sets the state true; any other index sets it false.
                if (this.MyStateComboBox.SelectedIndex == 0) this.MyCommand.state=true;
                else this.MyCommand.state=false;
                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }

        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.MyCommand != null)
            {
                this.SignalBeginEdit();
                // Every text change writes the whole text back and refreshes the caption.
                this.MyCommand.Description = MyDescription.Text;
                this.SignalCaptionChanged();
                this.SignalEndEdit();
            }
        }


    }
}
