/*
 * The "Control Interfaces" page: the interfaces through which other programs control the robot.
 * It shows the CYVIREL connection data (read only, the page updates itself on connection changes)
 * and hosts the Modbus/TCP server settings, to which it passes reset, loading, change checks and
 * apply.
 */
namespace RobotControl.PkgUserInterface.Configuration.Interfaces
{
    using System.Threading.Tasks;
    using System.Windows.Controls;

    public partial class ControlInterfaceConfigurationControl : UserControl, IConfigurationSection
    {
        public ControlInterfaceConfigurationControl()
        {
            InitializeComponent();
        }

        public void ResetInitialized()
        {
            ModbusConfig.ResetInitialized();
        }

        /// <summary>
        /// Returns the Modbus page's load, so the caller waits for it and sees its faults.
        /// </summary>
        public Task InitAsync()
        {
            return ModbusConfig.InitAsync();
        }

        public bool IsChanged()
        {
            return ModbusConfig.IsChanged();
        }

        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            ModbusConfig.Apply(ref requiresRestartCore, ref requiresRestartGUI);
        }
    }
}
