/*
 * One entry of the module list of the status window: the module's short name (A1, E2, T1, P1,
 * DIO1 as in the robot's error text), its error flags in short form and a green or red LED. The
 * entry reads its module from the robot control client each time the joint errors or the I/O
 * configuration change while it is loaded.
 */
namespace RobotControl.PkgUserInterface.RobotStatus
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Shapes;
    using RobotControl.Hardware;
    using RobotControl.Kinematic;

    /// <summary>
    /// Interaction logic for ModuleStatusControl.xaml
    /// </summary>
    public partial class ModuleStatusControl : UserControl
    {
        public enum ModuleType
        {
            RobotAxis,
            ExternalAxis,
            PlatformAxis,
            ToolAxis,
            DigitalIOModule
        }

        public ModuleStatusControl(ModuleType type, int moduleNumber)
        {
            this.InitializeComponent();
            this.Type = type;
            this.ModuleNumber = moduleNumber;
            this.ModuleName.Text = GetPrefix(type) + (moduleNumber + 1);

            this.Loaded += this.OnLoaded;
            this.Unloaded += this.OnUnloaded;
            this.UpdateState();
        }

        public ModuleType Type { get; }

        /// <summary>
        /// Index of the module within the modules of its type, counted from 0.
        /// </summary>
        public int ModuleNumber { get; }

        private static string GetPrefix(ModuleType type)
        {
            switch (type)
            {
                case ModuleType.ExternalAxis:
                    return "E";
                case ModuleType.ToolAxis:
                    return "T";
                case ModuleType.PlatformAxis:
                    return "P";
                case ModuleType.DigitalIOModule:
                    return "DIO";
                default:
                    return "A";
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.JointErrorsChanged += this.OnModulesChanged;
            KinematicsManager.Instance.DigitalIOConfigChanged += this.OnModulesChanged;
            this.UpdateState();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.JointErrorsChanged -= this.OnModulesChanged;
            KinematicsManager.Instance.DigitalIOConfigChanged -= this.OnModulesChanged;
        }

        private void OnModulesChanged()
        {
            this.UpdateState();
        }

        /// <summary>
        /// The module of this entry, or null when the robot is not connected or has no such module.
        /// </summary>
        private HardwareModule GetModule()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if ((robot == null) || !robot.IsConnected)
            {
                return null;
            }

            IReadOnlyList<HardwareModule> modules;
            switch (this.Type)
            {
                case ModuleType.ExternalAxis:
                    modules = robot.CYVIREL.ExternalAxes;
                    break;
                case ModuleType.ToolAxis:
                    modules = robot.CYVIREL.ToolAxes;
                    break;
                case ModuleType.PlatformAxis:
                    modules = robot.CYVIREL.PlatformAxes;
                    break;
                case ModuleType.DigitalIOModule:
                    modules = robot.CYVIREL.DigitalIOModules;
                    break;
                default:
                    modules = robot.CYVIREL.RobotAxes;
                    break;
            }
            return this.ModuleNumber < modules.Count ? modules[this.ModuleNumber] : null;
        }

        private void UpdateState()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(this.UpdateState));
                return;
            }

            HardwareModule module = this.GetModule();
            if (module == null)
            {
                this.ModuleState.Text = "";
                this.StatusLed.SetResourceReference(Shape.FillProperty, "GrayBrush4");
                return;
            }

            this.ModuleState.Text = module.ErrorCodeStringShort;
            this.StatusLed.SetResourceReference(Shape.FillProperty, module.ErrorCode == 0 ? "IRC.Brushes.SignalSuccess" : "IRC.Brushes.SignalDanger");
        }
    }
}
