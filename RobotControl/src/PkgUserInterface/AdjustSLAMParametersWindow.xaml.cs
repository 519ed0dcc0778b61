/*
 * The SLAM parameters of the mobile platform, opened from the Platform ribbon. Opening it asks the
 * controller for its current parameters (NAVIGATION RequestSLAMParameters); the NAV SLAMParameters
 * reply is stored in NavigationMaster and raises SLAMParametersReceived, which fills the fields.
 * Save writes the fields into NavigationMaster and sends them (NAVIGATION UpdateSLAMParameters).
 * Save is enabled only once the controller's values have arrived, so values that were never read
 * from the controller are not sent back to it.
 */
using System;
using System.Reflection;
using System.Windows;
using log4net;
using RobotControl.Kinematic;
using RobotControl.Navigation;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for AdjustSLAMParametersWindow.xaml
    /// </summary>
    public partial class AdjustSLAMParametersWindow : Window
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Throws when no robot is loaded or it is not connected; the ribbon shows the message.
        /// </summary>
        public AdjustSLAMParametersWindow()
        {
            InitializeComponent();

            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot == null)
            {
                throw (new Exception(App.LoadString("RemotePlatformFilesExceptionInvalidRobot")));
            }
            if (robot.IsConnected == false)
            {
                throw (new Exception(App.LoadString("RemotePlatformFilesExceptionNotConnected")));
            }

            // The last known values are shown until the reply arrives.
            ShowParameters();

            KinematicsManager.Instance.SLAMParametersReceived += OnSLAMParametersReceived;
            Closed += (sender, e) => KinematicsManager.Instance.SLAMParametersReceived -= OnSLAMParametersReceived;
            robot.CYVIREL.RequestSLAMParameters();
        }

        /// <summary>
        /// Raised on the connection's read thread.
        /// </summary>
        private void OnSLAMParametersReceived()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ShowParameters();
                bSave.IsEnabled = true;
            }));
        }

        private void ShowParameters()
        {
            NavigationMaster nm = NavigationMaster.Instance;
            nbUpdatePeriod.Value = nm.UpdatePeriod;
            nbMappingParticleCount.Value = nm.MappingParticleCount;
            nbSearchParticleCount.Value = nm.SearchParticleCount;
            nbMaxNeighbourDist.Value = nm.MaxNeighbourDist;
            nbPointsPerFeature.Value = nm.PointsPerFeature;
            nbResidualFactor.Value = nm.ResidualFactor;
            nbLambda.Value = nm.Lambda;
            nbAngularResolution.Value = nm.AngularResolution;
            nbAngleDiffMatching.Value = nm.AngleDiffMatching;
            nbAngleDiffPruning.Value = nm.AngleDiffPruning;
            nbLocalMapSize.Value = nm.LocalMapSize;
            nbAvgLineDistance.Value = nm.AvgLineDistance;
            nbAvgLineDistPruning.Value = nm.AvgLineDistPruning;
            nbMotionStandardDeviation.Value = nm.MotionStandardDeviation;
            nbWeightRho.Value = nm.WeightRho;
            nbWeightTheta.Value = nm.WeightTheta;
            nbMinimumFeatureLength.Value = nm.MinimumFeatureLength;
            nbFineTuneThreshold.Value = nm.FineTuneThreshold;
            nbTerminationThreshold.Value = nm.TerminationThreshold;
        }

        /// <summary>
        /// An emptied field keeps the value it had.
        /// </summary>
        private void StoreParameters()
        {
            NavigationMaster nm = NavigationMaster.Instance;
            nm.UpdatePeriod = nbUpdatePeriod.Value ?? nm.UpdatePeriod;
            nm.MappingParticleCount = nbMappingParticleCount.Value ?? nm.MappingParticleCount;
            nm.SearchParticleCount = nbSearchParticleCount.Value ?? nm.SearchParticleCount;
            nm.MaxNeighbourDist = (float)(nbMaxNeighbourDist.Value ?? nm.MaxNeighbourDist);
            nm.PointsPerFeature = nbPointsPerFeature.Value ?? nm.PointsPerFeature;
            nm.ResidualFactor = (float)(nbResidualFactor.Value ?? nm.ResidualFactor);
            nm.Lambda = (float)(nbLambda.Value ?? nm.Lambda);
            nm.AngularResolution = (float)(nbAngularResolution.Value ?? nm.AngularResolution);
            nm.AngleDiffMatching = (float)(nbAngleDiffMatching.Value ?? nm.AngleDiffMatching);
            nm.AngleDiffPruning = (float)(nbAngleDiffPruning.Value ?? nm.AngleDiffPruning);
            nm.LocalMapSize = (float)(nbLocalMapSize.Value ?? nm.LocalMapSize);
            nm.AvgLineDistance = (float)(nbAvgLineDistance.Value ?? nm.AvgLineDistance);
            nm.AvgLineDistPruning = (float)(nbAvgLineDistPruning.Value ?? nm.AvgLineDistPruning);
            nm.MotionStandardDeviation = (float)(nbMotionStandardDeviation.Value ?? nm.MotionStandardDeviation);
            nm.WeightRho = (float)(nbWeightRho.Value ?? nm.WeightRho);
            nm.WeightTheta = (float)(nbWeightTheta.Value ?? nm.WeightTheta);
            nm.MinimumFeatureLength = (float)(nbMinimumFeatureLength.Value ?? nm.MinimumFeatureLength);
            nm.FineTuneThreshold = (float)(nbFineTuneThreshold.Value ?? nm.FineTuneThreshold);
            nm.TerminationThreshold = (float)(nbTerminationThreshold.Value ?? nm.TerminationThreshold);
        }

        private void bSave_Click(object sender, RoutedEventArgs e)
        {
            StoreParameters();
            KinematicsManager.Instance.Robot?.CYVIREL.SendNewSLAMParameters();
            Close();
        }

        private void bCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
