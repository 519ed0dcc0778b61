/*
 * Keeps the state behind a jog panel for six axes: whether each of X, Y, Z, A, B and C may be
 * moved, its current position, that position as text, and whether the values are shown. Every
 * setter stores a new value only when it differs from the stored one and then raises
 * PropertyChanged, so bound controls refresh only on real changes. Setting a position also raises
 * the change for its matching text property, which holds no state and formats the stored number
 * each time it is read.
 */
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.HoverArea.Jog
{
    /// <summary>
    /// Implements INotifyPropertyChanged so a view can bind to these properties; the class does not
    /// raise the event on its own, only inside setters.
    /// </summary>
    public class JogCartBaseControl_ViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// All six enable flags start true, so every axis is movable until a caller clears its
        /// flag.
        /// </summary>
        private bool m_isXEnabled = true;
        public bool IsXEnabled
        {
            get { return m_isXEnabled; }
            set
            {
                // The inequality check means assigning the current value raises no event; the same
                // pattern repeats for every property below.
                if (m_isXEnabled != value)
                {
                    m_isXEnabled = value;
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsXEnabled)));
                }
            }
        }

        private bool m_isYEnabled = true;
        public bool IsYEnabled
        {
            get { return m_isYEnabled; }
            set
            {
                if (m_isYEnabled != value)
                {
                    m_isYEnabled = value;
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsYEnabled)));
                }
            }
        }

        private bool m_isZEnabled = true;
        public bool IsZEnabled
        {
            get { return m_isZEnabled; }
            set
            {
                if (m_isZEnabled != value)
                {
                    m_isZEnabled = value;
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsZEnabled)));
                }
            }
        }

        private bool m_isAEnabled = true;
        public bool IsAEnabled
        {
            get { return m_isAEnabled; }
            set
            {
                if (m_isAEnabled != value)
                {
                    m_isAEnabled = value;
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsAEnabled)));
                }
            }
        }

        private bool m_isBEnabled = true;
        public bool IsBEnabled
        {
            get { return m_isBEnabled; }
            set
            {
                if (m_isBEnabled != value)
                {
                    m_isBEnabled = value;
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsBEnabled)));
                }
            }
        }

        private bool m_isCEnabled = true;
        public bool IsCEnabled
        {
            get { return m_isCEnabled; }
            set
            {
                if (m_isCEnabled != value)
                {
                    m_isCEnabled = value;
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsCEnabled)));
                }
            }
        }

        /// <summary>
        /// Positions start at 0; X, Y and Z are formatted as lengths and A, B and C as angles
        /// further down.
        /// </summary>
        private double m_valueX = 0;
        public double ValueX
        {
            get { return m_valueX; }
            set
            {
                // This is an exact double comparison, so 10.0 and 10.0000001 count as different
                // and raise events. NaN never equals itself, so assigning NaN raises both events
                // on every write.
                if (m_valueX != value)
                {
                    m_valueX = value;
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ValueX)));
                    // ValueXStr is computed from m_valueX and has no notification of its own.
                    // Raising its name here lets a binding on the text re-read it, for example
                    // after ValueX goes from 0 to 12.5.
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ValueXStr)));
                }
            }
        }

        private double m_valueY = 0;
        public double ValueY
        {
            get { return m_valueY; }
            set
            {
                if (m_valueY != value)
                {
                    m_valueY = value;
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ValueY)));
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ValueYStr)));
                }
            }
        }

        private double m_valueZ = 0;
        public double ValueZ
        {
            get { return m_valueZ; }
            set
            {
                if (m_valueZ != value)
                {
                    m_valueZ = value;
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ValueZ)));
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ValueZStr)));
                }
            }
        }

        private double m_valueA = 0;
        public double ValueA
        {
            get { return m_valueA; }
            set
            {
                if (m_valueA != value)
                {
                    m_valueA = value;
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ValueA)));
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ValueAStr)));
                }
            }
        }
        
        private double m_valueB = 0;
        public double ValueB
        {
            get { return m_valueB; }
            set
            {
                if (m_valueB != value)
                {
                    m_valueB = value;
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ValueB)));
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ValueBStr)));
                }
            }
        }

        private double m_valueC = 0;
        public double ValueC
        {
            get { return m_valueC; }
            set
            {
                if (m_valueC != value)
                {
                    m_valueC = value;
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ValueC)));
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ValueCStr)));
                }
            }
        }


        // unit aware properties
        public string ValueXStr { get { return string.Format(UnitsProvider.Instance.FormatMM, m_valueX); }  set { } }
        /// <summary>
        /// Each text property passes its stored position to string.Format with a format from
        /// UnitsProvider.Instance, read at every get, so the text follows whatever format that
        /// provider holds at the time. Their setters are empty, so any assigned string is discarded
        /// and the position is unchanged.
        /// </summary>
        public string ValueYStr { get { return string.Format(UnitsProvider.Instance.FormatMM, m_valueY); }  set { } }
        public string ValueZStr { get { return string.Format(UnitsProvider.Instance.FormatMM, m_valueZ); }  set { } }
        /// <summary>
        /// The rotary axes A, B and C use FormatDegree instead of FormatMM; the stored double is
        /// passed unchanged and only the format differs.
        /// </summary>
        public string ValueAStr { get { return string.Format(UnitsProvider.Instance.FormatDegree, m_valueA); }  set { } }
        public string ValueBStr { get { return string.Format(UnitsProvider.Instance.FormatDegree, m_valueB); }  set { } }
        public string ValueCStr { get { return string.Format(UnitsProvider.Instance.FormatDegree, m_valueC); }  set { } }


        /// <summary>
        /// Starts Visible; changing it affects only this flag and raises its own event, while
        /// positions and their text keep updating underneath.
        /// </summary>
        private Visibility m_visibilityValues = Visibility.Visible;
        public Visibility VisibilityValues
        {
            get { return m_visibilityValues; }
            set
            {
                // Visibility is an enum, so the comparison is by value, and setting Hidden twice
                // raises the event once.
                if (m_visibilityValues != value)
                {
                    m_visibilityValues = value;
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(VisibilityValues)));
                }
            }
        }

        /// <summary>
        /// Raised through ?.Invoke in every setter, so when no handler is attached the setters
        /// still store values and simply notify no one.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
