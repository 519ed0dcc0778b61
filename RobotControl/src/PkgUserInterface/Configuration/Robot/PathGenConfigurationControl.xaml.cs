/*
 * Loads the path planner's look-ahead from the controller into one integer box and sends it back
 * when it is edited. InitAsync reads the value on a background task with a two-second timeout and
 * then updates the control on the UI thread. IsChanged and Apply compare the box with the value
 * kept from the load, and do nothing until a load has succeeded.
 */
using log4net;
using RobotControl.Kinematic;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static RobotControl.Hardware.LorviRel;

namespace RobotControl.PkgUserInterface.Configuration.Robot {
    public partial class PathGenConfigurationControl : UserControl, IConfigurationSection {

        #region Private Members

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private bool m_isConfigInitialized = false;
        /// <summary>
        /// Look-ahead as last read from or sent to the controller, and the only baseline for
        /// IsChanged and Apply. It is -1 until the first successful load.
        /// </summary>
        private int m_lookAheadOriginal = -1;

        #endregion Private Members

        #region Constructors

        public PathGenConfigurationControl() {
            this.InitializeComponent();
            this.IsEnabled = false;
        }

        #endregion Constructors

        #region Properties

        public bool IsConfigInitialized {
            get {
                return m_isConfigInitialized;
            }
            protected set {
                if (m_isConfigInitialized != value) {
                    m_isConfigInitialized = value;
                    if (!Dispatcher.CheckAccess()) {
                        Dispatcher.BeginInvoke(new Action(() => {
                                                   this.IsEnabled = m_isConfigInitialized;
                                               }));
                    }
                    else {
                        this.IsEnabled = m_isConfigInitialized;
                    }
                }
            }
        }


        #endregion Properties

        #region IConfigurationSection Implementation

        public void ResetInitialized() {
            this.IsConfigInitialized = false;
        }

        public Task InitAsync() {
            ResetInitialized();

            // Runs on a pool thread because it blocks on the controller request; every access to
            // the control goes through Dispatcher.Invoke.
            return Task.Factory.StartNew(() => {
                try {
                    var robot = KinematicsManager.Instance.Robot;
                    if (robot?.IsConnected == true) {

                        // read in data from robot 
                        Task<PathGenerationConfiguration> getPGConfTask = robot.CYVIREL.GetPathGenConfigAsync(TimeSpan.FromSeconds(2));
                        // Blocks this pool thread until the reply arrives or the two-second
                        // timeout given to the request ends it; a fault is rethrown unwrapped.
                        PathGenerationConfiguration pgConfig = getPGConfTask.GetAwaiter().GetResult();
                        
                        // The box and the baseline get the same value, so IsChanged is false
                        // straight after loading.
                        this.Dispatcher.Invoke(() => {
                            // Set values in UI
                            nbLookAhead.Value = m_lookAheadOriginal = pgConfig.LookAhead;

                            this.nbLookAhead.IsEnabled = true;


                            // this page ready now
                            this.IsConfigInitialized = true;
                        });

                        
                    }
                }
                catch (RequestTimedOutException ex) {
                    // On failure the box is disabled and shows 20. IsConfigInitialized keeps the
                    // false set at the start, so IsChanged and Apply ignore that 20.
                    this.Dispatcher.Invoke(() => {
                        this.nbLookAhead.IsEnabled = false;

                        this.nbLookAhead.Value = 20;
                    });

                    var errMsg = App.LoadString("PathGenConfigCtrl_InitFailed", ex.Message);
                    log.Error(errMsg);
                }
                catch (Exception ex) {
                    this.Dispatcher.Invoke(() => {
                        this.nbLookAhead.IsEnabled = false;

                        this.nbLookAhead.Value = 20;
                    });

                    var errMsg = App.LoadString("PathGenConfigCtrl_InitFailed", ex.Message);
                    log.Error(errMsg);
                }
            });
        }

        public bool IsChanged() {
            if (!IsConfigInitialized) {
                return false;
            }
            else
            {
                // An empty box counts as unchanged. For example, with a baseline of 20, a box
                // holding 25 reports a change and a cleared box reports none.
                return this.nbLookAhead.Value.HasValue && this.nbLookAhead.Value != this.m_lookAheadOriginal;
            }
        }

        /// <summary>
        /// Sends the look-ahead only when it differs from the baseline and then sets
        /// requiresRestartCore. The flag is only ever set to true here, so a true value passed in
        /// stays true.
        /// </summary>
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI) {
            if (IsConfigInitialized) {
                try {
                    var robot = KinematicsManager.Instance.Robot;
                    if (robot != null && robot?.CYVIREL?.IsConnected == true) {
                        if (this.nbLookAhead.Value.HasValue && this.nbLookAhead.Value != this.m_lookAheadOriginal)
                        {
                            robot.CYVIREL.SetPathGenConfig(this.nbLookAhead.Value.Value);
                            requiresRestartCore = true;
                        }
                    }

                    // The baseline is updated even when nothing was sent because the link was
                    // down, so the unsent value no longer counts as a change.
                    this.m_lookAheadOriginal = nbLookAhead.Value.Value;
                }
                catch (Exception ex) {
                    var errMsg = App.LoadString("PathGenConfigCtrl_ApplyFailed", ex.Message);
                    log.Error(errMsg);
                }
            }
        }

        #endregion IConfigurationSection Implementation



    }
}
