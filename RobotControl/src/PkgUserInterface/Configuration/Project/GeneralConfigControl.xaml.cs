/*
 * Edits the robot name and the configuration author in two text boxes, loaded from and written
 * back to the connected controller. InitAsync disables the control, reads the project info on a
 * worker thread, and fills the boxes and the baseline strings on the UI thread. IsChanged compares
 * the boxes with that baseline, and Apply sends both values and then makes them the new baseline.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface.Configuration.Project
{
    public partial class GeneralConfigControl : UserControl, IConfigurationSection
    {
        private static readonly log4net.ILog log
            = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The control is enabled only while this is true, and the IsEnabled update is posted to
        /// the UI thread when needed.
        /// </summary>
        public bool IsConfigInitialized
        {
            get => m_isConfigInitialized;
            protected set
            {
                if (m_isConfigInitialized != value)
                {
                    m_isConfigInitialized = value;
                    if (!Dispatcher.CheckAccess())
                        Dispatcher.BeginInvoke((Action) (() => IsEnabled = m_isConfigInitialized));
                    else
                        IsEnabled = m_isConfigInitialized;
                }
            }
        }
        private bool m_isConfigInitialized;

        private string m_originalInfoName;
        private string m_originalInfoAuthor;

        /// <summary>
        /// Only disables the control; the text boxes and baseline keep their last values.
        /// </summary>
        public void ResetInitialized()
        {
            IsConfigInitialized = false;
        }

        public GeneralConfigControl()
        {
            InitializeComponent();
            IsEnabled = false;
        }

        /// <summary>
        /// Returns a task that waits up to five seconds for the controller, and does nothing when
        /// no robot is connected.
        /// </summary>
        public Task InitAsync()
        {
            ResetInitialized();
            
            return Task.Factory.StartNew(() =>
            {
                var robot = KinematicsManager.Instance.Robot;
                if (robot?.IsConnected != true) return;

                try
                {
                    var infoGetTask = robot.CYVIREL.GetProjectConfigInfoAsync(TimeSpan.FromSeconds(5));
                    infoGetTask.Wait();
                    var configInfo = infoGetTask.Result;
                    Dispatcher.Invoke(() =>
                    {
                        // The boxes and the baseline get the same values, so IsChanged starts out
                        // false.
                        tbInfoName.Text     = m_originalInfoName     = configInfo.RobotName;
                        tbInfoAuthor.Text   = m_originalInfoAuthor   = configInfo.ConfigAuthor;
                        IsConfigInitialized = true;
                    });
                }
                catch (AggregateException ex)
                {
                    var desc = App.LoadString("GeneralConfigCtrl_InitFailed", ex.InnerException.Message);
                    log.Error(desc);
                }
                catch (Exception ex)
                {
                    var desc = App.LoadString("GeneralConfigCtrl_InitFailed", ex.Message);
                    log.Error(desc);
                }
            });
        }

        public bool IsChanged()
        {
            if (!IsConfigInitialized) return false;
            return m_originalInfoName != tbInfoName.Text
                 || m_originalInfoAuthor != tbInfoAuthor.Text;
        }

        /// <summary>
        /// Skipped before loading, so empty boxes never overwrite the controller's values; the
        /// restart flags are never set.
        /// </summary>
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            var robot = KinematicsManager.Instance.Robot;
            if (!IsConfigInitialized || robot?.IsConnected != true)
                return;
            var robotName = tbInfoName.Text;
            var author = tbInfoAuthor.Text;
            robot.CYVIREL.SetProjectConfigInfo(robotName, author);
            m_originalInfoName = robotName;
            m_originalInfoAuthor = author;
        }        
    }
}
