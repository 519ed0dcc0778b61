#region Using Directives

using System;
using System.Windows;
using System.Windows.Controls;

#endregion

namespace RobotControl.PkgUserInterface.Configuration
{
	public partial class SensorConfigurationControl : UserControl, IConfigurationSection
	{
		private bool m_isLidarEnabledOrig;
		private bool m_isSLAMEnabledOrig;
		private bool m_isConfigInitialized;

		// Init
		public SensorConfigurationControl()
		{
			InitializeComponent();

			IsEnabled = false;
		}

		/// <summary>
		/// This flag is true once the control has been fully loaded.
		/// </summary>
		public bool IsConfigInitialized
		{
			get => m_isConfigInitialized;
			protected set
			{
				if (m_isConfigInitialized != value)
				{
					m_isConfigInitialized = value;

					if (!Dispatcher.CheckAccess())
						Dispatcher.BeginInvoke(new Action(() => IsEnabled = m_isConfigInitialized));
					else
						IsEnabled = m_isConfigInitialized;
				}
			}
		}

		public void ResetInitialized() => IsConfigInitialized = false;

		//
		// Asynchronous Initialization
		//
		public System.Threading.Tasks.Task InitAsync()
		{
			ResetInitialized();

			return Dispatcher.BeginInvoke(
				new Action(() =>
				{
					Kinematic.RobotMaster ctrl = Kinematic.KinematicsManager.Instance.Robot;

					if (ctrl?.IsConnected == true)
					{
						if (ctrl.HasPlatform)
						{
							cbEnableLidar.IsEnabled = true;
							cbActivateSLAM.IsEnabled = true;
						}
						else
						{
							cbEnableLidar.IsEnabled = false;
							cbActivateSLAM.IsEnabled = false;
						}

						cbEnableLidar.IsChecked = m_isLidarEnabledOrig = Sensors.SensorMaster.Instance.ContourSensor;
						cbActivateSLAM.IsChecked = m_isSLAMEnabledOrig = Navigation.NavigationMaster.Instance.SLAMactive;

						// don't call this in SensorConfigurationControl ctor, since the controls have not been created then
						IsConfigInitialized = true;
					}
				})).Task;
		}
		// IConfigurationSection interface

		/// <summary>
		/// Returns true, of the user has changed values inside the Apply scope
		/// </summary>
		public bool IsChanged()
		{
			Kinematic.RobotMaster ctrl = Kinematic.KinematicsManager.Instance.Robot;

			if (!IsConfigInitialized || ctrl == null)
				return false;

			if (ctrl.HasPlatform)
				return IsLidarEnabledChanged || IsSLAMEnabledChanged;

			return false;
		}

		private bool IsLidarEnabledChanged => cbEnableLidar.IsChecked != m_isLidarEnabledOrig;
		private bool IsSLAMEnabledChanged => cbActivateSLAM.IsChecked != m_isSLAMEnabledOrig;

		public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
		{
			Kinematic.RobotMaster ctrl = Kinematic.KinematicsManager.Instance.Robot;

			if (ctrl != null)
			{
				bool bLidarActive = IsLidarEnabledChanged ? cbEnableLidar.IsChecked.Value : Sensors.SensorMaster.Instance.ContourSensor;
				if (IsLidarEnabledChanged)
					ctrl.CYVIREL.RestartSensorMaster(bLidarActive, false);

				// Restart nav threads if Lidar was turned on, or LiDar is on and SLAM changed
				if (bLidarActive || (!IsLidarEnabledChanged && Sensors.SensorMaster.Instance.ContourSensor))
				{
					if (IsSLAMEnabledChanged)
						ctrl.CYVIREL.RestartNavThread(cbActivateSLAM.IsChecked.Value);
				}

				// Remember the settings for future 
				m_isLidarEnabledOrig = cbEnableLidar.IsChecked.GetValueOrDefault();
				m_isSLAMEnabledOrig = cbActivateSLAM.IsChecked.GetValueOrDefault();
			}
		}
	}
}
