/*
 * Empty base type shared by the insert and delete edit records.
 */
namespace RobotControl.ProgramEditor {
    public abstract class EditOperation
    {
    }
}
