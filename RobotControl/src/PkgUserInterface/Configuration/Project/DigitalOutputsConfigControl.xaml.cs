/*
 * Shows one row for each digital output the connected robot has, with its name and its reset and
 * error target states, lets the DataGrid edit those rows, and writes them back to the controller.
 * InitAsync clears everything, fetches the default states on a worker thread, then on the UI
 * thread builds the rows in m_data and a separate copy in m_originalData as the baseline.
 * IsChanged compares the two lists position by position. Apply packs the rows into full-length
 * arrays indexed by output number and sends them. m_dataLock guards both lists, and SetModuleCount
 * rebuilds the visible rows when the module count changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;

namespace RobotControl.PkgUserInterface.Configuration.Project
{
    public partial class DigitalOutputsConfigControl : UserControl, IConfigurationSection
    {
        private static readonly log4net.ILog log
            = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// True once data has been loaded from the controller, and the control stays disabled until
        /// then. The setter does nothing when the value is unchanged, and it posts the IsEnabled
        /// update to the UI thread when called from another thread.
        /// </summary>
        public bool IsConfigInitialized
        {
            get => m_isConfigInitialized;
            protected set
            {
                if (m_isConfigInitialized != value)
                {
                    m_isConfigInitialized = value;
                    if (!Dispatcher.CheckAccess())
                        Dispatcher.BeginInvoke((Action) (() => IsEnabled = m_isConfigInitialized));
                    else
                        IsEnabled = m_isConfigInitialized;
                }
            }
        }
        private bool m_isConfigInitialized;

        /// <summary>
        /// Runs synchronously on the UI thread, because m_data is bound to the grid, so a caller on
        /// another thread waits until both lists are empty.
        /// </summary>
        public void ResetInitialized()
        {
            if (!Dispatcher.CheckAccess())
                Dispatcher.Invoke(new Action(ResetInitialized));
            else
            {
                // The write lock keeps IsChanged and Apply from seeing the lists half cleared.
                m_dataLock.EnterWriteLock();
                try
                {
                    IsConfigInitialized = false;
                    m_data.Clear();
                    m_originalData.Clear();
                }
                finally
                {
                    m_dataLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Rows bound to the grid and edited in place by the user.
        /// </summary>
        private readonly ObservableCollection<DigitalOutputConfig> m_data = new ObservableCollection<DigitalOutputConfig>();
        /// <summary>
        /// Separate copies of the rows as last loaded or applied, compared index by index with
        /// m_data.
        /// </summary>
        private readonly List<DigitalOutputConfig> m_originalData = new List<DigitalOutputConfig>();
        private readonly ReaderWriterLockSlim m_dataLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Controller defaults indexed by zero-based output number; SetModuleCount also reads them
        /// for outputs that appear later.
        /// </summary>
        private DOutTargetState[] m_resetStates;
        private DOutTargetState[] m_errorStates;

        public DigitalOutputsConfigControl()
        {
            InitializeComponent();
            IsEnabled = false;
            // Both combo columns share these three labels, and rows map them back to states by
            // exact string match.
            var comboItems = new List<string>
            {
                DigitalOutputConfig.StateToUIString(DOutTargetState.NO_CHANGE),
                DigitalOutputConfig.StateToUIString(DOutTargetState.FALSE),
                DigitalOutputConfig.StateToUIString(DOutTargetState.TRUE)
            };
            colResetState.ItemsSource = comboItems;
            colErrorState.ItemsSource = comboItems;
            Table.ItemsSource = m_data;
        }
        /// <summary>
        /// Returns a task that does the controller round trip off the UI thread; with no connected
        /// robot it returns at once and the control stays disabled.
        /// </summary>
        public Task InitAsync()
        {
            ResetInitialized();
            
            return Task.Factory.StartNew(() =>
            {
                var robot = KinematicsManager.Instance.Robot;
                if (robot?.IsConnected != true) return;

                try
                {
                    var doutGetDefaultsTask = robot?.CYVIREL.GetDOutDefaultsAsync(TimeSpan.FromSeconds(5));
                    doutGetDefaultsTask.Wait();
                    // Only a null result returns quietly here, because a fault or cancellation
                    // makes Wait throw, which lands in the catch below.
                    if (doutGetDefaultsTask.IsFaulted || doutGetDefaultsTask.IsCanceled || doutGetDefaultsTask.Result == null)
                        return;
                    m_resetStates = doutGetDefaultsTask.Result.Item1;
                    m_errorStates = doutGetDefaultsTask.Result.Item2;
                    
                    // Rows are built on the UI thread because m_data is the grid's ItemsSource,
                    // and Invoke waits so that exceptions reach the catch below.
                    Dispatcher.Invoke(() =>
                    {
                        m_dataLock.EnterWriteLock();
                        try
                        {
                            int cnt = robot.CYVIREL.DigitalIOModules.Count;
                            // Index i becomes the one-based Number i + 1, shown as "DOut1" for i =
                            // 0, and only outputs the robot reports for the current module count
                            // get a row.
                            for (int i = 0; i < RobotMaster.DigitalOutputCountMax; i++)
                            {
                                if (!robot.HasDigitalOutput(i, cnt)) continue;
                                
                                var config = new DigitalOutputConfig(
                                    i + 1,
                                    robot.GetDigitalOutputName(i, false),
                                    m_resetStates[i],
                                    m_errorStates[i]
                                );
                                
                                m_data.Add(config);
                                // The baseline gets its own copy so that editing the row does not
                                // also change it.
                                m_originalData.Add(new DigitalOutputConfig(config));
                            }
                            
                            IsConfigInitialized = true;
                        }
                        finally
                        {
                            m_dataLock.ExitWriteLock();
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Any failure, including one rethrown by Wait, is logged and shown in an error
                    // dialog, and the control stays disabled.
                    string desc = App.LoadString("DIOConfigCtrl_GetTargetStatesFailed", ex.Message);
                    log.Error(desc);
                    MessageDialog.ShowError(desc, null, true, MessageDialog.Buttons.OK, true);
                }       
            });
        }

        /// <summary>
        /// Rebuilds the rows for module count cnt. Rows that still exist are reused by output
        /// index, so unapplied edits survive, and outputs that newly appear get the controller
        /// defaults. m_originalData is left alone, so IsChanged reports a change whenever the row
        /// count or numbering differs from the baseline.
        /// </summary>
        public void SetModuleCount(int cnt)
        {
            var robot = KinematicsManager.Instance.Robot;
            if (robot == null) return;

            // The key is the zero-based index, Number minus one, so it matches the loop variable i
            // below.
            var oldData = new Dictionary<int, DigitalOutputConfig>();
            foreach (var entry in m_data) 
                oldData.Add(entry.Number - 1, entry);
            
            m_data.Clear();
            for (int i = 0; i < RobotMaster.DigitalOutputCountMax; i++)
            {
                if (!robot.HasDigitalOutput(i, cnt)) continue;
                
                if (oldData.ContainsKey(i))
                {
                    m_data.Add(oldData[i]);
                }
                else
                {
                    var newEntry = new DigitalOutputConfig(
                        i + 1, robot.GetDigitalOutputName(i, false),
                        m_resetStates[i], m_errorStates[i]);
                    m_data.Add(newEntry);
                }
            }
        }

        /// <summary>
        /// Returns false before loading. A different count, a different Number at any position, or
        /// any field difference found by Equals counts as a change; for example, renaming DOut3
        /// makes m_data[2].Name differ from m_originalData[2].Name, so the result is true.
        /// </summary>
        public bool IsChanged()
        {
            if (!IsConfigInitialized) return false;

            m_dataLock.EnterReadLock();
            try
            {
                if (m_data.Count != m_originalData.Count) return true;
                for (int i = 0; i < m_data.Count; i++)
                {
                    if (m_data[i].Number != m_originalData[i].Number)
                        return true;
                    if (!m_data[i].Equals(m_originalData[i]))
                        return true;
                }
            }
            finally
            {
                m_dataLock.ExitReadLock();
            }

            return false;
        }

        /// <summary>
        /// Does nothing before loading or when not connected, and never sets the restart flags.
        /// Otherwise it sends every row to the controller and makes the rows the new baseline.
        /// </summary>
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            var robot = KinematicsManager.Instance.Robot;
            if (!IsConfigInitialized || robot?.IsConnected != true) return;

            var names = new List<string>();
            var resetStates = new List<DOutTargetState>();
            var errorStates = new List<DOutTargetState>();

            m_dataLock.EnterWriteLock();
            try
            {
                // Each array always has DigitalOutputCountMax entries, with position i holding
                // output i + 1. Outputs without a row get an empty name and NO_CHANGE; for
                // example, if only DOut1 and DOut2 exist, every entry from index 2 onward is ""
                // and NO_CHANGE.
                for (int i = 0; i < RobotMaster.DigitalOutputCountMax; i++)
                {
                    var found = m_data.Where(x => x.Number == (i + 1));
                    if (found.Any())
                    {
                        var config = found.First();
                        names.Add(config.Name);
                        resetStates.Add(config.ResetState);
                        errorStates.Add(config.ErrorState);
                    }
                    else
                    {
                        names.Add("");
                        resetStates.Add(DOutTargetState.NO_CHANGE);
                        errorStates.Add(DOutTargetState.NO_CHANGE);
                    }
                }
                
                // The baseline is rebuilt from every row under the same lock that guards the rows.
                m_originalData.Clear();
                foreach (var entry in m_data)
                    m_originalData.Add(new DigitalOutputConfig(entry));
            }
            finally
            {
                m_dataLock.ExitWriteLock();
            }

            var namesArray = names.ToArray();
            // Updates the robot's own name table as well as sending the names to the controller.
            robot.SetDigitalOutputNames(namesArray);
            
            robot.CYVIREL.SetOutputNames(namesArray);
            robot.CYVIREL.SetDIODefaultStates(
                resetStates.ToArray(),
                errorStates.ToArray());
        }
        
        /// <summary>
        /// One grid row: the string properties adapt the enum states to the combo columns, and
        /// IEditableObject lets the grid roll back an edit to a row.
        /// </summary>
        public class DigitalOutputConfig : System.ComponentModel.IEditableObject, IEquatable<DigitalOutputConfig>
        {
            public int Number { get; set; }

            public string NumberStr
            {
                get => "DOut" + Number;
                // Writes are ignored, and the column is read-only as well.
                set { /* ignore */ }
            }

            public string Name { get; set; }

            public DOutTargetState ResetState { get; set; }

            public DOutTargetState ErrorState { get; set; }
            
            public string ResetStateStr
            {
                get => StateToUIString(ResetState);
                set => ResetState = StateFromUIString(value);
            }
            
            public string ErrorStateStr
            {
                get => StateToUIString(ErrorState);
                set => ErrorState = StateFromUIString(value);
            }

            public DigitalOutputConfig(int number, string name, DOutTargetState resetState, DOutTargetState errorState)
            {
                Number = number;
                Name = name;
                ResetState = resetState;
                ErrorState = errorState;
            }

            public DigitalOutputConfig(DigitalOutputConfig other)
            {
                Number = other.Number;
                Name = other.Name;
                ResetState = other.ResetState;
                ErrorState = other.ErrorState;
            }

            /// <summary>
            /// Each label is loaded once into a static cache; any value other than TRUE or FALSE
            /// gets the no-change label.
            /// </summary>
            public static string StateToUIString(DOutTargetState state)
            {
                switch (state)
                {
                    case DOutTargetState.TRUE:
                        StateTrueStr ??= App.LoadString("DOutConfigCtrl_StateTrue");
                        return StateTrueStr;
                    case DOutTargetState.FALSE:
                        StateFalseStr ??= App.LoadString("DOutConfigCtrl_StateFalse");
                        return StateFalseStr;
                    case DOutTargetState.NO_CHANGE:
                    default:
                        StateNoChangeStr ??= App.LoadString("DOutConfigCtrl_StateNoChange");
                        return StateNoChangeStr;
                }
            }
            
            /// <summary>
            /// Maps a label back to a state by exact match, so it depends on the grid handing back
            /// the labels StateToUIString produced; any other string, including null, becomes
            /// NO_CHANGE.
            /// </summary>
            public static DOutTargetState StateFromUIString(string str)
            {
                StateTrueStr ??= App.LoadString("DOutConfigCtrl_StateTrue");
                StateFalseStr ??= App.LoadString("DOutConfigCtrl_StateFalse");
            
                if (str == StateTrueStr)
                    return DOutTargetState.TRUE; 
                if (str == StateFalseStr)
                    return DOutTargetState.FALSE;

                return DOutTargetState.NO_CHANGE;
            }
            #region IEditableObject
            
            private int m_numberBackup;
            private string m_nameBackup;
            private DOutTargetState m_resetStateBackup;
            private DOutTargetState m_errorStateBackup;
            private bool m_editStarted;

            /// <summary>
            /// Snapshot taken when the grid starts editing this row.
            /// </summary>
            public void BeginEdit()
            {
                m_numberBackup = Number;
                m_nameBackup = Name;
                m_resetStateBackup = ResetState;
                m_errorStateBackup = ErrorState;
                m_editStarted = true;
            }

            public void EndEdit()
            {
                m_editStarted = false;
            }
            
            /// <summary>
            /// Restores the snapshot only if BeginEdit ran after the last EndEdit; otherwise the
            /// row is left as it is.
            /// </summary>
            public void CancelEdit()
            {
                if (!m_editStarted) return;
                Number = m_numberBackup;
                Name = m_nameBackup;
                ResetState = m_resetStateBackup;
                ErrorState = m_errorStateBackup;
            }
            #endregion
            
            /// <summary>
            /// Compares all four fields and is used by IsChanged against the baseline copy.
            /// </summary>
            public bool Equals(DigitalOutputConfig other)
            {
                return Number == other.Number 
                    && Name == other.Name 
                    && ResetState == other.ResetState
                    && ErrorState == other.ErrorState;
            }
            
            /// <summary>
            /// Label cache shared by all rows and filled on first use.
            /// </summary>
            private static string StateNoChangeStr;
            private static string StateTrueStr;
            private static string StateFalseStr;
        }
    }
}
