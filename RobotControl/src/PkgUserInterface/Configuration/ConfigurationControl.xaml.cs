/*
 * Hosts every configuration page as a tab and coordinates loading, change detection and applying
 * across them. The constructor sorts the tabs by header, records each page that implements
 * IConfigurationSection under its header, and subscribes to kinematics-manager events. Becoming
 * visible starts a background reload of all pages, and being hidden asks whether to apply pending
 * changes. Apply pushes only changed pages and gathers their restart flags into one set of
 * messages. Save applies, then writes the project file and the local start-up settings, and both
 * buttons first require a passive CYVIREL connection to be activated.
 */
using log4net;
using RobotControl.DataTypes;
using static RobotControl.Hardware.LorviRel;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Configuration.Interfaces.Apps;
using RobotControl.PkgUserInterface.Configuration.Interfaces.Gamepad;
using RobotControl.PkgUserInterface.Configuration.Project;
using RobotControl.PkgUserInterface.Configuration.Robot;
using RobotControl.PkgUserInterface.Message;
using RobotControl.Scene;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration
{
    /// <summary>
    /// Interaction logic for ConfigurationControl.xaml
    /// </summary>
    public partial class ConfigurationControl : UserControl
    {
        /// <summary>Determines sections with a corresponding configuration page</summary>
        public enum Section
        {
            /// <summary>
            /// Enum order does not decide tab order, because tabs are sorted by header text in
            /// SortTabs. ShowSection maps each value to its tab, for example General to TabProject,
            /// whose header is "General".
            /// </summary>
            Apps,
            Brake,
            Cameras,
            ControlInterfaces,
            Cloud,
            ExternalAxes,
            Gamepad,
            Gantry,
            General,
            InputsOutputs,
            MobilePlatform,
            Network,
            PLCInterface,
            Program,
            Referencing,
            Tool,
            UserFrames,
            UserInterface,
            VirtualBox
        };

        #region Fields

        /// <summary>
        /// Maps each tab header to its page and is filled once in the constructor. ResetAsync and
        /// ResetInitializedAll use it, whereas IsAnyChanged and Apply walk TabCtrl.Items directly.
        /// Both reach the same pages, since only tabs whose content implements
        /// IConfigurationSection are added here.
        /// </summary>
        private readonly Dictionary<string, IConfigurationSection> m_configSections = new Dictionary<string, IConfigurationSection>();
        /// <summary>
        /// One logger shared by all instances, named after the declaring type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region Construction and Initializing

        public ConfigurationControl()
        {
            InitializeComponent();

            // Must run after InitializeComponent, since it removes and re-adds the named TabItems.
            // It also selects the first sorted tab.
            SortTabs();

            foreach (var i in TabCtrl.Items)
            {
                if (i is TabItem item)
                {
                    // Tabs whose content does not implement IConfigurationSection are skipped and
                    // take no part in reset, change checks or apply.
                    if (item.Content is IConfigurationSection config)
                    {
                        string? header = item.Header as string;
                        // Dictionary.Add throws if two tabs share a header. It also throws if a
                        // header is not a string, because the key would then be null.
                        m_configSections.Add(header, config);
                    }
                }
            }

            KinematicsManager.Instance.RobotListChanged += OnRobotChanged;
            KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
            IsVisibleChanged += OnIsVisibleChanged;

            // SortTabs already selected index 0, so this moves the selection only when that first
            // tab is disabled.
            ShowFirstEnabledTab(true);
        }
        #endregion

        #region Event Handling

        /// <summary>
        /// Handles when this control becomes visible or is hidden
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                //control is displayed
                //every time the user is entering the configuration, the settings are reread from the core controller
                //so that any changes outside RobotControl (e.g. interpolator level) are not overwritten accidentally.
                _ = ResetAsync();
            }
            else
            {
                //control is being hidden
                // Check if there were any changes from the last configuration in effect or loaded.
                // If so, ask the user if the changes shall be applied.
                SaveIfChanged();
            }
        }

        /// <summary>
        /// Checks if any tabs have changed/unsaved settings. In that case, queries the user if the changes shall be applied to the core controller
        /// </summary>
        public void SaveIfChanged()
        {
            // The comma list is used only for the debug log. For example, changes on the Brake and
            // Tool pages give "Brake, Tool".
            if (IsAnyChanged(out string changedTabs))
            {
                log.DebugFormat("Changed configuration sections: {0}", changedTabs);
                // Apply runs only on an explicit Yes.
                if (MessageDialog.ShowQuestion(App.LoadString("ConfigCtrl_ApplyOnHideQuestion")).Result == MessageDialog.ButtonResult.Yes)
                {
                    Apply();
                }
            }
        }

        /// <summary>
        /// Called when robot instances are changed in Kinematics manager
        /// </summary>
        private void OnRobotChanged()
        {
            // BeginInvoke queues the visibility change onto the UI thread and returns at once, so
            // the handler can be raised from any thread. The Apply button is shown only when this
            // program started the core controller.
            Dispatcher.BeginInvoke(() =>
            {
                ButtonApply.Visibility = ConnectionSingleton.Instance.IsCoreStartedByUs ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private void OnConnectionChanged(bool isConnected)
        {
            if (!isConnected) //reconnected events not required
            {
                // Clearing the pages' initialized state runs on a thread-pool task, and the
                // handler does not wait for it. No settings are read here.
                Task.Factory.StartNew(ResetInitializedAll); //re-read configuration with next visibility change/core connection change
            }
        }

        /// <summary>Sorts the tabs alphabetically</summary>
        private void SortTabs()
        {
            // Keys are headers compared with AlphanumericComparer. SortedList.Add throws if two
            // headers compare equal, and a non-string header is stored under the empty string.
            SortedList<string, TabItem> tabs = new SortedList<string, TabItem>(new AlphanumericComparer(true));

            //cache all the tabs sorted by header
            foreach (var i in TabCtrl.Items)
            {
                if (i is TabItem item)
                {
                    tabs.Add(item.Header as string ?? string.Empty, item);
                }
            }

            //go through the sorted tabs and add all tabs back to the control in that order
            TabCtrl.Items.Clear();

            // Re-adding in key order fixes the display order. It also fixes the order of the
            // changed-tabs list and which tab counts as first enabled.
            foreach (KeyValuePair<string, TabItem> item in tabs)
            {
                TabCtrl.Items.Add(item.Value);
            }

            if (TabCtrl.Items.Count > 0)
            {
                TabCtrl.SelectedIndex = 0;
            }
        }

        public void ShowSection(Section section)
        {
            switch (section)
            {
                case Section.Apps:
                    TabApps.IsSelected = true;
                    break;
                case Section.Brake:
                    TabBrake.IsSelected = true;
                    break;
                case Section.ControlInterfaces:
                    TabControlInterfaces.IsSelected = true;
                    break;
                case Section.Cameras:
                    TabCameras.IsSelected = true;
                    break;
                case Section.Cloud:
                    TabCloud.IsSelected = true;
                    break;
                case Section.ExternalAxes:
                    TabExternalAxes.IsSelected = true;
                    break;
                case Section.Gamepad:
                    TabGamepad.IsSelected = true;
                    break;
                case Section.Gantry:
                    TabGantry.IsSelected = true;
                    break;
                case Section.General:
                    TabProject.IsSelected = true;
                    break;
                case Section.InputsOutputs:
                    TabInputOutput.IsSelected = true;
                    break;
                case Section.MobilePlatform:
                    TabMobilePlatform.IsSelected = true;
                    break;
                case Section.Network:
                    TabNetwork.IsSelected = true;
                    break;
                case Section.PLCInterface:
                    TabPLCInterface.IsSelected = true;
                    break;
                case Section.Program:
                    TabProgram.IsSelected = true;
                    break;
                case Section.Referencing:
                    TabReferencing.IsSelected = true;
                    break;
                case Section.Tool:
                    TabTool.IsSelected = true;
                    break;
                case Section.UserFrames:
                    TabUserFrames.IsSelected = true;
                    break;
                case Section.UserInterface:
                    TabUserInterface.IsSelected = true;
                    break;
                case Section.VirtualBox:
                    TabVirtualBox.IsSelected = true;
                    break;
            }
        }
        #endregion

        #region Reset
        /// <summary>
        /// Resets the complete control asynchronously
        /// </summary>
        /// <returns></returns>
        private Task ResetAsync()
        {
            // The whole reload runs on a thread-pool task. Callers discard the returned task, so
            // failures surface only through the dialog and the log below.
            return Task.Factory.StartNew(() =>
            {
                Dictionary<string, Task> tasks = new Dictionary<string, Task>();

                try
                {
                    foreach (KeyValuePair<string, IConfigurationSection> panel in m_configSections)
                    {
                        // Pages that return null or an already completed task are not waited for.
                        // If InitAsync itself throws, the loop stops and later pages are not
                        // started in this pass.
                        Task t = panel.Value.InitAsync();
                        if (t != null && !t.IsCompleted)
                        {
                            tasks.Add(panel.Key, t);
                        }
                    }

                    // WaitAll blocks this worker until every pending page finishes. If any page
                    // fails, it throws an AggregateException after all have completed, and only
                    // the first inner message is reported.
                    Task.WaitAll(tasks.Values.ToArray());
                }
                catch (AggregateException ae)
                {
                    MessageDialog.ShowError(App.LoadString("ConfigCtrl_CouldNotLoad", ae.InnerException?.Message ?? ""));
                    log.ErrorFormat("Could not reset configuration: {0}", ae.InnerException?.Message ?? "");
                }
                catch (Exception e)
                {
                    MessageDialog.ShowError(App.LoadString("ConfigCtrl_CouldNotLoad", e.Message!));
                    log.ErrorFormat("Could not reset configuration: {0}", e.Message!);
                }
            });
        }

        /// <summary>Is any tab in the configuration window changed since last applied?</summary>
        /// <param name="changedTabs">Comma separated list of the changed tabs</param>
        /// <returns>true if any tab is changed, false if all configuration in settings and GUI are the same</returns>
        private bool IsAnyChanged(out string changedTabs)
        {
            // Walks tabs in display order, so names come out sorted. With Brake and Tool changed,
            // the result is true and "Brake, Tool". With no changed page, the result is false and
            // the string stays empty.
            changedTabs = "";
            bool changed = false;

            foreach (var i in TabCtrl.Items)
            {
                if (i is TabItem item)
                {
                    if (item.Content is IConfigurationSection config && config.IsChanged())
                    {
                        if (changed)
                        {
                            changedTabs += ", ";
                        }
                        changedTabs += item.Header.ToString();
                        changed = true;
                    }
                }
            }
            return changed;
        }

        /// <summary>Resets all pages</summary>
        private void ResetInitializedAll()
        {
            // Only clears each page's initialized state. Reading the settings again is left to the
            // next InitAsync call.
            foreach (KeyValuePair<string, IConfigurationSection> config in m_configSections)
            {
                config.Value.ResetInitialized();
            }
        }
        #endregion

        #region Save and Apply

        private void Apply()
        {
            // Shared with every changed page through ref, so one page asking for a restart is
            // enough to show the message, unless a later page writes false.
            bool restartNeededCore = false;
            bool restartNeededGUI = false;
            bool configChanged = false;

            foreach (var i in TabCtrl.Items)
            {
                if (i is TabItem item)
                {
                    // Unchanged pages are not applied at all.
                    if (item.Content is IConfigurationSection config && config.IsChanged())
                    {
                        configChanged = true;
                        config.Apply(ref restartNeededCore, ref restartNeededGUI);
                    }
                }
            }

            // Core and GUI restart notices are independent, so both dialogs can appear one after
            // the other.
            if (restartNeededCore)
            {
                MessageDialog.ShowInfo(App.LoadString("ConfigCtrl_RestartRequiredCore"), App.LoadString("ConfigCtrl_RestartRequiredTitle"));
            }

            if (restartNeededGUI)
            {
                MessageDialog.ShowInfo(App.LoadString("ConfigCtrl_RestartRequiredGUI", App.LoadString("SWNameShort")), App.LoadString("ConfigCtrl_RestartRequiredTitle"));
            }

            // With no restart needed, any changed page gives the applied message. With nothing
            // changed, the no-changes message appears unless CfgApps.AppIsChanged is set, in which
            // case no message is shown.
            if (!restartNeededCore && !restartNeededGUI)
            {
                if (configChanged)
                {
                    MessageDialog.ShowInfo(App.LoadString("ConfigCtrl_ConfigApplied"), App.LoadString("ConfigCtrl_ConfigAppliedTitle"));
                }
                else if (!CfgApps.AppIsChanged)
                {
                    MessageDialog.ShowInfo(App.LoadString("ConfigCtrl_ConfigAppliedNoChanges"), App.LoadString("ConfigCtrl_ConfigAppliedTitle"));
                }
            }

            // The redraw is scheduled in every case, even when nothing was applied.
            SceneManager.Instance.ScheduleRedraw();
        }

        /// <summary>
        /// Applies to the controller first, then writes the project file, passing null to
        /// SaveProject.
        /// </summary>
        private void Save()
        {
            //Apply to controller
            Apply();

            //save to file
            MainWindow.Instance.MainCtrl.Backstage.SaveProject(null);
        }

        /// <summary>
        /// Writes the start-up configuration held by Blackboard, separately from the project file.
        /// </summary>
        private void SaveLocalConfig()
        {
            //save local configuration
            Blackboard.Instance.StartUpConfiguration.Write();
        }

        #endregion

        #region UI events

        /// <summary>
        /// Starts the same background reload as showing the control, without checking for unapplied
        /// changes first.
        /// </summary>
        private void ButtonReset_Click(object sender, RoutedEventArgs e)
        {
            //Reset all pages
            _ = ResetAsync();
        }

        private void ButtonApply_Click(object sender, RoutedEventArgs e)
        {
            // Stops here when the user declines CYVIREL activation or activation does not succeed.
            if (!HandleCYVIRELPassive())
            {
                return;
            }

            Apply();
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            if (!HandleCYVIRELPassive())
            {
                return;
            }

            // The project file is written only when this program started the core. Otherwise
            // changes are only applied, while local start-up settings are written either way.
            if (ConnectionSingleton.Instance.IsCoreStartedByUs)
            {
                Save();
            }
            else
            {
                Apply();
            }

            SaveLocalConfig();
        }

        private bool HandleCYVIRELPassive()
        {
            // If the robot or its CYVIREL client is null, the property pattern fails and the method
            // returns true. The same happens for a CYVIREL that is active or not connected.
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot is { CYVIREL.IsConnected: true, CYVIREL.IsConnectionActive: false })
            {
                if (MessageDialog.ShowQuestion(App.LoadString("ConfigCtrl_CYVIRELPassiveQuestion"), App.LoadString("ConfigCtrl_ApplyingTitle")).Result == MessageDialog.ButtonResult.Yes)
                {
                    //try to activate
                    robot.CYVIREL.SendSetActive(true);

                    // Polls every 50 ms for up to 5 s, about 100 checks, on the calling thread.
                    // For the buttons, that is the UI thread.
                    DateTime start = DateTime.Now;
                    while (!robot.CYVIREL.IsConnectionActive && DateTime.Now - start < TimeSpan.FromSeconds(5))
                    {
                        Thread.Sleep(50);
                    }

                    if (!robot.CYVIREL.IsConnectionActive)
                    {
                        MessageDialog.ShowError(App.LoadString("ConfigCtrl_CYVIRELPassiveCouldNotActivate"), App.LoadString("ConfigCtrl_ApplyingTitle"), false);
                    }
                    // Returns the state at the end of the wait, so an activation arriving after
                    // the 5 s limit still counts as failure here.
                    return robot.CYVIREL.IsConnectionActive;
                }
                else
                {
                    //cancel applying
                    return false;
                }
            }

            return true;
        }
        #endregion

        #region Visibility of tabs
        /// <summary>Event handler for when a tab is being enabled/disabled</summary>
        private void TabIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>Checks if the selected tab is disabled and if yes, selects the first enabled tab instead</summary>
        /// <param name="ifSelectedTabIsDisabled">If true, it will perform checking and changing. If false, it will select
        /// the first tab always (even if being enabled), e.g. required after changing the project</param>
        private void ShowFirstEnabledTab(bool ifSelectedTabIsDisabled)
        {
            // Invoke is synchronous, so a call from another thread returns only after the
            // selection has been made on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ShowFirstEnabledTab(ifSelectedTabIsDisabled));
                return;
            }

            // With true, an enabled selected tab is kept. A missing or disabled selection falls
            // through to the loop below.
            if (ifSelectedTabIsDisabled)
            {
                if (TabCtrl.SelectedItem is TabItem selectedTab && selectedTab.IsEnabled)
                {
                    return;
                }
            }

            // Picks the first enabled tab in sorted order. If every tab is disabled, the selection
            // stays as it was.
            foreach (var i in TabCtrl.Items)
            {
                if (i is TabItem item && item.IsEnabled)
                {
                    item.IsSelected = true;
                    break;
                }
            }
        }
        #endregion
    }
}
