/*
 * Declares callback signatures for robot changes, parameter file errors and writes, and variable
 * updates.
 */
namespace RobotControl.Kinematic
{
    public delegate void RobotChangedHandler();

    public delegate void RobotParameterFileErrorHandler(string fileName, string errorMsg);

    public delegate void RobotParameterFileWrittenHandler(string fileName);

    public delegate void RobotVariableUpdateHandler(string variableName);
}
