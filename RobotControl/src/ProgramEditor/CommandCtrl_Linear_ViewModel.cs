/*
 * Keeps a linear-move step's variable name and abort condition as observable text fields. Each
 * setter stores its value and raises PropertyChanged with its own property name, but only when the
 * new string differs from the stored one.
 */
using System.ComponentModel;

namespace RobotControl.ProgramEditor
{
    // ViewModel z implementacją INotifyPropertyChanged
    public class CommandCtrl_Linear_ViewModel : INotifyPropertyChanged
    {
        private string _variableName;
        public string VariableName
        {
            get => _variableName;
            set
            {
                if (_variableName != value)
                {
                    _variableName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableName)));
                }
            }
        }
        
        private string _abortCondition;
        public string AbortCondition
        {
            get => _abortCondition;
            set
            {
                // String equality decides, so setting null over null or identical text over itself
                // raises no event.
                if (_abortCondition != value)
                {
                    _abortCondition = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AbortCondition)));
                }
            }
        }

        // Implementacja INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
