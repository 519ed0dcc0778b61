/*
 * Lists the user frames saved on the connected controller and lets the operator create, edit or
 * delete them; creating and editing hand over to the main window's user-frame wizard. The list is
 * rebuilt on every connection change and every frames-changed event, and the control is enabled
 * only while a robot is connected.
 */
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RobotControl.PkgUserInterface.Configuration.Project
{
	/// <summary>
	/// Interaction logic for UserFramesConfigControl.xaml
	/// </summary>
	public partial class UserFramesConfigControl : UserControl
	{
		/// <summary>
		/// Init everything
		/// </summary>
		public UserFramesConfigControl()
		{
			InitializeComponent();
			RefreshFrames();
			KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
			KinematicsManager.Instance.UserFramesChanged += CYVIREL_UserFramesChanged;
			// Called with nulls to disable Edit and Delete, since nothing is selected yet.
			OnSelectionChanged(null, null);
		}

		private void CYVIREL_UserFramesChanged()
		{
			RefreshFrames();
		}

		/// <summary>
		/// Called when the connection status with the robot changes
		/// </summary>
		/// <param name="isConnected">True if now connected</param>
		private void OnConnectionChanged(Boolean isConnected)
		{
			if (!Dispatcher.CheckAccess())
			{
				// Posted asynchronously; the refresh it triggers then runs on the UI thread.
				Dispatcher.BeginInvoke(new Action<Boolean>(OnConnectionChanged), new Object[] { isConnected });
				return;
			}

			IsEnabled = isConnected;
			RefreshFrames();
		}

		/// <summary>
		/// Refreshes the list of frames and adds them to the list box
		/// </summary>
		private void RefreshFrames()
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.Invoke(() =>
				{
					RefreshFrames();
				});
				return;
			}

			// Cleared first, so a disconnected robot leaves an empty list.
			m_FramesList.Items.Clear();

			var robot = KinematicsManager.Instance.Robot;
			if (robot?.IsConnected == true)
			{
				var frames = robot.CYVIREL.GetUserFrames();
				foreach (String frame in frames.Keys)
				{
					var item = new ListBoxItem();
					item.Content = frame;
					// The UserFrame object is kept in Tag; edit, delete and double-click read its
					// name from there.
					item.Tag = frames[frame];
					item.MouseDoubleClick += OnItemDoubleClick;
					m_FramesList.Items.Add(item);
				}
			}

			IsEnabled = robot?.IsConnected ?? false;
		}

		private void OnCreateButton_Click(object sender, RoutedEventArgs e)
		{
			MainWindow.Instance.MainCtrl.CloseBackstage();
			// A null name starts the wizard for a new frame, while Edit and double-click pass the
			// selected frame's name.
			MainWindow.Instance.StartUserFrameWizard(null);
		}

		private void OnDeleteButton_Click(object sender, RoutedEventArgs e)
		{
			ListBoxItem i = m_FramesList.SelectedItem as ListBoxItem;
			if (i != null)
			{
				UserFrame uf = i.Tag as UserFrame;
				// Only sends the delete command; the list itself is not changed here.
				KinematicsManager.Instance.Robot?.CYVIREL.SendCmdDeleteUserFrame(uf.Name);
			}
		}

		private void OnEditButton_Click(object sender, RoutedEventArgs e)
		{
			ListBoxItem i = m_FramesList.SelectedItem as ListBoxItem;
			if (i != null)
			{
				UserFrame uf = i.Tag as UserFrame;
				MainWindow.Instance.StartUserFrameWizard(uf.Name);
			}
		}

		private void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
		{
			ListBoxItem i = sender as ListBoxItem;
			if (i != null)
			{
				MainWindow.Instance.StartUserFrameWizard(((UserFrame)i.Tag).Name);
			}
		}

		private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			Boolean selected = (m_FramesList.SelectedItem != null);
			m_EditButton.IsEnabled = selected;
			m_DeleteButton.IsEnabled = selected;
		}
	}
}
