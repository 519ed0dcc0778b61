// Stand-in for the Multimedia library's gamepad access (namespace Multimedia.Joystick): RobotControl
// imports the namespace but uses none of its types. There is no gamepad here, so none is reported.
namespace Multimedia.Joystick
{
    public static class JoystickDevices
    {
        /// <summary>The number of gamepads found: always 0.</summary>
        public static int Count => 0;
    }
}
