/*
 * Declares a gamepad configuration entry that returns its JoystickAction and raises
 * OnRemoveRequest, passing itself, to ask for removal.
 */
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.Interfaces.Gamepad
{
    public delegate void RequestRemove(IGamepadConfig config);

    public interface IGamepadConfig
    {
        event RequestRemove OnRemoveRequest;

        RobotControl.PkgUserInterface.Joystick.JoystickAction GetConfig();
    }
}
