namespace RobotControl.Hardware
{
    /// <summary>
    /// The link to the tool on the robot flange: the interface protocol the tool is driven with
    /// and the tool's current state as the controller reports it.
    /// </summary>
    public class ToolOffset
    {
        /// <summary>
        /// Interface protocol of the tool (the Protocol of its INTERFACE element), e.g. "digital"
        /// for a gripper that is only opened and closed; "none" for a tool without one.
        /// </summary>
        public string Protocol { get; set; } = "none";

        /// <summary>
        /// Current tool state, e.g. the gripper opening in percent (0 closed, 100 open).
        /// </summary>
        public double CurrentState { get; set; }
    }
}
