/*
 * Lets the operator set how many digital I/O modules the connected robot has, and sends that
 * choice to the robot along with the input, output and global-signal sub-pages. InitAsync clears
 * the initialized flags, reads the robot's current module count on the UI thread and starts the
 * sub-pages loading. The control stays disabled until that read succeeds. IsChanged and Apply
 * compare the spinner with the last loaded or applied count. Apply builds a message ID list,
 * rejects duplicates and sends it before applying each sub-page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Fluent;
using log4net;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;

namespace RobotControl.PkgUserInterface.Configuration.Project
{
    /// <summary>
    /// Interaction logic for IOConfigControl.xaml
    /// </summary>
    public partial class IOConfigControl : UserControl, IConfigurationSection
    {
        #region Properties - public

        /// <summary>
        /// True once the module count has been read from a connected robot. It also drives
        /// IsEnabled, so the page can only be edited after that read.
        /// </summary>
        public bool IsConfigInitialized
        {
            get => m_isConfigInitialized;
            protected set
            {
                if (m_isConfigInitialized != value)
                {
                    m_isConfigInitialized = value;

                    // The setter can be reached from a worker thread, so IsEnabled is set through
                    // the dispatcher when the caller is off the UI thread. BeginInvoke queues the
                    // change and does not wait for it.
                    if (!Dispatcher.CheckAccess())
                        Dispatcher.BeginInvoke(new Action(() => { this.IsEnabled = m_isConfigInitialized; }));
                    else
                        this.IsEnabled = m_isConfigInitialized;
                }
            }
        }


        #endregion Properties - public

        #region Constructor(s)

        public IOConfigControl()
        {
            InitializeComponent();
            this.IsEnabled = false;  // Don't allow manipulation until we have data from the robot
        }

        #endregion Constructor(s)

        #region Methods - public

        /// <summary>
        /// Reset the initialized flag on all the dials
        /// </summary>
        public void ResetInitialized()
        {
            // Clearing this flag also disables the page until InitAsync reads the robot again.
            IsConfigInitialized = false;
            DigitalOutputsConfig.ResetInitialized();
            DigitalInputsConfig.ResetInitialized();
            GlobalSignalsConfig.ResetInitialized();
        }


        /// <summary>
        /// Populates UI from client
        /// </summary>
        public Task InitAsync()
        {
            // Runs on the caller's thread before the worker starts, so the page is disabled at
            // once. ValueChanged events fired while the spinner is being loaded are then ignored.
            ResetInitialized();

            return Task.Factory.StartNew(() =>
            {

                // Robot data and the spinner are touched on the UI thread. If no robot is
                // connected, the flag stays false and the page stays disabled.
                Dispatcher.Invoke(() =>
                                  {
                                      RobotMaster Robot = KinematicsManager.Instance.Robot;
                                      if (Robot?.IsConnected == true)
                                      {
                                          // DIO config
                                          tbDIOModulesCount.Value = m_currentDigitalIOModuleCount = Robot.CYVIREL.DigitalIOModules.Count;
                                          // Set after the spinner value, so loading that value
                                          // does not push a module count to the sub-pages through
                                          // tbDIOModulesCount_ValueChanged.
                                          IsConfigInitialized = true;
                                      }
                                  });

                // Waits for the sub-pages, so the caller's wait covers them and their faults reach it.
                Task.WhenAll(new Task[] { DigitalOutputsConfig.InitAsync(), DigitalInputsConfig.InitAsync(), GlobalSignalsConfig.InitAsync() }).GetAwaiter().GetResult();

            });
        }


        /// <summary>
        /// Whether any settings on the page have changed
        /// </summary>
        public bool IsChanged()
        {
            // Sub-pages are asked first, so their changes count even when this page never loaded.
            var someSubSectionChanged =  DigitalOutputsConfig.IsChanged() ||
                                         DigitalInputsConfig.IsChanged() ||
                                         GlobalSignalsConfig.IsChanged();
            if (someSubSectionChanged) return true;

            if (!IsConfigInitialized)
                return false;

            // Value is a nullable int, so an empty spinner compares unequal to the stored count
            // and reports a change, for example null against 3.
            return !(tbDIOModulesCount.Value == m_currentDigitalIOModuleCount);
        }


        /// <summary>
        /// Does nothing until the page has loaded. The module list is sent before the sub-pages,
        /// and the ref flags are passed on to each of them. The stored count is updated only when
        /// no step throws, so after an exception IsChanged still reports the page as changed.
        /// </summary>
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            if (IsConfigInitialized)
            {
                try
                {
                    // Apply settings
                    int newModuleCount = tbDIOModulesCount.Value ?? 0;
                    // An empty spinner is applied as zero modules, which trims the ID list to
                    // nothing.
                    ApplyDIOModuleCount(newModuleCount);
                    DigitalOutputsConfig.Apply(ref requiresRestartCore, ref requiresRestartGUI);
                    DigitalInputsConfig.Apply(ref requiresRestartCore, ref requiresRestartGUI);
                    GlobalSignalsConfig.Apply(ref requiresRestartCore, ref requiresRestartGUI);
                    m_currentDigitalIOModuleCount = newModuleCount;
                }
                catch (Exception e)
                {
                    // Any exception from sending (a refused module list included) or from a
                    // sub-page is logged with its message and not rethrown.
                    var s = App.LoadString("DIOConfigCtrl_ApplyFailed", e.Message);
                    log.Error(s);
                }
            }
        }
        #endregion Methods - public


        /// <summary>
        /// Starts from the robot's default IDs, cut to the requested length, then overlays the IDs
        /// of the modules the robot already reports. Example: with four default IDs, a request of 2
        /// and one reported module, the list is cut to two entries and entry 0 becomes that
        /// module's ID. A request above the default count leaves the whole default list, since
        /// nothing is added.
        /// </summary>
        private void ApplyDIOModuleCount(int numIOModulesRequested)
        {
            // Trim the list of module message IDs, then send it to CYVIREL to start talking to these modules
            RobotMaster Robot = KinematicsManager.Instance.Robot;
            if (Robot != null)
            {
                // Copied, so trimming and overwriting leave the robot's default list unchanged.
                List<int> newMessageIDs = new List<int>(Robot.DigitalIOMessageIDsDefault);

                // Trim
                while (numIOModulesRequested < newMessageIDs.Count)
                    newMessageIDs.RemoveAt(newMessageIDs.Count - 1);

                // Keep the message IDs of the modules already in use
                var robotModules = Robot.CYVIREL.DigitalIOModules;
                // Bounded by both lengths, so reported modules beyond the requested count are
                // dropped and new slots keep their defaults.
                for (int i = 0; i < newMessageIDs.Count && i < robotModules.Count; i++)
                    newMessageIDs[i] = robotModules[i].MessageID;

                // Enforce unique message IDs
                bool wasErrorFound = false;
                // Compares every pair once. Each clashing pair is logged and shown in its own
                // dialog, so an ID that appears three times gives three dialogs.
                for (int i = 0; i < newMessageIDs.Count - 1; i++)
                {
                    for (int j = i + 1; j < newMessageIDs.Count; j++)
                    {
                        if (newMessageIDs[i] == newMessageIDs[j])
                        {
                            string s = App.LoadString("DIOConfigCtrl_CANIDConflict", newMessageIDs[i]);
                            log.Error(s);
                            MessageDialog.ShowError(s, null, true, MessageDialog.Buttons.OK, true);
                            wasErrorFound = true;
                        }
                    }
                }
                // Don't send the DIO module config if a message ID conflict was found; the
                // exception keeps Apply from applying the sub-pages and storing the count
                if (!wasErrorFound)
                    Robot.CYVIREL.SendDIOModules(newMessageIDs);
                else
                    throw new InvalidOperationException("CAN ID conflict");
            }
            else throw new InvalidOperationException("No robot");
        }


        #region UI handlers

        /// <summary>
        /// Handle a change of total count of DIO modules on robot
        /// </summary>
        private void tbDIOModulesCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Ignored while loading, as set up in InitAsync. Otherwise an empty spinner is passed
            // on as zero.
            if (IsConfigInitialized)
            {
                int count = tbDIOModulesCount.Value ?? 0;
                DigitalOutputsConfig.SetModuleCount(count);
                DigitalInputsConfig.SetModuleCount(count);
            }
        }

        #endregion UI handlers


        #region Members

        static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private bool m_isConfigInitialized = false;
        /// <summary>
        /// Count last read from or applied to the robot; IsChanged compares the spinner against it.
        /// </summary>
        private int m_currentDigitalIOModuleCount;

        #endregion Members

    }
}
