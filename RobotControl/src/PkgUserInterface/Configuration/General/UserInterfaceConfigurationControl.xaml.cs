/*
 * Settings of this program's own user interface: whether the 3D visualization is shown, whether
 * the start screen appears at start-up and on which side the move area sits. They are local: Apply
 * hands them to the scene and the main control and into the start-up configuration, which the
 * configuration page's Save writes to the start-up file. No robot is needed, so InitAsync only
 * reads the current values on the UI thread.
 */
using RobotControl.DataTypes;
using RobotControl.Scene;
using System;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.General
{
    /// <summary>
    /// Interaction logic for UserInterfaceConfigurationControl.xaml
    /// </summary>
    public partial class UserInterfaceConfigurationControl : UserControl, IConfigurationSection
    {
        private bool m_isConfigInitialized = false;

        /// <summary>
        /// Values as loaded or last applied; IsChanged compares the controls with them.
        /// </summary>
        private bool m_visualizationEnabled;
        private bool m_showStartScreen;
        private bool m_moveAreaRight;

        public UserInterfaceConfigurationControl()
        {
            InitializeComponent();
        }

        public void ResetInitialized()
        {
            m_isConfigInitialized = false;
        }

        public Task InitAsync()
        {
            return Dispatcher.BeginInvoke(new Action(() =>
            {
                StartUpConfiguration startUp = Blackboard.Instance.StartUpConfiguration;
                cbVisualizationEnabled.IsChecked = m_visualizationEnabled = SceneManager.Instance.IsVisualizationEnabled;
                cbShowStartScreen.IsChecked = m_showStartScreen = startUp.ShowStartScreen;
                m_moveAreaRight = startUp.MoveAreaHorizontalAlignment;
                rbMoveAreaRight.IsChecked = m_moveAreaRight;
                rbMoveAreaLeft.IsChecked = !m_moveAreaRight;
                m_isConfigInitialized = true;
            })).Task;
        }

        public bool IsChanged()
        {
            if (!m_isConfigInitialized)
            {
                return false;
            }
            return (cbVisualizationEnabled.IsChecked == true) != m_visualizationEnabled
                || (cbShowStartScreen.IsChecked == true) != m_showStartScreen
                || (rbMoveAreaRight.IsChecked == true) != m_moveAreaRight;
        }

        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            if (!m_isConfigInitialized)
            {
                return;
            }

            StartUpConfiguration startUp = Blackboard.Instance.StartUpConfiguration;
            m_visualizationEnabled = cbVisualizationEnabled.IsChecked == true;
            m_showStartScreen = cbShowStartScreen.IsChecked == true;
            m_moveAreaRight = rbMoveAreaRight.IsChecked == true;

            SceneManager.Instance.IsVisualizationEnabled = m_visualizationEnabled;
            startUp.ShowStartScreen = m_showStartScreen;
            startUp.MoveAreaHorizontalAlignment = m_moveAreaRight;
            MainWindow.Instance.MainCtrl.SetHoverAreaHorizontalAlignment(m_moveAreaRight);
        }
    }
}
