// Stand-in for the Multimedia library's gamepad access (namespace Multimedia.Joystick): only the members
// RobotControl uses. There is no gamepad here, so none is reported and none can be read.
using System.Collections.Generic;

namespace Multimedia.Joystick
{
    public static class JoystickDevices
    {
        /// <summary>The number of gamepads found: always 0.</summary>
        public static int Count => 0;

        /// <summary>
        /// Reads gamepad <paramref name="index"/>: its axes from -1 to 1 and the numbers of the pressed
        /// buttons (the pad's directions are 1000-1003). False when the gamepad can't be read: always here.
        /// </summary>
        public static bool TryGetState(int index, out double[] axes, out ICollection<int> buttons)
        {
            axes = new double[0];
            buttons = new int[0];
            return false;
        }
    }
}
