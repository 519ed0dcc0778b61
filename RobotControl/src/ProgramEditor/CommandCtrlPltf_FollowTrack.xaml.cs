/*
 * Holds the editable values of a track-following step: the track name plus angular and linear
 * velocities. Each setter stores a new value and raises PropertyChanged with the property's name,
 * so bound controls refresh. Assigning a value equal to the current one raises nothing.
 * CommandCtrlPltf_FollowTrack edits the same values of the command itself: UpdateLogic fills the
 * controls from it and each handler writes its value back between SignalBeginEdit and
 * SignalEndEdit.
 */
using log4net;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.Programs;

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

    /// <summary>
    /// Interaction logic for CommandCtrlPltf_FollowTrack.xaml
    /// </summary>
    public partial class CommandCtrlPltf_FollowTrack : CommandCtrl
    {
        private CommandPltfFollowTrack MyCommand;

        public CommandCtrlPltf_FollowTrack(CommandPltfFollowTrack command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            InitializeComponent();
            MyCommand = command;
            UpdateLogic();
        }

        public override Command GenericCommand => MyCommand;

        protected override void UpdateLogic()
        {
            IsUpdating = true;
            MyParamsGroupBox.IsEnabled = MyCommand != null;
            MyDescriptionGroupBox.IsEnabled = MyCommand != null;
            MyTrackName.Text = MyCommand?.TrackName ?? "";
            MyLinearVelocity.Value = MyCommand?.velMms ?? Blackboard.Instance.DefaultVelFwd;
            MyAngularVelocity.Value = MyCommand?.velDegree ?? Blackboard.Instance.DefaultVelRot;
            MyDescription.Text = MyCommand?.Description ?? "";
            IsUpdating = false;
        }

        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                    return "";

                string caption = App.LoadString("CommandCtrlPltf_FollowTrack_Caption", MyCommand.TrackName);
                if (MyCommand.Description != "")
                    caption += " - " + MyCommand.Description;
                return caption;
            }
        }

        private void MyTrackName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.TrackName = MyTrackName.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyLinearVelocity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null && MyLinearVelocity.Value.HasValue)
            {
                SignalBeginEdit();
                MyCommand.velMms = MyLinearVelocity.Value.Value;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyAngularVelocity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null && MyAngularVelocity.Value.HasValue)
            {
                SignalBeginEdit();
                MyCommand.velDegree = MyAngularVelocity.Value.Value;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
