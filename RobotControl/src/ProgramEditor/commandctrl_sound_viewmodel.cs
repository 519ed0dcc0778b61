/*
 * Holds a single text condition for a sound step and raises PropertyChanged for Condition only
 * when a different string is assigned, so bindings refresh only on real changes.
 */
using System.ComponentModel;
namespace RobotControl.ProgramEditor
{
    public class CommandCtrl_Sound_ViewModel : INotifyPropertyChanged
    {

        private string _condition;
        public string Condition
        {
            get =>
            _condition; set
            {
                if (_condition != value)
                {
                    _condition = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Condition"));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
