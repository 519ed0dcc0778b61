using RobotControl.Hardware.Camera;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RobotControl.ProgramEditor.Validation
{
    /// <summary>
    /// Special case for dialogs where we must ignore one camera name,
    /// because it our own name
    /// </summary>
    public class CameraNameUnique_ViewModel
    {
        /// <summary>
        /// Used by rule <see cref="CameraNameUnique"/> to identify a editdialog ViewModel.
        /// The camera is ignored when a camera name is checked for uniqueness
        /// </summary>
        public CameraInterface IgnoredCamera;
    }


    /// <summary>
    /// Check if camera already exists or not
    /// </summary>
    public class CameraNameUnique : ValidationRule
    {
        #region public properties

        /// <value>
        ///	if <c>true</c> a camera with given name must exist,otherwise 
        /// a camera name must not exist
        /// </value>
        public bool CheckCameraExists { get; set; }

        #endregion
        #region private methods

        private CameraInterface GetCamera(string name)
        {
            return CameraManager.Instance.Get(name);
        }

        #endregion
        #region public overrides

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value != null)
            {
                string camName = value.ToString();
                bool exists = GetCamera(camName) != null;
                if (CheckCameraExists && !exists)
                    return new ValidationResult(false, App.LoadString("ValidationRule_CameraDoesNotExist"));
                else if (!CheckCameraExists & exists)
                    return new ValidationResult(false, App.LoadString("ValidationRule_CameraNameNotUnique"));
            }
            return new ValidationResult(true, "");
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo, BindingExpressionBase owner)
        {
            if (value != null)
            {
                string camName = value.ToString();
                CameraInterface existingCam = GetCamera(camName);
                bool isIgnored = false;
                if (((BindingExpression)owner).DataItem is CameraNameUnique_ViewModel)
                {
                    var vm = (CameraNameUnique_ViewModel)((BindingExpression)owner).DataItem;
                    isIgnored = (object)existingCam == vm.IgnoredCamera;
                }
                if (!isIgnored)
                {
                    bool exists = existingCam != null;
                    if (CheckCameraExists && !exists)
                        return new ValidationResult(false, App.LoadString("ValidationRule_CameraDoesNotExist"));
                    else if (!CheckCameraExists & exists)
                        return new ValidationResult(false, App.LoadString("ValidationRule_CameraNameNotUnique"));
                }
            }
            return new ValidationResult(true, "");
        }
        #endregion
    }
}
