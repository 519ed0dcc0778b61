/*
 * Editor control for a command that shows an empty caption and has no logic to update. It only
 * holds the given command and returns it as GenericCommand.
 */
using System.Windows.Controls;

namespace RobotControl.ProgramEditor {
    /// <summary>
    /// Interaction logic for EmptyCommandCtrl.xaml
    /// </summary>
    public partial class EmptyCommandCtrl : CommandCtrl {
        public override string Caption => "";

        public override RobotControl.Programs.Command GenericCommand => MyCommand;

        /// <summary>
        ///     Constructor.
        /// </summary>
        public EmptyCommandCtrl(RobotControl.Programs.Command command, Kinematic.KinematicInfo kinematicInfo) : base(kinematicInfo) {
            // Assigned before InitializeComponent, so GenericCommand already returns the command
            // while the control initialises.
            MyCommand = command;
            InitializeComponent();
            SignalCaptionChanged();
        }

        protected override void UpdateLogic() {
            
        }

        private RobotControl.Programs.Command MyCommand;
    }
}
