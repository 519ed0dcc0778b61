/*
 * Holds the distance and speed of a straight drive step as floats, both starting at 0. Each setter
 * stores a new value and raises PropertyChanged with its property name, and skips the event when
 * the value is equal.
 */
using System.ComponentModel;
using RobotControl.DataTypes;
using RobotControl.PkgUserInterfaceNavigation;

namespace RobotControl.ProgramEditor
{
    public class CommandCtrlPltf_Forward_ViewModel: INotifyPropertyChanged
    {
        private float _distance = 0; 
        public float Distance
        { 
            get => _distance; 
            set 
            {
                // The comparison is exact: assigning 1.0f twice raises nothing, while 1.0f then
                // 1.0001f notifies.
                if (_distance != value)
                {
                    _distance = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Distance"));
                }
            } 
        }

        private float _velocity = 0;
        public float Velocity
        {
            get => _velocity;
            set
            {
                if (_velocity != value)
                {
                    _velocity = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Velocity"));
                }
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
