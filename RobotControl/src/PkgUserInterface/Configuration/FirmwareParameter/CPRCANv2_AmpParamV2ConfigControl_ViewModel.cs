/*
 * Holds the read-only information shown for an amplifier, its bus ID and its firmware version, as
 * display strings that raise PropertyChanged so bound views update. Both strings read n/a until
 * SetFromParameters replaces them with values from a parameter set.
 */
using System;
using System.ComponentModel;

namespace RobotControl.PkgUserInterface.Configuration.FirmwareParameter
{
    public class CPRCANv2_AmpParamV2ConfigControl_ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string m_canIDStr = "n/a";
        private string m_firmwareVersion = "n/a";

        #region Config_Information
        public string CANIDStr {
            get { 
                return m_canIDStr; 
            }
            set {
                // The event fires only when the text actually changes, so assigning the same
                // string again causes no refresh.
                if (m_canIDStr != value) {
                    m_canIDStr = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CANIDStr)));
                }
            }
        }

        public string FirmwareVersion {
            get {
                return m_firmwareVersion;
            }
            set {
                if (m_firmwareVersion != value) {
                    m_firmwareVersion = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FirmwareVersion)));
                }
            }
        }

        public void SetFromParameters(RobotControl.Hardware.AmpParameter.AmpParameterSet parameterSet) {
            // X2 gives at least two upper-case hex digits, so canId 10 becomes 0x0A.
            CANIDStr = String.Format("0x{0:X2}", parameterSet.canId);
            (int major, int minor, int patch) = parameterSet.GetFWVersionFromParams();
            // A negative patch is left out: (1, 4, -1) is shown as 1.4, while (1, 4, 0) gives
            // 1.4.0.
            if(patch >= 0) {
                FirmwareVersion = String.Format("{0}.{1}.{2}", major, minor, patch);
            }
            else {
                FirmwareVersion = String.Format("{0}.{1}", major, minor);
            }
        }
        #endregion
    }
}
