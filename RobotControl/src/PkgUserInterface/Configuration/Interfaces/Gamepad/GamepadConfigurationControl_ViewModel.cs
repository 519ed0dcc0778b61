/*
 * Holds the gamepad debug-mode flag for data binding and tells listeners when it changes.
 */
namespace RobotControl.PkgUserInterface.Configuration.Interfaces.Gamepad
{
    using System.ComponentModel;

    public class GamepadConfigurationControl_ViewModel : INotifyPropertyChanged
    {
        private bool m_enableDebugMode;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool EnableDebugMode
        {
            get { return m_enableDebugMode; }

            set
            {
                // Setting the same value again raises no PropertyChanged, so bindings are not
                // updated for nothing.
                if (m_enableDebugMode != value)
                {
                    m_enableDebugMode = value;
                    PropertyChanged?.Invoke(
                      this,
                      new PropertyChangedEventArgs(nameof(EnableDebugMode))
                      );
                }
            }
        }
    }
}
