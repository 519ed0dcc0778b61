/*
 * Declares an extra AmpParamV2 element whose value is set from a single long.
 */
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.FirmwareParameter.AmpParamV2
{
    internal interface IAmpParamV2ExtraElement
    {
        void SetValue(long value);
    }
}
