/*
 * Holds the editable values of a track-following step: the track name plus angular and linear
 * velocities. Each setter stores a new value and raises PropertyChanged with the property's name,
 * so bound controls refresh. Assigning a value equal to the current one raises nothing.
 */
using log4net;
using System.ComponentModel;
using System.Windows.Controls;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.Programs;
using RobotControl.Propagation;

namespace RobotControl.ProgramEditor
{
    public class CommandCtrlPltf_FollowTrack_ViewModel : INotifyPropertyChanged
    {
        private string _trackName;
        private float _angularVelocity;
        private float _linearVelocity;

        public string TrackName {
            get { return _trackName; }
            set
            {
                // Strings compare by value, so assigning an equal track name is ignored.
                if (_trackName != value)
                {
                    _trackName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TrackName)));
                }
            }
        }

        public float AngularVelocity
        {
            get { return _angularVelocity; }
            set
            {
                // Floats compare with !=, so a NaN velocity differs from itself and raises a
                // notification on every assignment.
                if (_angularVelocity != value)
                {
                    _angularVelocity = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AngularVelocity)));
                }
            }
        }

        public float LinearVelocity
        {
            get { return _linearVelocity; }
            set
            {
                if (value != _linearVelocity)
                {
                    _linearVelocity = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LinearVelocity)));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
