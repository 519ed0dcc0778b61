/*
 * Holds the helper variable, end variable and abort condition as strings for data binding. Each
 * setter raises PropertyChanged with its own property name, but only when the new value differs
 * from the stored one.
 */
using System.ComponentModel;

namespace RobotControl.ProgramEditor
{
    public class CommandCtrl_Circular_ViewModel : INotifyPropertyChanged
    {
        private string _variableHelper;
        public string VariableHelper {
            get => _variableHelper;
            set
            {
                // String equality means assigning the same text, or null over null, raises no
                // notice.
                if (_variableHelper != value)
                {
                    _variableHelper = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableHelper)));
                }
            }
        }

        private string _variableEnd;
        public string VariableEnd
        {
            get => _variableEnd;
            set
            {
                if (_variableEnd != value)
                {
                    _variableEnd = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableEnd)));
                }
            }
        }

        private string _abortCondition;
        public string AbortCondition
        {
            get => _abortCondition;
            set
            {
                if (_abortCondition != value)
                {
                    _abortCondition = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AbortCondition)));
                }
            }
        }

        /// <summary>
        /// Raised through a null-conditional call, so a setter that runs with no subscriber throws
        /// nothing; nameof keeps the reported name matched to the property.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
