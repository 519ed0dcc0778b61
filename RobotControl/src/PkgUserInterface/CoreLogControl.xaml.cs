/*
 * Shows the core process's log entries in a bounded list that follows the newest entry until the
 * user scrolls up. Entries arrive three ways: the robot's stored CYVIREL log messages are replayed by
 * FillList on load, KinematicsManager's LogCYVIREL event adds them, and so does the OutputAvailable
 * event of the controller set through SetCoreController. All three go through AddEvent, which
 * moves work to the UI thread, drops Debug entries, trims the oldest and scrolls. Loaded makes
 * every subscription and Unloaded undoes them, with isLoaded keeping them paired, and the list is
 * cleared on PreConnect and by the Clear button.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RobotControl.Hardware;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface
{
	/// <summary>
	/// Interaction logic for CoreLogControl.xaml
	/// </summary>
	public partial class CoreLogControl : UserControl
	{
		/// <summary>
		/// Bound as ItemsSource in the constructor and changed only on the UI thread, by AddEvent
		/// and InvokeClear.
		/// </summary>
		private readonly ObservableCollection<CoreProcessController.LogEntry> m_Items = new ObservableCollection<CoreProcessController.LogEntry>();
		/// <summary>
		/// Upper bound on the list; AddEvent removes one oldest entry per add, so the count never
		/// exceeds this value.
		/// </summary>
		private readonly int MaxEntryCount = LorviRel.MaxLogEntryCount;
		/// <summary>
		/// Set by ListView_ScrollChanged; while true, new entries and becoming visible scroll the
		/// last entry into view.
		/// </summary>
		private bool m_IsLockedToEnd = true;
		/// <summary>
		/// Loaded and Unloaded can each fire more than once, so this flag keeps the handlers from
		/// subscribing twice or unsubscribing twice.
		/// </summary>
		private bool isLoaded = false;
		private CoreProcessController coreController = null;

		public CoreLogControl()
		{
			InitializeComponent();
			MyList.ItemsSource = m_Items;
			Loaded += LogControl_Loaded;
			Unloaded += LogControl_Unloaded;

			IsVisibleChanged += LogControl_IsVisibleChanged;
		}

		private void LogControl_Loaded(object sender, RoutedEventArgs e)
		{
			if (isLoaded == false)
			{
				var scrollViewer = GetScrollViewer(MyList);
				if (scrollViewer != null)
				{
					scrollViewer.ScrollChanged += Sv_ScrollChanged;
				}

				KinematicsManager.Instance.LogCYVIREL += OnLogCYVIREL;
				ConnectionSingleton.Instance.PreConnect += OnPreConnect;

				// Takes the current controller's OutputAvailable feed; SetCoreController(null) in
				// Unloaded releases it.
				SetCoreController(ConnectionSingleton.Instance.CoreManager.CoreController);
				FillList();

				isLoaded = true;
			}
		}

		private void LogControl_Unloaded(object sender, RoutedEventArgs e)
		{
			if (isLoaded == true)
			{
				var scrollViewer = GetScrollViewer(MyList);
				if (scrollViewer != null)
				{
					scrollViewer.ScrollChanged -= Sv_ScrollChanged;
				}

				KinematicsManager.Instance.LogCYVIREL -= OnLogCYVIREL;
				ConnectionSingleton.Instance.PreConnect -= OnPreConnect;

				SetCoreController(null);

				isLoaded = false;
			}
		}

		private void AddEvent(CoreProcessController.LogEntry loggingEvent)
		{
			// Log events can arrive on worker threads; BeginInvoke queues this same call on the UI
			// thread without blocking the sender.
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(() => AddEvent(loggingEvent)));
				return;
			}

			if (loggingEvent.Level == CoreProcessController.LogEntry.Severity.DEBUG)
			{
				// do not add message if we do not wan's to display debug information
				return;
			}

			m_Items.Add(loggingEvent);
			// With a cap of 100, adding entry 101 removes index 0 and the count stays at 100.
			if (m_Items.Count > MaxEntryCount)
			{
				m_Items.RemoveAt(0);
			}
			MyList.Items.Refresh();

			if (MyList.View is GridView gv)
			{
				// Puts the Time column back to the 60 set in XAML before UpdateColumnsWidth
				// recomputes the widths.
				gv.Columns[1].Width = 60;
			}

			if (m_IsLockedToEnd)
			{
				MyList.ScrollIntoView(loggingEvent);
			}

			ListViewBehaviors.UpdateColumnsWidth(MyList);
		}

		private void FillList()
		{
			// Clearing first means a second Loaded replays the stored messages without duplicating
			// them.
			Clear();
			var robot = KinematicsManager.Instance.Robot;
			if (robot?.CYVIREL != null)
			{
				foreach (var entry in robot.CYVIREL.LogMessages)
				{
					AddEvent(entry);
				}
			}
		}

		private void OnPreConnect()
		{
			Clear();
		}

		private void LogControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// scroll into view only on change because we are reordering elements in list on each event and scrollbar remain old position
			if (IsVisible && m_IsLockedToEnd && m_Items.Count > 0)
			{
				MyList.ScrollIntoView(m_Items[m_Items.Count - 1]);
			}
		}

		private void OnLogCYVIREL(TimeSpan timeStamp, CoreProcessController.LogEntry.Severity logLevel, string message)
		{
			// When IsCoreStartedByUs is true these events are dropped, and only FillList and the
			// OutputAvailable subscription add entries.
			if (ConnectionSingleton.Instance.IsCoreStartedByUs == false)
			{
				AddEvent(new CoreProcessController.LogEntry(logLevel, message));
			}
		}

		private static ScrollViewer GetScrollViewer(ListView lv)
		{  // Extract the scrollviewer component of a listview (used for auto-scrolling)
			
			// Before the template is applied the ListView has no visual children, so this returns
			// null and Loaded skips the ScrollChanged hook; an unexpected template makes the cast
			// throw, which is caught and also yields null.
			if (VisualTreeHelper.GetChildrenCount(lv) > 0)
			{
				try
				{
					return (ScrollViewer)VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(lv, 0), 0);
				}
				catch { };
			}
			return null;
		}


		public void SetCoreController(CoreProcessController controller)
		{
			// Unsubscribing the previous controller first leaves at most one OutputAvailable
			// subscription, whether switching controllers or passing null.
			if(coreController != null)
			{
				coreController.OutputAvailable -= CoreController_OutputAvailable;
			}
			
			coreController = controller;

			if(coreController != null)
            {
				coreController.OutputAvailable += CoreController_OutputAvailable;
			}
			
		}

		private void CoreController_OutputAvailable(List<CoreProcessController.LogEntry> logEntries)
        {
            foreach (var entry in logEntries)
            {
				AddEvent(entry);
            }
        }

		private void InvokeClear()
		{
			m_Items.Clear();
			MyList.Items.Refresh();

			(MyList.View as GridView).Columns[1].Width = 60;
		}

		public void Clear()
		{
			// PreConnect may call this off the UI thread, so the clear is queued to the list's
			// dispatcher.
			if (!MyList.Dispatcher.CheckAccess())
			{
				MyList.Dispatcher.BeginInvoke(new Action(InvokeClear));
				return;
			}

			InvokeClear();
		}

		private void Sv_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			ListViewBehaviors.UpdateColumnsWidth(MyList);
		}

		private void MyList_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			ListViewBehaviors.UpdateColumnsWidth(MyList);
		}

		private void ListView_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			// Only a downward scroll that lands exactly at the bottom locks to the end again; any
			// upward scroll unlocks, and a change with VerticalChange of 0 leaves the flag as it
			// was.
			if ((e.VerticalChange > 0) && (e.VerticalOffset + e.ViewportHeight == e.ExtentHeight))
			{
				m_IsLockedToEnd = true;
			}
			else if (e.VerticalChange < 0)
			{
				m_IsLockedToEnd = false;
			}
		}
	

		private void ClearButton_Click(object sender, RoutedEventArgs e)
		{
			Clear();
		}

		private void CollectLogFilesButton_Click(object sender, RoutedEventArgs e)
		{
			LogFilesDialog dialog = new LogFilesDialog(LogFilesDialog.Mode.SaveAs);
			dialog.Show();
		}
	}
}
