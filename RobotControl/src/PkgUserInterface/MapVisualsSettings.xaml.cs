/*
 * Lets the user switch the 2D map overlays and the freezing of the mapping, and keeps each
 * checkbox's enabled and checked state in line with the robot. UpdateButtons runs on load and
 * whenever NavigationMaster reports a status change or SensorMaster a sensor change, running
 * InvokeUpdateButtons on the UI thread. That method enables the SLAM-related boxes only for a
 * robot with a platform and active SLAM, and the sensor-ray box only with a contour sensor, then
 * copies the current map2DControl flags and MapFrozen into IsChecked. All six boxes share
 * HandleCheck and HandleUncheck, which choose an action by the box's Name and write it to
 * map2DControl or send FreezeMapping to the robot.
 */
using RobotControl.Navigation;
using RobotControl.Sensors;
using RobotControl.Kinematic;
using System.Windows;
using System.Windows.Controls;
using RobotControl.DataTypes;

namespace RobotControl.PkgUserInterface
{
	/// <summary>
	/// Interaction logic for MapVisualsSettings.xaml
	/// </summary>
	public partial class MapVisualsSettings : UserControl
	{

		public MapVisualsSettings()
		{
			InitializeComponent();
			Loaded += OnLoaded;
			Unloaded += OnUnloaded;

			SensorMaster sensorMaster = SensorMaster.Instance;
			// Subscribed in the constructor rather than on load, so these handlers can run before
			// the control is shown and from threads other than the UI thread.
			NavigationMaster.Instance.StatusChanged += UpdateButtons;
			sensorMaster.SensorChanged += UpdateButtons;
		}

		~MapVisualsSettings()
		{
			SensorMaster sensorMaster = SensorMaster.Instance;
			NavigationMaster.Instance.StatusChanged -= UpdateButtons;
			sensorMaster.SensorChanged -= UpdateButtons;
		}

	
		private void UpdateButtons()
		{
			if(!Dispatcher.CheckAccess())
			{
				// Invoke blocks the thread raising the event until the checkboxes have been
				// updated.
				Dispatcher.Invoke(new System.Action(InvokeUpdateButtons));
				return;
			}

			InvokeUpdateButtons();
		}

		private void InvokeUpdateButtons()
		{
			RobotMaster kinematic = KinematicsManager.Instance.Robot;

			SensorMaster sensorMaster = SensorMaster.Instance;
			NavigationMaster navigationMaster = NavigationMaster.Instance;

			if (kinematic != null)
			{
				// Without a platform all five of these boxes are disabled, whatever the SLAM or
				// sensor state.
				if(kinematic.HasPlatform)
                {
					showParticleCheckbox.IsEnabled = navigationMaster.SLAMactive;
					showMapCheckbox.IsEnabled = navigationMaster.SLAMactive;
					showFeaturesCheckbox.IsEnabled = navigationMaster.SLAMactive;
					freezeMapCheckbox.IsEnabled = navigationMaster.SLAMactive;
					showSensorRaysCheckbox.IsEnabled = sensorMaster.ContourSensor;
                }
				else
                {
					showParticleCheckbox.IsEnabled = false;
					showMapCheckbox.IsEnabled = false;
					showFeaturesCheckbox.IsEnabled = false;
					freezeMapCheckbox.IsEnabled = false;
					showSensorRaysCheckbox.IsEnabled = false;
				}
			}
			else
			{
				showParticleCheckbox.IsEnabled = false;
				showMapCheckbox.IsEnabled = false;
				showFeaturesCheckbox.IsEnabled = false;
				freezeMapCheckbox.IsEnabled = false;
				showSensorRaysCheckbox.IsEnabled = false;
			}

			MainControl mainControl = MainWindow.Instance.MainCtrl;
			if(mainControl != null)
            {
				// Assigning IsChecked raises Checked or Unchecked when the value changes, so these
				// lines also run HandleCheck or HandleUncheck; for the freeze box that sends
				// FreezeMapping with the current MapFrozen value if a robot is connected.
				showParticleCheckbox.IsChecked = mainControl.MobilePlatformMap.map2DControl.bShowParticleSwarm;
				showSensorRaysCheckbox.IsChecked = mainControl.MobilePlatformMap.map2DControl.bShowSensorRays;
				showMapCheckbox.IsChecked = mainControl.MobilePlatformMap.map2DControl.bShowMap;
				showFeaturesCheckbox.IsChecked = mainControl.MobilePlatformMap.map2DControl.bShowFeatures;

				freezeMapCheckbox.IsChecked = navigationMaster.MapFrozen;
			}
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			NavigationMaster.Instance.StatusChanged -= UpdateButtons;
			NavigationMaster.Instance.StatusChanged += UpdateButtons;
			SensorMaster.Instance.SensorChanged -= UpdateButtons;
			SensorMaster.Instance.SensorChanged += UpdateButtons;
			UpdateButtons();
		}

		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			NavigationMaster.Instance.StatusChanged -= UpdateButtons;
			SensorMaster.Instance.SensorChanged -= UpdateButtons;
		}

		// Updates the settings if things change for the corresponding check-widget
		private void HandleCheck(object sender, RoutedEventArgs e)
		{
			// Cases match the x:Name values in the XAML, so renaming a checkbox there needs the
			// same change here and in HandleUncheck.
			string check = (sender as CheckBox).Name;
			switch (check)
			{
				case "showParticleCheckbox":
					MainWindow.Instance.MainCtrl.MobilePlatformMap.map2DControl.bShowParticleSwarm = true; ;
					break;

				case "showSensorRaysCheckbox":
					MainWindow.Instance.MainCtrl.MobilePlatformMap.map2DControl.bShowSensorRays = true;
					break;

				case "showMapCheckbox":
					MainWindow.Instance.MainCtrl.MobilePlatformMap.map2DControl.bShowMap = true;
					break;

				case "showFeaturesCheckbox":
					MainWindow.Instance.MainCtrl.MobilePlatformMap.map2DControl.bShowFeatures = true;
					break;

				case "showSafetyDistanceCheckbox":
					MainWindow.Instance.MainCtrl.MobilePlatformMap.map2DControl.bShowSafetyRadius = true;
					break;

				case "freezeMapCheckbox":
                    {
						RobotMaster kinematic = KinematicsManager.Instance.Robot;
						// With no connected robot the box stays checked, but no freeze request is
						// sent.
						if (kinematic != null && kinematic.IsConnected)
						{
							kinematic.CYVIREL.FreezeMapping(true);
						}
					}
					break;
			}
		}

		// Updates the settings if things change for the corresponding uncheck-widget
		private void HandleUncheck(object sender, RoutedEventArgs e)
		{
			string check = (sender as CheckBox).Name;
			switch (check)
			{
				case "showParticleCheckbox":
					MainWindow.Instance.MainCtrl.MobilePlatformMap.map2DControl.bShowParticleSwarm = false; ;
					break;

				case "showSensorRaysCheckbox":
					MainWindow.Instance.MainCtrl.MobilePlatformMap.map2DControl.bShowSensorRays = false;
					break;

				case "showMapCheckbox":
					MainWindow.Instance.MainCtrl.MobilePlatformMap.map2DControl.bShowMap = false;
					break;

				case "showFeaturesCheckbox":
					MainWindow.Instance.MainCtrl.MobilePlatformMap.map2DControl.bShowFeatures = false;
					break;

				case "showSafetyDistanceCheckbox":
					MainWindow.Instance.MainCtrl.MobilePlatformMap.map2DControl.bShowSafetyRadius = false;
					break;

				case "freezeMapCheckbox":
                    {
						RobotMaster kinematic = KinematicsManager.Instance.Robot;
						// Same connection check as in HandleCheck; the null-conditional makes a
						// missing robot compare unequal to true.
						if (kinematic?.IsConnected == true)
						{
							kinematic.CYVIREL.FreezeMapping(false);
						}
						break;
					}					
			}
		}
    }
}
