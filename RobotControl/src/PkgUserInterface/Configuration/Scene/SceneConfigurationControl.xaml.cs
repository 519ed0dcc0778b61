/*
 * Groups the ground plate, lights and robot offset editors and forwards each step to all three.
 * Init loads and backs up the values, Save sends them to the robot controller, and Cancel restores
 * the backups.
 */
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.Scene
{
    public partial class SceneConfigurationControl : UserControl
    {
        public SceneConfigurationControl()
        {
            InitializeComponent();
        }

        public void Init()
        {
            cfgGroundPlate.Init();
            cfgLights     .Init();
            cfgRobot      .Init();
        }

        public void Save()
        {
            cfgGroundPlate.Save();
            cfgLights     .Save();
            cfgRobot      .Save();
        }

        public void Cancel()
        {
            cfgGroundPlate.Restore();
            cfgLights     .Restore();
            cfgRobot      .Restore();
        }
    }
}
