/*
 * Holds the text condition of a speak step for binding; the setter compares by string equality and
 * notifies Condition only on a real change, so repeated assignments of the same text raise
 * nothing.
 */
using System.ComponentModel;

namespace RobotControl.ProgramEditor
{
    public class CommandCtrl_Speak_ViewModel : INotifyPropertyChanged
    {
        private string _condition;
        public string Condition
        {
            get => _condition;
            set
            {
                if (_condition != value)
                {
                    _condition = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Condition"));
                }
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
