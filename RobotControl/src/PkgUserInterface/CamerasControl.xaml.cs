/*
 * Lists one CameraControl for each camera known to CameraManager and rebuilds the whole list
 * whenever that list changes. A placeholder text is shown when no cameras are known.
 */
using System;
using System.Windows.Controls;
using RobotControl.Hardware.Camera;

namespace RobotControl.PkgUserInterface
{
	/// <summary>
	/// Interaction logic for CamerasControl.xaml
	/// </summary>
	public partial class CamerasControl : UserControl
	{
        public CamerasControl()
        {
			InitializeComponent();
			CameraManager.Instance.CameraListChange += OnCamerasListChanged;
			UpdateList();
        }

		private void OnCamerasListChanged(CameraManager manager)
		{
			// The change event may arrive off the UI thread, so the rebuild runs on the
			// dispatcher.
			MainWindow.Instance.Dispatcher.BeginInvoke(new Action(UpdateList));
		}

		private void UpdateList()
		{
			// Old controls are disposed before being cleared so that their handlers are detached
			// from their cameras.
			foreach (CameraControl control in CamerasPanel.Children)
			{
				control.Dispose();
			}
			CamerasPanel.Children.Clear();
			foreach (CameraInterface Camera in CameraManager.Instance.CameraList)
			{
				var control = new CameraControl(Camera);
				CamerasPanel.Children.Add(control);
			}
			tbNoCameras.Visibility = CamerasPanel.Children.Count > 0 ?
				System.Windows.Visibility.Collapsed :
				System.Windows.Visibility.Visible;
		}
	}
}
