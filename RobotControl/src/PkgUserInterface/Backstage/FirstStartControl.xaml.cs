/*
 * Tries each standard robot address in order on a background task; the first successful connection
 * saves the latest project file and velocity setting to the startup settings and turns the start
 * screen off for later launches. If every address fails, all the failed addresses go into one
 * error message and the screen stays open. The connect click disables the control for the whole
 * attempt and closes the start screen only on success. The simulation click always runs on the UI
 * thread, closes the start screen and opens the backstage view.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Resources;
using System.Threading.Tasks;
using Fluent;
using log4net;
using Microsoft.Win32;
using OpenTK.Graphics.ES10;
using RobotControl.Hardware;
using RobotControl.Scene;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using System.Windows;
using System.Net.NetworkInformation;
using DeviceId;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Backstage
{
    public partial class FirstStartControl : UserControl
    {
        /// <summary>
        /// Tried in this order, and the loop stops at the first that connects, so later entries are
        /// tried only if the earlier ones fail.
        /// </summary>
        private static readonly String[] s_StandardAddresses = {
            "192.168.3.11",
            "192.168.5.1",
            "192.168.4.11"
        }; 

        public FirstStartControl()
        {
            InitializeComponent();
        }

        private bool ConnectToRobotTask()
        {
            string errorMessages = null;
            foreach(var robotAddress in s_StandardAddresses)
            {
                if (ConnectionSingleton.Instance.ConnectionManager.Connect(robotAddress, true, true, null, 3920))
                {
                    StartUpLog.Instance.Write(GetType().Name, "Project file created, updating startup XML file");
                    // Set where MainControl reads it: a later save of these settings would write the old flag back.
                    RobotControl.DataTypes.Blackboard.Instance.StartUpConfiguration.ShowStartScreen = false;
                    RobotControl.DataTypes.Blackboard.Instance.StartUpConfiguration.Write();
                    StartUpReader.Instance.UpdateProjectFile(
                        ProjectManager.Instance.LastestProjectFile,
                        ProjectManager.Instance.LatestVelocitySetting
                        , CoreProcessController.TimerPrecision.Auto);
                    StartUpReader.UpdateShowStartScreen(false);
                    
                    return true;
                }
                // Builds a comma-separated list of failures: failing A and then B gives "A, B".
                errorMessages = (errorMessages == null) ? robotAddress : errorMessages + ", " + robotAddress;
            }
            // If we fall through here, we failed.
            MainWindow.ShowErrorMessage(App.LoadString("ConnMan_ConnErr_ExceptionPrefixAddress", errorMessages, App.LoadString("ConnMan_ConnErr_AttemptFailed")), App.LoadString("ConnMan_DialogTitle"));
            return false;
            
        }

        private async void ConnectToRobotClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Blocks repeat clicks while the attempt runs; the control is enabled again whether
            // the attempt succeeded or failed.
            IsEnabled = false;
            var connectTask = new Task<bool>(() =>
            {
                return ConnectToRobotTask();
            });
            connectTask.Start();

            await connectTask;
            if (connectTask.Result)
                MainWindow.Instance.MainCtrl.SetStartScreenOpen(false);
            IsEnabled = true;
        }

        private void StartSimulationClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Invoke waits for the call to finish on the UI thread, where CheckAccess is true,
                // so the body runs only once.
                Dispatcher.Invoke(() =>
                {
                    StartSimulationClick(sender, e);
                });
                return;

            }

            MainWindow.Instance.MainCtrl.SetStartScreenOpen(false);
            MainWindow.Instance.MainCtrl.SetBackstageOpen(true, 1);
            
           
        }
    }
}
