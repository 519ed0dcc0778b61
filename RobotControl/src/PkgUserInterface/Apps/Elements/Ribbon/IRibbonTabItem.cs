using RobotControl.PkgUserInterface.Apps.Elements.Events;

namespace RobotControl.PkgUserInterface.Apps.Elements.Ribbon
{
}
