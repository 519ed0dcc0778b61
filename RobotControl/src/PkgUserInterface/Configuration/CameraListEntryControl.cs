using RobotControl.Hardware.Camera;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration
{
    /// <summary>
    /// Base class that can be used as blueprint for custom cams
    /// To add a new cam
    /// - Inherit a class from this base class
    /// </summary>
    public abstract class CameraListEntryControl : UserControl
    {

        /// <summary>
        /// Returns the camera
        /// </summary>
        /// <returns></returns>
        public abstract CameraInterface GetCamera();

        /// <summary>
        /// Returns if the config was changed
        /// </summary>
        /// <returns></returns>
        public abstract bool IsChanged();

        /// <summary>
        /// Resets the changed flag
        /// </summary>
        public abstract void ResetChanged();
        
        /// <summary>
        /// Applies the settings
        /// </summary>
        public abstract void Apply();
        
        /// <summary>
        /// The ButtonEvent if the Cam should be deleted
        /// </summary>
        public ButtonEvent ButtonRemoveCameraClicked { get; set; }
    }
}
