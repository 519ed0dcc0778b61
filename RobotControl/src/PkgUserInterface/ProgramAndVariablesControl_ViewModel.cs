/*
 * State of the variables page that its buttons bind to: the selected variable, whether the edit
 * of that variable is valid and may be applied (Changed), and whether user variables exist that
 * Reset would remove (UserVarsDefined). Setters raise PropertyChanged only on a real change.
 */
using System.ComponentModel;

namespace RobotControl.PkgUserInterface
{
    public class ProgramAndVariablesControl_ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string m_selectedVariable = "";
        private bool m_changed;
        private bool m_userVarsDefined;

        /// <summary>
        /// Name of the selected variable; empty when none is selected.
        /// </summary>
        public string SelectedVariable
        {
            get { return m_selectedVariable; }
            set
            {
                if (m_selectedVariable != value)
                {
                    m_selectedVariable = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedVariable)));
                }
            }
        }

        /// <summary>
        /// True while the selected variable holds a valid edit that Apply would send.
        /// </summary>
        public bool Changed
        {
            get { return m_changed; }
            set
            {
                if (m_changed != value)
                {
                    m_changed = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Changed)));
                }
            }
        }

        /// <summary>
        /// True while the robot has user-defined variables.
        /// </summary>
        public bool UserVarsDefined
        {
            get { return m_userVarsDefined; }
            set
            {
                if (m_userVarsDefined != value)
                {
                    m_userVarsDefined = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserVarsDefined)));
                }
            }
        }
    }
}
