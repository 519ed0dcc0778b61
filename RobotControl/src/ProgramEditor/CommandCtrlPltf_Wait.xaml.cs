/*
 * Edits a timed stop of the platform: the time in seconds and the description. UpdateLogic fills
 * the controls from the command; each handler writes its value back between SignalBeginEdit and
 * SignalEndEdit. The platform does not move, so the step adds nothing to the map drawing.
 */
using System.Windows;
using System.Windows.Controls;
using RobotControl.Kinematic;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for CommandCtrlPltf_Wait.xaml
    /// </summary>
    public partial class CommandCtrlPltf_Wait : CommandCtrl
    {
        private CommandPltfWait MyCommand;

        public CommandCtrlPltf_Wait(CommandPltfWait command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            InitializeComponent();
            MyCommand = command;
            UpdateLogic();
        }

        public override Command GenericCommand => MyCommand;

        protected override void UpdateLogic()
        {
            IsUpdating = true;
            MyParamsGroupBox.IsEnabled = MyCommand != null;
            MyDescriptionGroupBox.IsEnabled = MyCommand != null;
            MyTime.Value = MyCommand?.Time ?? 0;
            MyDescription.Text = MyCommand?.Description ?? "";
            IsUpdating = false;
        }

        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                    return "";

                string caption = App.LoadString("CommandCtrl_Wait_Caption_Timeout", MyCommand.Time.ToString("0.##"));
                if (MyCommand.Description != "")
                    caption += " - " + MyCommand.Description;
                return caption;
            }
        }

        private void MyTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null && MyTime.Value.HasValue)
            {
                SignalBeginEdit();
                MyCommand.Time = (float)MyTime.Value.Value;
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
