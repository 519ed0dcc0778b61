/*
 * Shows the start line of a program: the header the program is saved with (robot, robot type,
 * gripper, kinematics, hardware protocol, velocity setting and software), taken from the robot
 * present when the program was created or loaded. Nothing here can be edited, so the control never
 * signals an edit.
 */
using RobotControl.Kinematic;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for CommandCtrl_Start.xaml
    /// </summary>
    public partial class CommandCtrl_Start : CommandCtrl
    {
        private FakeCommandStart MyCommand;

        public CommandCtrl_Start(FakeCommandStart command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            InitializeComponent();
            MyCommand = command;
            UpdateLogic();
        }

        public override Command GenericCommand => MyCommand;

        protected override void UpdateLogic()
        {
            IsUpdating = true;
            MyRobotName.Text = MyCommand?.RobotName ?? "";
            MyRobotType.Text = MyCommand?.RobotType ?? "";
            MyGripperType.Text = MyCommand?.GripperType ?? "";
            MyKinematicType.Text = MyCommand?.KinematicType.ToString() ?? "";
            MyHardwareProtocol.Text = MyCommand?.HardwareProtocol ?? "";
            MyVelocitySetting.Text = MyCommand?.VelocitySetting.ToString() ?? "";
            MySoftware.Text = MyCommand?.Software ?? "";
            IsUpdating = false;
        }

        /// <summary>
        /// Robot name and type, as in "MyRobot (Mover6)".
        /// </summary>
        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                    return "";
                return App.LoadString("CommandCtrl_Start_Caption", MyCommand.RobotName, MyCommand.RobotType);
            }
        }
    }
}
