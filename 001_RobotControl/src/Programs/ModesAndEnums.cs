using System;

namespace RobotControl.Programs
{
    /// <summary>
    /// Represents the possible command types of the robot platform
    /// </summary>
    public enum CommandType: int
    {
        cmdTypeMotionJoint = 0,
        cmdTypeMotionCartesian,
        cmdTypeLogic,
        cmdTypePltf
    }



    public enum ReplayMode
    {
        Single,
        Repeat,
        Step,
        Fast
    }

    public enum RunState
    {
        NotRunning,
        Running,
        Paused,
        // Other names used for "no program running"
        Stopped = NotRunning,
        Idle = NotRunning,
        Disabled = NotRunning
    }



    public enum WaveForm
    {
        SAW,
        TRIANGLE,
        SIN,
        SQUARE,
        PULSE,
        NOISE,
        WARBLE
    }
}
