/*
 * Edits the robot's mounting offset in the scene: three translation values and three orientation
 * values labeled A, B and C. Each view model change rebuilds both offset vectors on the scene's
 * robot element and schedules a redraw. Init loads the element's offsets into the view model and
 * keeps a backup. Restore writes that backup into both the view model and the element, and Save
 * sends the view model's values to the robot controller. When the scene has no robot element, none
 * of the scene-side steps do anything.
 */
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.Scene;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.Scene
{
    /// <summary>
    /// Holds six doubles bound two-way to the number boxes. Each setter raises PropertyChanged only
    /// when the new value differs, so the scene is touched once per real edit.
    /// </summary>
    public class RobotOffsetConfigControl_ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;


        private double m_offsetX;

        public double OffsetX
        {
            get
            {
                return m_offsetX;
            }
            set
            {
                if (m_offsetX != value)
                {
                    m_offsetX = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OffsetX)));
                }
            }
        }


        private double m_offsetY;

        public double OffsetY
        {
            get
            {
                return m_offsetY;
            }
            set
            {
                if (m_offsetY != value)
                {
                    m_offsetY = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OffsetY)));
                }
            }
        }


        private double m_offsetZ;

        public double OffsetZ
        {
            get
            {
                return m_offsetZ;
            }
            set
            {
                if (m_offsetZ != value)
                {
                    m_offsetZ = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OffsetZ)));
                }
            }
        }


        private double m_oriA;

        public double OriA
        {
            get
            {
                return m_oriA;
            }
            set
            {
                if (m_oriA != value)
                {
                    m_oriA = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OriA)));
                }
            }
        }


        private double m_oriB;

        public double OriB
        {
            get
            {
                return m_oriB;
            }
            set
            {
                if (m_oriB != value)
                {
                    m_oriB = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OriB)));
                }
            }
        }


        private double m_oriC;

        public double OriC
        {
            get
            {
                return m_oriC;
            }
            set
            {
                if (m_oriC != value)
                {
                    m_oriC = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OriC)));
                }
            }
        }
    }

    public partial class RobotOffsetConfigControl : UserControl
    {
        public RobotOffsetConfigControl()
        {
            InitializeComponent();

            RobotOffsetConfigControl_ViewModel vm = (RobotOffsetConfigControl_ViewModel)DataContext;
            vm.PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// False while Init runs. It stays false if Init finds no robot element, and that makes
        /// Save skip sending.
        /// </summary>
        private bool m_isInited = false;
        /// <summary>
        /// Holds the offsets read by the last Init that found a robot element. Restore writes them
        /// back.
        /// </summary>
        private Vector3 m_backupOffsetTrans = new Vector3();
        private Vector3 m_backupOffsetOri   = new Vector3();

        /// <summary>
        /// Both vectors are replaced on every change, so editing OffsetX also rewrites the
        /// orientation from the view model's current values.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SceneElementRobot sceneRobot = SceneManager.Instance.GetRobotSceneElement();

            // Without a robot element in the scene there is nothing to move.
            if (sceneRobot == null)
                return;

            RobotOffsetConfigControl_ViewModel vm = (RobotOffsetConfigControl_ViewModel)DataContext;
            sceneRobot.OffsetTrans = new Vector3(vm.OffsetX, vm.OffsetY, vm.OffsetZ);
            sceneRobot.OffsetOri   = new Vector3(vm.OriA,    vm.OriB,    vm.OriC);

            SceneManager.Instance.ScheduleRedraw();
        }

        public void Init()
        {
            m_isInited = false;

            SceneElementRobot sceneRobot = SceneManager.Instance.GetRobotSceneElement();

            if (sceneRobot == null)
                return;

            {
                RobotOffsetConfigControl_ViewModel vm = (RobotOffsetConfigControl_ViewModel)DataContext;
                // The handler is detached so that loading six values does not trigger six scene
                // updates built from a partly loaded view model.
                vm.PropertyChanged -= OnPropertyChanged;
                vm.OffsetX = sceneRobot.OffsetTrans.x;
                vm.OffsetY = sceneRobot.OffsetTrans.y;
                vm.OffsetZ = sceneRobot.OffsetTrans.z;
                vm.OriA    = sceneRobot.OffsetOri.x;
                vm.OriB    = sceneRobot.OffsetOri.y;
                vm.OriC    = sceneRobot.OffsetOri.z;
                vm.PropertyChanged += OnPropertyChanged;

                m_backupOffsetTrans = new Vector3(sceneRobot.OffsetTrans);
                m_backupOffsetOri   = new Vector3(sceneRobot.OffsetOri);
            }

            m_isInited = true;
        }

        public void Restore()
        {
            SceneElementRobot sceneRobot = SceneManager.Instance.GetRobotSceneElement();

            if (sceneRobot == null)
                return;

            {
                RobotOffsetConfigControl_ViewModel vm = (RobotOffsetConfigControl_ViewModel)DataContext;
                // Each line writes one backup component into the element's existing vector and
                // into the view model in a single chained assignment. The handler stays detached
                // so that none of these writes is read back from a half-restored view model.
                vm.PropertyChanged -= OnPropertyChanged;
                vm.OffsetX = sceneRobot.OffsetTrans.x = m_backupOffsetTrans.x;
                vm.OffsetY = sceneRobot.OffsetTrans.y = m_backupOffsetTrans.y;
                vm.OffsetZ = sceneRobot.OffsetTrans.z = m_backupOffsetTrans.z;
                vm.OriA    = sceneRobot.OffsetOri.x   = m_backupOffsetOri.x;
                vm.OriB    = sceneRobot.OffsetOri.y   = m_backupOffsetOri.y;
                vm.OriC    = sceneRobot.OffsetOri.z   = m_backupOffsetOri.z;
                vm.PropertyChanged += OnPropertyChanged;
            }

            SceneManager.Instance.ScheduleRedraw();
        }

        public void Save()
        {
            // Skips sending when the last Init did not complete, for example when the scene had no
            // robot element.
            if (!m_isInited)
                return;

            RobotOffsetConfigControl_ViewModel vm = (RobotOffsetConfigControl_ViewModel)DataContext;
            // Sends translation and orientation in one call. Nothing is sent when there is no
            // robot.
            KinematicsManager.Instance.Robot?.CYVIREL.SetRobotOffset(vm.OffsetX, vm.OffsetY, vm.OffsetZ,
                                                                 vm.OriA, vm.OriB, vm.OriC);
        }
    }
}
