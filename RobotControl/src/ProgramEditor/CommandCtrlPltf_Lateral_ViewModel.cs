/*
 * Keeps the distance and velocity of a sideways move as two float properties that notify
 * listeners, so a bound view can show and edit them. Both setters follow one pattern. Each stores
 * the new value and raises PropertyChanged with its own property name, but only when the value
 * really differs from the stored one. The class holds no other state and needs no call order, so
 * each property can be set at any time and on its own.
 */
namespace RobotControl.ProgramEditor {

    using System.ComponentModel;

    /// <summary>
    /// View model for the platform lateral command file.
    /// </summary>
    /// The MVVM framework allows the view of the lateral command to be redefined without schema changes.
    public class CommandCtrlPltf_Lateral_ViewModel : INotifyPropertyChanged {
        #region Fields

        /// <summary>
        /// This field holds the distance that the robot will move in a straight line once this command is executed.
        /// </summary>
        private float _distance;

        /// <summary>
        /// This field holds the velocity that is used for the lateral movement.
        /// </summary>
        private float _velocity;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Gets or sets the distance that the robot shall move in a straight line after this command is started.
        /// </summary>
        /// <value>
        /// The distance in mm.
        /// </value>
        public float Distance {
            get {
                return this._distance;
            }
            set {
                // The float comparison is exact: setting 12.5 twice raises one event, while 12.5
                // then 12.6 raises two.
                if (this._distance != value) {
                    this._distance = value;
                    // With no subscriber the event is null, so the value is stored without any
                    // notification.
                    if (this.PropertyChanged != null) {
                        // The name string has to match the property name exactly, because bindings
                        // look up the changed property by this text.
                        this.PropertyChanged(this, new PropertyChangedEventArgs("Distance"));
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the velocity of the robot during the straight line movement.
        /// </summary>
        /// <value>
        /// The velocity in mm/s.
        /// </value>
        public float Velocity {
            get {
                return this._velocity;
            }
            set {
                // This uses the same change test as Distance. A zero or negative velocity is
                // stored like any other value, because no range is enforced here.
                if (this._velocity != value) {
                    this._velocity = value;
                    if (this.PropertyChanged != null) {
                        this.PropertyChanged(this, new PropertyChangedEventArgs("Velocity"));
                    }
                }
            }
        }

        #endregion Properties

        #region Events

        /// <summary>
        /// Event that will be invoked once a properties value has changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

    }
}
