/*
 * Holds the settings for aligning the robot with a marker. They are the X, Y and R offsets at
 * which the robot should be seen from the marker, separate lateral, forward and rotation
 * velocities, and an optional known marker pose. Every property is a float or bool whose setter
 * stores the value and raises PropertyChanged only when it differs from the stored one. The
 * properties are independent. KnownX, KnownY and KnownHeading keep their values whatever
 * MarkerPosKnown says, and no setter checks ranges or other fields.
 */
namespace RobotControl.ProgramEditor {

    using System.ComponentModel;

    /// <summary>
    /// View model for the platform target alignment command file.
    /// </summary>
    /// The MVVM framework allows the view of the target alignment command to be redefined without schema changes.
    public class CommandCtrlPltf_TargetAlignment_ViewModel : INotifyPropertyChanged {
        #region Fields

        /// <summary>
        /// This field holds the X distance that the ground station will detect the robot form a marker, once this command is executed.
        /// </summary>
        private float _xDistFromMarker;

        /// <summary>
        /// This field holds the Y distance that the ground station will detect the robot form a marker, once this command is executed.
        /// </summary>
        private float _yDistFromMarker;

        /// <summary>
        /// This field holds the R distance that the ground station will detect the robot form a marker, once this command is executed.
        /// </summary>
        private float _rDistFromMarker;

        /// <summary>
        /// This field holds the velocity that is used for the lateral movement.
        /// </summary>
        private float _lateralVel;

        /// <summary>
        /// This field holds the velocity that is used for the forward movement.
        /// </summary>
        private float _forwardVel;

        /// <summary>
        /// This field holds the velocity that is used for the rotational alignment.
        /// </summary>
        private float _rotationVel;

        /// <summary>
        /// This field holds whether the marker the robot is trying to align with is known, or not 
        /// </summary>
        private bool _markerPosKnown;

        /// <summary>
        /// This field holds the known X position of a marker (if it's known)
        /// </summary>
        private float _knownXPosition;

        /// <summary>
        /// This field holds the known Y position of a marker (if it's known)
        /// </summary>
        private float _knownYPosition;

        /// <summary>
        /// This field holds the known Heading of a marker (if it's known)
        /// </summary>
        private float _knownHeading;

        #endregion Fields

        #region Properties        

        /// <summary>
        /// Gets or sets the X distance that the ground station shall detect the robot from a marker after this command is started.
        /// </summary>
        /// <value>
        /// The distance in mm.
        /// </value>
        public float XDist { 
            // Getters return the stored field with no side effect, so only the setters raise
            // events.
            get {
                return this._xDistFromMarker;
            }
            set {
                // The float test is exact: assigning 100 and then 100 again raises one event. NaN
                // never equals itself, so assigning NaN raises the event on every assignment, even
                // when NaN is already stored.
                if (value != this._xDistFromMarker) {
                    this._xDistFromMarker = value;
                    // With no subscriber the value is still stored, only without notification.
                    if (this.PropertyChanged != null) {
                        // Bindings match this text against property names, so it must be spelled
                        // exactly as the property it reports.
                        this.PropertyChanged(this, new PropertyChangedEventArgs("XDist"));
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the Y distance that the ground station shall detect the robot from a marker after this command is started.
        /// </summary>
        /// <value>
        /// The distance in mm.
        /// </value>
        public float YDist {
            get {
                return this._yDistFromMarker;
            }
            set {
                // The Y offset follows the same test as X. Negative values are kept as given,
                // because no sign rule applies.
                if (value != this._yDistFromMarker) {
                    this._yDistFromMarker = value;
                    if (this.PropertyChanged != null) {
                        this.PropertyChanged(this, new PropertyChangedEventArgs("YDist"));
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the R distance that the ground station shall detect the robot from a marker after this command is started.
        /// </summary>
        /// <value>
        /// The distance in mm.
        /// </value>
        public float RDist {
            get {
                return this._rDistFromMarker;
            }
            set {
                // RDist uses the same exact float test, and nothing here relates it to XDist or
                // YDist or limits its range.
                if (value != this._rDistFromMarker) {
                    this._rDistFromMarker = value;
                    if (this.PropertyChanged != null) {
                        this.PropertyChanged(this, new PropertyChangedEventArgs("RDist"));
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the lateral velocity of the robot during the alignment process.
        /// </summary>
        /// <value>
        /// The lateral velocity in mm/s.
        /// </value>
        public float LateralVel { 
            get {
                return this._lateralVel;
            }
            set {
                // The three velocities are stored independently, and zero or negative values pass
                // without any check.
                if (value != this._lateralVel) {
                    this._lateralVel = value;
                    if (this.PropertyChanged != null) {
                        this.PropertyChanged(this, new PropertyChangedEventArgs("LateralVel"));
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the forward velocity of the robot during the alignment process.
        /// </summary>
        /// <value>
        /// The forward velocity in mm/s.
        /// </value>
        public float ForwardVel { 
            get {
                return this._forwardVel;
            }
            set {
                // Changing ForwardVel leaves LateralVel and RotationalVel untouched, and each
                // setter reports only its own change.
                if (value != this._forwardVel) {
                    this._forwardVel = value;
                    if (this.PropertyChanged != null) {
                        this.PropertyChanged(this, new PropertyChangedEventArgs("ForwardVel"));
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the rotational velocity of the robot during the alignment process.
        /// </summary>
        /// <value>
        /// The rotational velocity in mm/s.
        /// </value>
        public float RotationalVel { 
            get {
                return this._rotationVel;
            }
            set {
                // A rotation velocity of 0 is stored like any other value. Assigning 0 to a fresh
                // instance raises nothing, because the field already starts at 0.
                if (value != this._rotationVel) {
                    this._rotationVel = value;
                    if (this.PropertyChanged != null) {
                        this.PropertyChanged(this, new PropertyChangedEventArgs("RotationalVel"));
                    }
                }
            }
        }

        /// <summary>
        /// Sets or returns whether the target marker has a known position allowing that the marker will be placed to the known position automatically if the proper marker is found.
        /// </summary>
        public bool MarkerPosKnown {
            get {
                return this._markerPosKnown;
            }
            set {
                // Turning MarkerPosKnown on or off raises one event and leaves KnownX, KnownY and
                // KnownHeading as they were. Values entered earlier are therefore still there when
                // it is switched back on.
                if (this._markerPosKnown != value) {
                    this._markerPosKnown = value;
                    if (this.PropertyChanged != null) {
                        this.PropertyChanged(this, new PropertyChangedEventArgs("MarkerPosKnown"));
                    }
                }
            }
        }

        /// <summary>
        /// Sets or returns the known X position of the marker (if it is known)
        /// </summary>
        public float KnownX {
            get {
                return this._knownXPosition;
            }
            set {
                // KnownX can be set while MarkerPosKnown is false, and nothing clears or blocks
                // it.
                if (this._knownXPosition != value) {
                    this._knownXPosition = value;
                    if (this.PropertyChanged != null) {
                        this.PropertyChanged(this, new PropertyChangedEventArgs("KnownX"));
                    }
                }
            }
        }

        /// <summary>
        /// Sets or returns the known Y position of the marker (if it is known)
        /// </summary>
        public float KnownY {
            get {
                return this._knownYPosition;
            }
            set {
                // KnownY follows the same exact-change rule. Setting -0 over 0 raises nothing,
                // since -0 equals 0 in float comparison.
                if (this._knownYPosition != value) {
                    this._knownYPosition = value;
                    if (this.PropertyChanged != null) {
                        this.PropertyChanged(this, new PropertyChangedEventArgs("KnownY"));
                    }
                }
            }
        }

        /// <summary>
        /// Sets or returns the known heading of the marker (if it is known)
        /// </summary>
        public float KnownHeading {
            get {
                return this._knownHeading;
            }
            set {
                // KnownHeading is stored as given, with no wrap to any range. So 370 and 10 are
                // distinct values, and each raises its own event.
                if (this._knownHeading != value) {
                    this._knownHeading = value;
                    if (this.PropertyChanged != null) {
                        this.PropertyChanged(this, new PropertyChangedEventArgs("KnownHeading"));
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
