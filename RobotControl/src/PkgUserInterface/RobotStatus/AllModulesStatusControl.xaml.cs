/*
 * Shows one status entry per module of the connected robot, plus a troubleshooting panel for the
 * selected entry. While the control is loaded, it listens to three KinematicsManager singleton
 * events. Axis and digital I/O configuration changes rebuild the list, and joint error changes
 * refresh the panel. A selection change also refreshes the panel. Both refresh paths first move
 * themselves onto the UI thread, and the panel reads the selected module's error code as a bit
 * mask, showing one advice element per set flag.
 */
namespace RobotControl.PkgUserInterface.RobotStatus
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Navigation;
    using RobotControl.Kinematic;
    
    /// <summary>
    /// Interaction logic for AllModulesStatusControl.xaml
    /// </summary>
    public partial class AllModulesStatusControl : UserControl
    {
        public AllModulesStatusControl()
        {
            this.InitializeComponent();
            // Subscriptions to the singleton are made on Loaded and dropped on Unloaded rather
            // than in the constructor, so the manager's event lists do not keep a removed control
            // alive or keep updating it.
            this.Loaded += this.OnLoaded;
            this.Unloaded += this.OnUnloaded;
        }
        
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.AxisConfigChanged += this.OnAxisConfigChanged;
            KinematicsManager.Instance.DigitalIOConfigChanged += this.OnDigitalIOConfigChanged;
            KinematicsManager.Instance.JointErrorsChanged += this.OnJointErrorsChanged;
            // The initial fill and panel update cover any changes made while the control was not
            // subscribed.
            this.UpdateModulesList();
            this.UpdateTroubleshooting();
        }
        
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Removes the three handlers added in OnLoaded; removing a handler that is not
            // attached has no effect.
            KinematicsManager.Instance.AxisConfigChanged -= this.OnAxisConfigChanged;
            KinematicsManager.Instance.DigitalIOConfigChanged -= this.OnDigitalIOConfigChanged;
            KinematicsManager.Instance.JointErrorsChanged -= this.OnJointErrorsChanged;
        }
        
        private void OnAxisConfigChanged()
        {
            this.UpdateModulesList();
        }
        
        private void OnDigitalIOConfigChanged()
        {
            this.UpdateModulesList();
        }
        
        private void OnJointErrorsChanged()
        {
            this.UpdateTroubleshooting();
        }
        
        private void UpdateModulesList()
        {
            // The manager events may be raised on another thread; in that case the call is queued
            // to the UI thread with BeginInvoke and runs there later, without the caller waiting
            // for the rebuild.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new System.Action(this.UpdateModulesList));
                return;
            }
            
            // The list is rebuilt from scratch, so a missing or disconnected robot leaves it
            // empty. Entries go in a fixed order: robot axes, external axes, tool axes, platform
            // axes, then digital I/O modules, each with its type and index within its group. For
            // example, two robot axes and one external axis give RobotAxis 0, RobotAxis 1,
            // ExternalAxis 0.
            this.ModulesList.Items.Clear();
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if ((robot != null) && robot.IsConnected)
            {
                // Axis counts come from KinematicInfo while error codes are later read from the
                // CYVIREL lists, which is why UpdateTroubleshooting checks each index against the
                // CYVIREL count.
                for (int i = 0; i < robot.KinematicInfo.RobotAxes.Count; ++i)
                {
                    this.ModulesList.Items.Add(new ModuleStatusControl(ModuleStatusControl.ModuleType.RobotAxis, i));
                }
                for (int i = 0; i < robot.KinematicInfo.ExternalAxes.Count; ++i)
                {
                    this.ModulesList.Items.Add(new ModuleStatusControl(ModuleStatusControl.ModuleType.ExternalAxis, i));
                }
                for (int i = 0; i < robot.KinematicInfo.ToolAxes.Count; ++i)
                {
                    this.ModulesList.Items.Add(new ModuleStatusControl(ModuleStatusControl.ModuleType.ToolAxis, i));
                }
                for (int i = 0; i < robot.KinematicInfo.PlatformAxes.Count; ++i)
                {
                    this.ModulesList.Items.Add(new ModuleStatusControl(ModuleStatusControl.ModuleType.PlatformAxis, i));
                }
                for (int i = 0; i < robot.CYVIREL.DigitalIOModules.Count; ++i)
                {
                    this.ModulesList.Items.Add(new ModuleStatusControl(ModuleStatusControl.ModuleType.DigitalIOModule, i));
                }
            }
        }
        
        private void ModulesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UpdateTroubleshooting();
        }
        
        private void UpdateTroubleshooting()
        {
            // Same UI-thread hop as UpdateModulesList, needed because JointErrorsChanged may
            // arrive from another thread and this path reads the selection and sets panel
            // elements.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new System.Action(this.UpdateTroubleshooting));
                return;
            }
            
            // Anything that is not a ModuleStatusControl, including no selection, is passed on as
            // null.
            if (this.ModulesList.SelectedItem is ModuleStatusControl module)
            {
                this.UpdateTroubleshooting(module);
            }
            else
            {
                this.UpdateTroubleshooting(null);
            }
        }

        /// <summary>
        /// A null module, a missing robot or a disconnected robot all take the else branch, which
        /// shows only the no-selection element.
        /// </summary>
        private void UpdateTroubleshooting(ModuleStatusControl module)
        {
            // -1 is kept when the module's index is beyond the matching CYVIREL list; it has every
            // bit set, so each flag test below passes for it.
            int errorCode = -1;
            // Only digital I/O modules switch the view model from axis advice to digital I/O
            // advice.
            bool isDIO = false;
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if ((module != null) && (robot != null) && robot.IsConnected)
            {
                switch (module.Type)
                {
                    case ModuleStatusControl.ModuleType.RobotAxis:
                        errorCode = (module.ModuleNumber < robot.CYVIREL.RobotAxes.Count) ? robot.CYVIREL.RobotAxes[module.ModuleNumber].ErrorCode : -1;
                        break;
                    case ModuleStatusControl.ModuleType.ExternalAxis:
                        errorCode = (module.ModuleNumber < robot.CYVIREL.ExternalAxes.Count) ? robot.CYVIREL.ExternalAxes[module.ModuleNumber].ErrorCode : -1;
                        break;
                    case ModuleStatusControl.ModuleType.ToolAxis:
                        errorCode = (module.ModuleNumber < robot.CYVIREL.ToolAxes.Count) ? robot.CYVIREL.ToolAxes[module.ModuleNumber].ErrorCode : -1;
                        break;
                    case ModuleStatusControl.ModuleType.PlatformAxis:
                        errorCode = (module.ModuleNumber < robot.CYVIREL.PlatformAxes.Count) ? robot.CYVIREL.PlatformAxes[module.ModuleNumber].ErrorCode : -1;
                        break;
                    case ModuleStatusControl.ModuleType.DigitalIOModule:
                        errorCode = (module.ModuleNumber < robot.CYVIREL.DigitalIOModules.Count) ? robot.CYVIREL.DigitalIOModules[module.ModuleNumber].ErrorCode : -1;
                        isDIO = true;
                        break;
                }
                
                // The cast requires the DataContext to be an AllModulesStatusControl_ViewModel;
                // any other object throws InvalidCastException, and a null DataContext fails on
                // the next line.
                AllModulesStatusControl_ViewModel viewModel = (AllModulesStatusControl_ViewModel)this.DataContext;
                viewModel.VisibilityAxisAdvice = isDIO ? Visibility.Collapsed : Visibility.Visible;
                viewModel.VisibilityDIOAdvice = isDIO ? Visibility.Visible : Visibility.Collapsed;
                
                this.TrblShtg_NoModuleSelected.Visibility = Visibility.Collapsed;
                // Each advice element reflects one flag, so several can show at once. For example,
                // a code with only the OverCurrent and BusDead bits shows TrblShtg_OC and
                // TrblShtg_BusDead, while 0 shows only TrblShtg_NoError.
                this.TrblShtg_NoError.Visibility = (errorCode == 0) ? Visibility.Visible : Visibility.Collapsed;
                this.TrblShtg_EstopTemp.Visibility = ((errorCode != 0) && ((errorCode & (int)RobotKinematicInfo.RobotAxisErrorCode.EmergencyStop_OverTemperature) != 0)) ? Visibility.Visible : Visibility.Collapsed;
                this.TrblShtg_EstopLowv.Visibility = ((errorCode != 0) && ((errorCode & (int)RobotKinematicInfo.RobotAxisErrorCode.EmergencyStop_LowVoltage) != 0)) ? Visibility.Visible : Visibility.Collapsed;
                this.TrblShtg_MNE.Visibility = ((errorCode != 0) && ((errorCode & (int)RobotKinematicInfo.RobotAxisErrorCode.MainsNotExisting) != 0)) ? Visibility.Visible : Visibility.Collapsed;
                this.TrblShtg_COM.Visibility = ((errorCode != 0) && ((errorCode & (int)RobotKinematicInfo.RobotAxisErrorCode.CommunicationError) != 0)) ? Visibility.Visible : Visibility.Collapsed;
                this.TrblShtg_LAG.Visibility = ((errorCode != 0) && ((errorCode & (int)RobotKinematicInfo.RobotAxisErrorCode.PositionLag) != 0)) ? Visibility.Visible : Visibility.Collapsed;
                this.TrblShtg_ENC.Visibility = ((errorCode != 0) && ((errorCode & (int)RobotKinematicInfo.RobotAxisErrorCode.EncoderError) != 0)) ? Visibility.Visible : Visibility.Collapsed;
                this.TrblShtg_OC.Visibility = ((errorCode != 0) && ((errorCode & (int)RobotKinematicInfo.RobotAxisErrorCode.OverCurrent) != 0)) ? Visibility.Visible : Visibility.Collapsed;
                this.TrblShtg_DRVGEN.Visibility = ((errorCode != 0) && ((errorCode & (int)RobotKinematicInfo.RobotAxisErrorCode.DriverGeneric) != 0)) ? Visibility.Visible : Visibility.Collapsed;
                this.TrblShtg_BusDead.Visibility = ((errorCode != 0) && ((errorCode & (int)RobotKinematicInfo.RobotAxisErrorCode.BusDead) != 0)) ? Visibility.Visible : Visibility.Collapsed;
                this.TrblShtg_ModuleDead.Visibility = ((errorCode != 0) && ((errorCode & (int)RobotKinematicInfo.RobotAxisErrorCode.ModuleDead) != 0)) ? Visibility.Visible : Visibility.Collapsed;
                this.TrblShtg_NotReady.Visibility = ((errorCode != 0) && ((errorCode & (int)RobotKinematicInfo.RobotAxisErrorCode.NotReady) != 0)) ? Visibility.Visible : Visibility.Collapsed;
                // Shown when any bit outside the eleven named flags is set, so codes carrying
                // other bits still get a visible element.
                this.TrblShtg_UnknownError.Visibility = ((errorCode != 0) && ((errorCode & ~(int)(RobotKinematicInfo.RobotAxisErrorCode.EmergencyStop_OverTemperature | RobotKinematicInfo.RobotAxisErrorCode.EmergencyStop_LowVoltage | RobotKinematicInfo.RobotAxisErrorCode.MainsNotExisting | RobotKinematicInfo.RobotAxisErrorCode.CommunicationError | RobotKinematicInfo.RobotAxisErrorCode.PositionLag | RobotKinematicInfo.RobotAxisErrorCode.EncoderError | RobotKinematicInfo.RobotAxisErrorCode.OverCurrent | RobotKinematicInfo.RobotAxisErrorCode.DriverGeneric | RobotKinematicInfo.RobotAxisErrorCode.BusDead | RobotKinematicInfo.RobotAxisErrorCode.ModuleDead | RobotKinematicInfo.RobotAxisErrorCode.NotReady)) != 0)) ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                // Every element is set explicitly so no advice left from a previously selected
                // module stays visible; the view model's advice visibilities keep their last
                // values here.
                this.TrblShtg_NoModuleSelected.Visibility = Visibility.Visible;
                this.TrblShtg_NoError.Visibility = Visibility.Collapsed;
                this.TrblShtg_EstopTemp.Visibility = Visibility.Collapsed;
                this.TrblShtg_EstopLowv.Visibility = Visibility.Collapsed;
                this.TrblShtg_MNE.Visibility = Visibility.Collapsed;
                this.TrblShtg_COM.Visibility = Visibility.Collapsed;
                this.TrblShtg_LAG.Visibility = Visibility.Collapsed;
                this.TrblShtg_ENC.Visibility = Visibility.Collapsed;
                this.TrblShtg_OC.Visibility = Visibility.Collapsed;
                this.TrblShtg_DRVGEN.Visibility = Visibility.Collapsed;
                this.TrblShtg_BusDead.Visibility = Visibility.Collapsed;
                this.TrblShtg_ModuleDead.Visibility = Visibility.Collapsed;
                this.TrblShtg_NotReady.Visibility = Visibility.Collapsed;
                this.TrblShtg_UnknownError.Visibility = Visibility.Collapsed;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link through MainWindow.OpenWebsite and marks the event handled so it is
            // not routed further.
            MainWindow.OpenWebsite(e.Uri.AbsoluteUri);
            e.Handled = true;
        }
    }
}
