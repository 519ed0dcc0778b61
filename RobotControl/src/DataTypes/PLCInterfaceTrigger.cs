namespace RobotControl.DataTypes
{
    /// <summary>
    /// One PLC trigger of the controller: a digital input or global signal that starts a program
    /// or mission. Received as CONFIG PLCTrigger and sent back with CONFIG AddPLCTrigger.
    /// </summary>
    public class PLCInterfaceTrigger
    {
        /// <summary>
        /// Kind of signal that fires the trigger. DIn is the wire name ("DIn") of DigitalIn.
        /// </summary>
        public enum SignalType
        {
            DigitalIn = 0,
            DIn = DigitalIn,
            GSignal = 1
        }

        /// <summary>
        /// What the trigger starts: a program, or a command such as a platform mission.
        /// </summary>
        public enum TargetType
        {
            Program = 0,
            Command = 1
        }

        public bool flagActive = false;
        public SignalType signalType = SignalType.DigitalIn;
        /// <summary>
        /// Number of the input or global signal.
        /// </summary>
        public int channel = 0;
        public TargetType targetType = TargetType.Program;
        /// <summary>
        /// Target file relative to the controller's data folder; empty if none.
        /// </summary>
        public string targetFileRelative = "";

        public PLCInterfaceTrigger()
        {
        }

        public PLCInterfaceTrigger(bool active, SignalType signal, int channel, TargetType target, string targetFile)
        {
            flagActive = active;
            signalType = signal;
            this.channel = channel;
            targetType = target;
            targetFileRelative = targetFile ?? "";
        }
    }
}
