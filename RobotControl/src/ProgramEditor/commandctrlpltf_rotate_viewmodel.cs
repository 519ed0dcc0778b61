/*
 * Holds the angle and turning speed of a rotation step for data binding, both 0 at start. Each
 * setter writes the field and raises PropertyChanged naming the property only when the new float
 * differs from the stored one.
 */
using RobotControl.DataTypes;
using RobotControl.PkgUserInterfaceNavigation;
using System.ComponentModel;

namespace RobotControl.ProgramEditor
{
    public class CommandCtrlPltf_Rotate_ViewModel : INotifyPropertyChanged
    {
        private float _angle = 0;
        public float Angle { 
                             get => _angle;
                             set
                 {
                     if (value != _angle)
                     {
                         _angle = value;
                         // The string passed must match the property name exactly, or bound
                         // controls will not refresh.
                         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Angle"));
                     }
                 }
        }

        private float _angularVelocity = 0;
        public float AngularVelocity
        {
            get => _angularVelocity;
            set
            {
                if (value != _angularVelocity)
                {
                    _angularVelocity = value;
                    // As with Angle, setting the same value again raises no event, so bound
                    // controls are not refreshed needlessly.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("AngularVelocity"));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
