namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Represents all commands, that the platform can execute in its execution controller
    /// </summary>
    public enum PltfCommandType : int
    {
        Forward = 0,
        Rotate = 1,
        ExecuteProgram = 2,
        FollowTrack = 3,
        MoveTo = 4,
    }
}
