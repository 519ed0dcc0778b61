/*
 * Ribbon menu that picks what the robot's tool trail shows: no trail, one colour, the digital
 * signals, the orientation or the speed (TrailInfoModes, one item each, labelled with the
 * enum's descriptions). A pick changes the trail settings of the robot in the scene and stores
 * them in the project like the trail settings window does. The check mark is read from those
 * settings each time the menu opens.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using RobotControl.Scene;
using RobotControl.Visualization;

namespace RobotControl.PkgUserInterface.MainView.Ribbon.Components
{
    /// <summary>
    /// Interaction logic for TrailInfoMenu.xaml
    /// </summary>
    public partial class TrailInfoMenu : UserControl
    {
        public TrailInfoMenu()
        {
            InitializeComponent();

            foreach (TrailInfoModes mode in Enum.GetValues(typeof(TrailInfoModes)))
            {
                var item = new MenuItem
                {
                    Header = typeof(TrailInfoModes).GetField(mode.ToString()).GetCustomAttribute<DescriptionAttribute>()?.Description ?? mode.ToString(),
                    Tag = mode
                };
                item.Click += MenuItemMode_Click;
                MenuTrailInfo.Items.Add(item);
            }
        }

        /// <summary>
        /// Trail settings of the robot in the scene; null without robot.
        /// </summary>
        private static TrailSettings GetTrailSettings()
        {
            var vis = SceneManager.Instance.GetRobotSceneElement()?.Vis as VisualizationRobot;
            return vis?.ToolTrail.TrailSettings;
        }

        private static TrailInfoModes GetMode(TrailSettings settings)
        {
            if (!settings.IsActive)
            {
                return TrailInfoModes.NoTrail;
            }

            switch (settings.DataSource)
            {
                case TrailSettings.Source.DIOGSig:
                    return TrailInfoModes.DigitalIO;
                case TrailSettings.Source.Orientation:
                    return TrailInfoModes.Orientation;
                case TrailSettings.Source.Velocity:
                    return TrailInfoModes.Speed;
                default:
                    return TrailInfoModes.SingleColor;
            }
        }

        private void MenuTrailInfo_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            TrailSettings settings = GetTrailSettings();
            foreach (MenuItem item in MenuTrailInfo.Items)
            {
                item.IsChecked = settings != null && GetMode(settings) == (TrailInfoModes)item.Tag;
            }
        }

        private void MenuItemMode_Click(object sender, RoutedEventArgs e)
        {
            TrailSettings settings = GetTrailSettings();
            if (settings == null)
            {
                return;
            }

            switch ((TrailInfoModes)((MenuItem)sender).Tag)
            {
                case TrailInfoModes.NoTrail:
                    settings.IsActive = false;
                    break;
                case TrailInfoModes.SingleColor:
                    settings.DataSource = TrailSettings.Source.None;
                    settings.IsActive = true;
                    break;
                case TrailInfoModes.DigitalIO:
                    settings.DataSource = TrailSettings.Source.DIOGSig;
                    settings.IsActive = true;
                    break;
                case TrailInfoModes.Orientation:
                    settings.DataSource = TrailSettings.Source.Orientation;
                    settings.IsActive = true;
                    break;
                case TrailInfoModes.Speed:
                    settings.DataSource = TrailSettings.Source.Velocity;
                    settings.IsActive = true;
                    break;
            }

            SceneManager.Instance.ScheduleRedraw();
            TrailSettingsWindow.ApplyToFile();
        }
    }
}
