/*
 * Mirrors one camera's settings in editable WPF controls and writes them back on demand. Init
 * copies each camera value into its control and keeps a rounded copy as the baseline. IsChanged
 * compares the controls against that baseline, using tolerances for the decimal fields. Apply
 * writes the control values back to the camera, and ResetChanged makes the current control values
 * the new baseline. The coordinate-type radio buttons decide whether the geometry section is shown
 * and whether the simulated Z can be edited, both at load and on every toggle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RobotControl.Hardware.Camera;
using RobotControl.PkgUserInterface;

namespace RobotControl.PkgUserInterface.Configuration
{
	/// <summary>
	/// Interaction logic for CameraIFMO2DListEntryControl.xaml
	/// </summary>
	public partial class CameraIFMO2DListEntryControl : CameraListEntryControl
	{
        /// <summary>
        /// The camera being edited; the control reads it in Init and writes to it in Apply.
        /// </summary>
        public CameraIFMO2D Camera { get; private set; }

        public override CameraInterface GetCamera()
        {
            return Camera;
        }
        #region Editable
        /// <summary>
        /// Set once by Init; until then IsChanged reports no change and Apply does nothing.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// The m_original fields hold the baseline taken in Init or in the last ResetChanged, and
        /// IsChanged compares the controls against them.
        /// </summary>
        private string m_originalName = "";
        private bool m_originalIsImageEnabled;
        private string m_originalIPAddress = "";
        private int m_originalPort = -1;
        private string m_originalDescription = "";
        /// <summary>
        /// The header's text as loaded from XAML, kept so UpdateHeader can format it again after
        /// every name edit.
        /// </summary>
        private readonly string m_headerTitleFormat;
        private CameraIFMO2D.CoordinateType m_originalSourceCoordinateType;
        private  double m_originalScaleX;
        private double m_originalScaleY;
        private double m_originalOriginX;
        private double m_originalOriginY;
        private double m_originalOriginZ;
        private double m_originalLookX;
        private double m_originalLookY;
        private double m_originalLookZ;
        private double m_originalUpX;
        private double m_originalUpY;
        private double m_originalUpZ;
        private double m_originalZDistance;
        private double m_originalSimX;
        private double m_originalSimY;
        private double m_originalSimZ;
        private double m_originalSimA;
        private int m_originalSimModelClass;
        #endregion

        /// <summary>
        /// InitializeComponent must run first, because both the header format capture and Init read
        /// controls and the DataContext that it creates.
        /// </summary>
        public CameraIFMO2DListEntryControl(CameraIFMO2D camera)
		{
            Camera = camera;
            InitializeComponent();
            m_headerTitleFormat = Header.Text;
            Init();
        }

        private void Init()
        {
            if (!initialized)
            {
                // The view model is the DataContext that the XAML declares.
                CameraIFMO2DListEntryControl_ViewModel viewModel = (CameraIFMO2DListEntryControl_ViewModel)DataContext;
                viewModel.IgnoredCamera = Camera;
                TbName.Text = m_originalName = Camera.Name;
                UpdateHeader();
                CbImageEnabled.IsChecked = m_originalIsImageEnabled = Camera.Active;
                TbIPAddress.Text = m_originalIPAddress = Camera.IpAddress;
                TbPort.Value = m_originalPort = Camera.Port;
                TbDescription.Text = m_originalDescription = Camera.Description;
                m_originalSourceCoordinateType = Camera.SourceCoordinateType;
                // In image coordinates the geometry section is shown and the simulated Z is
                // locked; CoordinateTypeChanged applies the same rule later.
                bool imageCoordinates = (Camera.SourceCoordinateType == CameraIFMO2D.CoordinateType.ImageCoordinates);
                if (imageCoordinates)
                    rbImageCoordinates.IsChecked = true;
                else
                    rbRobotCoordinates.IsChecked = true;
                tbGeometryHeader.Visibility = imageCoordinates ? Visibility.Visible : Visibility.Collapsed;
                gGeometry.Visibility = imageCoordinates ? Visibility.Visible : Visibility.Collapsed;
                SimZ.IsEnabled = !imageCoordinates;
                // Values are rounded to three decimals to match the F3 display, so the baseline
                // equals what the control shows. For example, a ScaleX of 1.23456 becomes 1.235 in
                // both the control and m_originalScaleX.
                ScaleX.Value = m_originalScaleX = Math.Round(Camera.ScaleX, 3);
                ScaleY.Value = m_originalScaleY = Math.Round(Camera.ScaleY, 3);
                OriginX.Value = m_originalOriginX = Math.Round(Camera.Origin.x, 3);
                OriginY.Value = m_originalOriginY = Math.Round(Camera.Origin.y, 3);
                OriginZ.Value = m_originalOriginZ = Math.Round(Camera.Origin.z, 3);
                LookX.Value = m_originalLookX = Math.Round(Camera.Look.x, 3);
                LookY.Value = m_originalLookY = Math.Round(Camera.Look.y, 3);
                LookZ.Value = m_originalLookZ = Math.Round(Camera.Look.z, 3);
                UpX.Value = m_originalUpX = Math.Round(Camera.Up.x, 3);
                UpY.Value = m_originalUpY = Math.Round(Camera.Up.y, 3);
                UpZ.Value = m_originalUpZ = Math.Round(Camera.Up.z, 3);
                ZDistance.Value = m_originalZDistance = Math.Round(Camera.ZDistance, 3);
                SimX.Value = m_originalSimX = Math.Round(Camera.SimulatedPosition.x, 3);
                SimY.Value = m_originalSimY = Math.Round(Camera.SimulatedPosition.y, 3);
                SimZ.Value = m_originalSimZ = Math.Round(Camera.SimulatedPosition.z, 3);
                SimA.Value = m_originalSimA = Math.Round(Camera.SimulatedOrientation, 3);
                // The model class is an integer, so it is copied without rounding.
                SimModelClass.Value = m_originalSimModelClass = Camera.SimulatedModelClass;
                initialized = true;
            }
        }

        private void UpdateHeader()
        {
            // Spaces are removed from the name, the same as Apply does when it stores it, so the
            // header shows the name that will be saved.
            Header.Text = (string.Format(m_headerTitleFormat, TbName.Text.Replace(" ", "")));
        }

        /// <summary>
        /// Returns true only when the difference is strictly below minDiff. With minDiff 0.01, 0.50
        /// and 0.52 differ by 0.02 and count as different.
        /// </summary>
        private static bool AreDoubleEqual(double a, double b, double minDiff)
        {
            return (Math.Abs(a - b) < minDiff);
        }

        /// <summary>
        /// Returns at the first group that differs.
        /// </summary>
        public override bool IsChanged()
        {
            if (!initialized)
                return false;

            // TbPort.Value is an int?, so a cleared port field (null) never equals the stored int
            // and counts as a change.
            if (m_originalName != TbName.Text || m_originalIsImageEnabled != CbImageEnabled.IsChecked.GetValueOrDefault() || m_originalIPAddress != TbIPAddress.Text
                || m_originalPort != TbPort.Value || m_originalDescription != TbDescription.Text)
                return true;
            // A change is reported only when a checked button disagrees with the baseline; if
            // neither button is checked, this test finds nothing.
            if ((rbImageCoordinates.IsChecked.GetValueOrDefault() && m_originalSourceCoordinateType != CameraIFMO2D.CoordinateType.ImageCoordinates) ||
                (rbRobotCoordinates.IsChecked.GetValueOrDefault() && m_originalSourceCoordinateType != CameraIFMO2D.CoordinateType.RobotCoordinates))
                return true;
            // Simulation values use 0.01 to match their two-decimal display. SimModelClass, like
            // the port, counts as changed when it is empty.
            if (!AreDoubleEqual(m_originalSimX, SimX.Value.GetValueOrDefault(), 0.01)
                    || !AreDoubleEqual(m_originalSimY, SimY.Value.GetValueOrDefault(), 0.01) || !AreDoubleEqual(m_originalSimZ, SimZ.Value.GetValueOrDefault(), 0.01)
                    || !AreDoubleEqual(m_originalSimA, SimA.Value.GetValueOrDefault(), 0.01) || m_originalSimModelClass != SimModelClass.Value)
                return true;
            // Geometry fields use 0.001 to match their three-decimal display.
            if (!AreDoubleEqual(m_originalScaleX, ScaleX.Value.GetValueOrDefault(), 0.001) || !AreDoubleEqual(m_originalScaleY, ScaleY.Value.GetValueOrDefault(), 0.001))
                return true;
            if (!AreDoubleEqual(m_originalOriginX, OriginX.Value.GetValueOrDefault(), 0.001) || !AreDoubleEqual(m_originalOriginY, OriginY.Value.GetValueOrDefault(), 0.001) 
                    || !AreDoubleEqual(m_originalOriginZ, OriginZ.Value.GetValueOrDefault(), 0.001))
                return true;
            if (!AreDoubleEqual(m_originalLookX, LookX.Value.GetValueOrDefault(), 0.001) || !AreDoubleEqual(m_originalLookY, LookY.Value.GetValueOrDefault(), 0.001) 
                    || !AreDoubleEqual(m_originalLookZ, LookZ.Value.GetValueOrDefault(), 0.001))
                return true;
            if (!AreDoubleEqual(m_originalUpX, UpX.Value.GetValueOrDefault(), 0.001) || !AreDoubleEqual(m_originalUpY, UpY.Value.GetValueOrDefault(), 0.001) 
                    || !AreDoubleEqual(m_originalUpZ, UpZ.Value.GetValueOrDefault(), 0.001))
                return true;
            // ZDistance is compared with 0.001, matching its three-decimal display.
            if (!AreDoubleEqual(m_originalZDistance, ZDistance.Value.GetValueOrDefault(), 0.001))
                return true;

            return false;
        }

        /// <summary>
        /// Takes the control values exactly as they are, without rounding, and does not check
        /// initialized. An empty field is stored as 0, but an empty port or model class still reads
        /// as changed because IsChanged compares them as nullable.
        /// </summary>
        public override void ResetChanged()
        {
            m_originalName = TbName.Text;
            m_originalIsImageEnabled = CbImageEnabled.IsChecked.GetValueOrDefault();
            m_originalIPAddress = TbIPAddress.Text;
            m_originalPort = TbPort.Value.GetValueOrDefault();
            m_originalDescription = TbDescription.Text;
            if (rbImageCoordinates.IsChecked.GetValueOrDefault())
                m_originalSourceCoordinateType = CameraIFMO2D.CoordinateType.ImageCoordinates;
            else
                m_originalSourceCoordinateType = CameraIFMO2D.CoordinateType.RobotCoordinates;
            m_originalSimX = SimX.Value.GetValueOrDefault();
            m_originalSimY = SimY.Value.GetValueOrDefault();
            m_originalSimZ = SimZ.Value.GetValueOrDefault();
            m_originalSimA = SimA.Value.GetValueOrDefault();
            m_originalSimModelClass = SimModelClass.Value.GetValueOrDefault();
            m_originalScaleX = ScaleX.Value.GetValueOrDefault();
            m_originalScaleY = ScaleY.Value.GetValueOrDefault();
            m_originalOriginX = OriginX.Value.GetValueOrDefault();
            m_originalOriginY = OriginY.Value.GetValueOrDefault();
            m_originalOriginZ = OriginZ.Value.GetValueOrDefault();
            m_originalLookX = LookX.Value.GetValueOrDefault();
            m_originalLookY = LookY.Value.GetValueOrDefault();
            m_originalLookZ = LookZ.Value.GetValueOrDefault();
            m_originalUpX = UpX.Value.GetValueOrDefault();
            m_originalUpY = UpY.Value.GetValueOrDefault();
            m_originalUpZ = UpZ.Value.GetValueOrDefault();
            m_originalZDistance = ZDistance.Value.GetValueOrDefault();
        }

        public override void Apply()
        {
            if (initialized)
            {
                // Spaces are stripped, the same as in the header.
                Camera.Name = TbName.Text.Replace(" ", "");
                Camera.Description = TbDescription.Text;
                Camera.Active = CbImageEnabled.IsChecked.GetValueOrDefault(false);
                Camera.ImageEnabled = true;
                Camera.IpAddress = TbIPAddress.Text;
                // When a field is empty, GetValueOrDefault keeps the camera's current value; only
                // Active falls back to false.
                Camera.Port = TbPort.Value.GetValueOrDefault(Camera.Port);
                // This must be set before the SimulatedPosition.z branch below, which reads it.
                Camera.SourceCoordinateType = (rbImageCoordinates.IsChecked.GetValueOrDefault()) ?
                        CameraIFMO2D.CoordinateType.ImageCoordinates : CameraIFMO2D.CoordinateType.RobotCoordinates;
                // Geometry is rounded to three decimals, narrowed to float for the vectors, and
                // passed to the camera in a single SetGeometry call.
                double scaleX = Math.Round(ScaleX.Value.GetValueOrDefault(Camera.ScaleX), 3);
                double scaleY = Math.Round(ScaleY.Value.GetValueOrDefault(Camera.ScaleY), 3);
                DataTypes.Vector3 origin = new DataTypes.Vector3((float)Math.Round(OriginX.Value.GetValueOrDefault(Camera.Origin.x), 3),
                                    (float)Math.Round(OriginY.Value.GetValueOrDefault(Camera.Origin.y), 3),
                                        (float)Math.Round(OriginZ.Value.GetValueOrDefault(Camera.Origin.z), 3));
                DataTypes.Vector3 look = new DataTypes.Vector3((float)Math.Round(LookX.Value.GetValueOrDefault(Camera.Look.x), 3),
                                    (float)Math.Round(LookY.Value.GetValueOrDefault(Camera.Look.y), 3),
                                        (float)Math.Round(LookZ.Value.GetValueOrDefault(Camera.Look.z), 3));
                DataTypes.Vector3 up = new DataTypes.Vector3((float)Math.Round(UpX.Value.GetValueOrDefault(Camera.Up.x), 3),
                                    (float)Math.Round(UpY.Value.GetValueOrDefault(Camera.Up.y), 3),
                                        (float)Math.Round(UpZ.Value.GetValueOrDefault(Camera.Up.z), 3));
                double zDistance = Math.Round(ZDistance.Value.GetValueOrDefault(Camera.ZDistance), 3);
                Camera.SetGeometry(scaleX, scaleY, origin, look, up, zDistance);
                // The simulated X and Y are stored without rounding.
                Camera.SimulatedPosition.x = (float)SimX.Value.GetValueOrDefault(Camera.SimulatedPosition.x);
                Camera.SimulatedPosition.y = (float)SimY.Value.GetValueOrDefault(Camera.SimulatedPosition.y);
                // Z is stored only in robot coordinates. In image coordinates it is forced to 0,
                // matching the disabled SimZ control.
                if (Camera.SourceCoordinateType == CameraIFMO2D.CoordinateType.RobotCoordinates)
                    Camera.SimulatedPosition.z = (float)SimZ.Value.GetValueOrDefault(Camera.SimulatedPosition.z);
                else
                    Camera.SimulatedPosition.z = 0;
                Camera.SimulatedOrientation = SimA.Value.GetValueOrDefault(Camera.SimulatedOrientation);
                Camera.SimulatedModelClass = SimModelClass.Value.GetValueOrDefault(Camera.SimulatedModelClass);
            }
        }
        #region EventHandlers

        /// <summary>
        /// Keeps the tab header in step with the name as it is typed.
        /// </summary>
        private void TbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateHeader();
        }

        /// <summary>
        /// Passes this entry to any ButtonRemoveCameraClicked subscribers; with no subscribers
        /// nothing happens.
        /// </summary>
        private void bRemove_Click(object sender, RoutedEventArgs e)
        {
            ButtonRemoveCameraClicked?.Invoke(this);
        }
        #endregion

        /// <summary>
        /// Both Checked and Unchecked call this handler, so one switch runs it twice. Each run
        /// reads the current button state, so both runs give the same result. The null checks guard
        /// against a call before these named elements are assigned.
        /// </summary>
        private void CoordinateTypeChanged(object sender, RoutedEventArgs e)
        {
            if (tbGeometryHeader != null)
                tbGeometryHeader.Visibility = (rbImageCoordinates.IsChecked.GetValueOrDefault()) ?
                    Visibility.Visible : Visibility.Collapsed;
            if (gGeometry != null)
                gGeometry.Visibility = (rbImageCoordinates.IsChecked.GetValueOrDefault()) ?
                    Visibility.Visible : Visibility.Collapsed;
            if (SimZ != null)
                SimZ.IsEnabled = !rbImageCoordinates.IsChecked.GetValueOrDefault();
        }
	}
}
