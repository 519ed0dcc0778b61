/*
 * Shows program counters, part counts and uptimes of the connected robot. A periodic multimedia
 * timer refreshes them, and it runs only while the control is loaded. Each tick calls UpdateAll,
 * whose two updates run directly on the UI thread or are queued onto it through the dispatcher.
 * Each update fills its text blocks from OperationStats, or shows the NA text when the robot is
 * disconnected or no statistics exist.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RobotControl.Kinematic;
using RobotControl.Hardware;
using Multimedia;
using EventArgs = System.EventArgs;

namespace RobotControl.PkgUserInterface
{
	/// <summary>
	/// Interaction logic for StatisticsControl.xaml
	/// </summary>
	public partial class StatisticsControl : UserControl
	{
		/// <summary>
		/// Periodic with Period 1000 and Resolution 50, and its Tick handler refreshes every field.
		/// </summary>
		private readonly Timer RefreshTimer;
		public StatisticsControl()
		{
			InitializeComponent();
			// Starting on Loaded and stopping on Unloaded keeps ticks from updating a control that
			// is not in the visual tree.
			this.Loaded += OnLoaded;
			this.Unloaded += OnUnloaded;

			RefreshTimer = new Multimedia.Timer();
			RefreshTimer.Mode = Multimedia.TimerMode.Periodic;
			RefreshTimer.Period = 1000;
			RefreshTimer.Resolution = 50;
			RefreshTimer.Tick += RefreshTimer_Tick;
		}

		private void RefreshTimer_Tick(object sender, EventArgs e)
		{
			UpdateAll();
		}

		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			RefreshTimer.Stop();
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			RefreshTimer.Start();
		}

		private void UpdateAll()
		{
			UpdateProgram();
			UpdateSystem();
		}

		string PositiveOrNA(int value)
		{
			// Negative counts mean unknown, so -1 shows the NA text and 0 shows "0".
			if (value < 0)
				return UnitsProvider.Instance.NA;
			return value.ToString();
		}

		void UpdateProgram()
		{
			if (this.Dispatcher.CheckAccess() == false)
			{
				// BeginInvoke queues the update without waiting, so the timer thread does not
				// block on the UI.
				this.Dispatcher.BeginInvoke(new Action(InvokeUpdateProgram));
				return;
			}
			InvokeUpdateProgram();
		}

		void InvokeUpdateProgram()
		{
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot?.IsConnected == true)
			{
				LorviRel.OperationStatistics operationStats = robot?.CYVIREL.OperationStats;
				if (operationStats != null)
				{
					tTotalProgramStarts.Text = PositiveOrNA(operationStats.ProgramStartsTotal);
					tProgramStarts.Text = PositiveOrNA(operationStats.ProgramStartsSinceStartup);
					tProgramDuration.Text = UnitsProvider.Instance.DurationFormatterShort(operationStats.LastProgramDuration, UnitsProvider.TimePrecision.HundredthSeconds);

					// Parts default to 0, and a failed read leaves that value in place.
					int parts_good = 0;
					int parts_bad = 0;
					try
					{
						// The cast to int truncates any fractional part of the variable.
						parts_good = (int)robot.CYVIREL.Variables.GetNumberVariable(VariablesManager.SystemVariablePartsGood);
					}
					catch { /* so not initialized/read, don't change default value */ }
					try
					{
						parts_bad = (int)robot.CYVIREL.Variables.GetNumberVariable(VariablesManager.SystemVariablePartsBad);
					}
					catch { /* so not initialized/read, don't change default value */ }
					int parts_total = parts_good + parts_bad;
					// With 3 good and 1 bad, the total is 4, giving "3 (75.00 %)" and "1 (25.00
					// %)" in a culture that formats P2 that way. A total of 0 shows 0 %, which
					// avoids dividing by zero.
					tPartsGood.Text = String.Format("{0} ({1:P2})", parts_good, parts_total > 0 ? (double) parts_good / parts_total : 0);
					tPartsBad.Text = String.Format("{0} ({1:P2})", parts_bad, parts_total > 0 ? (double) parts_bad / parts_total : 0);

					return;
				}
			}

			// Reached when the robot is disconnected or has no statistics.
			tTotalProgramStarts.Text = UnitsProvider.Instance.NA;
			tProgramStarts.Text = UnitsProvider.Instance.NA;
			tProgramDuration.Text = UnitsProvider.Instance.NA;
			tPartsGood.Text = UnitsProvider.Instance.NA;
			tPartsBad.Text = UnitsProvider.Instance.NA;
		}

		void UpdateSystem()
		{
			if (this.Dispatcher.CheckAccess() == false)
			{
				this.Dispatcher.BeginInvoke(new Action(InvokeUpdateSystem));
				return;
			}
			InvokeUpdateSystem();
		}

		void InvokeUpdateSystem()
		{
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot?.IsConnected == true)
			{
				LorviRel.OperationStatistics operationStats = robot?.CYVIREL.OperationStats;
				if (operationStats != null)
				{
					// Uptimes use minute precision, while the program duration above uses
					// hundredths of seconds.
					tUptimeComplete.Text = UnitsProvider.Instance.DurationFormatterShort(operationStats.UpTimeComplete, UnitsProvider.TimePrecision.Minutes);
					tUptimeEnabled.Text = UnitsProvider.Instance.DurationFormatterShort(operationStats.UpTimeEnabled, UnitsProvider.TimePrecision.Minutes);
					tUptimeMotion.Text = UnitsProvider.Instance.DurationFormatterShort(operationStats.UpTimeMotion, UnitsProvider.TimePrecision.Minutes);
					tUptimeLast.Text = UnitsProvider.Instance.DurationFormatterShort(operationStats.UpTimeLast, UnitsProvider.TimePrecision.Minutes);
					return;
				}
			}

			tUptimeComplete.Text = UnitsProvider.Instance.NA;
			tUptimeEnabled.Text = UnitsProvider.Instance.NA;
			tUptimeMotion.Text = UnitsProvider.Instance.NA;
			tUptimeLast.Text = UnitsProvider.Instance.NA;
		}
	}
}
