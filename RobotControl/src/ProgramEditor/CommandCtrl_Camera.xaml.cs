/*
 * Edits a CommandCamera through a WPF control. The constructor stores the command and calls
 * UpdateLogic, which either fills the text boxes from the command or disables them when there is
 * no command. Each change handler writes its box's text back to the matching command property,
 * between SignalBeginEdit and SignalEndEdit, and raises a caption notice so that Caption is
 * rebuilt from the edited fields. IsInited becomes true only after the first UpdateLogic, and the
 * selection handler does nothing until then.
 */
using log4net;
using RobotControl.Kinematic;
using RobotControl.Programs;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor
{
    public partial class CommandCtrl_Camera : CommandCtrl
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Command being edited. It may be null; in that case UpdateLogic disables every input and
        /// Caption returns an empty string.
        /// </summary>
        private CommandCamera MyCommand;
        /// <summary>
        /// Set at the end of UpdateLogic, so the selection handler ignores events raised before the
        /// controls have been filled once.
        /// </summary>
        private bool IsInited = false;

        public CommandCtrl_Camera(CommandCamera command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            InitializeComponent();
            // The command must be stored before UpdateLogic, because UpdateLogic reads it to fill
            // or disable the controls.
            MyCommand = command;
            UpdateLogic();
        }
        public override Command GenericCommand { get { return MyCommand; } }

        protected override void UpdateLogic()
        {
            // IsUpdating stays true only while the controls are loaded from the command, and is
            // reset before returning.
            IsUpdating = true;
            if (MyCommand == null)
            {
                TbName.IsEnabled = false;
                TbTargetPosVar.IsEnabled=false;
                TbModelClass.IsEnabled = false;
                MyDescriptionGroupBox.IsEnabled = false;
                MyDescription.Text = "";
            }
            else
            {
                TbName.IsEnabled = true;
                TbTargetPosVar.IsEnabled = true;
                TbModelClass.IsEnabled = true;
                MyDescriptionGroupBox.IsEnabled = true;
                TbName.Text = MyCommand.CameraName;
                TbTargetPosVar.Text = MyCommand.VariableTargetPosName;
                TbModelClass.Text = MyCommand.VariableModelClassName;
                MyDescription.Text = MyCommand.Description;
            }
            IsUpdating = false;
            IsInited = true;
        }

        /// <summary>
        /// Example: a description of "Pick" adds " - Pick" after the formatted camera name, target
        /// variable and model class, while an empty description adds nothing.
        /// </summary>
        public override string Caption { get { return MyCommand == null ? "" : App.LoadString("CommandCtrl_Camera_Caption",
            new object[] { MyCommand.CameraName, MyCommand.VariableTargetPosName, MyCommand.VariableModelClassName })
            + (MyCommand.Description == "" ? "" : " - " + MyCommand.Description); } }

        /// <summary>
        /// Unlike the text handlers, this copies all three text fields into the command at once.
        /// </summary>
        private void TbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsInited)
            {
                SignalBeginEdit();
                MyCommand.CameraName = TbName.Text;
                MyCommand.VariableModelClassName = TbModelClass.Text;
                MyCommand.VariableTargetPosName= TbTargetPosVar.Text;
                // The caption notice is raised after the command values change and before the edit
                // closes, so the new caption shows the edit.
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void TbModelClass_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.VariableModelClassName = TbModelClass.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void TbTargetPosVar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.VariableTargetPosName = TbTargetPosVar.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void TbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.CameraName = TbName.Text;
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
