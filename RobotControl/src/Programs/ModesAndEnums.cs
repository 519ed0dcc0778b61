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



    /// <summary>
    /// What a point sequence waits for at each point; the values are the editor's combo box indices.
    /// </summary>
    public enum commandWaitTypes : int
    {
        cmdTypeWaitInputSig = 0,
        cmdTypeWaitGsigSig = 1,
        cmdTypeWaitTime = 2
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
