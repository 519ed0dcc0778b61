/*
 * Rebuilds the list of I/O panels from scratch whenever the digital I/O configuration, the robot
 * list or the connection changes. Each rebuild empties spModules and adds a global signals panel
 * if RobotMaster.GlobalSignalCountMax is above 0. For each digital I/O module of the current
 * robot, it then adds an inputs panel, an outputs panel, or both, depending on which of the
 * module's counts are non-zero. All three events reach the rebuild through UpdateConfiguration,
 * which runs it on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RobotControl.Kinematic;
using RobotControl.DataTypes;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Passt sich dynamisch selber an die konkret vorhandenen Ein-/Ausgangsmodule an.
    /// </summary>
    public partial class InputOutputControl
    {

        #region --- Lokale Variablen ---



        #endregion

        #region --- Konstruktor ---


        
        public InputOutputControl()
        {
            this.InitializeComponent();
            
            KinematicsManager.Instance.DigitalIOConfigChanged += UpdateConfiguration;
            KinematicsManager.Instance.RobotListChanged       += UpdateConfiguration;
            KinematicsManager.Instance.ConnectionChanged      += UpdateConfiguration;
        }


        #endregion

        #region --- Funktionen/Methoden ---


        private void Clear()
        {
            this.spModules.Children.Clear();
        }


        private void InvokeUpdateConfiguration()
        {
            // Clearing first keeps repeated events from stacking duplicate panels; old panels are
            // discarded, not reused.
            this.Clear();

            if (Kinematic.RobotMaster.GlobalSignalCountMax > 0)
            {
                GlobalSignalsControl gscontrol = new GlobalSignalsControl();
                gscontrol.Margin = new Thickness(4, 0, 4, 4);
                this.spModules.Children.Add(gscontrol);
            }

            Kinematic.RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                List<Hardware.DigitalIOModule> modules = robot.HardwareInterface.DigitalIOModules;
                // A module with both counts at 0 adds no panel, and a module with both counts
                // above 0 adds two.
                for (int i = 0; i < modules.Count; i++)
                {
                    if (modules[i].InputCount > 0)
                    {
                        // Captions use the 1-based module number, so the first module gets
                        // argument 1. Each panel covers its module's signals, starting at
                        // FirstInput and spanning InputCount entries.
                        DigitalInputsControl control = new DigitalInputsControl(App.LoadString("IOControl_CaptionInput", i + 1), modules[i].FirstInput, modules[i].InputCount);
                        control.Margin = new Thickness(4, 0, 4, 4);
                        this.spModules.Children.Add(control);
                    }
                    if (modules[i].OutputCount > 0)
                    {
                        DigitalOutputsControl control = new DigitalOutputsControl(App.LoadString("IOControl_CaptionOutput", i + 1), modules[i].FirstOutput, modules[i].OutputCount);
                        control.Margin = new Thickness(4, 0, 4, 4);
                        this.spModules.Children.Add(control);
                    }
                }
            }

        }


        /// <summary>
        /// Matches the connection event's signature; the connected flag is ignored because the
        /// rebuild reads the current state itself.
        /// </summary>
        private void UpdateConfiguration(bool isConnected) => UpdateConfiguration();

        private void UpdateConfiguration()
        {
            if (!this.Dispatcher.CheckAccess())
                this.Dispatcher.BeginInvoke(new Action(() => InvokeUpdateConfiguration()));
            else
                this.InvokeUpdateConfiguration();
        }

        #endregion


    }

}
