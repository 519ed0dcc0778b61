using RobotControl.DataTypes;
using RobotControl.Kinematic;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Timer = System.Timers.Timer;

namespace RobotControl.PkgUserInterface.RobotStatusBar.Detailed.DigitalIO
{
    /// <summary>
    /// Interaction logic for DigitalIOStatusControl.xaml
    /// </summary>
    ///
    public partial class DigitalIOStatusControl : UserControl
    {
        //--------------------------- ctor() among others
        public DigitalIOStatusControl() {
            // must call this first or we see a runtime error regarding a nullref to 
            // RobotControl.PkgUserInterface.RobotStatusBar.Detailed.DigitalIO.DigitalIOStatusControl.DigitalInputsList
            //  which is infact not null, its just not initialised yet
            InitializeComponent();

            // create the entries for every possible input, output and global signal
            CreateEntries();

            // start a timer which will update the state of all I/O at the desired update rates
            m_updateAllTimer.Elapsed += UpdateAllTimer_Elapsed;
            m_updateAllTimer.Interval = UpdateAllTimerPeriodMs;
            m_updateAllTimer.AutoReset = true;

            // call when/if we have robot(s)
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            this.IsVisibleChanged += OnIsVisibleChanged;
        }

        //--------------------------- events from others
        // subscribe to robot changes while loaded
        private void OnLoaded(object sender, RoutedEventArgs e) {
            KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;
            KinematicsManager.Instance.DigitalIOConfigChanged += OnDigitalIOConfigChanged;
            KinematicsManager.Instance.DIOVisibilityChanged += OnDIOVisibilityChanged;
            OnRobotListChanged(); // the robot may have changed while unloaded
        }
        private void OnUnloaded(object sender, RoutedEventArgs e) {
            KinematicsManager.Instance.RobotListChanged -= OnRobotListChanged;
            KinematicsManager.Instance.DigitalIOConfigChanged -= OnDigitalIOConfigChanged;
            KinematicsManager.Instance.DIOVisibilityChanged -= OnDIOVisibilityChanged;
            m_updateAllTimer.Enabled = false;
        }
        // only refresh the i/o states while this control is visible
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            m_updateAllTimer.Enabled = IsVisible;
        }

        // this is callbacks, if a robot is added, we would want to show this control
        private void OnRobotListChanged() {
            UpdateVisibility();
            UpdateAllIOs(); // show/hide IOs on update
        }

        private void OnDigitalIOConfigChanged() {
            UpdateVisibility();
            UpdateAllIOs();
        }

        private void OnDIOVisibilityChanged()
            => UpdateVisibility();


        //--------------------------- timers
        // updates the state of all digital input/outputs and global signals
        private void UpdateAllTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            UpdateAllIOs();
        }

        //--------------------------- methods
        // updates the state of all digital input/outputs and global signals
        private void UpdateAllIOs() {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.Invoke(new System.Action(UpdateAllIOs));
                return;
            }

            UpdateDInStates();
            UpdateDOutStates();
            UpdateGSigStates();
        }

        // updates the state of all digital inputs
        private void UpdateDInStates() {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.Invoke(new System.Action(UpdateDInStates));
                return;
            }

            var kinematicsManager = KinematicsManager.Instance;
            var robot = kinematicsManager.Robot;

            // get the latest DIn states
            var newDInStates = new bool[RobotMaster.DigitalInputCountMax];
            if (robot == null) {
                // keep all states as false
            } else {
                robot.CYVIREL.GetDigitalInputs(ref newDInStates);
            }

            // update the entries to match
            foreach (var dInStateControl in m_digitalInputControls) {
                bool newState = false;
                if ((dInStateControl.ID >= 0) && (dInStateControl.ID < newDInStates.Length)) {
                    newState = newDInStates[dInStateControl.ID];
                }

                // this will trigger the gui update
                dInStateControl.SetState(newState);
            }
        }
        // updates the state of all digital outputs
        private void UpdateDOutStates() {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.Invoke(new System.Action(UpdateDOutStates));
                return;
            }

            var kinematicsManager = KinematicsManager.Instance;
            var robot = kinematicsManager.Robot;

            // get the latest DOut states
            var newDOutStates = new bool[RobotMaster.DigitalOutputCountMax];
            if (robot == null) {
                // keep all states as false
            } else {
                robot.CYVIREL.GetDigitalOutputs(ref newDOutStates);
            }

            // update the entries to match
            foreach (var dOutStateControl in m_digitalOutputControls) {
                bool newState = false;
                if ((dOutStateControl.ID >= 0) && (dOutStateControl.ID < newDOutStates.Length)) {
                    newState = newDOutStates[dOutStateControl.ID];
                }

                // this will trigger the gui update
                dOutStateControl.SetState(newState);
            }
        }
        // updates the state of all global signals
        private void UpdateGSigStates() {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.Invoke(new System.Action(UpdateGSigStates));
                return;
            }

            var kinematicsManager = KinematicsManager.Instance;
            var robot = kinematicsManager.Robot;

            // get the latest GSig states
            var newGSigStates = new bool[RobotMaster.GlobalSignalCountMax];
            if (robot == null) {
                // keep all states as false
            } else {
                robot.CYVIREL.GetGlobalSignals(ref newGSigStates);
            }

            // update the entries to match
            foreach (var GSigStateControl in m_globalSignalControls) {
                bool newState = false;
                if ((GSigStateControl.ID >= 0) && (GSigStateControl.ID < newGSigStates.Length)) {
                    newState = newGSigStates[GSigStateControl.ID];
                }

                // this will trigger the gui update
                GSigStateControl.SetState(newState);
            }
        }

        // create all the child control entries in the list for all types of dio
        // these will initially be set to invisible and enabled later
        private void CreateEntries() {
            for (int i = 0; i < RobotMaster.DigitalInputCountMax; i++) {
                var newEntry = new DIOEntryControl(DIOEntryControl.DIOType.DIn, i);
                newEntry.Visibility = Visibility.Collapsed;
                newEntry.EditNameStarted += OnEditNameStarted;
                DigitalInputsList.Children.Add(newEntry);
                m_digitalInputControls.Add(newEntry);
            }
            for (int i = 0; i < RobotMaster.DigitalOutputCountMax; i++) {
                var newEntry = new DIOEntryControl(DIOEntryControl.DIOType.DOut, i);
                newEntry.Visibility = Visibility.Collapsed;
                newEntry.EditNameStarted += OnEditNameStarted;
                DigitalOutputsList.Children.Add(newEntry);
                m_digitalOutputControls.Add(newEntry);
            }
            for (int i = 0; i < RobotMaster.GlobalSignalCountMax; i++) {
                var newEntry = new DIOEntryControl(DIOEntryControl.DIOType.GSig, i);
                newEntry.Visibility = Visibility.Collapsed;
                newEntry.EditNameStarted += OnEditNameStarted;
                GlobalSignalsList.Children.Add(newEntry);
                m_globalSignalControls.Add(newEntry);
            }
        }

        // updates the visibility of all the widgets based on others states
        private void UpdateVisibility() {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new System.Action(UpdateVisibility));
                return;
            }

            // get the current robot
            var kinematicsManager = KinematicsManager.Instance;
            var robot = kinematicsManager.Robot;


            // get the visibility, which is a bitmask stored as a uint64_t
            // by default we make all widgets visible
            var digitalInVisibility = System.UInt64.MaxValue;
            var digitalOutVisibility = System.UInt64.MaxValue;
            var gsigUpperVisibility = System.UInt64.MaxValue;
            var gsigLowerVisibility = System.UInt64.MaxValue;
            // then we only make some invisible if needed
            if (robot != null) {
                digitalInVisibility = robot.CYVIREL.DigitalInVisibility;
                digitalOutVisibility = robot.CYVIREL.DigitalOutVisibility;
                gsigUpperVisibility = robot.CYVIREL.GsigUpperVisibility;
                gsigLowerVisibility = robot.CYVIREL.GsigLowerVisibility;
            }

            // use it to set the visiblity of each widget
            for (int i = 0; i < m_digitalInputControls.Count; ++i) {
                bool visible = ((digitalInVisibility >> i) & 1) != 0;
                m_digitalInputControls[i].Visibility = ((robot?.HasDigitalInput(i) ?? false) && visible) ? Visibility.Visible : Visibility.Collapsed;
            }
            for (int i = 0; i < m_digitalOutputControls.Count; ++i) {
                bool visible = ((digitalOutVisibility >> i) & 1) != 0;
                m_digitalOutputControls[i].Visibility = ((robot?.HasDigitalOutput(i) ?? false) && visible) ? Visibility.Visible : Visibility.Collapsed;
            }
            for (int i = 0; i < m_globalSignalControls.Count; ++i) {
                // for gsigs, the first 64 entries use the lower bitmask,
                // the following entries use the upper bitmask
                bool visible;
                if (i < 64)
                    visible = ((gsigLowerVisibility >> i) & 1) != 0;
                else
                    visible = ((gsigUpperVisibility >> (i-64)) & 1) != 0;

                m_globalSignalControls[i].Visibility = (robot != null) && visible ? Visibility.Visible : Visibility.Collapsed;
            }

        }

        // helper function for edit name entries
        // if we start editing one of them, we should make all others stop editing
        private void OnEditNameStarted() {
            foreach (var entry in m_digitalInputControls)
                entry.LostEditFocus();
            foreach (var entry in m_digitalOutputControls)
                entry.LostEditFocus();
            foreach (var entry in m_globalSignalControls)
                entry.LostEditFocus();
        }

        //--------------------------- events from gui
        private void bHideDigitalInputs_Click(object sender, RoutedEventArgs e)
            => DigitalInputsList.Visibility = Visibility.Collapsed;

        private void bShowDigitalInputs_Click(object sender, RoutedEventArgs e)
            => DigitalInputsList.Visibility = Visibility.Visible;

        private void bHideDigitalOutputs_Click(object sender, RoutedEventArgs e)
            => DigitalOutputsList.Visibility = Visibility.Collapsed;

        private void bShowDigitalOutputs_Click(object sender, RoutedEventArgs e)
            => DigitalOutputsList.Visibility = Visibility.Visible;

        private void bHideGlobalSignals_Click(object sender, RoutedEventArgs e)
            => GlobalSignalsList.Visibility = Visibility.Collapsed;

        private void bShowGlobalSignals_Click(object sender, RoutedEventArgs e)
            => GlobalSignalsList.Visibility = Visibility.Visible;


        //--------------------------- members
        private readonly List<DIOEntryControl> m_digitalInputControls = new();
        private readonly List<DIOEntryControl> m_digitalOutputControls = new();
        private readonly List<DIOEntryControl> m_globalSignalControls = new();

        private readonly Timer m_updateAllTimer = new();
        private const double UpdateAllTimerPeriodMs = 500;
    }
}
