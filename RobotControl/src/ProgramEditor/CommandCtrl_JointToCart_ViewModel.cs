/*
 * Holds two bindable strings, VariableName and AbortCondition. Each setter stores the value and
 * raises PropertyChanged with that property's name only when the value differs from the one
 * already held. The comparison is ordinal, so null and empty count as different and a change
 * between them is reported, while repeated assignments of an equal string raise nothing.
 */
using System.ComponentModel;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// JointToCart
    /// </summary>
    public class CommandCtrl_JointToCart_ViewModel : INotifyPropertyChanged
    {
        #region MyCaseVariable
        private string _variableName;
        public string VariableName
        {
            get { return _variableName; }
            set
            {
                if (_variableName != value)
                {
                    _variableName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableName)));
                }
            }
        }
        #endregion

        private string _abortCondition;
        public string AbortCondition
        {
            get { return _abortCondition; }
            set
            {
                // AbortCondition follows the same pattern as VariableName, so subscribers can tell
                // the two apart only by the property name carried in the event arguments.
                if (_abortCondition != value)
                {
                    _abortCondition = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AbortCondition)));
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

    }
}
