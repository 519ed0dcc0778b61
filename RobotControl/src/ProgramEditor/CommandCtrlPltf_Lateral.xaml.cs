/*
 * Connects the edit fields of a sideways-move step to its stored command and draws that step on
 * the map preview. UpdateLogic copies the command's values into the fields. Each field's change
 * handler writes the edited value back between SignalBeginEdit and SignalEndEdit and signals a
 * caption change. Draw takes the pose reached by the previous step, marks it and draws a line to
 * the pose after this move. It returns that end pose so the next step's Draw can continue from it.
 */
namespace RobotControl.ProgramEditor {

    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Shapes;

    using RobotControl.DataTypes;
    using RobotControl.Kinematic;
    using RobotControl.Programs;
    using RobotControl.PkgUserInterfaceNavigation;

    using Xceed.Wpf.Toolkit;

    /// <summary>
    /// Interaction logic for CommandCtrlPltf_Lateral.xaml
    /// </summary>
    public partial class CommandCtrlPltf_Lateral : CommandCtrl {
        #region Fields

        /// <summary>
        /// This field holds the program command which is the view model
        /// representation of the command.
        /// </summary>
        private CommandPltfLateral MyCommand;
        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandCtrlPltf_Lateral" /> class.
        /// </summary>
        public CommandCtrlPltf_Lateral(CommandPltfLateral command, KinematicInfo kinematicInfo) 
            : base(kinematicInfo) {
            // The named fields must exist before UpdateLogic writes into them, so
            // InitializeComponent has to run first.
            this.InitializeComponent();
            MyCommand = command;
            UpdateLogic();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the lateral command that is shown by this control.
        /// </summary>
        public CommandPltfLateral Command {
            get {
                return MyCommand;
            }
            set {
                MyCommand = value;
                // Assigning a new command, or null, reloads every field from it at once.
                UpdateLogic();
            }
        }

        /// <summary>
        /// Allow the base class to return the correct command type to coordinate the program.
        /// </summary>
        public override Command GenericCommand {
            get {
                return this.Command;
            }
        }

        /// <summary>
        /// This boolean indicates whether or not the robot is in a state that can be touched up.
        /// </summary>
        public override bool CanTouchUp {
            get {
                // Both touch-up members defer to the base class, and this step adds no rule of its
                // own.
                return base.CanTouchUp;
            }
        }
        #endregion Properties

        #region Methods

        /// <summary>
        /// This method will try to touch up the position of the command to the robot's current position.
        /// </summary>
        public override void TouchUpCommand() {
            base.TouchUpCommand();
        }


        /// <summary>
        /// This method updates the underlying program command.
        /// It is called when a command is assigned to the control or it's actual
        /// values are retrived by the user interface.
        /// </summary>        
        protected override void UpdateLogic() {
            // Loading the fields raises their change handlers below, so IsUpdating stays true for
            // the whole load. It is reset only after the last field is set.
            IsUpdating = true;
            // Without a command the fields show zero distance, an empty description and the
            // default lateral velocity from Blackboard. The handlers write nothing back, because
            // each of them checks for a command first.
            if (MyCommand == null) {
                this.MyDistance.Value = 0;
                this.MyDescription.Text = "";
                this.MyVelocity.Value = Blackboard.Instance.DefaultVelLat;

            }
            else {
                this.MyDistance.Value = MyCommand.Distance;
                this.MyVelocity.Value = MyCommand.velMms;
                this.MyDescription.Text = MyCommand.Description;
            }
            IsUpdating = false;
        }


        /// <summary>
        /// Returns the commands caption. It is used for navigations when a whole
        /// program shall be viewed.
        /// </summary>
        /// <value>
        /// The caption.
        /// </value>
        public override string Caption {
            get {
                if (MyCommand == null) {
                    return "";
                }
                else {
                    // The distance is formatted with two decimals, so 1.5 becomes 1.50, and it is
                    // passed with the caption key to App.LoadString.
                    return App.LoadString("CommandCtrlPltf_Lateral_Caption", MyCommand.Distance.ToString("N2"));
                }
            }
        }
        #endregion Methods

        private void MyVelocity_ValueChanged(object sender, EventArgs e) {
            if (MyCommand != null) {
                SignalBeginEdit();
                // An empty field gives a null Value, which is stored as 0. The double is narrowed
                // to float for the command.
                MyCommand.velMms = (float)(this.MyVelocity.Value ?? 0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        private void MyDistance_ValueChanged(object sender, EventArgs e) {
            if (MyCommand != null) {
                SignalBeginEdit();
                // The caption signal follows the write because the caption text is built from
                // Distance.
                MyCommand.Distance = (float)(this.MyDistance.Value ?? 0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        private void Type_SelectedIndexChanged(object sender, EventArgs e) {
        }


        private void MyDescription_TextChanged(object sender, EventArgs e) {
            if (MyCommand != null) {
                SignalBeginEdit();
                MyCommand.Description = this.MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        /// <summary>
        /// This method is responsible to paint a graphical representation of the command onto
        /// the given supplied canvas. This allows previewing of the program without a robot
        /// actually being avaliable.
        /// </summary>
        /// <param name="canvas">The canvas that shall be painted.</param>
        /// <param name="pose">The current position of the robot.</param>
        /// <param name="draw">If true, paint the canvas, else just update log and transforms.</param>
        /// <returns>The transform based on the command execution.</returns>
        public override Pose Draw(Canvas canvas, Pose pose, int activeCmd, bool last, bool draw) {
            // Sizes start at 0.05 for the robot mark, 0.125 for the arrow and 0.05 for the line
            // width.
            float robotSide = 50 / 1000f;
            float arrowSide = robotSide * 2.5f;
            float myThickness = robotSide;
            Brush myColor;
            // The step numbered one after activeCmd is highlighted in yellow, with marks 1.2 times
            // larger (0.06 and 0.15) and a line width of 0.045. Other steps are grey with width
            // 0.04.
            if (MyCommand.cmdNr == activeCmd + 1) {
                myColor = Brushes.Yellow;
                robotSide *= 1.2f;
                arrowSide *= 1.2f;
                myThickness *= 0.9f;
            }
            else {
                myColor = Brushes.DarkSlateGray;
                myThickness *= 0.8f;
            }
            // With draw false nothing is added to the canvas. The end pose is still computed and
            // returned, so later steps keep a correct start.
            if (draw) {
                MapGraphics.DrawPoseWithHeading(canvas, pose, myColor, arrowSide, robotSide);
            }

            // The move runs along the robot's own Y axis, rotated about Z by the heading and
            // scaled by Distance. At heading 0 with Distance 2, a start at (1, 1) ends at (1, 3),
            // and the heading stays unchanged.
            Vector3 forward = new Vector3(0, 1, 0);
            forward.RotateZRad(pose.HeadingRad);
            forward *= Command.Distance;
            Pose newPose = new Pose(pose.Position + forward, pose.HeadingRad);

            // The line joins the start and end positions in the pose coordinates, using the colour
            // and width chosen above.
            System.Windows.Shapes.Line hypLine;
            hypLine = new System.Windows.Shapes.Line();
            hypLine.StrokeThickness = myThickness;
            hypLine.Stroke = myColor;
            hypLine.X1 = pose.x;
            hypLine.Y1 = pose.y;
            hypLine.X2 = newPose.x;
            hypLine.Y2 = newPose.y;

            if (draw) {
                canvas.Children.Add(hypLine);
            }

            // For the last step of the program, the end mark is drawn grey even when this step is
            // the active one.
            if (last) {
                myColor = Brushes.DarkSlateGray;
                myThickness *= 0.8f;
            }

            if (draw) {
                MapGraphics.DrawPoseWithHeading(canvas, newPose, myColor, arrowSide, robotSide);
            }

            return newPose;
        }
    }
}
