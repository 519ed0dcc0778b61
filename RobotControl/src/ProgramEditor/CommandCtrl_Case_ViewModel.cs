/*
 * Holds one case value as a bindable property and raises PropertyChanged whenever that value is
 * set to a different string.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using RobotControl.Programs;
using RobotControl.Kinematic;


namespace RobotControl.ProgramEditor
{
    public class CommandCtrl_Case_ViewModel : INotifyPropertyChanged
    {
        #region Properties

        private string _caseValue;
        public string CaseValue
        {
            get => _caseValue;
            set
            {
                // Setting an equal string raises no event, so bound views refresh only on a real
                // change.
                if (_caseValue != value)
                {
                    _caseValue = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CaseValue)));
                }
            }
        }

        #endregion Properties


        #region Interfaces

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Interfaces
    }
}
