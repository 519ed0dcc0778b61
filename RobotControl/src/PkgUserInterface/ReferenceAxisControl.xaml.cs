/*
 * Shows the referencing status of one robot or external axis and offers a button that references
 * that single axis. Changes to the robot list, connection or motion enabling, and loading the
 * control, trigger a refresh of visibility and status. The refresh code reads the current robot
 * from the kinematics manager singleton. Calls made off the UI thread are queued onto the
 * control's dispatcher before any element is touched.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using static RobotControl.Hardware.LorviRel;

namespace RobotControl.PkgUserInterface
{
	/// <summary>
	/// Interaction logic for ReferenceAxisControl.xaml
	/// </summary>
	public partial class ReferenceAxisControl : UserControl
	{
		/// <summary>
		/// Values 0 to 5 pick a robot axis. From 6 upward the value picks external axis Axis minus
		/// 6, so 7 means external axis 1.
		/// </summary>
		public int Axis { get; set; }

		public string Caption
		{
			get { return Label.Text; }
			set { Label.Text = value; }
		}


		public ReferenceAxisControl()
		{
			InitializeComponent();

			KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;
			KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
			KinematicsManager.Instance.MotionEnabledChanged += OnMotionEnabledChanged;

			Loaded += OnLoaded;
		}

		private void OnRobotListChanged()
		{
			UpdateVisibility();
			// The status is rebuilt from a newly constructed ReferencingState, not from one read
			// back from the robot.
			UpdateState(new ReferencingState());
		}

		private void OnMotionEnabledChanged()
		{
			UpdateVisibility();
		}

		private void OnConnectionChanged(bool isConnected)
		{
			UpdateState(new ReferencingState());
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			UpdateVisibility();
			UpdateState(new ReferencingState());
		}

		private delegate void UpdateRefStateInvoker(ReferencingState refState);

		private void InvokeUpdateState(ReferencingState refState)
		{
			var robot = KinematicsManager.Instance.Robot;
			if (robot != null)
			{
				if (robot.IsConnected)
				{
					// Stays NotReferenced for Axis 9 and above, which indexes neither array, so
					// such a control shows the unreferenced text.
					ReferencingState.State axisState = ReferencingState.State.NotReferenced;
					if (Axis < 6) axisState = refState.RobotAxes[Axis];
					else if (Axis < 9) axisState = refState.ExternalAxes[Axis - 6];

					if (axisState == ReferencingState.State.Referenced)
					{
						State.Text = App.LoadString("ReferencingReferenced");
						State.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
					}
					else if (axisState == ReferencingState.State.Referencing)
					{
						State.Text = App.LoadString("ReferencingReferencing");
						State.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.HighlightBrush");
					}
					else
					{
						State.Text = App.LoadString("ReferencingUnreferenced");
						State.Foreground = Brushes.Red;

					}
					// The reference button is usable only while the robot reports its motors
					// enabled.
					Button.IsEnabled = robot.IsMotorsEnabled;
				}
				else
				{
					State.Text = App.LoadString("ReferencingDisconnected");
					State.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush4");
					Button.IsEnabled = false;
				}
			}
			else
			{
				State.Text = App.LoadString("ReferencingNotAvailable");
				State.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush4");
				Button.IsEnabled = false;
			}
		}

		public void UpdateState(ReferencingState refState)
		{
			// Event handlers can run on other threads. BeginInvoke queues the update on the UI
			// thread and returns before the update runs.
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new UpdateRefStateInvoker(InvokeUpdateState), refState);
			}
			else
			{
				InvokeUpdateState(refState);
			}
		}

		private void InvokeUpdateVisibility()
		{
			bool val = false;
			var robot = KinematicsManager.Instance.Robot;
			if (robot != null)
			{
				// The control is visible only if the hardware has the axis. For example, Axis 7
				// with two external axes gives 1 < 2, so it is visible.
				if (Axis < 6)
					val = Axis < robot.HardwareInterface.RobotAxes.Count;
				else
					val = Axis - 6 < robot.HardwareInterface.ExternalAxes.Count;
			}
			Visibility = val ? Visibility.Visible : Visibility.Collapsed;
		}

		private void UpdateVisibility()
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new System.Action(InvokeUpdateVisibility));
			}
			else
			{
				InvokeUpdateVisibility();
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			var robot = KinematicsManager.Instance.Robot;
			if (robot != null)
			{
				// Uses the same index split as the display, so external axes are passed as Axis
				// minus 6.
				if (Axis < 6) robot.CYVIREL.ReferenceSingleJoint(Hardware.HardwareProtocol.AxisType.Robot, Axis);
				else robot.CYVIREL.ReferenceSingleJoint(Hardware.HardwareProtocol.AxisType.External, Axis - 6);
			}
		}
	}
}
