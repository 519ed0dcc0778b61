/*
 * Binds one USB camera's settings to an editable list entry and reports unsaved edits against a
 * snapshot of the loaded values. The constructor loads the XAML, keeps the header text as a format
 * string, then runs Init once to fill the fields and the snapshot. IsChanged compares the controls
 * to the snapshot. ResetChanged moves the snapshot to the current input, and Apply writes the
 * input back to the camera.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

using RobotControl.Hardware.Camera;
using RobotControl.ProgramEditor.Validation;

namespace RobotControl.PkgUserInterface.Configuration
{
    /// <summary>
    /// Interaction logic for CameraUSBListEntryControl.xaml
    /// </summary>
    public partial class CameraUSBListEntryControl : CameraListEntryControl
    {
        /// <summary>
        /// Guards Init so it fills the fields only once; until then IsChanged reports no change and
        /// Apply writes nothing.
        /// </summary>
        private bool initialized = false;
        public CameraUSB Camera { get; private set; }

        public override CameraInterface GetCamera()
        {
            return Camera;
        }

        /// <summary>
        /// The header's initial text, kept as a format string whose placeholder later receives the
        /// name without spaces.
        /// </summary>
        private readonly string m_headerTitleFormat;

        /// <summary>
        /// Baseline values that IsChanged compares against; Init sets them and ResetChanged moves
        /// them forward.
        /// </summary>
        private string m_originalName = "";
        private bool m_originalIsEnabled = false;
        private int m_originalDeviceNum = -1;
        private string m_originalDescription = "";

        public CameraUSBListEntryControl(CameraUSB camera)
        {
            this.Camera = camera;
            this.InitializeComponent();
            // Must follow InitializeComponent, which creates Header, and must come before Init,
            // whose name assignment needs the format.
            this.m_headerTitleFormat = Header.Text;
            this.Init();
        }

        private void Init()
        {
            if (!initialized)
            {
                ((CameraUSBListEntryControl_ViewModel)DataContext).IgnoredCamera = Camera;
                // Each chained assignment fills the control and its baseline with the same camera
                // value.
                this.TbName.Text = this.m_originalName = Camera.Name;
                this.UpdateHeader();
                this.CbEnabled.IsChecked = this.m_originalIsEnabled = Camera.Active;
                this.TbDeviceNum.Value = this.m_originalDeviceNum = Camera.DeviceNum;
                this.TbDescription.Text = this.m_originalDescription = Camera.Description;
                this.initialized = true;
            }
        }

        private void UpdateHeader()
        {
            // Spaces are removed, as Apply also does, so with a header of "USB {0}" the name
            // "Front Cam" shows as "USB FrontCam".
            this.Header.Text = string.Format(m_headerTitleFormat, TbName.Text.Replace(" ", ""));
        }

        /// <summary>
        /// Checks the fields in order and stops at the first difference; the device number is
        /// nullable, so an emptied field differs from any stored number.
        /// </summary>
        public override bool IsChanged()
        {
            if (!initialized)
            {
                return false;
            }
            else if (m_originalName != this.TbName.Text)
            {
                return true;
            }
            else if (m_originalIsEnabled != this.CbEnabled.IsChecked.GetValueOrDefault())
            {
                return true;
            }
            else if (this.m_originalDeviceNum != this.TbDeviceNum.Value)
            {
                return true;
            }
            else if (this.m_originalDescription != this.TbDescription.Text)
            {
                return true;
            }
            return false;
        }

        public override void ResetChanged()
        {
            this.m_originalName = this.TbName.Text;
            this.m_originalIsEnabled = this.CbEnabled.IsChecked.GetValueOrDefault();
            // An empty device number is stored as 0 here, so a field that is still empty later
            // counts as changed against that 0.
            this.m_originalDeviceNum = this.TbDeviceNum.Value.GetValueOrDefault();
            this.m_originalDescription = this.TbDescription.Text;
        }

        public override void Apply()
        {
            if (initialized)
            {
                Camera.Name = this.TbName.Text.Replace(" ", "");
                Camera.Description = this.TbDescription.Text;
                Camera.Active = this.CbEnabled.IsChecked.GetValueOrDefault();
                Camera.ImageEnabled = true;
                // An empty device number is written to the camera as 0.
                Camera.DeviceNum = this.TbDeviceNum.Value.GetValueOrDefault(0);
            }
        }

        private void TbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.UpdateHeader();
        }

        private void BRemove_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Passes this entry to the subscribers; nothing happens when none is attached.
            this.ButtonRemoveCameraClicked?.Invoke(this);
        }
    }
}
