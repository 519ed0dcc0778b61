/*
 * Holds the target positions of nine axes for binding in a WPF view: six robot joints A1 to A6 and
 * three external axes E1 to E3, each with an upper bound, a lower bound and a Visibility. Each
 * axis owns one fixed slot in three parallel arrays of nine doubles, with indexes 0 to 5 for A1 to
 * A6 and 6 to 8 for E1 to E3, so one index names the same axis in all three arrays. Every setter
 * writes only when the new value differs from the stored one, then raises PropertyChanged with
 * that property's name, so bound controls refresh without echo loops. No call order is needed, and
 * every property can be read right after construction.
 */
using System.Windows;
using System.ComponentModel;

namespace RobotControl.PkgUserInterface.MoveTo
{
    public class JointsList_ViewModel : INotifyPropertyChanged
    {
        #region Member
        /// <summary>
        /// Current joint values, where slot i is the axis with that index. readonly fixes only the
        /// array reference; the setters below overwrite its elements. All nine values start at 0.0.
        /// </summary>
        readonly double[] m_joints = new double[9];
        /// <summary>
        /// Upper bounds, using the same slot layout as m_joints and starting at 0.0. This class
        /// never compares them with m_joints or m_jointsMin, so a caller can set a max below its
        /// min or a value outside both.
        /// </summary>
        readonly double[] m_jointsMax = new double[9];
        /// <summary>
        /// Lower bounds, using the same slot layout and starting at 0.0.
        /// </summary>
        readonly double[] m_jointsMin = new double[9];

        /// <summary>
        /// Visibility defaults to Visible, its zero value, so every robot axis row is shown until a
        /// caller sets Hidden or Collapsed.
        /// </summary>
        Visibility m_visibilityA1;
        Visibility m_visibilityA2;
        Visibility m_visibilityA3;
        Visibility m_visibilityA4;
        Visibility m_visibilityA5;
        Visibility m_visibilityA6;

        /// <summary>
        /// The external axes likewise start Visible.
        /// </summary>
        Visibility m_visibilityE1;
        Visibility m_visibilityE2;
        Visibility m_visibilityE3;
        #endregion

        #region Event
        /// <summary>
        /// Raised synchronously on whichever thread runs the setter. The property name comes from
        /// nameof, so renaming a property keeps the name sent to the binding in step.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
        #region Konstruktor
        /// <summary>
        /// Nothing to do here: the field initializers have already allocated the three arrays.
        /// </summary>
        public JointsList_ViewModel()
        {
        }
        #endregion
        #region Properties
        /// <summary>
        /// Reads and writes slot 0. Example: with A1 at 10, setting 10 again raises nothing;
        /// setting 12.5 stores it and raises PropertyChanged for A1 once.
        /// </summary>
        public double A1 {
            get
            {
                // Returns the stored value directly; it stays 0.0 until a setter writes it.
                return m_joints[0];
            }
            set
            {
                // The double comparison is exact, so 10 versus 10.0000001 counts as a change.
                // Because NaN never equals itself, assigning NaN raises the event every time.
                if (m_joints[0] != value)
                {
                    m_joints[0] = value;
                    // The null-conditional call skips raising the event when nothing has
                    // subscribed, so the model also works with no bound view.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A1)));
                }
            }
        }

        public double A2
        {
            get
            {
                return m_joints[1];
            }
            set
            {
                if (m_joints[1] != value)
                {
                    m_joints[1] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A2)));
                }
            }
        }

        public double A3
        {
            get
            {
                return m_joints[2];
            }
            set
            {
                if (m_joints[2] != value)
                {
                    m_joints[2] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A3)));
                }
            }
        }

        public double A4
        {
            get
            {
                return m_joints[3];
            }
            set
            {
                if (m_joints[3] != value)
                {
                    m_joints[3] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A4)));
                }
            }
        }

        public double A5        
        {
            get
            {
                return m_joints[4];
            }
            set
            {
                if (m_joints[4] != value)
                {
                    m_joints[4] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A5)));
                }
            }
        }

        /// <summary>
        /// Slot 5 is the last robot joint; the next slot, 6, belongs to E1.
        /// </summary>
        public double A6
        {
            get
            {
                return m_joints[5];
            }
            set
            {
                if (m_joints[5] != value)
                {
                    m_joints[5] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A6)));
                }
            }
        }

        /// <summary>
        /// E1 to E3 use slots 6 to 8, after the six robot joints.
        /// </summary>
        public double E1
        {
            get
            {
                return m_joints[6];
            }
            set
            {
                if (m_joints[6] != value)
                {
                    m_joints[6] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(E1)));
                }
            }
        }

        public double E2
        {
            get
            {
                return m_joints[7];
            }
            set
            {
                if (m_joints[7] != value)
                {
                    m_joints[7] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(E2)));
                }
            }
        }

        public double E3
        {
            get
            {
                return m_joints[8];
            }
            set
            {
                if (m_joints[8] != value)
                {
                    m_joints[8] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(E3)));
                }
            }
        }

        /// <summary>
        /// A1Max through E3Max mirror the joint properties on m_jointsMax, with the same index per
        /// axis. A new bound is stored as given, and the current A1 is not clamped to it.
        /// </summary>
        public double A1Max
        {
            get
            {
                return m_jointsMax[0];
            }
            set
            {
                if (m_jointsMax[0] != value)
                {
                    m_jointsMax[0] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A1Max)));
                }
            }
        }

        public double A2Max
        {
            get
            {
                return m_jointsMax[1];
            }
            set
            {
                if (m_jointsMax[1] != value)
                {
                    m_jointsMax[1] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A2Max)));
                }
            }
        }

        public double A3Max
        {
            get
            {
                return m_jointsMax[2];
            }
            set
            {
                if (m_jointsMax[2] != value)
                {
                    m_jointsMax[2] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A3Max)));
                }
            }
        }

        public double A4Max
        {
            get
            {
                return m_jointsMax[3];
            }
            set
            {
                if (m_jointsMax[3] != value)
                {
                    m_jointsMax[3] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A4Max)));
                }
            }
        }

        public double A5Max
        {
            get
            {
                return m_jointsMax[4];
            }
            set
            {
                if (m_jointsMax[4] != value)
                {
                    m_jointsMax[4] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A5Max)));
                }
            }
        }

        public double A6Max
        {
            get
            {
                return m_jointsMax[5];
            }
            set
            {
                if (m_jointsMax[5] != value)
                {
                    m_jointsMax[5] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A6Max)));
                }
            }
        }

        public double E1Max
        {
            get
            {
                return m_jointsMax[6];
            }
            set
            {
                if (m_jointsMax[6] != value)
                {
                    m_jointsMax[6] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(E1Max)));
                }
            }
        }

        public double E2Max
        {
            get
            {
                return m_jointsMax[7];
            }
            set
            {
                if (m_jointsMax[7] != value)
                {
                    m_jointsMax[7] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(E2Max)));
                }
            }
        }

        /// <summary>
        /// Slot 8 of m_jointsMax, matching E3 in m_joints and E3Min in m_jointsMin.
        /// </summary>
        public double E3Max
        {
            get
            {
                return m_jointsMax[8];
            }
            set
            {
                if (m_jointsMax[8] != value)
                {
                    m_jointsMax[8] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(E3Max)));
                }
            }
        }

        /// <summary>
        /// The Min properties use m_jointsMin with the same slots. Like the Max properties, they
        /// are not checked against the matching max or the current value.
        /// </summary>
        public double A1Min
        {
            get
            {
                return m_jointsMin[0];
            }
            set
            {
                if (m_jointsMin[0] != value)
                {
                    m_jointsMin[0] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A1Min)));
                }
            }
        }

        public double A2Min
        {
            get
            {
                return m_jointsMin[1];
            }
            set
            {
                if (m_jointsMin[1] != value)
                {
                    m_jointsMin[1] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A2Min)));
                }
            }
        }

        public double A3Min
        {
            get
            {
                return m_jointsMin[2];
            }
            set
            {
                if (m_jointsMin[2] != value)
                {
                    m_jointsMin[2] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A3Min)));
                }
            }
        }

        public double A4Min
        {
            get
            {
                return m_jointsMin[3];
            }
            set
            {
                if (m_jointsMin[3] != value)
                {
                    m_jointsMin[3] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A4Min)));
                }
            }
        }

        public double A5Min
        {
            get
            {
                return m_jointsMin[4];
            }
            set
            {
                if (m_jointsMin[4] != value)
                {
                    m_jointsMin[4] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A5Min)));
                }
            }
        }

        public double A6Min
        {
            get
            {
                return m_jointsMin[5];
            }
            set
            {
                if (m_jointsMin[5] != value)
                {
                    m_jointsMin[5] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(A6Min)));
                }
            }
        }

        public double E1Min
        {
            get
            {
                return m_jointsMin[6];
            }
            set
            {
                if (m_jointsMin[6] != value)
                {
                    m_jointsMin[6] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(E1Min)));
                }
            }
        }

        public double E2Min
        {
            get
            {
                return m_jointsMin[7];
            }
            set
            {
                if (m_jointsMin[7] != value)
                {
                    m_jointsMin[7] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(E2Min)));
                }
            }
        }

        /// <summary>
        /// Slot 8 of m_jointsMin. Any index of 9 or more would throw IndexOutOfRangeException,
        /// because all three arrays hold exactly nine elements.
        /// </summary>
        public double E3Min
        {
            get
            {
                return m_jointsMin[8];
            }
            set
            {
                if (m_jointsMin[8] != value)
                {
                    m_jointsMin[8] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(E3Min)));
                }
            }
        }

        /// <summary>
        /// The Visibility setters compare enum values, so switching from Hidden to Collapsed still
        /// counts as a change and notifies the view.
        /// </summary>
        public Visibility VisibilityA1
        {
            get { return m_visibilityA1; }
            set
            {
                if (m_visibilityA1 != value)
                {
                    m_visibilityA1 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibilityA1)));
                }
            }
        }

        public Visibility VisibilityA2
        {
            get { return m_visibilityA2; }
            set
            {
                if (m_visibilityA2 != value)
                {
                    m_visibilityA2 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibilityA2)));
                }
            }
        }

        public Visibility VisibilityA3
        {
            get { return m_visibilityA3; }
            set
            {
                if (m_visibilityA3 != value)
                {
                    m_visibilityA3 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibilityA3)));
                }
            }
        }

        public Visibility VisibilityA4
        {
            get { return m_visibilityA4; }
            set
            {
                if (m_visibilityA4 != value)
                {
                    m_visibilityA4 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibilityA4)));
                }
            }
        }

        public Visibility VisibilityA5
        {
            get { return m_visibilityA5; }
            set
            {
                if (m_visibilityA5 != value)
                {
                    m_visibilityA5 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibilityA5)));
                }
            }
        }

        public Visibility VisibilityA6
        {
            get { return m_visibilityA6; }
            set
            {
                if (m_visibilityA6 != value)
                {
                    m_visibilityA6 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibilityA6)));
                }
            }
        }

        /// <summary>
        /// The external axis visibilities are independent of the value slots; hiding E1 leaves E1,
        /// E1Min and E1Max stored and bindable.
        /// </summary>
        public Visibility VisibilityE1
        {
            get { return m_visibilityE1; }
            set
            {
                if (m_visibilityE1 != value)
                {
                    m_visibilityE1 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibilityE1)));
                }
            }
        }

        public Visibility VisibilityE2
        {
            get { return m_visibilityE2; }
            set
            {
                if (m_visibilityE2 != value)
                {
                    m_visibilityE2 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibilityE2)));
                }
            }
        }

        /// <summary>
        /// Last of the nine axes. A tenth axis would need a new slot in all three nine-element
        /// arrays, plus its own visibility field.
        /// </summary>
        public Visibility VisibilityE3
        {
            get { return m_visibilityE3; }
            set
            {
                if (m_visibilityE3 != value)
                {
                    m_visibilityE3 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibilityE3)));
                }
            }
        }
        #endregion

    }
}
