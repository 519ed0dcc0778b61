/*
 * Declares a configuration section contract: reset, asynchronous init, change check, and an apply
 * step that can flag core or GUI restarts.
 */
using System.Threading.Tasks;

namespace RobotControl.PkgUserInterface.Configuration
{
    public delegate void ButtonEvent(System.Windows.Controls.UserControl sender);

    internal interface IConfigurationSection
    {
        void ResetInitialized();
        Task InitAsync();
        void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI);
        bool IsChanged();
    }
}
