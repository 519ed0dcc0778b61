/*
 * Shows one camera's name, status, target pose and latest image, and lets the user trigger an
 * image capture through the connected robot. The constructor subscribes to the camera's events and
 * Dispose detaches them again. Every UI change is marshalled onto the dispatcher, so camera events
 * may arrive from any thread. Each new frame is encoded to a BMP stream off the UI thread and
 * decoded on it, and a still-pending earlier frame is aborted so only the newest one is drawn.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RobotControl.DataTypes;
using RobotControl.Hardware.Camera;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface
{
	/// <summary>
	/// Interaction logic for CameraControl.xaml
	/// </summary>
	public partial class CameraControl : UserControl, IDisposable
	{
		private readonly string m_headerFormat;
		private readonly CameraInterface Camera;
		private DispatcherOperation imageUpdateOperation;
		private MemoryStream Image = new MemoryStream();

		public CameraControl(CameraInterface camera)
		{
			InitializeComponent();
			// The header text from the markup is kept as a format string, filled with Camera.Name
			// and Camera.TypeUI on every refresh.
			m_headerFormat = Header.Text;
			Camera = camera;
			Camera.StatusChanged += OnCameraChanged;
			Camera.ObjectInfoChanged += OnCameraChanged;
			Camera.ImageAvailable += Camera_ImageAvailable;
			Camera.ImageUnavailable += Camera_ImageUnavailable;
			UpdateUI();
		}

		/// <summary>
		/// Detaching all four handlers stops the camera from calling into a control that has been
		/// removed from the panel.
		/// </summary>
		public void Dispose()
		{
			Camera.StatusChanged -= OnCameraChanged;
			Camera.ObjectInfoChanged -= OnCameraChanged;
			Camera.ImageAvailable -= Camera_ImageAvailable;
			Camera.ImageUnavailable -= Camera_ImageUnavailable;
			Image.Dispose();
		}

		private void OnCameraChanged(CameraInterface camera)
		{
			UpdateUI();
		}

		public void UpdateUI()
		{
			if (!MainWindow.Instance.Dispatcher.CheckAccess())
			{
				MainWindow.Instance.Dispatcher.BeginInvoke(new Action(InvokeUpdateUI));
				return;
			}
			InvokeUpdateUI();
		}

		private void InvokeUpdateUI()
		{
			Header.Text = string.Format(m_headerFormat, Camera.Name, Camera.TypeUI);
			tbStatus.Text = Camera.GetStatusUI();
			Camera.GetTargetPos(out Vector3 position, out Vector3 orientation, out int modelClass);
			tbModelClass.Text = modelClass.ToString();
			tbPositionX.Text = string.Format("{0:F1} mm", position.x);
			tbPositionY.Text = string.Format("{0:F1} mm", position.y);
			tbPositionZ.Text = string.Format("{0:F1} mm", position.z);
			tbPositionA.Text = string.Format("{0:F2}°", orientation.x);
			bTriggerImage.Visibility = Camera.CanTriggerImage ? Visibility.Visible : Visibility.Collapsed;
		}

		private void Camera_ImageUnavailable(CameraInterface Camera)
		{
			CameraImage.Dispatcher.BeginInvoke(new Action(() =>
			{
				CameraImage.Source = null;
				CameraImage.Visibility = Visibility.Collapsed;
				Image.Dispose();
			}));
		}

		private void Camera_ImageAvailable(CameraInterface Camera, System.Drawing.Bitmap image)
		{
			// Drops a frame that the dispatcher has not yet shown, so a slow UI thread skips stale
			// frames instead of queueing them.
			if (imageUpdateOperation != null && imageUpdateOperation.Status == DispatcherOperationStatus.Pending)
			{
				imageUpdateOperation.Abort();
			}
			MemoryStream stream = new MemoryStream();
			image.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
			// Rewinds the stream after Save so that BitmapImage reads the image from its first
			// byte.
			stream.Position = 0;
			imageUpdateOperation = CameraImage.Dispatcher.BeginInvoke(new Action(() =>
			{
				try
				{
					// Releases the previous frame's stream before this one takes its place.
					Image.Dispose();
					Image = stream;
					BitmapImage bitmap = new BitmapImage();
					bitmap.BeginInit();
					bitmap.StreamSource = Image;
					// OnLoad decodes the whole stream at EndInit, so the bitmap no longer needs
					// the stream once the next frame disposes it.
					bitmap.CacheOption = BitmapCacheOption.OnLoad;
					bitmap.EndInit();
					CameraImage.Source = bitmap;
					CameraImage.Visibility = Visibility.Visible;
				}
				catch
				{
				}
			}));
		}

		private void bTriggerImage_Click(object sender, RoutedEventArgs e)
		{
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot?.IsConnected == true)
			{
				robot.CYVIREL.SendTriggerCamera(Camera.Name);
			}
		}
	}
}
