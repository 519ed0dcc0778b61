/*
 * Shows and edits the controller's virtual box: an on/off flag plus minimum and maximum X, Y and Z
 * limits. InitAsync reads the values on the UI thread and keeps a copy of them. IsChanged compares
 * the fields with that copy, and Apply sends the fields to the controller and makes them the new
 * copy. If the controller reports no box limits, default values are shown but the control stays
 * uninitialised and disabled, so IsChanged and Apply do nothing.
 */
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace RobotControl.PkgUserInterface.Configuration.Project
{
	/// <summary>
	/// Interaction logic for VirtualBoxConfigControl.xaml
	/// </summary>
	public partial class VirtualBoxConfigControl : UserControl, IConfigurationSection
	{
		private bool m_isConfigInitialized;
		
		/// <summary>
		/// Determines whether or not this control is ready to use
		/// </summary>
		public bool IsConfigInitialized
		{
			get { return m_isConfigInitialized; }
			protected set
			{
				if(m_isConfigInitialized != value)
				{
					m_isConfigInitialized = value;
					if (!Dispatcher.CheckAccess())
						Dispatcher.BeginInvoke((Action)(() => { IsEnabled = m_isConfigInitialized; }));
					else
						IsEnabled = m_isConfigInitialized;
				}
			}
		}
		/// <summary>
		/// Last values read from or sent to the controller; IsChanged compares the fields against
		/// them.
		/// </summary>
		private Boolean m_virtualBoxEnabledCurrent;
		private Vector3 m_virtualBoxMaxCurrent;
		private Vector3 m_virtualBoxMinCurrent;
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Init member variables
		/// </summary>
		public VirtualBoxConfigControl()
		{
			InitializeComponent();
			IsEnabled = false;
		}

		/// <summary>
		/// Reset this control to uninitialized
		/// </summary>
		public void ResetInitialized()
		{
			IsConfigInitialized = false;
		}

		/// <summary>
		/// Setup all variables etc in a asynchronous fashion
		/// </summary>
		public Task InitAsync()
		{
			ResetInitialized();
			
			// The work runs on the UI thread because it writes the controls; the returned task
			// finishes when it has run.
			return this.Dispatcher.BeginInvoke(new Action(() =>
			{
				var robot = KinematicsManager.Instance.Robot;
				if(robot?.CYVIREL.VirtualBoxMax != null && robot?.CYVIREL.VirtualBoxMin != null)
				{
					m_virtualBoxEnabledCurrent = robot.CYVIREL.IsVirtualBoxActive;
					m_virtualBoxMaxCurrent = new Vector3(robot.CYVIREL.VirtualBoxMax);
					m_virtualBoxMinCurrent = new Vector3(robot.CYVIREL.VirtualBoxMin);

					cbIsEnabled.IsChecked = m_virtualBoxEnabledCurrent;
					tbVBoxXMax.Value = m_virtualBoxMaxCurrent.x;
					tbVBoxYMax.Value = m_virtualBoxMaxCurrent.y;
					tbVBoxZMax.Value = m_virtualBoxMaxCurrent.z;
					tbVBoxXMin.Value = m_virtualBoxMinCurrent.x;
					tbVBoxYMin.Value = m_virtualBoxMinCurrent.y;
					tbVBoxZMin.Value = m_virtualBoxMinCurrent.z;
					// Set last, so the control is enabled only after the fields hold the
					// controller's values.
					IsConfigInitialized = true;
				}
				else
				{
					// No limits on the controller: show a disabled box of -1000 to 1000 on each
					// axis and leave the control uninitialised.
					cbIsEnabled.IsChecked = false;
					tbVBoxXMax.Value = 1000;
					tbVBoxYMax.Value = 1000;
					tbVBoxZMax.Value = 1000;
					tbVBoxXMin.Value = -1000;
					tbVBoxYMin.Value = -1000;
					tbVBoxZMin.Value = -1000;
				}
			})).Task;
		}

		/// <summary>
		/// An empty field (null) never counts as equal; otherwise values closer than diff match,
		/// e.g. 1000.005 against 1000 with diff 0.01.
		/// </summary>
		private static Boolean IsDoubleEqual(Double? a, Double b, Double diff)
		{
			if (!a.HasValue)
				return false;
			return Math.Abs(a.Value - b) < diff;
		}

		/// <summary>
		/// Determines whether or not this section's configuration differs from the one stored on the robot
		/// </summary>
		/// <returns>true: Please Save / false: Please Don't Save</returns>
		public Boolean IsChanged()
		{
			if (!IsConfigInitialized)
				return false;
			// IsChecked is nullable, so an indeterminate checkbox also counts as a change.
			return (cbIsEnabled.IsChecked != m_virtualBoxEnabledCurrent ||
				!IsDoubleEqual(tbVBoxXMax.Value, m_virtualBoxMaxCurrent.x, 0.01) ||
				!IsDoubleEqual(tbVBoxYMax.Value, m_virtualBoxMaxCurrent.y, 0.01) ||
				!IsDoubleEqual(tbVBoxZMax.Value, m_virtualBoxMaxCurrent.z, 0.01) ||
				!IsDoubleEqual(tbVBoxXMin.Value, m_virtualBoxMinCurrent.x, 0.01) ||
				!IsDoubleEqual(tbVBoxYMin.Value, m_virtualBoxMinCurrent.y, 0.01) ||
				!IsDoubleEqual(tbVBoxZMin.Value, m_virtualBoxMinCurrent.z, 0.01));
		}

		/// <summary>
		/// Activate the currently configured virtual box
		/// </summary>
		public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
		{
			if (!IsConfigInitialized)
				return;
			
			var enabledBefore = m_virtualBoxEnabledCurrent;
			var maxXBefore = m_virtualBoxMaxCurrent.x;
			var maxYBefore = m_virtualBoxMaxCurrent.y;
			var maxZBefore = m_virtualBoxMaxCurrent.z;
			var minXBefore = m_virtualBoxMinCurrent.x;
			var minYBefore = m_virtualBoxMinCurrent.y;
			var minZBefore = m_virtualBoxMinCurrent.z;
			try
			{
				var robot = KinematicsManager.Instance.Robot;
				if (robot != null)
				{
					// Empty fields are sent as 0, and values are narrowed to float.
					m_virtualBoxEnabledCurrent = cbIsEnabled.IsChecked ?? false;
					m_virtualBoxMaxCurrent.x = (float)(tbVBoxXMax.Value ?? 0.0);
					m_virtualBoxMaxCurrent.y = (float)(tbVBoxYMax.Value ?? 0.0);
					m_virtualBoxMaxCurrent.z = (float)(tbVBoxZMax.Value ?? 0.0);
					m_virtualBoxMinCurrent.x = (float)(tbVBoxXMin.Value ?? 0.0);
					m_virtualBoxMinCurrent.y = (float)(tbVBoxYMin.Value ?? 0.0);
					m_virtualBoxMinCurrent.z = (float)(tbVBoxZMin.Value ?? 0.0);

					// Swaps per axis so min never exceeds max, e.g. X min 500 and max -200 are
					// sent as min -200 and max 500; the fields themselves keep showing the entered
					// values.
					if(m_virtualBoxMinCurrent.x > m_virtualBoxMaxCurrent.x)
						(m_virtualBoxMinCurrent.x, m_virtualBoxMaxCurrent.x) = (m_virtualBoxMaxCurrent.x, m_virtualBoxMinCurrent.x);
					if(m_virtualBoxMinCurrent.y > m_virtualBoxMaxCurrent.y)
						(m_virtualBoxMinCurrent.y, m_virtualBoxMaxCurrent.y) = (m_virtualBoxMaxCurrent.y, m_virtualBoxMinCurrent.y);
					if(m_virtualBoxMinCurrent.z > m_virtualBoxMaxCurrent.z)
						(m_virtualBoxMinCurrent.z, m_virtualBoxMaxCurrent.z) = (m_virtualBoxMaxCurrent.z, m_virtualBoxMinCurrent.z);
					
					robot.CYVIREL.SetVirtualBox(m_virtualBoxEnabledCurrent, m_virtualBoxMinCurrent, m_virtualBoxMaxCurrent);
				}
				else
				{
					// The stored values stay as they were when there is no robot.
					log.Error("Configuration: Could not save virtual box: no robot");
				}
			}
			catch (Exception e)
			{
				string error = App.LoadString("VBoxConfigCtrl_ApplyFailed", e.Message);
				log.Error(error);
				m_virtualBoxEnabledCurrent = enabledBefore;
				m_virtualBoxMaxCurrent.x = maxXBefore;
				m_virtualBoxMaxCurrent.y = maxYBefore;
				m_virtualBoxMaxCurrent.z = maxZBefore;
				m_virtualBoxMinCurrent.x = minXBefore;
				m_virtualBoxMinCurrent.y = minYBefore;
				m_virtualBoxMinCurrent.z = minZBefore;
			}
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			MainWindow.OpenWebsite(e.Uri.AbsoluteUri);
			e.Handled = true;
		}
	}
}
