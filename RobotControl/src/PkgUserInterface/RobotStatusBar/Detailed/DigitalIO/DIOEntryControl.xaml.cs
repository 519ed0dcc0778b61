using RobotControl.DataTypes;
using RobotControl.Kinematic;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RobotControl.PkgUserInterface.RobotStatusBar.Detailed.DigitalIO
{
    /// <summary>
    /// Interaction logic for DIOEntryControl.xaml
    /// </summary>
    ///
    public partial class DIOEntryControl : UserControl
    {

        //--------------------------- enums
        public enum DIOType {
            DIn = 0,
            DOut = 1,
            GSig = 2,
        };

        //--------------------------- properties
        public DIOType Type {
            get { return m_type; }
            set {
                if (m_type != value) {
                    m_type = value;
                    UpdateName();
                }
            }
        }
        public int ID {
            get { return m_id; }
            set {
                if (m_id != value) {
                    m_id = value;
                    UpdateID();
                    UpdateName();
                }
            }
        }
        private DIOType m_type = DIOType.GSig;
        private int m_id;

        //--------------------------- ctor() among others
        public DIOEntryControl() {
            // must call this first or we see a runtime error regarding a nullref to 
            // RobotControl.PkgUserInterface.RobotStatusBar.Detailed.DigitalIO.DIOEntryControl.cbState
            //  which is infact not null, its just not initialised yet
            InitializeComponent();

            // call when/if we have robot(s)
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            UpdateID();
            UpdateName();
        }
        public DIOEntryControl(DIOType type, int id) {
            m_type = type;
            m_id = id;

            // must call this first or we see a runtime error regarding a nullref to 
            // RobotControl.PkgUserInterface.RobotStatusBar.Detailed.DigitalIO.DIOEntryControl.cbState
            //  which is infact not null, its just not initialised yet
            InitializeComponent();

            // call when/if we have robot(s)
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            UpdateID();
            UpdateName();
        }

        //--------------------------- events from others
        private void OnLoaded(object sender, RoutedEventArgs e) {
            KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;
            KinematicsManager.Instance.DigitalIOConfigChanged += OnDigitalIOConfigChanged;
            KinematicsManager.Instance.CYVIRELIsActiveChanged += OnCYVIRELIsActiveChanged;
            OnRobotListChanged(); // the robot may have changed while unloaded
        }

        private void OnUnloaded(object sender, RoutedEventArgs e) {
            KinematicsManager.Instance.RobotListChanged -= OnRobotListChanged;
            KinematicsManager.Instance.DigitalIOConfigChanged -= OnDigitalIOConfigChanged;
            KinematicsManager.Instance.CYVIRELIsActiveChanged -= OnCYVIRELIsActiveChanged;
        }

        private void OnRobotListChanged() {
            UpdateID();
            UpdateName();
            UpdateEditable();
        }
        private void OnDigitalIOConfigChanged() {
            UpdateID();
            UpdateName();
        }
        private void OnCYVIRELIsActiveChanged(bool value) {
            UpdateEditable();
        }

        //--------------------------- events from widgets
        // when we checked the state and we triggered a change in the underlying viewmodel
        // we dont want to communicate it back to the robot
        // the state is probably up to date with it
        private bool isSettingStateFromBackend = false;

        // called when we want to update the state of the dio to some value (from the backend)
        public void SetState(bool state) {
            isSettingStateFromBackend = true;
            try {
                DIOEntryControl_ViewModel vm = (DIOEntryControl_ViewModel)DataContext;
                vm.State = state;
            } finally {
                isSettingStateFromBackend = false;
            }
        }

        //--------------------------- methods
        // updates the id from any changes in the robot or our ctor id value
        private void UpdateID() {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new System.Action(UpdateID));
                return;
            }

            var vm = DataContext as DIOEntryControl_ViewModel;
            if (vm != null) {
                vm.ID = (this.ID+1).ToString(); // NOTE : the index is offset to show 1-based indexes
            }
        }
        // updates the name from any changes in the robot or our ctor type and id values
        private void UpdateName() {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new System.Action(UpdateName));
                return;
            }

            var vm = DataContext as DIOEntryControl_ViewModel;
            if (vm != null) {
                var kinematicsManager = KinematicsManager.Instance;
                var robot = kinematicsManager.Robot;
                if (robot != null) {
                    // get the names of the inputs, in case there are different user names
                    string name;
                    string fullname;
                    switch (Type) {
                        case DIOType.DIn:
                            name = robot.GetDigitalInputName(ID, false);
                            fullname = robot.GetDigitalInputName(ID, true);
                            break;
                        case DIOType.DOut:
                            name = robot.GetDigitalOutputName(ID, false);
                            fullname = robot.GetDigitalOutputName(ID, true);
                            break;
                        case DIOType.GSig:
                            name = robot.GetGlobalSignalName(ID, false);
                            fullname = robot.GetGlobalSignalName(ID, true);
                            break;
                        default:
                            name = fullname = "";
                            break;
                    }

                    // get the display/overlayed name, i.e. names in parentheses
                    string overlayedName = fullname;
                    if (overlayedName != name) {
                        overlayedName = name + " (" + overlayedName + ")";
                        tbID.FontWeight = FontWeights.Bold;
                        tbName.FontWeight = FontWeights.Bold;
                    } else {
                        tbID.FontWeight = FontWeights.Normal;
                        tbName.FontWeight = FontWeights.Normal;
                    }

                    // commit the changes
                    vm.Name = name;
                    vm.NameOverlayed = overlayedName;
                }
            }
        }
        // update whether the value and/or name of the din/dout entries is allowed to be edited
        private void UpdateEditable() {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new System.Action(UpdateEditable));
                return;
            }

            var vm = DataContext as DIOEntryControl_ViewModel;
            if (vm != null) {
                var robot = KinematicsManager.Instance.Robot;
                var connActive = (robot?.IsConnected == true) && (robot?.CYVIREL.IsConnectionActive == true);
                vm.IsValueEditable = connActive && ((Type != DIOType.DIn) || (robot?.IsSimulation == true));
                vm.IsNameEditable = connActive;
            }
        }

        //--------------------------- events from widgets - name edit
        private void tbName_MouseEnter(object sender, MouseEventArgs e) {
            DIOEntryControl_ViewModel vm = (DIOEntryControl_ViewModel)DataContext;
            vm.EditableSymbolVisibility = vm.IsNameEditable && vm.IsCYVIRELActive ? Visibility.Visible : Visibility.Hidden;
        }
        private void tbName_MouseLeave(object sender, MouseEventArgs e) {
            DIOEntryControl_ViewModel vm = (DIOEntryControl_ViewModel)DataContext;
            vm.EditableSymbolVisibility = Visibility.Hidden;
        }

        public delegate void BasicEvent();
        public event BasicEvent EditNameStarted;

        private void tbName_MouseDown(object sender, MouseButtonEventArgs e) {
            DIOEntryControl_ViewModel vm = (DIOEntryControl_ViewModel)DataContext;
            if (vm.IsNameEditable && vm.IsCYVIRELActive) {
                // tell all entries to stop editing
                EditNameStarted?.Invoke();

                // show the edit box
                vm.NameTextVisibility = Visibility.Collapsed;
                vm.NameEditVisibility = Visibility.Visible;
                Dispatcher.BeginInvoke(new System.Action(() => {
                    // grab focus to the edit box
                    FocusManager.SetFocusedElement(this, tbNameEdit);
                    Keyboard.Focus(tbNameEdit);
                    tbNameEdit.SelectionStart = tbNameEdit.Text.Length;
                }));
            }
        }

        private void tbNameEdit_KeyDown(object sender, KeyEventArgs e) {
            // commit entry of values and close the edit box
            if (e.Key == Key.Return) {
                SaveName();
                return;
            }

            // discard changes and close the edit box
            if (e.Key == Key.Escape) {
                StopEditName();
                return;
            }
        }
        // accept the changes made and close the edit box
        private void SaveName() {
            DIOEntryControl_ViewModel vm = (DIOEntryControl_ViewModel)DataContext;
            vm.NameEditVisibility = Visibility.Hidden;
            vm.NameTextVisibility = Visibility.Visible;
            FocusManager.SetFocusedElement(this, tbName); // also unfocuses the text box

            // get the values and members we wanted to edit
            var robot = RobotControl.Kinematic.KinematicsManager.Instance.Robot;
            if (robot != null) {
                switch (Type) {
                    default:
                        return;
                    case DIOType.DIn: {
                        bool isEdited = false;
                        string[] values = new string[RobotMaster.DigitalInputCountMax];
                        for (int i = 0; i < values.Length; ++i) {
                            values[i] = robot.GetDigitalInputName(i, false);
                            if (i == ID) {
                                if (values[i] == vm.Name)
                                    break; // no change 
                                else {
                                    // marked for an edit
                                    isEdited = true;
                                    values[i] = vm.Name;
                                }
                            }
                        }
                        if (isEdited) {
                            robot.SetDigitalInputNames(values);
                            robot.CYVIREL.SetInputNames(values);
                        }
                        return; }

                    case DIOType.DOut: {
                        bool isEdited = false;
                        string[] values = new string[RobotMaster.DigitalOutputCountMax];
                        for (int i = 0; i < values.Length; ++i) {
                            values[i] = robot.GetDigitalOutputName(i, false);
                            if (i == ID) {
                                if (values[i] == vm.Name)
                                    break; // no change 
                                else {
                                    // marked for an edit
                                    isEdited = true;
                                    values[i] = vm.Name;
                                }
                            }
                        }
                        if (isEdited) {
                            robot.SetDigitalOutputNames(values);
                            robot.CYVIREL.SetOutputNames(values);
                        }
                        return; }

                    case DIOType.GSig: {
                        bool isEdited = false;
                        List<string> values = new List<string>();
                        for (int i = 0; i < RobotMaster.GlobalSignalCountMax; ++i) {
                            var value = robot.GetGlobalSignalName(i, false);
                            if (i == ID) {
                                if (value == vm.Name)
                                    break; // no change 
                                else {
                                    // marked for an edit
                                    isEdited = true;
                                    value = vm.Name;
                                }
                            }
                            values.Add(value);
                        }
                        if (isEdited) {
                            robot.SetGlobalSignalNames(values);
                            robot.CYVIREL.SetGlobalSignalNames(values);
                        }
                        break; }
                }
            }

        }
        private void StopEditName() {
            // close the edit box
            DIOEntryControl_ViewModel vm = (DIOEntryControl_ViewModel)DataContext;
            vm.NameEditVisibility = Visibility.Hidden;
            vm.NameTextVisibility = Visibility.Visible;
            FocusManager.SetFocusedElement(this, tbName); // also unfocuses the text box

            // reset the name back to what we think it should be
            UpdateName();
        }

        // if we lose focus, we should mimic pressing the return key, which will save changes and release the current edit
        public void LostEditFocus() {
            // only the entry currently being edited has its edit box visible
            if (((DIOEntryControl_ViewModel)DataContext).NameEditVisibility == Visibility.Visible) {
                SaveName();
            }
        }

        //--------------------------- events from widgets - value edit
        private void cbState_Changed(object sender, RoutedEventArgs e) {
            // where state is reported/set back to us, we dont want to report that back to the robot
            if (isSettingStateFromBackend)
                return;

            // poll the data bindings and send it to the robot as a new command
            DIOEntryControl_ViewModel vm = (DIOEntryControl_ViewModel)DataContext;
            var robot = KinematicsManager.Instance.Robot;
            if (robot != null) {
                switch (Type) {
                    default:
                        return;
                    case DIOType.DIn:
                        robot.SetDigitalInputState(ID, vm.State);
                        break;
                    case DIOType.DOut:
                        robot.SetDigitalOutputState(ID, vm.State);
                        break;
                    case DIOType.GSig:
                        robot.SetGlobalSignalState(ID, vm.State);
                        break;
                }
            }
        }
    }
}
