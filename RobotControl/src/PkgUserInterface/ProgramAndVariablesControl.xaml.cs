/*
 * Keeps two on-screen lists, one of position variables and one of number variables, in step with
 * the active variables the connected robot reports, and turns operator actions into calls on that
 * robot. The constructor subscribes to the kinematics manager's events: a robot-list change
 * discards both lists and rebuilds them, while a variable change compares the filtered active
 * names with the controls already shown, removing stale ones and inserting new ones in sorted
 * place. Each list is held twice, as a name-keyed SortedList and as panel children, and the add,
 * remove and rebuild methods update both together with their event subscriptions. Selection,
 * pending-change and user-variable flags live on the view model in DataContext, which the apply,
 * delete, reset and key handlers read and clear. Work that touches controls is marshalled onto the
 * UI thread through the Dispatcher.
 */
using log4net;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.FooterArea;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RobotControl.PkgUserInterface {
    /// <summary>
    /// Interaction logic for ProgramAndVariablesControl.xaml
    /// </summary>
    public partial class ProgramAndVariablesControl : UserControl {
        /// <summary>
        /// Logger named after this class; it records the variable counts on each rebuild and the
        /// exceptions swallowed while adding a control.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Position variable controls keyed by exact variable name. Each key here has its control
        /// in PositionVariableList.Children and the reverse, so any code that adds or removes one
        /// must do the same to the other, as the add, remove and initialise methods do.
        /// </summary>
        private readonly SortedList<string, PositionVariableControl> m_PositionVariables = new SortedList<string, PositionVariableControl>();
        /// <summary>
        /// Number variable controls keyed by exact name, kept paired with
        /// NumberVariableList.Children under the same rule as the position dictionary.
        /// </summary>
        private readonly SortedList<string, NumberVariableControl> m_NumberVariables = new SortedList<string, NumberVariableControl>();
        /// <summary>
        /// Shared filter whose Show flags are set by the checkboxes; CheckName decides which names
        /// the change handlers keep, IsUserVar drives the reset flag, and CheckEditable decides
        /// whether a clicked control is highlighted.
        /// </summary>
        readonly private VariableNameFilter m_variableNameFilter = new VariableNameFilter();
        
        public ProgramAndVariablesControl() {
            // Must run first: it creates the named panels and buttons and the view model in
            // DataContext, which InitializeVariables below touches and casts.
            InitializeComponent();

            // Monitor changes to robot list so we can update info on connection and disconnect
            KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;
            // These events may be raised off the UI thread; the handlers marshal each add or
            // remove onto the Dispatcher themselves.
            KinematicsManager.Instance.NumberVariablesChanged += OnNumberVariablesChanged;
            KinematicsManager.Instance.PositionVariablesChanged += OnPositionVariablesChanged;

            // Builds the lists for a robot that may already be connected when the control is
            // created; on the UI thread this runs at once.
            InitializeVariables();
        }

        /// <summary>
        /// Syncs by difference rather than rebuilding, so controls for unchanged variables are not
        /// recreated. Example: shown {P1, P2}, filtered active {P2, P3}; P1 is removed, P3 is
        /// added, P2 is left as it is.
        /// </summary>
        private void OnPositionVariablesChanged() {
            // get current active position variables
            var activePositionVariables = KinematicsManager.Instance.Robot?.CYVIREL != null ? 
                KinematicsManager.Instance.Robot.CYVIREL.ActivePositionVariables.Where(name => m_variableNameFilter.CheckName(name)) : new List<string>();
            // Keys are copied with ToArray so removals inside the loop do not alter the collection
            // being enumerated. The Where query above is deferred, so every Contains and foreach
            // re-reads the robot's list through the filter. With no robot or CYVIREL both sets are
            // empty and the pass does nothing.
            var currentVariableControls = KinematicsManager.Instance.Robot?.CYVIREL != null ? m_PositionVariables.Keys.ToArray() : new string[]{};

            // delete removed position variables
            foreach (var variable in currentVariableControls) {
                // A shown name is dropped both when the robot no longer reports it and when the
                // current filter now rejects it.
                if (!activePositionVariables.Contains(variable)) {
                    // CheckAccess is true on the UI thread, so the call is made directly;
                    // elsewhere Dispatcher.Invoke blocks until the UI thread has run the removal,
                    // so the next check sees the updated dictionary.
                    if (Dispatcher.CheckAccess()) {
                        InvokeRemovePositionVariable(variable);
                    } else {
                        Dispatcher.Invoke(() => { InvokeRemovePositionVariable(variable); });
                    }
                }
            }

            // add new position variables
            foreach (var variable in activePositionVariables) {
                // Names already shown are skipped, so their controls keep whatever state they
                // hold.
                if (!m_PositionVariables.ContainsKey(variable)) {
                    if (Dispatcher.CheckAccess()) {
                        InvokeAddPositionVariable(variable);
                    } else {
                        Dispatcher.Invoke(() => { InvokeAddPositionVariable(variable); });
                    }
                }
            }
        }

        /// <summary>
        /// Number-variable counterpart of OnPositionVariablesChanged, with the same deferred filter
        /// query, key snapshot and Dispatcher marshalling.
        /// </summary>
        private void OnNumberVariablesChanged() {
            // get current active number variables
            var activeNumberVariables = KinematicsManager.Instance.Robot?.CYVIREL != null ?
                KinematicsManager.Instance.Robot.CYVIREL.ActiveNumberVariables.Where(name => m_variableNameFilter.CheckName(name)) : new List<string>();
            var currentVariableControls = KinematicsManager.Instance.Robot?.CYVIREL != null ? m_NumberVariables.Keys.ToArray() : new string[]{};

            // delete removed number variables
            foreach (var variable in currentVariableControls) {
                if (!activeNumberVariables.Contains(variable)) {
                    if (Dispatcher.CheckAccess()) {
                        InvokeRemoveNumberVariable(variable);
                    } else {
                        Dispatcher.Invoke(() => { InvokeRemoveNumberVariable(variable); });
                    }
                }
            }

            // add new number variables
            foreach (var variable in activeNumberVariables) {
                if (!m_NumberVariables.ContainsKey(variable)) {
                    if (Dispatcher.CheckAccess()) {
                        InvokeAddNumberVariable(variable);
                    } else {
                        Dispatcher.Invoke(() => { InvokeAddNumberVariable(variable); });
                    }
                }
            }
        }

        /// <summary>
        /// Creates one position control and wires it in. DoNotUpdate is held true while the control
        /// is hooked up and named, then cleared; the control goes into the dictionary and the
        /// sorted panel slot, and OnChange is subscribed last, so nothing it raises during setup
        /// reaches VariableChanged.
        /// </summary>
        private void InvokeAddPositionVariable(String variableName) {
            var robot = KinematicsManager.Instance.Robot;
            if (robot != null) {
                // Every add refreshes the add buttons: with a simulation connected both are
                // disabled and collapsed, otherwise enabled and visible. The same block appears in
                // the number add and in the rebuild.
                if (ConnectionSingleton.Instance.IsSimulation) {
                    bAddPosVariable.IsEnabled = false;
                    bAddNumVariable.IsEnabled = false;
                    bAddNumVariable.Visibility = Visibility.Collapsed;
                    bAddPosVariable.Visibility = Visibility.Collapsed;
                } else {
                    bAddPosVariable.IsEnabled = true;
                    bAddNumVariable.IsEnabled = true;
                    bAddNumVariable.Visibility = Visibility.Visible;
                    bAddPosVariable.Visibility = Visibility.Visible;
                }

                try {
                    // Removing any existing control of this name first keeps the dictionary Add
                    // from throwing on a duplicate key and unhooks the old control, so a repeat
                    // call replaces rather than doubles it.
                    InvokeRemovePositionVariable(variableName);
                    AlphanumericComparer comparer = new AlphanumericComparer(true);

                    var positionVarControl = new PositionVariableControl {
                        DoNotUpdate = true,
                    };

                    positionVarControl.ClickedOn += VariableSelected;

                    positionVarControl.Variable = variableName;
                    positionVarControl.Margin = new Thickness(0f, 2f, 0f, 2f);

                    positionVarControl.DoNotUpdate = false;

                    // put variable in sorted order in map
                    m_PositionVariables.Add(variableName, positionVarControl);

                    // Linear scan for the first position control whose name compares at or above
                    // the new one under the comparer the rebuild sorts with, so incremental
                    // inserts keep the same order. Example: shown A, C and B added gives i = 1,
                    // placing B between them; if none compares higher, i ends at Count and the
                    // control is appended. Children of other types are passed over.
                    var i = 0;
                    for (; i < PositionVariableList.Children.Count; i++) {
                        if (PositionVariableList.Children[i] is PositionVariableControl && comparer.Compare(((PositionVariableControl)PositionVariableList.Children[i]).Variable, variableName) >= 0) {
                            break;
                        }
                    }

                    PositionVariableList.Children.Insert(i, positionVarControl);

                    positionVarControl.OnChange += VariableChanged;

                    // Refreshes the reset-button flag, since the added name may be a user
                    // variable.
                    AreUserVarsDefined();
                } catch (Exception e) {
                    // Errors are logged by message only and not rethrown, so the calling change
                    // handler carries on with the next name.
                    log.ErrorFormat("Exception in ProgramAndVariablesControl: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Number-variable counterpart of InvokeAddPositionVariable: refreshes the add buttons,
        /// replaces any control of the same name, inserts in sorted place and subscribes OnChange
        /// last.
        /// </summary>
        private void InvokeAddNumberVariable(String variableName) {
            var robot = KinematicsManager.Instance.Robot;
            if (robot != null) {
                if (ConnectionSingleton.Instance.IsSimulation) {
                    bAddPosVariable.IsEnabled = false;
                    bAddNumVariable.IsEnabled = false;
                    bAddNumVariable.Visibility = Visibility.Collapsed;
                    bAddPosVariable.Visibility = Visibility.Collapsed;
                } else {
                    bAddPosVariable.IsEnabled = true;
                    bAddNumVariable.IsEnabled = true;
                    bAddNumVariable.Visibility = Visibility.Visible;
                    bAddPosVariable.Visibility = Visibility.Visible;
                }

                try {
                    InvokeRemoveNumberVariable(variableName);
                    AlphanumericComparer comparer = new AlphanumericComparer(true);

                    var numberVarControl = new NumberVariableControl {
                        DoNotUpdate = true
                    };

                    numberVarControl.ClickedOn += VariableSelected;

                    numberVarControl.Variable = variableName;
                    numberVarControl.Margin = new Thickness(0, 2, 0, 2);

                    numberVarControl.DoNotUpdate = false;

                    // put variable in sorted order in map
                    m_NumberVariables.Add(variableName, numberVarControl);

                    // find index in list to insert
                    var i = 0;
                    // Same insertion scan as for positions: stop at the first number control whose
                    // name compares at or above the new one, else append.
                    for (; i < NumberVariableList.Children.Count; i++) {
                        if (NumberVariableList.Children[i] is NumberVariableControl && comparer.Compare(((NumberVariableControl)NumberVariableList.Children[i]).Variable, variableName) >= 0) {
                            break;
                        }
                    }

                    NumberVariableList.Children.Insert(i, numberVarControl);

                    numberVarControl.OnChange += VariableChanged;

                    AreUserVarsDefined();
                } catch (Exception e) {
                    log.ErrorFormat("Exception in ProgramAndVariablesControl: {0}", e.Message);

                }
            }
        }

        /// <summary>
        /// Tears down one number control: this panel's
        /// ClickedOn and OnChange are unsubscribed before it leaves the dictionary and the panel,
        /// so a removed control can no longer change selection or the pending-change flag. Unknown
        /// names are a no-op.
        /// </summary>
        private void InvokeRemoveNumberVariable(String variableName) {
            // remove number variable
            if (m_NumberVariables.ContainsKey(variableName)) {
                var variableControl = m_NumberVariables[variableName];
                variableControl.ClickedOn -= VariableSelected;
                variableControl.OnChange -= VariableChanged;
                m_NumberVariables.Remove(variableName);
                NumberVariableList.Children.Remove(variableControl);

                AreUserVarsDefined();
            }
        }
        /// <summary>
        /// Position counterpart of InvokeRemoveNumberVariable, with the same teardown order and
        /// no-op for unknown names.
        /// </summary>
        private void InvokeRemovePositionVariable(String variableName) {
            // remove position variable
            if (m_PositionVariables.ContainsKey(variableName)) {
                var variableControl = m_PositionVariables[variableName];
                variableControl.ClickedOn -= VariableSelected;
                variableControl.OnChange -= VariableChanged;
                m_PositionVariables.Remove(variableName);
                PositionVariableList.Children.Remove(variableControl);

                AreUserVarsDefined();
            }
        }

        /**
         * Check whether user vars are defined
         */

        private void AreUserVarsDefined() {
            // Checks the robot's full active lists, not the filtered ones shown, so the reset flag
            // stays true while user variables exist even if the filter hides them. With no robot
            // it is false.
            bool r = false;
            var robot = KinematicsManager.Instance.Robot;
            if (robot != null) {
                var posVars = robot.CYVIREL.ActivePositionVariables;
                var numVars = robot.CYVIREL.ActiveNumberVariables;
                r = posVars.Any(s => VariableNameFilter.IsUserVar(s)) || numVars.Any(s => VariableNameFilter.IsUserVar(s));
            }

            // DataContext is the view model created in the XAML; its UserVarsDefined is bound to
            // the reset button's IsEnabled. Any other DataContext type makes this cast throw
            // InvalidCastException.
            var viewmodel = ((ProgramAndVariablesControl_ViewModel)DataContext);
            viewmodel.UserVarsDefined = r;
        }

        /** 
         * Will be invoked when the robot list is changed
         */

        private void OnRobotListChanged() {
            // A connect or disconnect discards every control and rebuilds from the current robot,
            // with marshalling to the UI thread handled by InitializeVariables.
            InitializeVariables();
        }

        /**
         * Initialize the variable list. Will be invoked when program and variables panel is selected
         */

        private void InvokeInitializeVariables() {
            // Same simulation rule for the add buttons as in the add methods, applied here even
            // when no robot is connected.
            if (ConnectionSingleton.Instance.IsSimulation) {
                bAddPosVariable.IsEnabled = false;
                bAddNumVariable.IsEnabled = false;
                bAddNumVariable.Visibility = Visibility.Collapsed;
                bAddPosVariable.Visibility = Visibility.Collapsed;
            } else {
                bAddPosVariable.IsEnabled = true;
                bAddNumVariable.IsEnabled = true;
                bAddNumVariable.Visibility = Visibility.Visible;
                bAddPosVariable.Visibility = Visibility.Visible;
            }

            // Panel and dictionary are cleared together, so the paired state starts empty; the
            // removed controls drop their robot subscriptions when they unload.
            PositionVariableList.Children.Clear();
            m_PositionVariables.Clear();

            NumberVariableList.Children.Clear();
            m_NumberVariables.Clear();

            // Create controls for all position and number variables
            var robot = KinematicsManager.Instance.Robot;
            // With no robot both lists are left empty.
            if (robot != null) {
                var posVariables = robot.CYVIREL.ActivePositionVariables;
                var numVariables = robot.CYVIREL.ActiveNumberVariables;

                // Count() enumerates each active list once just for this log line.
                log.InfoFormat("Initialize Variable List: ActivePosVars: {0}, ActiveNumVars: {1}", posVariables.Count(), numVariables.Count());

                // Sorting with the comparer the incremental inserts use lets controls simply be
                // appended in order. This pass applies the same name filter as the change
                // handlers, so hidden variables stay hidden.
                foreach (string activePositionName in posVariables.Where(name => m_variableNameFilter.CheckName(name)).OrderBy(v => v, new AlphanumericComparer(true))) {
                    var positionVarControl = new PositionVariableControl {
                        DoNotUpdate = true
                    };

                    positionVarControl.ClickedOn += VariableSelected;

                    positionVarControl.Variable = activePositionName;
                    positionVarControl.Margin = new Thickness(0, 2, 0, 2);

                    positionVarControl.DoNotUpdate = false;

                    // put variable in sorted order in map
                    m_PositionVariables.Add(activePositionName, positionVarControl);
                    PositionVariableList.Children.Add(positionVarControl);

                    positionVarControl.OnChange += VariableChanged;
                }

                // Number variables are built the same way: sorted, appended, and OnChange
                // subscribed after DoNotUpdate is cleared.
                foreach (string activeNumberName in numVariables.Where(name => m_variableNameFilter.CheckName(name)).OrderBy(v => v, new AlphanumericComparer(true))) {
                    var numberVarControl = new NumberVariableControl {
                        DoNotUpdate = true
                    };


                    numberVarControl.ClickedOn += VariableSelected; ;

                    numberVarControl.Variable = activeNumberName;
                    numberVarControl.Margin = new Thickness(0, 2, 0, 2);

                    numberVarControl.DoNotUpdate = false;


                    // put variable in sorted order in map
                    m_NumberVariables.Add(activeNumberName, numberVarControl);
                    NumberVariableList.Children.Add(numberVarControl);

                    numberVarControl.OnChange += VariableChanged;
                }

                // One reset-flag refresh after both lists are built, rather than one per control.
                AreUserVarsDefined();
            }
        }
        private delegate void VariableInvoker(String variableName);

        /**
         * Start invokation of InvokeInitializeVariables on UI thread
         */

        private void InitializeVariables() {
            // BeginInvoke queues the rebuild, so a caller on another thread returns before it
            // runs; this differs from the blocking Dispatcher.Invoke in the change handlers.
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new Action(InvokeInitializeVariables));
            } else {
                InvokeInitializeVariables();
            }
        }

        /// <summary>
        /// Each filter checkbox sets one filter flag and reruns both change handlers, which drop
        /// newly hidden controls and add newly shown ones without a full rebuild.
        /// </summary>
        private void cbFilterSystemVariables_Checked(object sender, RoutedEventArgs e) {
            m_variableNameFilter.ShowSystemVariables = true;
            OnNumberVariablesChanged();
            OnPositionVariablesChanged();
        }

        private void cbFilterSystemVariables_Unchecked(object sender, RoutedEventArgs e) {
            m_variableNameFilter.ShowSystemVariables = false;
            OnNumberVariablesChanged();
            OnPositionVariablesChanged();
        }

        private void cbFilterUserFrameVariables_Checked(object sender, RoutedEventArgs e) {
            m_variableNameFilter.ShowUserFrameVariables = true;
            OnNumberVariablesChanged();
            OnPositionVariablesChanged();
        }

        private void cbFilterUserFrameVariables_Unchecked(object sender, RoutedEventArgs e) {
            m_variableNameFilter.ShowUserFrameVariables = false;
            OnNumberVariablesChanged();
            OnPositionVariablesChanged();
        }

        private void cbFilterModbusVariables_Checked(object sender, RoutedEventArgs e) {
            m_variableNameFilter.ShowModbusVariables = true;
            OnNumberVariablesChanged();
            OnPositionVariablesChanged();
        }

        private void cbFilterModbusVariables_Unchecked(object sender, RoutedEventArgs e) {
            m_variableNameFilter.ShowModbusVariables = false;
            OnNumberVariablesChanged();
            OnPositionVariablesChanged();
        }

        private void cbFilterUserDefinedVariables_Checked(object sender, RoutedEventArgs e) {
            m_variableNameFilter.ShowUserDefinedVariables = true;
            OnNumberVariablesChanged();
            OnPositionVariablesChanged();
        }

        private void cbFilterUserDefinedVariables_Unchecked(object sender, RoutedEventArgs e) {
            // Hiding user-defined variables also clears the selection, so Apply, Delete and the
            // key shortcuts no longer act on a variable that may be leaving the list.
            m_variableNameFilter.ShowUserDefinedVariables = false;
            ((ProgramAndVariablesControl_ViewModel)this.DataContext).SelectedVariable = "";
            OnNumberVariablesChanged();
            OnPositionVariablesChanged();
        }

        /**
        * Will be invoked when user clicks on an Add Variable button in footer control for position or number variables
        */

        private void bAddVariable_Clicked(object sender, RoutedEventArgs e) {
            // The clicked button's x:Name from the XAML picks the variable type; any other sender
            // leaves it empty and nothing is sent. No control is added here; the list changes
            // through the change events.
            RobotMaster robot = KinematicsManager.Instance.Robot;
            Button button = (Button)sender;

            string variableType = "";

            switch(button.Name) {
                case "bAddNumVariable":
                    variableType = "Number";
                    break;
                case "bAddPosVariable":
                    variableType = "Position";
                    break;
            }

            if(robot != null && !string.IsNullOrEmpty(variableType)) {
                robot.CYVIREL.CreateNewPersistentVariable(variableType);
            }
        }

        /**
         * Will be invoked when the user clicks on Reset Variable button in footer control for user variables
         */

        private void bResetVariables_Clicked(object sender, RoutedEventArgs e) {
            // Asks the robot to reset user variables and clears the selection; the list itself
            // changes through the change events.
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null) {
                robot.CYVIREL.ResetUserVariables();
                ((ProgramAndVariablesControl_ViewModel)this.DataContext).SelectedVariable = "";
            }
        }

        /**
         * Invoked when values in variable controls may have been changed
         */

        private void VariableChanged(bool changeValid) {
            ((ProgramAndVariablesControl_ViewModel)this.DataContext).Changed = changeValid;
        }

        /**
         * Invoked when user selects variable
         */

        private void VariableSelected(string varName) {
            // Each click resets Changed, so a pending edit flag from the previously selected
            // variable cannot enable Apply for the new one.
            ProgramAndVariablesControl_ViewModel programAndVariablesControlVM = (ProgramAndVariablesControl_ViewModel)DataContext;
            programAndVariablesControlVM.Changed = false;

            programAndVariablesControlVM.SelectedVariable = varName;

            // mark all the variable controls except the one with matching name unselected
            foreach (var variableControl in m_NumberVariables.Values) {
                // Both lists are scanned because the name may be in either. The matching control
                // is highlighted only when the filter says it is editable; a non-editable one
                // stays as it was while SelectedVariable still holds its name. Every other control
                // is unselected.
                if (variableControl.Variable == programAndVariablesControlVM.SelectedVariable) {
                    if (VariableNameFilter.CheckEditable(varName)) {
                        variableControl.Select();
                    }
                } else {
                    variableControl.Unselect();
                }
            }

            foreach (var variableControl in m_PositionVariables.Values) {
                if (variableControl.Variable == programAndVariablesControlVM.SelectedVariable) {
                    if (VariableNameFilter.CheckEditable(varName)) {
                        variableControl.Select();
                    }
                } else {
                    variableControl.Unselect();
                }
            }
        }

        /**
         * Will be invoked when the user clicks button to delete selected variable from the list of user variables
         */

        private void bDeleteSelectedVariable_Clicked(object sender, RoutedEventArgs e) {
            DeleteSelectedVariable();
        }

        /// <summary>
        /// Deletes the selected variable under its original name: when OldName is set, an unapplied
        /// rename is pending and the robot call uses OldName. Example: VariableName speed2 with
        /// OldName speed sends DeletePersistentVariable("speed"). The number list is checked first,
        /// so a name in both lists resolves to the number variable.
        /// </summary>
        private void DeleteSelectedVariable() {
            RobotMaster robot = KinematicsManager.Instance.Robot;

            if (robot != null) {
                ProgramAndVariablesControl_ViewModel viewModel = (ProgramAndVariablesControl_ViewModel)DataContext;

                string origName = "";

                if (m_NumberVariables.ContainsKey(viewModel.SelectedVariable)) {
                    NumberVariableControl_ViewModel numberViewModel = ((NumberVariableControl_ViewModel)m_NumberVariables[viewModel.SelectedVariable].DataContext);

                    origName = string.IsNullOrEmpty(numberViewModel.OldName) ? numberViewModel.VariableName : numberViewModel.OldName;
                } else if (m_PositionVariables.ContainsKey(viewModel.SelectedVariable)) {
                    PositionVariableControl_ViewModel positionViewModel = ((PositionVariableControl_ViewModel)m_PositionVariables[viewModel.SelectedVariable].DataContext);

                    origName = string.IsNullOrEmpty(positionViewModel.OldName) ? positionViewModel.VariableName : positionViewModel.OldName;
                }

                // An empty result means the selection matched no control, and no delete is sent.
                if (!string.IsNullOrEmpty(origName)) {
                    robot.CYVIREL.DeletePersistentVariable(origName);
                }

                // The selection is cleared whether or not a delete was sent; the control goes away
                // later through the change events.
                viewModel.SelectedVariable = "";
            }
        }

        /**
         * Will check if a variable already has that name
         */

        private bool IsNameTaken(string varName) {
            // Exact, case-sensitive match against the robot's full active lists, hidden variables
            // included; with no robot it reports false.
            RobotMaster robot = KinematicsManager.Instance.Robot;

            bool r = false;

            if (robot != null) {
                var posVar = robot.CYVIREL.ActivePositionVariables;
                var numVar = robot.CYVIREL.ActiveNumberVariables;

                r = posVar.Any(s => s.Equals(varName)) || numVar.Any(s => s.Equals(varName));
            }

            return r;
        }

        /**
         * Will be invoked when the user presses a key while the control has keyboard focus
         */

        private void ProgramAndVariableControl_KeyPressed(object sender, KeyEventArgs e) {
            // The UserControl is Focusable and wired to KeyDown in the XAML. Return applies only
            // with a selection and Changed set, matching the Apply button's binding; Delete needs
            // only a selection. The two checks are independent.
            ProgramAndVariablesControl_ViewModel viewModel = (ProgramAndVariablesControl_ViewModel)DataContext;

            // Return key applies changes
            if (e.Key == Key.Return && !string.IsNullOrEmpty(viewModel.SelectedVariable) && viewModel.Changed) {
                InvokeApplyChanges();
            }

            // Delete key deletes selected variable
            if (e.Key == Key.Delete && !string.IsNullOrEmpty(viewModel.SelectedVariable)) {
                DeleteSelectedVariable();
            }
        }

        /**
         * Will be invoked when user clicks the Apply Changes button
         */

        private void bApplyChanges_Clicked(object sender, RoutedEventArgs e) {
            InvokeApplyChanges();
        }

        /**
         * Applies the changes of the selected variable
         */

        private void InvokeApplyChanges() {
            // Writes the edited value under the original name first, then renames if one is
            // pending. newName is set only when OldName is, meaning the name was edited. Example:
            // OldName speed, VariableName speed2, Value 5 sends ChangeNumVariable("speed", 5),
            // then ChangeVariableName("speed", "speed2") if the name is free and confirmed. With
            // no rename, origName is VariableName and only the value is written.
            RobotMaster robot = KinematicsManager.Instance.Robot;

            if (robot != null) {
                ProgramAndVariablesControl_ViewModel viewModel = (ProgramAndVariablesControl_ViewModel)DataContext;

                string origName = "";
                string newName = "";

                if (m_NumberVariables.ContainsKey(viewModel.SelectedVariable)) {
                    NumberVariableControl_ViewModel numberViewModel = ((NumberVariableControl_ViewModel)m_NumberVariables[viewModel.SelectedVariable].DataContext);

                    origName = string.IsNullOrEmpty(numberViewModel.OldName) ? numberViewModel.VariableName : numberViewModel.OldName;
                    robot.CYVIREL.ChangeNumVariable(origName, numberViewModel.Value);
                    newName = string.IsNullOrEmpty(numberViewModel.OldName) ? "" : numberViewModel.VariableName;

                    // The edited control is unselected once its value is sent.
                    m_NumberVariables[viewModel.SelectedVariable].Unselect();
                } else if (m_PositionVariables.ContainsKey(viewModel.SelectedVariable)) {
                    PositionVariableControl_ViewModel positionViewModel = ((PositionVariableControl_ViewModel)m_PositionVariables[viewModel.SelectedVariable].DataContext);

                    origName = string.IsNullOrEmpty(positionViewModel.OldName) ? positionViewModel.VariableName : positionViewModel.OldName;
                    robot.CYVIREL.ChangePositionVariable(origName, positionViewModel.VariableValues.GetValues());
                    newName = string.IsNullOrEmpty(positionViewModel.OldName) ? "" : positionViewModel.VariableName;

                    m_PositionVariables[viewModel.SelectedVariable].Unselect();
                }

                if (!string.IsNullOrEmpty(newName)) {
                    // A taken name shows a warning and skips the rename; the value write above has
                    // already gone out.
                    if (!IsNameTaken(newName)) {
                        bool confirmNameChange = false;

                        // Names starting with "unnamedvariable" are renamed without asking; any
                        // other rename needs a Yes in the confirmation dialog.
                        if (origName.StartsWith("unnamedvariable")) {
                            confirmNameChange = true;
                        } else if (MainWindow.ShowYesNoMessage(App.LoadString("ProgramAndVariableControl_ConfirmNameChange", origName, newName),
                            App.LoadString("ProgramAndVariableControl_ConfirmNameChangeTitle")) == MessageBoxResult.Yes) {
                            confirmNameChange = true;
                        }

                        if (confirmNameChange) {
                            robot.CYVIREL.ChangeVariableName(origName, newName);
                        }
                    } else {
                        MainWindow.ShowWarningMessage(App.LoadString("ProgramVariableControl_NameTakenWarning", origName, newName), "Warning");
                    }
                }

                // After any outcome the selection and the pending-change flag are cleared, which
                // disables Apply through its binding.
                viewModel.SelectedVariable = "";
                viewModel.Changed = false;
            }
        }
    }
}
