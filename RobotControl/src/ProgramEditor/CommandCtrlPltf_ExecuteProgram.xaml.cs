/*
 * Edits a step that runs another program file by name. Its view model holds a program name with
 * change notification. The panel copies the command's description and program name into its text
 * boxes in UpdateLogic. It changes the name only through a file dialog and the description through
 * its text box, wrapping each change in the begin, caption and end signals. The step adds nothing
 * to the map, and its Draw passes the incoming pose through unchanged.
 */
using System;
using System.ComponentModel;
using System.IO;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterfaceNavigation;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor
{
    public class CommandCtrlPltf_ExecuteProgram_ViewModel : INotifyPropertyChanged
    {
        private string _programName;

        public string ProgramName {
            get { return _programName; }
            set {
                // Strings compare by value, so setting the same name again raises no
                // PropertyChanged.
                if (value != _programName)
                {
                    _programName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgramName)));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Interaction logic for CommandCtrlPltf_ExecuteProgram.xaml
    /// </summary>
    public partial class CommandCtrlPltf_ExecuteProgram : CommandCtrl
    {
        /// <summary>
        /// Nullable; a null command leaves both boxes empty and makes the handlers do nothing.
        /// </summary>
        private CommandPltfExecuteProgram? MyCommand;

        public CommandPltfExecuteProgram? Command
        {
            get { return MyCommand; }
            set
            {
                // Reassigning the command refreshes both boxes at once.
                MyCommand = value;
                UpdateLogic();
            }
        }

        public CommandCtrlPltf_ExecuteProgram(CommandPltfExecuteProgram? command, KinematicInfo kinematicInfo)
            : base(kinematicInfo)
        {
            this.InitializeComponent();

            MyCommand = command;

            UpdateLogic();
        }

        public override Command? GenericCommand
        {
            get
            {
                return Command;
            }
        }

        public override bool CanTouchUp
        {
            get
            {
               return base.CanTouchUp;
            }
        }

        public override void TouchUpCommand()
        {
            base.TouchUpCommand();
        }

        /// <summary>
        /// enable / disable ui elements depending on the state of this( e.g. when a command is selected)
        /// </summary>
        protected override void UpdateLogic()
        {
            IsUpdating = true;

            if (MyCommand == null)
            {
                MyDescription.Text = "";
                MyProgramFileBox.Text = "";
            }
            else
            {
                MyDescription.Text = MyCommand.Description;
                // The file box only displays the name. This class changes ProgramName only in
                // LoadProgram_Click.
                MyProgramFileBox.Text = MyCommand.ProgramName;
            }
            IsUpdating = false;
        }

        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                {
                    return "";
                }
                else
                {
                    // The caption shows the bare file name stored in the command, with no
                    // directory.
                    return App.LoadString("CommandCtrlPltf_ExecuteProgram_Caption", MyCommand.ProgramName);
                }
            }
        }

        private void LoadProgram_Click(object sender, EventArgs e)
        {
            // The dialog opens only when there is a command to receive the choice, and it starts
            // in the configured programs folder.
            if (MyCommand != null)
            {
                // open file dialog
                Microsoft.Win32.OpenFileDialog openFileDialog = new()
                {
                    InitialDirectory = PathSingleton.Instance.ProgramsBaseDir,
                    Filter = App.LoadString("ProgramFilesFilter")
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    // Only the file name is kept and the folder is dropped. For example, picking
                    // "sub/a.prog" stores "a.prog".
                    string name = Path.GetFileName(openFileDialog.FileName);
                    SignalBeginEdit();
                    MyCommand.ProgramName = name;
                    // The box is set directly because it has no change handler that would refresh
                    // it from the command.
                    MyProgramFileBox.Text = name;
                    SignalCaptionChanged();
                    SignalEndEdit();
                }
            }
        }

        private void Description_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        public override Pose Draw(System.Windows.Controls.Canvas canvas, Pose pose, int activeCmd, bool last, bool draw)
        {
            // Running a subprogram is not drawn, and the returned pose is the one passed in, so
            // the next step starts where the previous one ended.
            return pose;
        }
    }
}
