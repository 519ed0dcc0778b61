/*
 * Holds the motion parameters for a move (acceleration, joint speed and Cartesian speed) plus a
 * flag for whether the user has control, and notifies a bound view when any of them changes.
 */
using System.ComponentModel;

namespace RobotControl.PkgUserInterface.MoveTo
{
    public class MoveToControl_ViewModel : INotifyPropertyChanged
    {
        #region Member
        /// <summary>
        /// These are the values a fresh model shows before the user edits anything: acceleration
        /// 0.4, joint speed 1.0, Cartesian speed 100 and control granted.
        /// </summary>
        double m_acceleration = 0.4;
        double m_velocityJoint = 1.0;
        double m_velocityCart = 100;
        bool m_hasControl = true;
        #endregion
        #region Event
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
        #region Konstruktor
        public MoveToControl_ViewModel()
        {
        }
        #endregion
        #region Properties
        public double Acceleration
        {
            get => m_acceleration;
            set
            {
                // The event fires only on a real change, using exact double comparison. There is
                // no range check, so zero or negative values are stored as given.
                if (m_acceleration != value)
                {
                    m_acceleration = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Acceleration)));
                }
            }
        }

        public double VelocityJoint
        {
            get => m_velocityJoint;
            set
            {
                if (m_velocityJoint != value)
                {
                    m_velocityJoint = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VelocityJoint)));
                }
            }
        }

        public double VelocityCart
        {
            get => m_velocityCart;
            set
            {
                if (m_velocityCart != value)
                {
                    m_velocityCart = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VelocityCart)));
                }
            }
        }

        /// <summary>
        /// Starts true; setting it to false raises PropertyChanged for HasControl so that bound
        /// views can update.
        /// </summary>
        public bool HasControl
        {
            get => m_hasControl;
            set
            {
                if (m_hasControl != value)
                {
                    m_hasControl = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasControl)));
                }
            }
        }
        #endregion
    }
}
