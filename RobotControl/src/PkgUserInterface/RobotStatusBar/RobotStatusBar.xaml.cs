/*
 * Keeps the status bar's tiles and tabs matching the current robot, connection, loaded programs
 * and expert mode. The constructor subscribes to the kinematics manager and the blackboard, then
 * runs each handler once so the first display is right before any event fires. Each handler hops
 * onto the UI thread if needed, sets the Visibility of its own tiles or tabs, and then calls
 * UpdateTileGridLayout. That method packs the visible tiles into a two-column grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RobotControl.DataTypes;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface.RobotStatusBar
{
    public partial class RobotStatusBar : UserControl
    {
        public RobotStatusBar()
        {
            // This must run before the handlers below, because they use the named tiles and tabs
            // that it creates.
            this.InitializeComponent();

            // Subscribe to kinematics events for dynamic visibility
            KinematicsManager.Instance.RobotListChanged += this.OnRobotListChanged;
            // A connection change re-runs the robot list handler, so tile visibility follows
            // whatever robot the manager holds after the change.
            KinematicsManager.Instance.ConnectionChanged += this.OnConnectionChanged;
            KinematicsManager.Instance.MainRobotProgramChanged += this.OnProgramChanged;
            KinematicsManager.Instance.MainLogicProgramChanged += this.OnProgramChanged;
            KinematicsManager.Instance.MainMissionChanged += this.OnProgramChanged;
            Blackboard.Instance.ExpertModeChanged += this.OnExpertModeChanged;

            // Initial visibility update
            this.OnRobotListChanged();
            this.OnExpertModeChanged();
            this.OnProgramChanged();
        }

        /// <summary>
        /// Gets called when the connection changed
        /// </summary>
        /// <param name="isConnected"></param>
        private void OnConnectionChanged(bool isConnected)
        {
            this.OnRobotListChanged();
        }

        /// <summary>
        /// Gets called when the robot list changed
        /// </summary>
        private void OnRobotListChanged()
        {
            // Events may arrive on another thread, so the handler queues itself on the UI thread
            // and returns. It then runs again there and sets the visibility.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new System.Action(this.OnRobotListChanged));
                return;
            }
            RobotMaster robotMaster = KinematicsManager.Instance.Robot;
            // With no robot this counts as simulation, which hides the referencing tile. The `==
            // true` check treats a missing robot as having no platform.
            bool simulation = robotMaster?.IsSimulation ?? true;
            bool hasPlatform = robotMaster?.HasPlatform == true;

            // Modify the Status Bar Tiles
            this.TileReferencingState.Visibility = simulation ? Visibility.Collapsed : Visibility.Visible;

            // Status Bar Tabs
            this.TabMapSettings.Visibility = hasPlatform ? Visibility.Visible : Visibility.Collapsed;
            this.TileMobilePlatform.Visibility = hasPlatform ? Visibility.Visible : Visibility.Collapsed;
            this.UpdateTileGridLayout();
        }

        /// <summary>
        /// Gets called when the expert mode changes
        /// </summary>
        private void OnExpertModeChanged()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new System.Action(this.OnExpertModeChanged));
                return;
            }
            this.TileKinematicsTiming.Visibility = Blackboard.Instance.ExpertMode ? Visibility.Visible : Visibility.Collapsed;
            this.UpdateTileGridLayout();
        }

        private void OnProgramChanged()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new System.Action(this.OnProgramChanged));
                return;
            }

            bool motionProgram = false;
            bool logicProgram = false;
            bool mission = false;

            RobotMaster rm = KinematicsManager.Instance.Robot;
            if (rm != null)
            {
                // A null or empty file name hides the tile, and with no robot all three tiles stay
                // hidden.
                motionProgram = !string.IsNullOrEmpty(rm.CYVIREL.RobotProgramFile);
                logicProgram = !string.IsNullOrEmpty(rm.CYVIREL.LogicProgramFile);
                mission = !string.IsNullOrEmpty(rm.CYVIREL.MissionFile);
            }

            this.TileMotionProgramState.Visibility = motionProgram ? Visibility.Visible : Visibility.Collapsed;
            this.TileLogicProgramState.Visibility = logicProgram ? Visibility.Visible : Visibility.Collapsed;
            this.TileMissionState.Visibility = mission ? Visibility.Visible : Visibility.Collapsed;
            this.UpdateTileGridLayout();
        }

        /// <summary>
        /// Every handler calls this after changing visibility, so placement always matches the
        /// current set of visible tiles.
        /// </summary>
        private void UpdateTileGridLayout()
        {
            int row = 0;
            int tilesInRow = 0;
            const int tilesPerRow = 2;

            // Visible tiles fill columns 1 and 3 in order, two per row. For example, with the
            // referencing tile collapsed, the hardware tile goes to row 0, column 1, the kinematic
            // tile to row 0, column 3, and the robot type tile to row 1, column 1. Collapsed tiles
            // keep their old cell but take no space.
            foreach (UIElement child in TilePanel.Children)
            {
                if (child.Visibility == Visibility.Visible)
                {
                    Grid.SetColumn(child, 1 + tilesInRow * 2);
                    Grid.SetRow(child, row);

                    tilesInRow++;
                    if (tilesInRow >= tilesPerRow)
                    {
                        tilesInRow = 0;
                        row++;
                    }
                }
            }
        }
    }
}
