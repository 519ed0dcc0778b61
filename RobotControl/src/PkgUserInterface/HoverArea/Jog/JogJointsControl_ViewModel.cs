/*
 * Holds bindable state for six robot joints, A1 to A6: an enabled flag, a visibility and a numeric
 * value for each, plus a display string per joint. Each setter stores the value and raises
 * PropertyChanged only when the value differs, so bindings are not refreshed for repeated writes.
 * Setting a ValueAn also announces the matching ValueAnStr, because that string is built from it.
 * The strings are formatted fresh on every read using UnitsProvider's joint format, and
 * ForceUpdateAxisValues lets callers make bindings re-read them when only the format has changed.
 */
using RobotControl.Kinematic;
using RobotControl.Scene;
using System.ComponentModel;
using System.Windows;

namespace RobotControl.PkgUserInterface.HoverArea.Jog
{
    /// <summary>
    /// Raises PropertyChanged synchronously on the thread that calls a setter, with the property
    /// name as a literal string that must match the bound property name.
    /// </summary>
    public class JogJointsControl_ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every joint starts enabled until a caller sets the flag to false.
        /// </summary>
        bool m_isA1Enabled = true;
        public bool IsA1Enabled
        {
            get { return m_isA1Enabled; }
            set
            {
                // Assigning the current value again raises no event, which also stops a binding
                // that writes back the same value from triggering another notification.
                if (m_isA1Enabled != value)
                {
                    m_isA1Enabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA1Enabled"));
                }
            }
        }

        bool m_isA2Enabled = true;
        public bool IsA2Enabled
        {
            get { return m_isA2Enabled; }
            set
            {
                if (m_isA2Enabled != value)
                {
                    m_isA2Enabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA2Enabled"));
                }
            }
        }

        bool m_isA3Enabled = true;
        public bool IsA3Enabled
        {
            get { return m_isA3Enabled; }
            set
            {
                if (m_isA3Enabled != value)
                {
                    m_isA3Enabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA3Enabled"));
                }
            }
        }

        bool m_isA4Enabled = true;
        public bool IsA4Enabled
        {
            get { return m_isA4Enabled; }
            set
            {
                if (m_isA4Enabled != value)
                {
                    m_isA4Enabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA4Enabled"));
                }
            }
        }

        bool m_isA5Enabled = true;
        public bool IsA5Enabled
        {
            get { return m_isA5Enabled; }
            set
            {
                if (m_isA5Enabled != value)
                {
                    m_isA5Enabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA5Enabled"));
                }
            }
        }

        bool m_isA6Enabled = true;
        public bool IsA6Enabled
        {
            get { return m_isA6Enabled; }
            set
            {
                if (m_isA6Enabled != value)
                {
                    m_isA6Enabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA6Enabled"));
                }
            }
        }

        /// <summary>
        /// These fields are left at the enum default, which is Visible, so all six joints start
        /// shown.
        /// </summary>
        Visibility m_visibilityA1;
        public Visibility VisibilityA1
        {
            get { return m_visibilityA1; }
            set
            {
                if (m_visibilityA1 != value)
                {
                    m_visibilityA1 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VisibilityA1"));
                }
            }
        }

        Visibility m_visibilityA2;
        public Visibility VisibilityA2
        {
            get { return m_visibilityA2; }
            set
            {
                if (m_visibilityA2 != value)
                {
                    m_visibilityA2 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VisibilityA2"));
                }
            }
        }

        Visibility m_visibilityA3;
        public Visibility VisibilityA3
        {
            get { return m_visibilityA3; }
            set
            {
                if (m_visibilityA3 != value)
                {
                    m_visibilityA3 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VisibilityA3"));
                }
            }
        }

        Visibility m_visibilityA4;
        public Visibility VisibilityA4
        {
            get { return m_visibilityA4; }
            set
            {
                if (m_visibilityA4 != value)
                {
                    m_visibilityA4 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VisibilityA4"));
                }
            }
        }

        Visibility m_visibilityA5;
        public Visibility VisibilityA5
        {
            get { return m_visibilityA5; }
            set
            {
                if (m_visibilityA5 != value)
                {
                    m_visibilityA5 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VisibilityA5"));
                }
            }
        }

        Visibility m_visibilityA6;
        public Visibility VisibilityA6
        {
            get { return m_visibilityA6; }
            set
            {
                if (m_visibilityA6 != value)
                {
                    m_visibilityA6 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VisibilityA6"));
                }
            }
        }

        /// <summary>
        /// Values start at zero, so before the first assignment the string properties format 0.
        /// </summary>
        double m_valueA1;
        public double ValueA1
        {
            get { return m_valueA1; }
            set
            {
                // This is an exact double comparison: writing 12.5 over 12.5 raises nothing, while
                // writing 12.5 over 12.4999 raises both events.
                if (m_valueA1 != value)
                {
                    m_valueA1 = value;
                    // ValueA1 is announced before ValueA1Str, and the string's getter reads the
                    // already stored m_valueA1, so a listener sees the new text.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA1"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA1Str"));
                }
            }
        }

        double m_valueA2;
        public double ValueA2
        {
            get { return m_valueA2; }
            set
            {
                if (m_valueA2 != value)
                {
                    m_valueA2 = value;
                    // As with A1, the raw value and its formatted string are announced together so
                    // bound text follows the number.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA2"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA2Str"));
                }
            }
        }

        double m_valueA3;
        public double ValueA3
        {
            get { return m_valueA3; }
            set
            {
                if (m_valueA3 != value)
                {
                    m_valueA3 = value;
                    // The string event names the A3 getter below, which reads the field stored
                    // just above.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA3"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA3Str"));
                }
            }
        }

        double m_valueA4;
        public double ValueA4
        {
            get { return m_valueA4; }
            set
            {
                if (m_valueA4 != value)
                {
                    m_valueA4 = value;
                    // Both names are raised only after the field holds the new value.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA4"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA4Str"));
                }
            }
        }

        double m_valueA5;
        public double ValueA5
        {
            get { return m_valueA5; }
            set
            {
                if (m_valueA5 != value)
                {
                    m_valueA5 = value;
                    // A listener for ValueA5Str gets text built from this new value.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA5"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA5Str"));
                }
            }
        }

        double m_valueA6;
        public double ValueA6
        {
            get { return m_valueA6; }
            set
            {
                if (m_valueA6 != value)
                {
                    m_valueA6 = value;
                    // This is the last joint; all six setters follow the same store-then-notify
                    // order.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA6"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA6Str"));
                }
            }
        }

        /// <summary>
        /// The text is rebuilt on each read by passing the value to string.Format with
        /// JointFormat(0). Joint indices are zero-based, so A1 uses 0 and A6 uses 5. With a format
        /// such as "{0:F1}", a value of 12.34 shows as 12.3.
        /// </summary>
        public string ValueA1Str
        {
            get { return string.Format(UnitsProvider.Instance.JointFormat(0), ValueA1); }
            // The setter ignores any assignment, so writing through a binding leaves the text
            // unchanged, and the text depends only on ValueA1 and the format.
            set { }
        }
        public string ValueA2Str
        {
            // Index 1 selects the second joint's format; the text is rebuilt on every read.
            get { return string.Format(UnitsProvider.Instance.JointFormat(1), ValueA2); }
            set { }
        }
        public string ValueA3Str
        {
            get { return string.Format(UnitsProvider.Instance.JointFormat(2), ValueA3); }
            set { }
        }
        public string ValueA4Str
        {
            // Index 3 selects the fourth joint's format; a change in that format shows up only
            // after a notification for this name.
            get { return string.Format(UnitsProvider.Instance.JointFormat(3), ValueA4); }
            set { }
        }
        public string ValueA5Str
        {
            get { return string.Format(UnitsProvider.Instance.JointFormat(4), ValueA5); }
            set { }
        }
        public string ValueA6Str
        {
            // Index 5 selects the last joint's format; like the other strings, writes to it have
            // no effect.
            get { return string.Format(UnitsProvider.Instance.JointFormat(5), ValueA6); }
            set { }
        }

        /// <summary>
        /// Only the six string names are raised, not the raw values, so bindings re-read and
        /// reformat the current numbers with whatever JointFormat now returns, even though no
        /// ValueAn changed and the setters' equality checks would otherwise suppress any refresh.
        /// </summary>
        public void ForceUpdateAxisValues()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA1Str"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA2Str"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA3Str"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA4Str"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA5Str"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueA6Str"));
        }
    }
}
