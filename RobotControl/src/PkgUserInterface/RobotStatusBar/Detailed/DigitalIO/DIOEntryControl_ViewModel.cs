/*
 * Holds the bound display state of one digital I/O entry and raises PropertyChanged whenever a
 * setter stores a different value, so WPF bindings refresh. Each setter compares before assigning,
 * so writing an equal value raises no event. IsValueEditable and IsNameEditable combine their own
 * flag with IsCYVIRELActive, which is why the IsCYVIRELActive setter also announces both of them. The
 * three visibility properties are independent; nothing here derives them from the editable flags,
 * so the caller must set them.
 */
using System.Linq;
using System.Windows;

namespace RobotControl.PkgUserInterface.RobotStatusBar.Detailed.DigitalIO
{
    public class DIOEntryControl_ViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        #region Fields
        /// <summary>
        /// These defaults make a new entry show number 1 named DIn1 before any setter runs; the
        /// overlayed name starts equal to Name, but no code here keeps the two in step afterwards.
        /// </summary>
        private string m_id = "1";
        private string m_name = "DIn1";
        private string m_nameOverlayed = "DIn1";
        /// <summary>
        /// Starts true, so with both editable flags also true a freshly created entry reports its
        /// value and name as editable.
        /// </summary>
        private bool m_isCYVIRELActive = true;
        private bool m_isValueEditable = true;
        private bool m_isNameEditable = true;

        /// <summary>
        /// Has no initializer, so it takes the enum's default member, Visible, while the edit box
        /// and the symbol start Hidden.
        /// </summary>
        private Visibility m_nameTextVisibility;
        private Visibility m_nameEditVisibility = Visibility.Hidden;
        private Visibility m_editableSymbolVisibility = Visibility.Hidden;
        #endregion



        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        #region Properties
        /// <summary>
        /// Get or set ID.
        /// </summary>
        public string ID
        {
            get { return m_id; }
            set
            {
                if (m_id != value)
                {
                    m_id = value;
                    // The literal must match the property name exactly or bound controls never
                    // refresh; the visibility properties below use nameof for the same purpose.
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("ID"));
                }
            }
        }

        /// <summary>
        /// Get or set Name.
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set
            {
                if (m_name != value)
                {
                    m_name = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Name"));
                }
            }
        }

        /// <summary>
        /// Get or set the Name that can be overlayed or changed from the other CYVIREL clients.
        /// </summary>
        public string NameOverlayed
        {
            get { return m_nameOverlayed; }
            set
            {
                if (m_nameOverlayed != value)
                {
                    m_nameOverlayed = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("NameOverlayed"));
                }
            }
        }

        /// <summary>
        /// Defaults to false, so a new entry shows the off state.
        /// </summary>
        private bool m_state;

        /// <summary>
        /// Get or set State.
        /// </summary>
        public bool State
        {
            get { return m_state; }
            set
            {
                if (m_state != value)
                {
                    m_state = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("State"));
                }
            }
        }

        /// <summary>
        /// Get or set IsCYVIRELActive.
        /// </summary>
        public bool IsCYVIRELActive
        {
            get { return m_isCYVIRELActive; }
            set
            {
                if (m_isCYVIRELActive != value)
                {
                    m_isCYVIRELActive = value;
                    // The two extra notifications are needed because those getters read this flag:
                    // with m_isValueEditable true, setting IsCYVIRELActive to false turns
                    // IsValueEditable from true to false without its own setter running.
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsCYVIRELActive"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsValueEditable"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsNameEditable"));
                }
            }
        }

        /// <summary>
        /// Get or set if the Value can be changed from the GUI.
        /// </summary>
        public bool IsValueEditable
        {
            // The getter returns the stored flag ANDed with IsCYVIRELActive, but the setter stores and
            // compares only the flag. Example: with IsCYVIRELActive false, setting this to true stores
            // true and raises an event, yet the getter still returns false until IsCYVIRELActive
            // becomes true.
            get { return m_isValueEditable && m_isCYVIRELActive; }
            set
            {
                if (m_isValueEditable != value)
                {
                    m_isValueEditable = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsValueEditable"));
                }
            }
        }

        /// <summary>
        /// Get or set if the Name can be changed from the GUI.
        /// </summary>
        public bool IsNameEditable
        {
            // Follows the same rule as IsValueEditable: true only when both the stored flag and
            // IsCYVIRELActive are true, and the setter's comparison ignores IsCYVIRELActive.
            get { return m_isNameEditable && m_isCYVIRELActive; }
            set
            {
                if (m_isNameEditable != value)
                {
                    m_isNameEditable = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsNameEditable"));
                }
            }
        }

        /// <summary>
        /// Gets or sets the visibility of the Name TextBlock.
        /// </summary>
        public Visibility NameTextVisibility
        {
            // Every visibility setter stores any Visibility value, including Collapsed, and raises
            // an event only on change.
            get { return m_nameTextVisibility; }
            set
            {
                if (m_nameTextVisibility != value)
                {
                    m_nameTextVisibility = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(NameTextVisibility)));
                }
            }
        }

        /// <summary>
        /// Gets or sets the visibility of the Name TextBox.
        /// </summary>
        public Visibility NameEditVisibility
        {
            get { return m_nameEditVisibility; }
            set
            {
                if (m_nameEditVisibility != value)
                {
                    m_nameEditVisibility = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(NameEditVisibility)));
                }
            }
        }

        /// <summary>
        /// Gets or sets the visibility of the Editable Symbol.
        /// </summary>
        public Visibility EditableSymbolVisibility
        {
            get { return m_editableSymbolVisibility; }
            set
            {
                if (m_editableSymbolVisibility != value)
                {
                    m_editableSymbolVisibility = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(EditableSymbolVisibility)));
                }
            }
        }
        #endregion
    }
}
