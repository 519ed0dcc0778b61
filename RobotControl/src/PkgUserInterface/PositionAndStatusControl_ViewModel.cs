/*
 * Exposes WPF Visibility values that an operator panel binds to. One group holds settable
 * show/hide flags for the Cartesian position, state, controller temperature, motor temperature and
 * current panels, each stored apart from a matching user flag. A second group is derived from four
 * counts (robot, external and platform axes, and digital I/O modules), which decide which numbered
 * entries read Visible and which read Collapsed. Per-axis controller and motor overtemperature
 * flags sit in two 13-slot arrays and are masked by those counts on read. Each count setter raises
 * PropertyChanged for every property whose getter reads that count.
 */
using System.ComponentModel;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Bindings re-read a property only after PropertyChanged names it. The string passed in the
    /// event arguments must equal the property name exactly, or the bound control keeps its old
    /// value.
    /// </summary>
    public class PositionAndStatusControl_ViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Stays null while nothing is subscribed, which is why every raise uses the
        /// null-conditional invoke. Handlers run synchronously on whatever thread runs the setter.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fields left uninitialised start at default(Visibility). That is the enum's zero value,
        /// Visibility.Visible, so every panel flag reads as shown until a setter assigns something
        /// else.
        /// </summary>
        private System.Windows.Visibility m_isCartesianPositionVisible;

        /// <summary>
        /// Plain storage for IsControllerTemperaturesVisible; it is never read by any derived
        /// getter in this class.
        /// </summary>
        private System.Windows.Visibility m_isControllerTemperaturesVisible;

        /// <summary>
        /// Plain storage for IsMotorTemperaturesVisible; it starts as Visible, like the other
        /// uninitialised flags.
        /// </summary>
        private System.Windows.Visibility m_isMotorTemperaturesVisible;

        /// <summary>
        /// Plain storage for IsMotorCurrentsVisible; no count or other flag affects it.
        /// </summary>
        private System.Windows.Visibility m_isMotorCurrentsVisible;

        /// <summary>
        /// Has no matching non-user flag in this class; it is only stored and reported through
        /// IsAxesVisibleByUser.
        /// </summary>
        private System.Windows.Visibility m_isAxesVisibleByUser;
        /// <summary>
        /// Each ...ByUser field is kept apart from its non-user counterpart. Nothing in this class
        /// combines the pair, so writing one never changes or notifies the other.
        /// </summary>
        private System.Windows.Visibility m_isCartesianPositionVisibleByUser;

        /// <summary>
        /// Backs IsStatesVisible; it is independent of m_isStatesVisibleByUser just below.
        /// </summary>
        private System.Windows.Visibility m_isStatesVisible;
        private System.Windows.Visibility m_isStatesVisibleByUser;

        /// <summary>
        /// The three user flags for temperatures and currents mirror the three plain panel flags
        /// above, one to one, with no link between them here.
        /// </summary>
        private System.Windows.Visibility m_isControllerTemperaturesVisibleByUser;
        private System.Windows.Visibility m_isMotorTemperaturesVisibleByUser;
        private System.Windows.Visibility m_isMotorCurrentsVisibleByUser;

        #region Properties

        /// <summary>
        /// Backed by m_isCartesianPositionVisible even though the property name drops "Position".
        /// The event string uses the property name, IsCartesianVisible, because that is the name
        /// bindings match against.
        /// </summary>
        public System.Windows.Visibility IsCartesianVisible
        {
            get { return m_isCartesianPositionVisible; }
            set
            {
                // Skipping equal values means assigning the current value raises no event. A
                // two-way binding that writes back the same value therefore stops here instead of
                // triggering another re-read.
                if (this.m_isCartesianPositionVisible != value)
                {
                    this.m_isCartesianPositionVisible = value;
                    // The field is written before the event fires, so a handler that reads the
                    // property inside the callback already sees the new value.
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsCartesianVisible"));
                }
            }
        }

        /// <summary>
        /// Same compare, store, notify pattern as IsCartesianVisible. Visible, Hidden and Collapsed
        /// are all distinct values, so moving between any two of them raises the event.
        /// </summary>
        public System.Windows.Visibility IsControllerTemperaturesVisible
        {
            get { return m_isControllerTemperaturesVisible; }
            set
            {
                if (this.m_isControllerTemperaturesVisible != value)
                {
                    this.m_isControllerTemperaturesVisible = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsControllerTemperaturesVisible"));
                }
            }
        }

        /// <summary>
        /// Setting this leaves IsMotorTemperaturesVisibleByUser untouched; only this name is
        /// raised.
        /// </summary>
        public System.Windows.Visibility IsMotorTemperaturesVisible
        {
            get { return m_isMotorTemperaturesVisible; }
            set
            {
                if (this.m_isMotorTemperaturesVisible != value)
                {
                    this.m_isMotorTemperaturesVisible = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsMotorTemperaturesVisible"));
                }
            }
        }

        /// <summary>
        /// Neither a count nor an overtemp flag reads this value, so its setter announces only
        /// itself.
        /// </summary>
        public System.Windows.Visibility IsMotorCurrentsVisible
        {
            get { return m_isMotorCurrentsVisible; }
            set
            {
                if (this.m_isMotorCurrentsVisible != value)
                {
                    this.m_isMotorCurrentsVisible = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsMotorCurrentsVisible"));
                }
            }
        }

        /// <summary>
        /// Setter raises only its own name; no derived property reads this flag, so nothing else
        /// needs notifying.
        /// </summary>
        public System.Windows.Visibility IsAxesVisibleByUser
        {
            get { return m_isAxesVisibleByUser; }
            set
            {
                if (this.m_isAxesVisibleByUser != value)
                {
                    this.m_isAxesVisibleByUser = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsAxesVisibleByUser"));
                }
            }
        }

        /// <summary>
        /// Reads and writes m_isCartesianPositionVisibleByUser, not the field behind
        /// IsCartesianVisible. Swapping the two field names here would make one flag silently
        /// overwrite the other.
        /// </summary>
        public System.Windows.Visibility IsCartesianVisibleByUser
        {
            get { return m_isCartesianPositionVisibleByUser; }
            set
            {
                if (this.m_isCartesianPositionVisibleByUser != value)
                {
                    this.m_isCartesianPositionVisibleByUser = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsCartesianVisibleByUser"));
                }
            }
        }

        /// <summary>
        /// Like the other panel flags, this starts as Visible because its field is never
        /// initialised.
        /// </summary>
        public System.Windows.Visibility IsStatesVisible
        {
            get { return m_isStatesVisible; }
            set
            {
                if (this.m_isStatesVisible != value)
                {
                    this.m_isStatesVisible = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsStatesVisible"));
                }
            }
        }

        /// <summary>
        /// The user-side states flag; assigning it does not alter IsStatesVisible.
        /// </summary>
        public System.Windows.Visibility IsStatesVisibleByUser
        {
            get { return m_isStatesVisibleByUser; }
            set
            {
                if (this.m_isStatesVisibleByUser != value)
                {
                    this.m_isStatesVisibleByUser = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsStatesVisibleByUser"));
                }
            }
        }

        /// <summary>
        /// The setter stores any Visibility value as given; there is no range check beyond the enum
        /// type.
        /// </summary>
        public System.Windows.Visibility IsControllerTemperaturesVisibleByUser
        {
            get { return m_isControllerTemperaturesVisibleByUser; }
            set
            {
                if (this.m_isControllerTemperaturesVisibleByUser != value)
                {
                    this.m_isControllerTemperaturesVisibleByUser = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsControllerTemperaturesVisibleByUser"));
                }
            }
        }

        /// <summary>
        /// Same store-and-notify behaviour as its controller-temperature neighbour, against its own
        /// field.
        /// </summary>
        public System.Windows.Visibility IsMotorTemperaturesVisibleByUser
        {
            get { return m_isMotorTemperaturesVisibleByUser; }
            set
            {
                if (this.m_isMotorTemperaturesVisibleByUser != value)
                {
                    this.m_isMotorTemperaturesVisibleByUser = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsMotorTemperaturesVisibleByUser"));
                }
            }
        }

        /// <summary>
        /// Last of the user flags: plain storage plus a change event, independent of
        /// IsMotorCurrentsVisible.
        /// </summary>
        public System.Windows.Visibility IsMotorCurrentsVisibleByUser
        {
            get { return m_isMotorCurrentsVisibleByUser; }
            set
            {
                if (this.m_isMotorCurrentsVisibleByUser != value)
                {
                    this.m_isMotorCurrentsVisibleByUser = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsMotorCurrentsVisibleByUser"));
                }
            }
        }

        /// <summary>
        /// Starts at 6, matching the six numbered robot-axis properties, so A1 to A6 all show
        /// before any count is assigned. Values above 6 show all six, and values of zero or below
        /// hide them all; no range check is made.
        /// </summary>
        private int m_robotAxisCount = 6;
        /// <summary>
        /// Setting the count changes no stored flag. It only re-announces the derived properties,
        /// whose getters compare against the new count on their next read.
        /// </summary>
        public int RobotAxisCount
        {
            get { return m_robotAxisCount; }
            set
            {
                // Example: changing 6 to 4 stores 4 and raises all eighteen A-names. Bindings then
                // read VisibilityA5 and VisibilityA6 as Collapsed, while A1 to A4 stay Visible.
                if (this.m_robotAxisCount != value)
                {
                    this.m_robotAxisCount = value;
                    // All six names are raised even when only some of them flip. For the unchanged
                    // ones, the extra events only make bindings re-read the same value.
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityA1"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityA2"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityA3"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityA4"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityA5"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityA6"));
                    
                    // The overtemp getters are masked by this count too, so they must be
                    // re-announced here. Without these lines, an overtemp indicator for a removed
                    // axis would keep showing its last stored value in the bound control.
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsA1CtrlOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsA2CtrlOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsA3CtrlOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsA4CtrlOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsA5CtrlOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsA6CtrlOvertemp"));

                    // Motor overtemp uses the same count masking as controller overtemp, hence the
                    // parallel list.
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsA1MotorOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsA2MotorOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsA3MotorOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsA4MotorOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsA5MotorOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsA6MotorOvertemp"));
                }
            }
        }

        /// <summary>
        /// Starts at 3, covering E1 to E3, which use slots 6 to 8 of both overtemp arrays.
        /// </summary>
        private int m_externalAxisCount = 3;
        public int ExternalAxisCount
        {
            get { return m_externalAxisCount; }
            set
            {
                if (this.m_externalAxisCount != value)
                {
                    // Raises nine names: three visibilities and three of each overtemp kind. Robot
                    // and platform entries are not re-announced because their getters never read
                    // this count.
                    this.m_externalAxisCount = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityE1"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityE2"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityE3"));

                    // Controller overtemp for external axes reads m_externalAxisCount, so it is
                    // re-announced on every change.
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsE1CtrlOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsE2CtrlOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsE3CtrlOvertemp"));

                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsE1MotorOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsE2MotorOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsE3MotorOvertemp"));
                }
            }
        }

        /// <summary>
        /// Starts at 4, covering P1 to P4 in slots 9 to 12. Six robot, three external and four
        /// platform slots give the 13 elements in each overtemp array.
        /// </summary>
        private int m_platformAxisCount = 4;
        public int PlatformAxisCount
        {
            get { return m_platformAxisCount; }
            set
            {
                if (this.m_platformAxisCount != value)
                {
                    // Twelve notifications follow: four visibilities and four of each overtemp
                    // kind.
                    this.m_platformAxisCount = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityP1"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityP2"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityP3"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityP4"));

                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsP1CtrlOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsP2CtrlOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsP3CtrlOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsP4CtrlOvertemp"));

                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsP1MotorOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsP2MotorOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsP3MotorOvertemp"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsP4MotorOvertemp"));
                }
            }
        }

        /// <summary>
        /// Starts at 5, covering DIO1 to DIO5. I/O modules have no overtemp flags, so this setter
        /// raises only the five visibility names.
        /// </summary>
        private int m_digitalIOModuleCount = 5;
        public int DigitalIOModuleCount
        {
            get { return m_digitalIOModuleCount; }
            set
            {
                if (this.m_digitalIOModuleCount != value)
                {
                    // Example: lowering the count from 5 to 2 raises all five names, after which
                    // DIO3 to DIO5 read Collapsed.
                    this.m_digitalIOModuleCount = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityDIO1"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityDIO2"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityDIO3"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityDIO4"));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("VisibilityDIO5"));
                }
            }
        }
        
        /// <summary>
        /// Derived property: its value is computed from RobotAxisCount on every read and never
        /// stored. RobotAxisCount's setter is therefore what makes it update in bindings.
        /// </summary>
        public System.Windows.Visibility VisibilityA1
        {
            get
            {
                // Entry n is shown when the count is at least n. With a count of 0 or any negative
                // value even A1 collapses; with a count of 1 only A1 shows.
                if (RobotAxisCount < 1) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            // Assigned values are discarded and no event is raised. The getter keeps returning the
            // count-derived value, so a binding that writes back has no effect.
            set
            {
            }
        }

        public System.Windows.Visibility VisibilityA2
        {
            get
            {
                if (RobotAxisCount < 2) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility VisibilityA3
        {
            get
            {
                if (RobotAxisCount < 3) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility VisibilityA4
        {
            get
            {
                if (RobotAxisCount < 4) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }     

        public System.Windows.Visibility VisibilityA5
        {
            get
            {
                if (RobotAxisCount < 5) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        /// <summary>
        /// A6 is the highest robot entry, so counts of 7 or more give the same result as 6.
        /// </summary>
        public System.Windows.Visibility VisibilityA6
        {
            get
            {
                if (RobotAxisCount < 6) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }
        
        /// <summary>
        /// External entries use the same threshold rule against ExternalAxisCount. Example: a count
        /// of 2 shows E1 and E2 and collapses E3.
        /// </summary>
        public System.Windows.Visibility VisibilityE1
        {
            get
            {
                if (ExternalAxisCount < 1) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility VisibilityE2
        {
            get
            {
                if (ExternalAxisCount < 2) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility VisibilityE3
        {
            get
            {
                if (ExternalAxisCount < 3) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        /// <summary>
        /// Platform entries test PlatformAxisCount. With the default 4 all four show, and lowering
        /// it to 3 collapses only P4.
        /// </summary>
        public System.Windows.Visibility VisibilityP1
        {
            get
            {
                if (PlatformAxisCount < 1) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility VisibilityP2
        {
            get
            {
                if (PlatformAxisCount < 2) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility VisibilityP3
        {
            get
            {
                if (PlatformAxisCount < 3) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility VisibilityP4
        {
            get
            {
                if (PlatformAxisCount < 4) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        /// <summary>
        /// I/O module entries test DigitalIOModuleCount. They have no backing field and no overtemp
        /// counterparts.
        /// </summary>
        public System.Windows.Visibility VisibilityDIO1
        {
            get
            {
                if (DigitalIOModuleCount < 1) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility VisibilityDIO2
        {
            get
            {
                if (DigitalIOModuleCount < 2) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility VisibilityDIO3
        {
            get
            {
                if (DigitalIOModuleCount < 3) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility VisibilityDIO4
        {
            get
            {
                if (DigitalIOModuleCount < 4) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        /// <summary>
        /// Counts above 5 show DIO5 just as 5 does, because no sixth entry exists.
        /// </summary>
        public System.Windows.Visibility VisibilityDIO5
        {
            get
            {
                if (DigitalIOModuleCount < 5) return System.Windows.Visibility.Collapsed;
                else return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }
        /// <summary>
        /// One controller overtemp slot per axis: indices 0 to 5 are A1 to A6, 6 to 8 are E1 to E3,
        /// and 9 to 12 are P1 to P4. The array reference is readonly, but the setters write its
        /// elements. Every element starts as Visible, the enum's zero value.
        /// </summary>
        private readonly System.Windows.Visibility[] m_isCtrlOvertemp = new System.Windows.Visibility[13];
        public System.Windows.Visibility IsA1CtrlOvertemp
        {
            get
            {
                // Reads the field rather than RobotAxisCount; both give the same value. When the
                // axis lies outside the count, Collapsed is returned without looking at the slot,
                // so a stored Visible stays hidden.
                if (m_robotAxisCount < 1) return System.Windows.Visibility.Collapsed;
                return m_isCtrlOvertemp[0];
            }
            // The setter stores into the slot and raises the event even when the axis lies outside
            // the count. The getter still reports Collapsed, and the stored value reappears once
            // the count grows to include this axis.
            set
            {
                // The comparison is against the raw slot, not the masked getter. A value equal to
                // what is stored therefore raises nothing, even while the getter is returning
                // Collapsed.
                if (m_isCtrlOvertemp[0] != value)
                {
                    m_isCtrlOvertemp[0] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA1CtrlOvertemp"));
                }
            }
        }

        /// <summary>
        /// Slot 1 belongs to A2. Each property hard-codes its own index, so the index, the count
        /// threshold and the event string must be changed together when editing.
        /// </summary>
        public System.Windows.Visibility IsA2CtrlOvertemp
        {
            get
            {
                if (m_robotAxisCount < 2) return System.Windows.Visibility.Collapsed;
                return m_isCtrlOvertemp[1];
            }
            set
            {
                if (m_isCtrlOvertemp[1] != value)
                {
                    m_isCtrlOvertemp[1] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA2CtrlOvertemp"));
                }
            }
        }

        public System.Windows.Visibility IsA3CtrlOvertemp
        {
            get
            {
                if (m_robotAxisCount < 3) return System.Windows.Visibility.Collapsed;
                return m_isCtrlOvertemp[2];
            }
            set
            {
                if (m_isCtrlOvertemp[2] != value)
                {
                    m_isCtrlOvertemp[2] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA3CtrlOvertemp"));
                }
            }
        }

        /// <summary>
        /// A4 uses slot 3 and appears only when the robot count is at least 4.
        /// </summary>
        public System.Windows.Visibility IsA4CtrlOvertemp
        {
            get
            {
                if (m_robotAxisCount < 4) return System.Windows.Visibility.Collapsed;
                return m_isCtrlOvertemp[3];
            }
            set
            {
                if (m_isCtrlOvertemp[3] != value)
                {
                    m_isCtrlOvertemp[3] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA4CtrlOvertemp"));
                }
            }
        }

        public System.Windows.Visibility IsA5CtrlOvertemp
        {
            get
            {
                if (m_robotAxisCount < 5) return System.Windows.Visibility.Collapsed;
                return m_isCtrlOvertemp[4];
            }
            set
            {
                if (m_isCtrlOvertemp[4] != value)
                {
                    m_isCtrlOvertemp[4] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA5CtrlOvertemp"));
                }
            }
        }

        /// <summary>
        /// A6 uses slot 5, the last robot slot; slot 6 onward belongs to external axes.
        /// </summary>
        public System.Windows.Visibility IsA6CtrlOvertemp
        {
            get
            {
                if (m_robotAxisCount < 6) return System.Windows.Visibility.Collapsed;
                return m_isCtrlOvertemp[5];
            }
            set
            {
                if (m_isCtrlOvertemp[5] != value)
                {
                    m_isCtrlOvertemp[5] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA6CtrlOvertemp"));
                }
            }
        }
        
        /// <summary>
        /// External axes start at slot 6: E1 uses 6, E2 uses 7 and E3 uses 8, each masked by the
        /// external count.
        /// </summary>
        public System.Windows.Visibility IsE1CtrlOvertemp
        {
            get
            {
                if (m_externalAxisCount < 1) return System.Windows.Visibility.Collapsed;
                else return m_isCtrlOvertemp[6];
            }
            // Written and announced regardless of m_externalAxisCount; the count only affects what
            // the getter returns.
            set
            {
                if (m_isCtrlOvertemp[6] != value)
                {
                    this.m_isCtrlOvertemp[6] = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsE1CtrlOvertemp"));
                }
            }
        }

        public System.Windows.Visibility IsE2CtrlOvertemp
        {
            get
            {
                if (m_externalAxisCount < 2) return System.Windows.Visibility.Collapsed;
                else return m_isCtrlOvertemp[7];
            }
            set
            {
                if (m_isCtrlOvertemp[7] != value)
                {
                    this.m_isCtrlOvertemp[7] = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsE2CtrlOvertemp"));
                }
            }
        }

        /// <summary>
        /// E3 uses slot 8 and shows only while the external count is 3 or more.
        /// </summary>
        public System.Windows.Visibility IsE3CtrlOvertemp
        {
            get
            {
                if (m_externalAxisCount < 3) return System.Windows.Visibility.Collapsed;
                else return m_isCtrlOvertemp[8];
            }
            set
            {
                if (m_isCtrlOvertemp[8] != value)
                {
                    this.m_isCtrlOvertemp[8] = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsE3CtrlOvertemp"));
                }
            }
        }
        
        /// <summary>
        /// Platform axes take slots 9 to 12 and are masked by the platform count; P1 uses slot 9.
        /// </summary>
        public System.Windows.Visibility IsP1CtrlOvertemp
        {
            get
            {
                if (m_platformAxisCount < 1) return System.Windows.Visibility.Collapsed;
                else return m_isCtrlOvertemp[9];
            }
            set
            {
                if (m_isCtrlOvertemp[9] != value)
                {
                    this.m_isCtrlOvertemp[9] = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsP1CtrlOvertemp"));
                }
            }
        }

        public System.Windows.Visibility IsP2CtrlOvertemp
        {
            get
            {
                if (m_platformAxisCount < 2) return System.Windows.Visibility.Collapsed;
                else return m_isCtrlOvertemp[10];
            }
            set
            {
                if (m_isCtrlOvertemp[10] != value)
                {
                    this.m_isCtrlOvertemp[10] = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsP2CtrlOvertemp"));
                }
            }
        }

        public System.Windows.Visibility IsP3CtrlOvertemp
        {
            get
            {
                if (m_platformAxisCount < 3) return System.Windows.Visibility.Collapsed;
                else return m_isCtrlOvertemp[11];
            }
            set
            {
                if (m_isCtrlOvertemp[11] != value)
                {
                    this.m_isCtrlOvertemp[11] = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsP3CtrlOvertemp"));
                }
            }
        }

        /// <summary>
        /// P4 uses slot 12, the last index of the 13-element array. Adding a platform axis would
        /// need a larger array, a new property and a new name in PlatformAxisCount's setter.
        /// </summary>
        public System.Windows.Visibility IsP4CtrlOvertemp
        {
            get
            {
                if (m_platformAxisCount < 4) return System.Windows.Visibility.Collapsed;
                else return m_isCtrlOvertemp[12];
            }
            set
            {
                if (m_isCtrlOvertemp[12] != value)
                {
                    this.m_isCtrlOvertemp[12] = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsP4CtrlOvertemp"));
                }
            }
        }

        /// <summary>
        /// Motor overtemp flags, laid out exactly like m_isCtrlOvertemp: slots 0 to 5 are robot
        /// axes, 6 to 8 external and 9 to 12 platform. The two arrays share the count masking but
        /// are stored and notified independently.
        /// </summary>
        private readonly System.Windows.Visibility[] m_isMotorOvertemp = new System.Windows.Visibility[13];
        public System.Windows.Visibility IsA1MotorOvertemp
        {
            get
            {
                // Example: with RobotAxisCount at 0, this returns Collapsed whatever slot 0 holds.
                // Raising the count to 1 makes it return slot 0, and RobotAxisCount's setter
                // raises this name so the binding picks that up.
                if (m_robotAxisCount < 1) return System.Windows.Visibility.Collapsed;
                return m_isMotorOvertemp[0];
            }
            set
            {
                if (m_isMotorOvertemp[0] != value)
                {
                    m_isMotorOvertemp[0] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA1MotorOvertemp"));
                }
            }
        }

        /// <summary>
        /// A2 motor flag in slot 1, shown only when at least two robot axes are counted.
        /// </summary>
        public System.Windows.Visibility IsA2MotorOvertemp
        {
            get
            {
                if (m_robotAxisCount < 2) return System.Windows.Visibility.Collapsed;
                return m_isMotorOvertemp[1];
            }
            set
            {
                if (m_isMotorOvertemp[1] != value)
                {
                    m_isMotorOvertemp[1] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA2MotorOvertemp"));
                }
            }
        }

        public System.Windows.Visibility IsA3MotorOvertemp
        {
            get
            {
                if (m_robotAxisCount < 3) return System.Windows.Visibility.Collapsed;
                return m_isMotorOvertemp[2];
            }
            set
            {
                if (m_isMotorOvertemp[2] != value)
                {
                    m_isMotorOvertemp[2] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA3MotorOvertemp"));
                }
            }
        }

        public System.Windows.Visibility IsA4MotorOvertemp
        {
            get
            {
                if (m_robotAxisCount < 4) return System.Windows.Visibility.Collapsed;
                return m_isMotorOvertemp[3];
            }
            set
            {
                if (m_isMotorOvertemp[3] != value)
                {
                    m_isMotorOvertemp[3] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA4MotorOvertemp"));
                }
            }
        }

        public System.Windows.Visibility IsA5MotorOvertemp
        {
            get
            {
                if (m_robotAxisCount < 5) return System.Windows.Visibility.Collapsed;
                return m_isMotorOvertemp[4];
            }
            set
            {
                if (m_isMotorOvertemp[4] != value)
                {
                    m_isMotorOvertemp[4] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA5MotorOvertemp"));
                }
            }
        }

        /// <summary>
        /// A6 motor flag in slot 5; a robot count below 6 hides it even if the slot holds Visible.
        /// </summary>
        public System.Windows.Visibility IsA6MotorOvertemp
        {
            get
            {
                if (m_robotAxisCount < 6) return System.Windows.Visibility.Collapsed;
                return m_isMotorOvertemp[5];
            }
            set
            {
                if (m_isMotorOvertemp[5] != value)
                {
                    m_isMotorOvertemp[5] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsA6MotorOvertemp"));
                }
            }
        }
        
        /// <summary>
        /// E1 motor flag in slot 6. Its getter and setter touch only m_isMotorOvertemp, never the
        /// controller array.
        /// </summary>
        public System.Windows.Visibility IsE1MotorOvertemp
        {
            get
            {
                if (m_externalAxisCount < 1) return System.Windows.Visibility.Collapsed;
                else return m_isMotorOvertemp[6];
            }
            set
            {
                if (m_isMotorOvertemp[6] != value)
                {
                    this.m_isMotorOvertemp[6] = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsE1MotorOvertemp"));
                }
            }
        }

        public System.Windows.Visibility IsE2MotorOvertemp
        {
            get
            {
                if (m_externalAxisCount < 2) return System.Windows.Visibility.Collapsed;
                else return m_isMotorOvertemp[7];
            }
            set
            {
                if (m_isMotorOvertemp[7] != value)
                {
                    this.m_isMotorOvertemp[7] = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsE2MotorOvertemp"));
                }
            }
        }

        /// <summary>
        /// E3 motor flag in slot 8; an external count of 2 or less hides it.
        /// </summary>
        public System.Windows.Visibility IsE3MotorOvertemp
        {
            get
            {
                if (m_externalAxisCount < 3) return System.Windows.Visibility.Collapsed;
                else return m_isMotorOvertemp[8];
            }
            set
            {
                if (m_isMotorOvertemp[8] != value)
                {
                    this.m_isMotorOvertemp[8] = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsE3MotorOvertemp"));
                }
            }
        }
        
        /// <summary>
        /// Platform motor flags use slots 9 to 12 and are masked by m_platformAxisCount.
        /// </summary>
        public System.Windows.Visibility IsP1MotorOvertemp
        {
            get
            {
                if (m_platformAxisCount < 1) return System.Windows.Visibility.Collapsed;
                else return m_isMotorOvertemp[9];
            }
            set
            {
                if (m_isMotorOvertemp[9] != value)
                {
                    this.m_isMotorOvertemp[9] = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsP1MotorOvertemp"));
                }
            }
        }

        public System.Windows.Visibility IsP2MotorOvertemp
        {
            get
            {
                if (m_platformAxisCount < 2) return System.Windows.Visibility.Collapsed;
                else return m_isMotorOvertemp[10];
            }
            set
            {
                if (m_isMotorOvertemp[10] != value)
                {
                    this.m_isMotorOvertemp[10] = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsP2MotorOvertemp"));
                }
            }
        }

        public System.Windows.Visibility IsP3MotorOvertemp
        {
            get
            {
                if (m_platformAxisCount < 3) return System.Windows.Visibility.Collapsed;
                else return m_isMotorOvertemp[11];
            }
            set
            {
                if (m_isMotorOvertemp[11] != value)
                {
                    this.m_isMotorOvertemp[11] = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsP3MotorOvertemp"));
                }
            }
        }

        public System.Windows.Visibility IsP4MotorOvertemp
        {
            get
            {
                // Shown only when the platform count is at least 4, which is the default, so P4
                // reads its slot at start-up.
                if (m_platformAxisCount < 4) return System.Windows.Visibility.Collapsed;
                else return m_isMotorOvertemp[12];
            }
            // Like every overtemp setter, this makes no count check; masking happens only on read.
            set
            {
                if (m_isMotorOvertemp[12] != value)
                {
                    this.m_isMotorOvertemp[12] = value;
                    PropertyChanged?.Invoke(this,
                        new System.ComponentModel.PropertyChangedEventArgs("IsP4MotorOvertemp"));
                }
            }
        }
        #endregion
    }
}
