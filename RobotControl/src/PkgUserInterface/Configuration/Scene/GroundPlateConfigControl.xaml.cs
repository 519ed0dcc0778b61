/*
 * Edits the floor plate's X and Y extent and its height. Every field change in the view model is
 * applied at once to the scene's ground plate, and a redraw is scheduled. Init must run first: it
 * loads the plate's current values and records them as the backup that Restore writes back on
 * cancel. Save sends the view model's values to the robot controller through the robot's CYVIREL
 * client.
 */
using RobotControl.Kinematic;
using RobotControl.Scene;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.Scene
{
    /// <summary>
    /// Holds the five plate values for two-way binding. Each setter raises PropertyChanged only
    /// when the value actually differs, so setting the same number again causes no scene update.
    /// </summary>
    public class GroundPlateConfigControl_ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;


        private float m_xMin;

        public float XMin
        {
            get
            {
                return m_xMin;
            }
            set
            {
                if (m_xMin != value)
                {
                    m_xMin = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(XMin)));
                }
            }
        }


        private float m_xMax;

        public float XMax
        {
            get
            {
                return m_xMax;
            }
            set
            {
                if (m_xMax != value)
                {
                    m_xMax = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(XMax)));
                }
            }
        }


        private float m_yMin;

        public float YMin
        {
            get
            {
                return m_yMin;
            }
            set
            {
                if (m_yMin != value)
                {
                    m_yMin = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(YMin)));
                }
            }
        }


        private float m_yMax;

        public float YMax
        {
            get
            {
                return m_yMax;
            }
            set
            {
                if (m_yMax != value)
                {
                    m_yMax = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(YMax)));
                }
            }
        }


        private float m_z;

        public float Z
        {
            get
            {
                return m_z;
            }
            set
            {
                if (m_z != value)
                {
                    m_z = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Z)));
                }
            }
        }
    }

    /// <summary>
    /// Interaktionslogik für GroundPlateConfigControl.xaml
    /// </summary>
    public partial class GroundPlateConfigControl : UserControl
    {
        public GroundPlateConfigControl()
        {
            InitializeComponent();

            GroundPlateConfigControl_ViewModel vm = (GroundPlateConfigControl_ViewModel)DataContext;
            vm.PropertyChanged += OnPropertyChanged;
        }

        private float m_backupXMin;
        private float m_backupXMax;
        private float m_backupYMin;
        private float m_backupYMax;
        private float m_backupZ;

        /// <summary>
        /// Cleared while Init runs and set again at its end. Save sends nothing while it is false.
        /// </summary>
        private bool m_isInited = false;

        /// <summary>
        /// Any single field change reapplies all five values, because SetPosition takes the whole
        /// X/Y extent in one call. Z is written before that call.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            GroundPlateConfigControl_ViewModel vm = (GroundPlateConfigControl_ViewModel)DataContext;

            Visualization.Grid groundPlate = SceneManager.Instance.GroundPlate;
            groundPlate.PositionZ = vm.Z;
            groundPlate.SetPosition(vm.XMin, vm.XMax, vm.YMin, vm.YMax, updateLineInterval: true);

            SceneManager.Instance.ScheduleRedraw();
        }

        public void Init()
        {
            m_isInited = false;

            GroundPlateConfigControl_ViewModel vm = (GroundPlateConfigControl_ViewModel)DataContext;
            // The handler is detached so that copying the plate's values into the view model does
            // not push them straight back to the plate.
            vm.PropertyChanged -= OnPropertyChanged;
            Visualization.Grid groundPlate = SceneManager.Instance.GroundPlate;
            // Each chained assignment stores the same plate value in both the view model and its
            // backup field.
            m_backupXMin = vm.XMin = groundPlate.PositionXMin;
            m_backupXMax = vm.XMax = groundPlate.PositionXMax;
            m_backupYMin = vm.YMin = groundPlate.PositionYMin;
            m_backupYMax = vm.YMax = groundPlate.PositionYMax;
            m_backupZ = vm.Z = groundPlate.PositionZ;
            vm.PropertyChanged += OnPropertyChanged;

            m_isInited = true;
        }

        public void Restore()
        {
            GroundPlateConfigControl_ViewModel vm = (GroundPlateConfigControl_ViewModel)DataContext;
            vm.PropertyChanged -= OnPropertyChanged;
            Visualization.Grid groundPlate = SceneManager.Instance.GroundPlate;
            vm.XMin = m_backupXMin;
            vm.XMax = m_backupXMax;
            vm.YMin = m_backupYMin;
            vm.YMax = m_backupYMax;
            // Restores the plate from the backups taken in Init. If Init has never run, every
            // backup field is still 0.
            vm.Z = groundPlate.PositionZ = m_backupZ;
            groundPlate.SetPosition(m_backupXMin, m_backupXMax, m_backupYMin, m_backupYMax, updateLineInterval: true);
            vm.PropertyChanged += OnPropertyChanged;

            SceneManager.Instance.ScheduleRedraw();
        }

        public void Save()
        {
            // Without a robot or its CYVIREL client there is nowhere to send the values, so Save
            // returns early.
            Hardware.LorviRel cyvirel = KinematicsManager.Instance.Robot?.CYVIREL;

            if (!m_isInited || cyvirel == null)
                return;

            GroundPlateConfigControl_ViewModel vm = (GroundPlateConfigControl_ViewModel)DataContext;
            // Sends the view model's values, not the plate's own properties.
            cyvirel.SetGroundPlate(vm.XMin, vm.XMax, vm.YMin, vm.YMax, vm.Z);
        }
    }
}
