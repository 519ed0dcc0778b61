/*
 * Hosts the OpenGL robot view. The constructor routes pose, scene, active-frame and motion-type
 * changes to Redraw, which only asks SceneManager to schedule a repaint. It then starts the GL
 * control with OpenGL 3.1 and on-demand rendering and hands the control to SceneManager. If the
 * hand-over is refused or startup throws, an error panel replaces the view; otherwise the
 * visualization-enabled flag decides between the view and a hint whose link opens the
 * user-interface configuration.
 */
using log4net;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.Scene;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for SceneControl.xaml
    /// </summary>
    public partial class SceneControl : UserControl
    {
        public SceneControl()
        {
            InitializeComponent();

            // register callback for changes affecting the 3D view
            Blackboard.Instance.PoseChanged += Redraw;
            Blackboard.Instance.SceneChanged += Redraw;
            KinematicsManager.Instance.ActiveFrameChanged += Redraw;
            KinematicsManager.Instance.MotionTypeChanged += Redraw;
            // Subscribed before the GL startup; when the startup below fails, the handler leaves
            // the error panel in place of the view and the hint.
            SceneManager.Instance.IsVisualizationEnabledChanged += OnVisualizationEnabledChanged;

            try
            {
                var settings = new OpenTK.Wpf.GLWpfControlSettings
                {
                    MajorVersion = 3,
                    MinorVersion = 1,
                    RenderContinuously = false,
                };
                glControl.Start(settings);
                // With continuous rendering off, frames are drawn only on request, which makes
                // ScheduleRedraw the path that gets anything painted.
                glControl.RenderContinuously = false;    // Render only if buffer requests it

                // A false return from SetGLControl is handled like an exception, showing the error
                // panel in place of the view.
                if(!SceneManager.Instance.SetGLControl(glControl))
                {
                    glControl.Visibility = System.Windows.Visibility.Hidden;
                    ErrorCouldNotLoad3DVisu.Visibility = Visibility.Visible;
                }
                else
                {
                    glControl.Visibility = SceneManager.Instance.IsVisualizationEnabled ? Visibility.Visible : Visibility.Collapsed;
                    InfoVisuDisabled.Visibility = SceneManager.Instance.IsVisualizationEnabled ? Visibility.Collapsed : Visibility.Visible;
                    ErrorCouldNotLoad3DVisu.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not initialize 3D view: {0}", e.Message);
                glControl.Visibility = System.Windows.Visibility.Hidden;
                ErrorCouldNotLoad3DVisu.Visibility = Visibility.Visible;
                // SceneManager is given null instead of the control that failed to start.
                SceneManager.Instance.SetGLControl(null);
            }
        }

        private void OnVisualizationEnabledChanged(bool isEnabled)
        {
            if (ErrorCouldNotLoad3DVisu.Visibility == Visibility.Visible)
                return;
            glControl.Visibility = isEnabled ? Visibility.Visible : Visibility.Collapsed;
            InfoVisuDisabled.Visibility = isEnabled ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// All four scene-related events share this handler, so a burst of changes only schedules
        /// redraws and does not draw directly.
        /// </summary>
        private void Redraw()
        {
            SceneManager.Instance.ScheduleRedraw();
        }

        private void VisuConfigHyperlink_Click(object sender, RoutedEventArgs e)
        {
            // The configuration section is selected before the backstage is shown, so it opens on
            // the user-interface settings.
            MainWindow.Instance.MainCtrl.Backstage.ContentConfiguration.ShowSection(RobotControl.PkgUserInterface.Configuration.ConfigurationControl.Section.UserInterface);
            MainWindow.Instance.MainCtrl.ShowBackstage(RobotControl.PkgUserInterface.MainView.Backstage.View.Configuration);
        }

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
