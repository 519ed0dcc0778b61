/*
 * Fills the gantry page from the connected robot's kinematic data and writes edited axis lengths
 * and travel limits back to the controller and the 3D scene. InitAsync runs on the UI dispatcher
 * and decides from the kinematic type and the number of robot axes which of the X, Y and Z columns
 * apply. It then saves the bound view model as a baseline. IsChanged and Apply compare the live
 * view model with that baseline, so they do nothing useful until InitAsync has run. Apply resizes
 * the ground plate, sends limits, lengths and plate bounds to the controller, and then takes a new
 * baseline.
 */
using log4net;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;
using RobotControl.Scene;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.Robot {
    public partial class GantryConfigurationControl : UserControl, IConfigurationSection {

        #region Private Members

        /// <summary>
        /// One logger is shared by all instances and is named after this class through reflection
        /// on the running method.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Backing field for IsConfigInitialized. It stays false until InitAsync finds a connected
        /// robot with one of the four handled Cartesian kinematic types.
        /// </summary>
        private bool m_isConfigInitialized = false;
        /// <summary>
        /// Baseline of the bound view model, built with the view model's constructor that takes
        /// another instance. It is taken at the end of InitAsync and after each Apply, and is null
        /// until InitAsync first gets that far, which is why IsChanged checks IsConfigInitialized
        /// before comparing.
        /// </summary>
        private GantryConfigurationControl_ViewModel m_modelCopy;

        #endregion Private Members

        #region Constructors

        public GantryConfigurationControl() {
            this.InitializeComponent();
            // The page starts disabled, so nothing can be edited until IsConfigInitialized becomes
            // true.
            this.IsEnabled = false;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Mirrors its value into IsEnabled, so the whole page is greyed out whenever the
        /// configuration has not been loaded.
        /// </summary>
        public bool IsConfigInitialized {
            get {
                return m_isConfigInitialized;
            }
            protected set {
                // Only a real change touches IsEnabled, so repeated calls to ResetInitialized do
                // nothing after the first.
                if (m_isConfigInitialized != value) {
                    m_isConfigInitialized = value;
                    // Off the UI thread, the IsEnabled update is queued with BeginInvoke and reads
                    // the field only when it runs. It may therefore land after the setter returns,
                    // and it applies whatever value the field holds at that moment.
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

        /// <summary>
        /// Disables the page. InitAsync calls this first so stale values cannot be edited while the
        /// reload is pending.
        /// </summary>
        public void ResetInitialized() {
            this.IsConfigInitialized = false;
        }

        /// <summary>
        /// Returns the Task of a dispatcher operation, so awaiting it waits until the whole load
        /// has run on the UI thread. Every exception is caught inside, so the task completes
        /// normally even when loading fails.
        /// </summary>
        public Task InitAsync() {
            ResetInitialized();

            // Return a task that runs the initialization on the UI context.
            return Dispatcher.BeginInvoke(new Action(() => {
                try {
                    bool kinematicTypeMatch = false; // make sure only supported kinematic types work

                    // The data context is the view model created in XAML. The load writes straight
                    // into it, and the bindings carry the values to the up-down controls and their
                    // IsEnabled states.
                    var viewmodel = (GantryConfigurationControl_ViewModel) this.DataContext;
                    var robot = KinematicsManager.Instance.Robot;

                    // A missing or disconnected robot, a null KinematicInfo, or any kinematic type
                    // not listed below leaves kinematicTypeMatch false, which hides the grid and
                    // zeroes the values further down.
                    if (robot?.IsConnected == true) {
                        if (robot.KinematicInfo != null) {
                            // fill in the axis values for the supported kinematic types (contents only work for documented kinematics)
                            switch (robot.KinematicInfo.KinType) {

                                case KinematicInfo.KinematicType.Cartesian1Axis: {
                                    kinematicTypeMatch = true;

                                    // Each axis block checks RobotAxes.Count before indexing. A
                                    // robot that reports fewer axes gets that column disabled and
                                    // zeroed, with an error logged, instead of an index exception.
                                    // For example, with two axes reported, X and Y fill from
                                    // indexes 0 and 1 and Z is zeroed.
                                    if (robot.KinematicInfo.RobotAxes.Count >= 1) {
                                        viewmodel.EnabledX = true;
                                        viewmodel.LengthX = robot.KinematicInfo.GantryAxisLength[0];
                                        viewmodel.MaxX = robot.KinematicInfo.RobotAxes[0].PositionMax;
                                        viewmodel.MinX = robot.KinematicInfo.RobotAxes[0].PositionMin;
                                    }
                                    else {
                                        // Zeroing a disabled column keeps values left over from an
                                        // earlier load out of both the display and the baseline.
                                        viewmodel.EnabledX = false;
                                        viewmodel.LengthX = 0;
                                        viewmodel.MaxX = 0;
                                        viewmodel.MinX = 0;
                                        log.Error("Could not initialize gantry axis configuration: A1 axis not present");
                                    }

                                    if (robot.KinematicInfo.RobotAxes.Count >= 2) {
                                        viewmodel.EnabledY = true;
                                        viewmodel.LengthY = robot.KinematicInfo.GantryAxisLength[1];
                                        viewmodel.MaxY = robot.KinematicInfo.RobotAxes[1].PositionMax;
                                        viewmodel.MinY = robot.KinematicInfo.RobotAxes[1].PositionMin;
                                    }
                                    else {
                                        viewmodel.EnabledY = false;
                                        viewmodel.LengthY = 0;
                                        viewmodel.MaxY = 0;
                                        viewmodel.MinY = 0;
                                        log.Error("Could not initialize gantry axis configuration: A2 axis not present");
                                    }

                                    if (robot.KinematicInfo.RobotAxes.Count >= 3) {
                                        viewmodel.EnabledZ = true;
                                        viewmodel.LengthZ = robot.KinematicInfo.GantryAxisLength[2];
                                        viewmodel.MaxZ = robot.KinematicInfo.RobotAxes[2].PositionMax;
                                        viewmodel.MinZ = robot.KinematicInfo.RobotAxes[2].PositionMin;
                                    }
                                    else {
                                        viewmodel.EnabledZ = false;
                                        viewmodel.LengthZ = 0;
                                        viewmodel.MaxZ = 0;
                                        viewmodel.MinZ = 0;
                                        log.Error("Could not initialize gantry axis configuration: A3 axis not present");
                                    }
                                    break;
                                }

                                // Two-axis line: the second robot axis fills the Z column and the
                                // Y column stays disabled. For example, RobotAxes[1] with limits
                                // -10 and 400 shows MinZ -10 and MaxZ 400.
                                case KinematicInfo.KinematicType.Cartesian2AxisLine: {
                                    kinematicTypeMatch = true;

                                    if (robot.KinematicInfo.RobotAxes.Count >= 1) {
                                        viewmodel.EnabledX = true;
                                        viewmodel.LengthX = robot.KinematicInfo.GantryAxisLength[0];
                                        viewmodel.MaxX = robot.KinematicInfo.RobotAxes[0].PositionMax;
                                        viewmodel.MinX = robot.KinematicInfo.RobotAxes[0].PositionMin;
                                    }
                                    else {
                                        viewmodel.EnabledX = false;
                                        viewmodel.LengthX = 0;
                                        viewmodel.MaxX = 0;
                                        viewmodel.MinX = 0;
                                        log.Error("Could not initialize gantry axis configuration: A1 axis not present");
                                    }

                                    // A2 not enabled in case of 2-axis gantry
                                    viewmodel.EnabledY = false;

                                    // Only two axes are required here because index 1 is the
                                    // highest robot axis read for this type.
                                    if (robot.KinematicInfo.RobotAxes.Count >= 2) {
                                        viewmodel.EnabledZ = true;
                                        viewmodel.LengthZ = robot.KinematicInfo.GantryAxisLength[2];
                                        viewmodel.MaxZ = robot.KinematicInfo.RobotAxes[1].PositionMax;
                                        viewmodel.MinZ = robot.KinematicInfo.RobotAxes[1].PositionMin;
                                    }
                                    else {
                                        viewmodel.EnabledZ = false;
                                        viewmodel.LengthZ = 0;
                                        viewmodel.MaxZ = 0;
                                        viewmodel.MinZ = 0;
                                        log.Error("Could not initialize gantry axis configuration: A3 axis not present");
                                    }
                                    break;
                                }

                                // Two-axis plane: X and Y come from robot axes 0 and 1, and the Z
                                // column is disabled.
                                case KinematicInfo.KinematicType.Cartesian2AxisPlane: {
                                    kinematicTypeMatch = true;
                                    if (robot.KinematicInfo.RobotAxes.Count >= 1) {
                                        viewmodel.EnabledX = true;
                                        viewmodel.LengthX = robot.KinematicInfo.GantryAxisLength[0];
                                        viewmodel.MaxX = robot.KinematicInfo.RobotAxes[0].PositionMax;
                                        viewmodel.MinX = robot.KinematicInfo.RobotAxes[0].PositionMin;
                                    }
                                    else {
                                        viewmodel.EnabledX = false;
                                        viewmodel.LengthX = 0;
                                        viewmodel.MaxX = 0;
                                        viewmodel.MinX = 0;
                                        log.Error("Could not initialize gantry axis configuration: A1 axis not present");
                                    }

                                    if (robot.KinematicInfo.RobotAxes.Count >= 2) {
                                        viewmodel.EnabledY = true;
                                        viewmodel.LengthY = robot.KinematicInfo.GantryAxisLength[1];
                                        viewmodel.MaxY = robot.KinematicInfo.RobotAxes[1].PositionMax;
                                        viewmodel.MinY = robot.KinematicInfo.RobotAxes[1].PositionMin;
                                    }
                                    else {
                                        viewmodel.EnabledY = false;
                                        viewmodel.LengthY = 0;
                                        viewmodel.MaxY = 0;
                                        viewmodel.MinY = 0;
                                        log.Error("Could not initialize gantry axis configuration: A2 axis not present");
                                    }

                                    // A3 not enabled in case of 2-axis gantry
                                    viewmodel.EnabledZ = false;

                                    break;
                                }

                                // Three-axis gantry: X, Y and Z map one-to-one to robot axes 0, 1
                                // and 2.
                                case KinematicInfo.KinematicType.Cartesian3Axis: {
                                    kinematicTypeMatch = true;

                                    if (robot.KinematicInfo.RobotAxes.Count >= 1) {
                                        viewmodel.EnabledX = true;
                                        viewmodel.LengthX = robot.KinematicInfo.GantryAxisLength[0];
                                        viewmodel.MaxX = robot.KinematicInfo.RobotAxes[0].PositionMax;
                                        viewmodel.MinX = robot.KinematicInfo.RobotAxes[0].PositionMin;
                                    }
                                    else {
                                        viewmodel.EnabledX = false;
                                        viewmodel.LengthX = 0;
                                        viewmodel.MaxX = 0;
                                        viewmodel.MinX = 0;
                                        log.Error("Could not initialize gantry axis configuration: A1 axis not present");
                                    }

                                    if (robot.KinematicInfo.RobotAxes.Count >= 2) {
                                        viewmodel.EnabledY = true;
                                        viewmodel.LengthY = robot.KinematicInfo.GantryAxisLength[1];
                                        viewmodel.MaxY = robot.KinematicInfo.RobotAxes[1].PositionMax;
                                        viewmodel.MinY = robot.KinematicInfo.RobotAxes[1].PositionMin;
                                    }
                                    else {
                                        viewmodel.EnabledY = false;
                                        viewmodel.LengthY = 0;
                                        viewmodel.MaxY = 0;
                                        viewmodel.MinY = 0;
                                        log.Error("Could not initialize gantry axis configuration: A2 axis not present");
                                    }

                                    if (robot.KinematicInfo.RobotAxes.Count >= 3) {
                                        viewmodel.EnabledZ = true;
                                        viewmodel.LengthZ = robot.KinematicInfo.GantryAxisLength[2];
                                        viewmodel.MaxZ = robot.KinematicInfo.RobotAxes[2].PositionMax;
                                        viewmodel.MinZ = robot.KinematicInfo.RobotAxes[2].PositionMin;
                                    }
                                    else {
                                        viewmodel.EnabledZ = false;
                                        viewmodel.LengthZ = 0;
                                        viewmodel.MaxZ = 0;
                                        viewmodel.MinZ = 0;
                                        log.Error("Could not initialize gantry axis configuration: A3 axis not present");
                                    }

                                    break;
                                }
                            }
                        }
                    }

                    // Chooses which of the two XAML panels is visible: the editing grid, or the
                    // text saying the kinematic is not supported.
                    if (kinematicTypeMatch) {
                        viewmodel.VisibilityConfig = Visibility.Visible;
                        viewmodel.VisibilityWrongKinematic = Visibility.Collapsed;
                    }
                    else {
                        // All fields are zeroed so that no figures from an earlier robot remain in
                        // the hidden grid or in the baseline taken next.
                        viewmodel.VisibilityConfig = Visibility.Collapsed;
                        viewmodel.VisibilityWrongKinematic = Visibility.Visible;
                        viewmodel.LengthX = 0;
                        viewmodel.LengthY = 0;
                        viewmodel.LengthZ = 0;
                        viewmodel.MaxX = 0;
                        viewmodel.MaxY = 0;
                        viewmodel.MaxZ = 0;
                        viewmodel.MinX = 0;
                        viewmodel.MinY = 0;
                        viewmodel.MinZ = 0;
                    }

                    // Save off baseline data for change detection
                    m_modelCopy = new GantryConfigurationControl_ViewModel(viewmodel);
                    // The page is enabled only for a connected robot of a handled type. For
                    // example, a connected robot of another type gives true & false, so the page
                    // stays disabled, IsChanged returns false and Apply sends nothing.
                    this.IsConfigInitialized = (robot?.IsConnected ?? false) & kinematicTypeMatch;

                }
                catch (Exception ex) {
                    // The failure is logged and shown in a dialog that does not block the page.
                    // IsConfigInitialized keeps the false set at the start, so the page stays
                    // disabled.
                    var errMsg = App.LoadString("GantryConfigCtrl_InitFailed", ex.Message);
                    log.Error(errMsg);
                    // show message
                    MessageDialog.ShowError(errMsg, isModal: false);
                }
                            })
            ).Task;
        }

        /// <summary>
        /// Reports a change only after a successful load, by comparing the baseline with the live
        /// view model through the view model's Equals.
        /// </summary>
        public bool IsChanged() {
            if (!IsConfigInitialized) {
                return false;
            }
            else {
                return !m_modelCopy.Equals((GantryConfigurationControl_ViewModel) this.DataContext);
            }
        }

        /// <summary>
        /// requiresRestartCore and requiresRestartGUI are left untouched, because the values go to
        /// the controller directly.
        /// </summary>
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI) {
            try {

                var robot = KinematicsManager.Instance.Robot;
                // Nothing is sent unless the page was loaded and the CYVIREL link is connected.
                // Otherwise control falls through to the baseline refresh at the end, after which
                // the unsent edits no longer count as changes.
                if (IsConfigInitialized && robot?.CYVIREL.IsConnected == true) {
                    if (robot.KinematicInfo != null) {
                        var viewmodel = (GantryConfigurationControl_ViewModel) this.DataContext;
                        // NO changes made?
                        if (viewmodel.Equals(m_modelCopy)) {
                            // Returning here skips the baseline refresh, which costs nothing
                            // because the values already equal the baseline.
                            return;
                        }
                        
                        // update gantry sizes in Kinematic
                        KinematicInfo.KinematicType kinType = robot.KinematicInfo.KinType;
                        // Kinematic types outside these four cases send nothing; only the baseline
                        // is refreshed.
                        switch (kinType) {
                            case KinematicInfo.KinematicType.Cartesian1Axis: {
                                var gantryLenX = viewmodel.LengthX;
                                var gantryLenY = viewmodel.LengthY;
                                var gantryLenZ = viewmodel.LengthZ;

                                var gantryMinX = viewmodel.MinX;
                                var gantryMaxX = viewmodel.MaxX;

                                var gantryMinY = viewmodel.MinY;
                                var gantryMaxY = viewmodel.MaxY;

                                var gantryMinZ = viewmodel.MinZ;
                                var gantryMaxZ = viewmodel.MaxZ;

                                // initialize ground plate size based on gantry size
                                float gp_xMin = -500f;
                                // The scene plate runs from 500 below zero to 350 past the axis
                                // length. For example, LengthX 1000 and LengthY 600 give X from
                                // -500 to 1350 and Y from -500 to 950.
                                float gp_xMax = (float) (gantryLenX + 350f);
                                float gp_yMin = -500f;
                                float gp_yMax = (float) (gantryLenY + 350f);
                                SceneManager.Instance.GroundPlate.SetPosition(gp_xMin, gp_xMax, gp_yMin, gp_yMax, true);

                                // reinit fixed size ground plate positions
                                SceneManager.Instance.GroundPlate.PositionZ = 0;

                                // Limits go in as [min, max] pairs in X, Y, Z order, one pair per
                                // enabled axis only. This keeps each list index in line with the
                                // robot axis index used in InitAsync; with all three axes enabled,
                                // the list holds three pairs.
                                List<double[]> resizedLimits = new List<double[]>();

                                // The enabled flags were set by InitAsync, so a disabled axis
                                // sends no pair even if its fields hold numbers.
                                if (viewmodel.EnabledX) {
                                    resizedLimits.Add(new double[] {
                                        gantryMinX,
                                        gantryMaxX
                                    });
                                }

                                if (viewmodel.EnabledY) {
                                    resizedLimits.Add(new double[] {
                                        gantryMinY,
                                        gantryMaxY
                                    });
                                }

                                if (viewmodel.EnabledZ) {
                                    resizedLimits.Add(new double[] {
                                        gantryMinZ,
                                        gantryMaxZ
                                    });
                                }

                                // update core
                                robot.CYVIREL.SetKinematicLimits(resizedLimits);

                                // The scene plate is already resized at this point. If one of
                                // these controller calls throws, the catch below runs, the scene
                                // keeps its new size and the baseline is not refreshed, so
                                // IsChanged stays true.
                                robot.CYVIREL.SetGantryLength(gantryLenX, gantryLenY, gantryLenZ);
                                // Sends the same bounds as the scene plate, at Z 0, computed here
                                // in double rather than float.
                                robot.CYVIREL.SetGroundPlate(-500, gantryLenX + 350, -500, gantryLenY + 350, 0);
                                break;
                            }

                            // Two-axis line: only X and Z are used. The X and Z limit pairs become
                            // list entries 0 and 1, matching robot axes 0 and 1 as read in
                            // InitAsync.
                            case KinematicInfo.KinematicType.Cartesian2AxisLine: {
                                var gantryLenX = viewmodel.LengthX;
                                var gantryLenZ = viewmodel.LengthZ;

                                var gantryMinX = viewmodel.MinX;
                                var gantryMaxX = viewmodel.MaxX;

                                var gantryMinZ = viewmodel.MinZ;
                                var gantryMaxZ = viewmodel.MaxZ;

                                // initialize ground plate size based on gantry size
                                float gp_xMin = -500f;
                                float gp_xMax = (float) (gantryLenX + 350f);
                                // The scene plate keeps its current Y extent, since this type has
                                // no Y length to size it from.
                                float gp_yMin = SceneManager.Instance.GroundPlate.PositionYMin;
                                float gp_yMax = SceneManager.Instance.GroundPlate.PositionYMax;
                                SceneManager.Instance.GroundPlate.SetPosition(gp_xMin, gp_xMax, gp_yMin, gp_yMax, true);

                                // reinit fixed size ground plate positions
                                SceneManager.Instance.GroundPlate.PositionZ = 0;
                                List<double[]> resizedLimits = new List<double[]>();

                                if (viewmodel.EnabledX) {
                                    resizedLimits.Add(new double[] {
                                        gantryMinX,
                                        gantryMaxX
                                    });
                                }

                                if (viewmodel.EnabledZ) {
                                    resizedLimits.Add(new double[] {
                                        gantryMinZ,
                                        gantryMaxZ
                                    });
                                }

                                // update core
                                robot.CYVIREL.SetKinematicLimits(resizedLimits);

                                robot.CYVIREL.SetGantryLength(gantryLenX, 0, gantryLenZ);
                                // The controller gets a fixed Y range of -500 to +500 and a Y
                                // length of 0, whatever the scene plate's Y extent is.
                                robot.CYVIREL.SetGroundPlate(-500, gantryLenX + 350, -500, +500, 0);
                                break;
                            }

                            // Two-axis plane: sizes the plate from X and Y, sends up to two limit
                            // pairs and a Z length of 0.
                            case KinematicInfo.KinematicType.Cartesian2AxisPlane: {
                                var gantryLenX = viewmodel.LengthX;
                                var gantryLenY = viewmodel.LengthY;

                                var gantryMinX = viewmodel.MinX;
                                var gantryMaxX = viewmodel.MaxX;

                                var gantryMinY = viewmodel.MinY;
                                var gantryMaxY = viewmodel.MaxY;

                                // initialize ground plate size based on gantry size
                                float gp_xMin = -500f;
                                float gp_xMax = (float) (gantryLenX + 350f);
                                float gp_yMin = -500f;
                                float gp_yMax = (float) (gantryLenY + 350f);
                                SceneManager.Instance.GroundPlate.SetPosition(gp_xMin, gp_xMax, gp_yMin, gp_yMax, true);

                                // reinit fixed size ground plate positions
                                SceneManager.Instance.GroundPlate.PositionZ = 0;

                                List<double[]> resizedLimits = new List<double[]>();

                                if (viewmodel.EnabledX) {
                                    resizedLimits.Add(new double[] {
                                        gantryMinX,
                                        gantryMaxX
                                    });
                                }

                                if (viewmodel.EnabledY) {
                                    resizedLimits.Add(new double[] {
                                        gantryMinY,
                                        gantryMaxY
                                    });
                                }

                                // update core
                                robot.CYVIREL.SetKinematicLimits(resizedLimits);

                                // Z length is sent as 0 because this type has no Z axis.
                                robot.CYVIREL.SetGantryLength(gantryLenX, gantryLenY, 0);
                                robot.CYVIREL.SetGroundPlate(-500, gantryLenX + 350, -500, gantryLenY + 350, 0);

                                break;
                            }

                            // Three-axis: the same sequence as the one-axis case, with all three
                            // lengths and up to three limit pairs.
                            case KinematicInfo.KinematicType.Cartesian3Axis: {
                                var gantryLenX = viewmodel.LengthX;
                                var gantryLenY = viewmodel.LengthY;
                                var gantryLenZ = viewmodel.LengthZ;

                                var gantryMinX = viewmodel.MinX;
                                var gantryMaxX = viewmodel.MaxX;

                                var gantryMinY = viewmodel.MinY;
                                var gantryMaxY = viewmodel.MaxY;

                                var gantryMinZ = viewmodel.MinZ;
                                var gantryMaxZ = viewmodel.MaxZ;

                                // initialize ground plate size based on gantry size
                                float gp_xMin = -500f;
                                float gp_xMax = (float) (gantryLenX + 350f);
                                float gp_yMin = -500f;
                                float gp_yMax = (float) (gantryLenY + 350f);
                                SceneManager.Instance.GroundPlate.SetPosition(gp_xMin, gp_xMax, gp_yMin, gp_yMax, true);

                                // reinit fixed size ground plate positions
                                SceneManager.Instance.GroundPlate.PositionZ = 0;

                                List<double[]> resizedLimits = new List<double[]>();
                                if (viewmodel.EnabledX) {
                                    resizedLimits.Add(new double[] {
                                        gantryMinX,
                                        gantryMaxX
                                    });
                                }

                                if (viewmodel.EnabledY) {
                                    resizedLimits.Add(new double[] {
                                        gantryMinY,
                                        gantryMaxY
                                    });
                                }

                                if (viewmodel.EnabledZ) {
                                    resizedLimits.Add(new double[] {
                                        gantryMinZ,
                                        gantryMaxZ
                                    });
                                }

                                // update core
                                robot.CYVIREL.SetKinematicLimits(resizedLimits);

                                robot.CYVIREL.SetGantryLength(gantryLenX, gantryLenY, gantryLenZ);
                                robot.CYVIREL.SetGroundPlate(-500, gantryLenX + 350, -500, gantryLenY + 350, 0);
                                break;
                            }
                        }

                    }
                                        
                }

                // update baseline comparison
                m_modelCopy = new GantryConfigurationControl_ViewModel((GantryConfigurationControl_ViewModel) this.DataContext);
            }
            catch (Exception ex) {
                // The error is logged and shown non-modally. The baseline keeps its old value, so the
                // page still reports a change and the next Apply repeats the whole sequence.
                var errMsg = App.LoadString("GantryConfigCtrl_ApplyFailed", ex.Message);
                log.Error(errMsg);
                // show message
                MessageDialog.ShowError(errMsg, isModal: false);
            }
        }

        #endregion IConfigurationSection Implementation

    }
}
