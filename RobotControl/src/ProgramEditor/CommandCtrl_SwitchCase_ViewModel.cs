/*
 * Exposes one bindable string, SwitchValue, for the switch/case editor. Its setter raises
 * PropertyChanged with the property's name only when an assignment actually changes the stored
 * value.
 */
using System.ComponentModel;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// SwitchCase
    /// </summary>
    public class CommandCtrl_SwitchCase_ViewModel : INotifyPropertyChanged
    {
        #region MyCaseVariable
        private string _switchValue;
        public string SwitchValue
        {
            get { return _switchValue; }
            set
            {
                // The comparison is ordinal, and null and empty are treated as distinct values.
                if (_switchValue != value)
                {
                    _switchValue = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SwitchValue)));
                }
            }
        }
        #endregion
        public event PropertyChangedEventHandler PropertyChanged;

    }
}
