/*
 * Lets the user view and edit amplifier parameter sets for every axis of the current robot, moving
 * them between the connected hardware, backup files and a stack of per-axis editor controls.
 * Loading from axes or from a file ends in SetParameters, which rebuilds the stack and labels each
 * set by matching its CAN id to the robot's axes. Writing to axes or to a file goes the other way
 * through GetParameters, which reads the sets back out of the editors in display order. The number
 * of editors in the stack decides which buttons are enabled, so every path that changes it ends by
 * calling UpdateEnabledButtons. The filter combo box drives UpdateVisibility, which applies Basic,
 * Advanced or All to each editor and saves the choice in the startup configuration.
 */
using log4net;
using Microsoft.Win32;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Hardware.AmpParameter;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.FirmwareParameter
{
    /// <summary>
    /// Interaktionslogik für FirmwareParameterConfigControl.xaml
    /// </summary>
    public partial class FirmwareParameterConfigControl : UserControl
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The open and save dialogs both start in this folder. It begins at the backup directory
        /// and then follows the folder of the last file the user confirmed in either dialog, for as
        /// long as this control instance lives.
        /// </summary>
        private string m_lastSelectedDirectory = PathSingleton.Instance.FirmwareParameterBackupDir;

        public FirmwareParameterConfigControl()
        {
            this.InitializeComponent();
            // The singleton events are subscribed in OnLoaded and unsubscribed in OnUnloaded, not
            // here. A control removed from the visual tree is then not kept alive by
            // KinematicsManager, and repeated Loaded and Unloaded pairs never stack duplicate
            // handlers.
            this.Loaded += this.OnLoaded;
            this.Unloaded += new RoutedEventHandler(this.OnUnloaded);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.RobotListChanged += this.OnRobotListChanged;
            KinematicsManager.Instance.ConnectionChanged += this.OnConnectionChanged;
            KinematicsManager.Instance.CYVIRELIsActiveChanged += this.OnCYVIRELIsActiveChanged;

            // Restores the saved filter, and any mode other than Advanced or All falls back to
            // Basic. Selecting an item raises SelectionChanged, which runs UpdateVisibility and
            // writes the same mode back to the startup configuration.
            switch (Blackboard.Instance.StartUpConfiguration.FirmwareParameterFilter)
            {
                case StartUpConfiguration.FirmwareParameterFilterMode.Advanced:
                    cbiFilterAdvanced.IsSelected = true;
                    break;
                case StartUpConfiguration.FirmwareParameterFilterMode.All:
                    cbiFilterAll.IsSelected = true;
                    break;
                default:
                    cbiFilterBasic.IsSelected = true;
                    break;
            }

            // Connection events fire only on a change, so the buttons are set here to match the
            // state that already exists when the control appears.
            this.UpdateEnabledButtons();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.RobotListChanged -= this.OnRobotListChanged;
            KinematicsManager.Instance.ConnectionChanged -= this.OnConnectionChanged;
            KinematicsManager.Instance.CYVIRELIsActiveChanged -= this.OnCYVIRELIsActiveChanged;
        }

        /// <summary>
        /// This handler and the two below ignore their arguments and recompute the button states
        /// from the current KinematicsManager.Instance.Robot.
        /// </summary>
        private void OnRobotListChanged()
        {
            this.UpdateEnabledButtons();
        }

        private void OnConnectionChanged(bool isConnected)
        {
            this.UpdateEnabledButtons();
        }

        private void OnCYVIRELIsActiveChanged(bool value)
        {
            this.UpdateEnabledButtons();
        }

        private void UpdateEnabledButtons()
        {
            // When this is called from a thread other than the dispatcher's, the call is queued
            // asynchronously on the control's dispatcher and this invocation returns. The button
            // properties are therefore only ever touched on the UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(this.UpdateEnabledButtons));
                return;
            }

            RobotMaster robotKinematic = KinematicsManager.Instance.Robot;
            // True only when a robot exists, is connected, has an active CYVIREL connection and is not
            // a simulation. A null robot makes each ?. comparison false instead of throwing.
            bool using_hardware = robotKinematic?.IsConnected == true && robotKinematic?.CYVIREL.IsConnectionActive == true && robotKinematic?.IsSimulation == false;

            // The stack holds one editor per parameter set, so any child means there is something
            // to write or clear. Loading from axes needs only live hardware, while writing to axes
            // needs live hardware and at least one editor.
            bool has_parameters = this.spParameters.Children.Count > 0;

            this.bLoadFromAxes.IsEnabled = using_hardware;
            this.bWriteToAxes.IsEnabled = using_hardware && has_parameters;
            this.bWriteToFile.IsEnabled = has_parameters;
            this.bClear.IsEnabled = has_parameters;
        }

        private void bLoadFromAxes_Click(object sender, RoutedEventArgs e)
        {
            // Clearing first means that a read which throws or reports failure leaves an empty
            // list, not the values that were shown before.
            this.Clear();

            RobotMaster robotKinematic = KinematicsManager.Instance.Robot;

            if (robotKinematic?.IsConnected == true)
            {
                string success;
                AmpParameterSet[] parameterSets;
                try
                {
                    // Fills parameterSets through the out argument and returns a status text,
                    // which is checked below.
                    success = robotKinematic.CYVIREL.GetFirmwareParameters("", false, out parameterSets);
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Failed to get firmware parameters from hardware: {0}", ex.Message);
                    MessageDialog.ShowError(App.LoadString("FWParamConf_ReadFromHWFailed", ex.Message));
                    return;
                }

                // Only the exact text "ERROR" counts as failure, and then the list stays empty
                // with no message. Any other status shows the returned sets.
                if (success != "ERROR")
                {
                    this.SetParameters(parameterSets);
                }
            }
        }

        private void bWriteToAxes_Click(object sender, RoutedEventArgs e)
        {
            AmpParameterSet[] parameterSets;

            try
            {
                // Reading the sets back from the editors has its own try, so a failure here is
                // reported as a UI read error, separate from the hardware write errors below.
                parameterSets = this.GetParameters();
                if (parameterSets.Count() == 0)
                {
                    // Nothing to write
                    return;
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Failed to get firmware parameters from UI: {0}", ex.Message);
                MessageDialog.ShowError(App.LoadString("FWParamConf_ReadFromUIFailed", ex.Message));
                return;
            }

            try
            {
                RobotMaster robotKinematic = KinematicsManager.Instance.Robot;
                // If the robot is missing or disconnected at the time of the click, nothing is
                // written and no message is shown. The status text returned by
                // SetFirmwareParameters is discarded, so only exceptions reach the user.
                if (robotKinematic?.IsConnected == true)
                {
                    string ignored;
                    robotKinematic.CYVIREL.SetFirmwareParameters(parameterSets, out ignored);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Failed to write firmware parameters to hardware: {0}", ex.Message);
                MessageDialog.ShowError(App.LoadString("FWParamConf_WriteToHWFailed", ex.Message));
            }
        }

        private void bLoadFromFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = App.LoadString("AmpConfigFilesFilter");
            dlg.InitialDirectory = this.m_lastSelectedDirectory;

            if (dlg.ShowDialog() == true)
            {
                string file_name = dlg.FileName;
                // Remembered so that the next open or save dialog starts in this folder.
                this.m_lastSelectedDirectory = Path.GetDirectoryName(file_name);

                // The sets read from the file replace whatever the stack showed and are labelled
                // against the axes of the robot that is currently present.
                AmpParameterSet[] parameterSets = ParameterInterface.ReadFromFile(file_name);

                this.SetParameters(parameterSets);
                this.UpdateEnabledButtons();
            }
        }

        private void bWriteToFile_Click(object sender, RoutedEventArgs e)
        {
            // The sets are collected before the dialog is shown, so with an empty stack no dialog
            // opens at all.
            AmpParameterSet[] parameterSets = this.GetParameters();
            if (parameterSets.Count() == 0)
            {
                // Nothing to write
                return;
            }

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = App.LoadString("AmpConfigFilesFilter");
            dlg.InitialDirectory = this.m_lastSelectedDirectory;

            if (dlg.ShowDialog() == true)
            {
                string file_name = dlg.FileName;
                this.m_lastSelectedDirectory = Path.GetDirectoryName(file_name);

                ParameterInterface.WriteToFile(ref file_name, parameterSets, useGenericFileNaming: false);

                this.UpdateEnabledButtons();
            }
        }

        private void bClear_Click(object sender, RoutedEventArgs e)
        {
            this.Clear();
        }

        private void Clear()
        {
            // Removing the editors discards any unsaved edits. The button refresh then disables
            // Write and Clear, because the child count is now zero.
            this.spParameters.Children.Clear();
            this.UpdateEnabledButtons();
        }

        private void SetParameters(AmpParameterSet[] parameterSets)
        {
            // The stack is emptied first, so calling SetParameters twice never duplicates editors.
            this.Clear();

            // Build Lookup of Axis descriptions
            Dictionary<int, Tuple<string, string, double, double, double>> axisDescriptions = new Dictionary<int, Tuple<string, string, double, double, double>>();
            {
                // Maps each axis's MessageID to its label, unit, gear scale, current scale and
                // current offset, stored as Tuple Item1 to Item5. With no robot the map stays
                // empty and every set is shown under its hexadecimal id.
                RobotMaster robot_kin = KinematicsManager.Instance.Robot;
                if (robot_kin != null)
                {
                    // Robot axes get the labels A1, A2 and so on in list order, with joint unit i.
                    // Their scale values come from KinematicInfo at the same index and stay 0 when
                    // that list is shorter than the axis list.
                    AxisModule[] axes = robot_kin.CYVIREL.RobotAxes.ToArray();
                    for (int i = 0; i < axes.Count(); ++i)
                    {
                        try
                        {
                            string description = string.Format("A{0}", i + 1);
                            string unit = UnitsProvider.Instance.JointUnits(i);
                            double gearScale = 0;
                            double currentScale = 0;
                            double currentOffset = 0.0;

                            if (robot_kin.KinematicInfo.RobotAxes.Count > i)
                            {
                                gearScale = robot_kin.KinematicInfo.RobotAxes[i].GearScale;
                                currentScale = robot_kin.KinematicInfo.RobotAxes[i].CurrentScale;
                                currentOffset = robot_kin.KinematicInfo.RobotAxes[i].CurrentOffset;
                            }

                            // Dictionary.Add throws on a MessageID that is already mapped. The
                            // catch below swallows that and any other failure for this axis, so
                            // the first axis with a given id keeps the entry and a failed axis
                            // falls back to the hex label.
                            axisDescriptions.Add(axes[i].MessageID, new Tuple<string, string, double, double, double>(description, unit, gearScale, currentScale, currentOffset));
                        }
                        catch (Exception) { /* nop */ }
                    }

                    AxisModule[] ext_axes = robot_kin.CYVIREL.ExternalAxes.ToArray();
                    for (int i = 0; i < ext_axes.Count(); ++i)
                    {
                        try
                        {
                            string description = string.Format("E{0}", i + 1);
                            // External axis i asks for joint unit i + 6, so E1 uses index 6 and E2
                            // uses index 7.
                            string unit = UnitsProvider.Instance.JointUnits(i + 6);
                            double gearScale = 0;
                            double currentScale = 0;
                            double currentOffset = 0.0;

                            if (robot_kin.KinematicInfo.ExternalAxes.Count > i)
                            {
                                gearScale = robot_kin.KinematicInfo.ExternalAxes[i].GearScale;
                                currentScale = robot_kin.KinematicInfo.ExternalAxes[i].CurrentScale;
                                currentOffset = robot_kin.KinematicInfo.ExternalAxes[i].CurrentOffset;
                            }

                            axisDescriptions.Add(ext_axes[i].MessageID, new Tuple<string, string, double, double, double>(description, unit, gearScale, currentScale, currentOffset));
                        }
                        catch (Exception) { /* nop */ }
                    }

                    AxisModule[] tool_axes = robot_kin.CYVIREL.ToolAxes.ToArray();
                    for (int i = 0; i < tool_axes.Count(); ++i)
                    {
                        try
                        {
                            string description = string.Format("T{0}", i + 1);
                            // Tool axes, and the platform axes below, use the general UnitUnits
                            // instead of a per-joint unit and are labelled T1 and so on, or P1 and
                            // so on.
                            string unit = UnitsProvider.Instance.UnitUnits;
                            double gearScale = 0;
                            double currentScale = 0;
                            double currentOffset = 0.0;

                            if (robot_kin.KinematicInfo.ToolAxes.Count > i)
                            {
                                gearScale = robot_kin.KinematicInfo.ToolAxes[i].GearScale;
                                currentScale = robot_kin.KinematicInfo.ToolAxes[i].CurrentScale;
                                currentOffset = robot_kin.KinematicInfo.ToolAxes[i].CurrentOffset;
                            }

                            axisDescriptions.Add(tool_axes[i].MessageID, new Tuple<string, string, double, double, double>(description, unit, gearScale, currentScale, currentOffset));
                        }
                        catch (Exception) { /* nop */ }
                    }

                    AxisModule[] platform_axes = robot_kin.CYVIREL.PlatformAxes.ToArray();
                    for (int i = 0; i < platform_axes.Count(); ++i)
                    {
                        try
                        {
                            string description = string.Format("P{0}", i + 1);
                            string unit = UnitsProvider.Instance.UnitUnits;
                            double gearScale = 0;
                            double currentScale = 0;
                            double currentOffset = 0.0;

                            if (robot_kin.KinematicInfo.PlatformAxes.Count > i)
                            {
                                gearScale = robot_kin.KinematicInfo.PlatformAxes[i].GearScale;
                                currentScale = robot_kin.KinematicInfo.PlatformAxes[i].CurrentScale;
                                currentOffset = robot_kin.KinematicInfo.PlatformAxes[i].CurrentOffset;
                            }

                            axisDescriptions.Add(platform_axes[i].MessageID, new Tuple<string, string, double, double, double>(description, unit, gearScale, currentScale, currentOffset));
                        }
                        catch (Exception) { /* nop */ }
                    }
                }
            }

            // One editor is created per set, in the order of the incoming array, and GetParameters
            // later returns the sets in that same order.
            foreach (var parameterSet in parameterSets)
            {
                // Build Configuration
                string canId;
                // These defaults apply when the set's canId matches no known axis: the general
                // unit and zero for all three scale values.
                string unit = UnitsProvider.Instance.UnitUnits;
                double gearScale = 0;
                double currentScale = 0;
                double currentOffset = 0.0;

                Tuple<string, string, double, double, double> axis_info;
                if (axisDescriptions.TryGetValue(parameterSet.canId, out axis_info))
                {
                    canId = axis_info.Item1;
                    unit = axis_info.Item2;
                    gearScale = axis_info.Item3;
                    currentScale = axis_info.Item4;
                    currentOffset = axis_info.Item5;
                }
                else
                {
                    // An unmatched id is shown in hexadecimal with at least two digits. For
                    // example, canId 5 becomes 0x05 and 300 becomes 0x12C.
                    canId = string.Format("0x{0:X2}", parameterSet.canId);
                }

                // V1 sets get an editor that also receives the unit and scale values. V2 editors
                // receive only the label and the set.
                if (parameterSet.IsParameterV1)
                {
                    this.spParameters.Children.Add(new CPRCANv2_AmpParamV1ConfigControl(canId, parameterSet, unit, gearScale, currentScale, currentOffset));
                }
                else
                {
                    this.spParameters.Children.Add(new CPRCANv2_AmpParamV2ConfigControl(canId, parameterSet));
                }
            }

            // Applies the current filter to the new editors, which also rewrites the startup
            // configuration. The buttons are then refreshed, since the stack may now hold editors.
            this.UpdateVisibility();
            this.UpdateEnabledButtons();
        }

        private AmpParameterSet[] GetParameters()
        {
            List<AmpParameterSet> parametersSets = new List<AmpParameterSet>();

            // Walks the stack in display order. Any child that is neither editor type is skipped.
            foreach (var child in this.spParameters.Children)
            {
                CPRCANv2_AmpParamV1ConfigControl paramV1Conf = child as CPRCANv2_AmpParamV1ConfigControl;
                if (paramV1Conf != null)
                {
                    parametersSets.Add(paramV1Conf.GetConfiguration());
                }
                else
                {
                    CPRCANv2_AmpParamV2ConfigControl paramV2Conf = child as CPRCANv2_AmpParamV2ConfigControl;
                    if (paramV2Conf != null)
                    {
                        parametersSets.Add(paramV2Conf.GetConfiguration());
                    }
                }
            }

            return parametersSets.ToArray();
        }

        private void cbShowParametersFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised before the control has finished initializing, so
            // UpdateVisibility does not run on a control that is only partly built.
            if (!this.IsInitialized)
            {
                return;
            }

            this.UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            // All takes precedence over Advanced. With neither selected, including when nothing is
            // selected, Basic is applied.
            bool show_advanced = this.cbiFilterAdvanced.IsSelected;
            bool show_all = this.cbiFilterAll.IsSelected;

            // Both editor types are handled through separate casts with the same branching, and
            // children of any other type are left untouched.
            foreach (var child in this.spParameters.Children)
            {
                CPRCANv2_AmpParamV1ConfigControl paramV1Conf = child as CPRCANv2_AmpParamV1ConfigControl;
                if (paramV1Conf != null)
                {
                    if (show_all)
                    {
                        paramV1Conf.ShowAll();
                    }
                    else if (show_advanced)
                    {
                        paramV1Conf.ShowAdvanced();
                    }
                    else
                    {
                        paramV1Conf.ShowBasic();
                    }
                }
                else
                {
                    CPRCANv2_AmpParamV2ConfigControl paramV2Conf = child as CPRCANv2_AmpParamV2ConfigControl;
                    if (paramV2Conf != null)
                    {
                        if (show_all)
                        {
                            paramV2Conf.ShowAll();
                        }
                        else if (show_advanced)
                        {
                            paramV2Conf.ShowAdvanced();
                        }
                        else
                        {
                            paramV2Conf.ShowBasic();
                        }
                    }
                }
            }

            {
                // Save Filter to startup config
                StartUpConfiguration startupconfig = Blackboard.Instance.StartUpConfiguration;
                // The filter is saved and Write is called on every call to this method, including
                // from each SetParameters and from the initial selection in OnLoaded. The saved
                // mode therefore follows every change of the combo box.
                if (show_all)
                {
                    startupconfig.FirmwareParameterFilter = StartUpConfiguration.FirmwareParameterFilterMode.All;
                }
                else if (show_advanced)
                {
                    startupconfig.FirmwareParameterFilter = StartUpConfiguration.FirmwareParameterFilterMode.Advanced;
                }
                else
                {
                    startupconfig.FirmwareParameterFilter = StartUpConfiguration.FirmwareParameterFilterMode.Basic;
                }
                startupconfig.Write();
            }
        }
    }
}
