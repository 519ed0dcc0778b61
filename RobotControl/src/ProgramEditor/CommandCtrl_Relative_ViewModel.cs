/*
 * Stores one abort-condition string and raises PropertyChanged only when an assignment changes it,
 * so bound WPF views refresh.
 */
using System.ComponentModel;

namespace RobotControl.ProgramEditor
{
    public class CommandCtrl_Relative_ViewModel : INotifyPropertyChanged
    {
        #region Public

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Public

        #region Private

        private string _abortCondition;

        #endregion Private

        #region Public Properties

        public string AbortCondition
        {
            get
            {
                return _abortCondition;
            }
            set
            {
                // String != compares by value, so reassigning equal text, or null over null,
                // raises no event.
                if (_abortCondition != value)
                {
                    _abortCondition = value;
                    // The name must match the property name exactly or bindings won't refresh.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("AbortCondition"));
                }
            }
        }
        #endregion Public Properties
    }
}
