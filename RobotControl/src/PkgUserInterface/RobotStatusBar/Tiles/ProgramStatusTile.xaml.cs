/*
 * Shows the state of one kind of program, motion, logic or mission, as a clickable status tile:
 * whether a file is loaded, whether it is running, paused or not running, its name, and the
 * current command out of the total. The Type property chooses the kind. UpdateIpoType moves the
 * manager event subscriptions from the previous kind to the new one and refreshes, and each
 * subscribed event calls UpdateProgramState, which reads the matching CYVIREL fields on the UI
 * thread. m_ipoTypeCurrent records which kind is subscribed, so Loaded and Unloaded can detach and
 * reattach without losing the configured Type. Connection changes only enable or disable the tile,
 * and a click opens the program editor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Kinematic = RobotControl.Kinematic;
using Prog = RobotControl.ProgramEditor;
using Prg = RobotControl.Programs;

namespace RobotControl.PkgUserInterface.RobotStatusBar.Tiles
{
    /// <summary>
    /// Interaktionslogik für ProgramStatusTile.xaml
    /// </summary>
    public partial class ProgramStatusTile : UserControl
    {
        /// <summary>
        /// Type of the IPO 
        /// </summary>
        public enum IpoType
        {
            /// <summary>
            /// No Type
            /// </summary>
            None = 0,
            /// <summary>
            /// Motion program
            /// </summary>
            Motion = 1,
            /// <summary>
            /// Logic program
            /// </summary>
            Logic,
            /// <summary>
            /// Mission program
            /// </summary>
            Mission
        }
        #region ### Severity ###
        /// <summary>
        /// Chooses the brush in SetColorBar; Hidden, the zero value, hides the bar instead of
        /// coloring it.
        /// </summary>
        enum Severity
        {
            Hidden = 0,
            Info,
            Success,
            Warning,
            Error,
        }
        #endregion

        #region -------- ctor -------
        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="ProgramStatusTile"/>-Klasse.
        /// </summary>
        public ProgramStatusTile()
        {
            InitializeComponent();
            // The XAML text of CommandValue is kept as a format that takes the one-based current
            // command as {0} and the count as {1}. It is replaced at once with the values 0 and 0
            // so the raw format text is never displayed.
            m_commandValueFormat = CommandValue.Text;
            CommandValue.Text = string.Format(m_commandValueFormat, 0, 0);
            // OnConnectionChanged sets IsEnabled from the current connection right away, and
            // treats a missing robot as disconnected.
            Kinematic.KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
            OnConnectionChanged(Kinematic.KinematicsManager.Instance.Robot?.IsConnected ?? false);
            UpdateIpoType();
            Loaded += OnTileLoaded;
            Unloaded += OnTileUnloaded;
        }
        #endregion -------- ctor -------

        private void OnTileLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single subscription, because the constructor has
            // already added the handler before the first load and removing a handler that is not
            // attached does nothing.
            Kinematic.KinematicsManager.Instance.ConnectionChanged -= OnConnectionChanged;
            Kinematic.KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
            OnConnectionChanged(Kinematic.KinematicsManager.Instance.Robot?.IsConnected ?? false);
            // Reattaches the program events that OnTileUnloaded detached: m_ipoTypeCurrent is None
            // again while m_ipoType still holds the configured kind, so UpdateIpoType sees a
            // change.
            UpdateIpoType();
        }

        private void OnTileUnloaded(object sender, RoutedEventArgs e)
        {
            Kinematic.KinematicsManager.Instance.ConnectionChanged -= OnConnectionChanged;
            // Sets m_ipoType to None only long enough for UpdateIpoType to detach the current
            // kind's events, set m_ipoTypeCurrent to None and show the not-loaded view, then
            // restores it. For example, with Type Motion, unloading leaves m_ipoType as Motion and
            // m_ipoTypeCurrent as None, so the next Loaded subscribes again.
            IpoType type = m_ipoType;
            m_ipoType = IpoType.None;
            UpdateIpoType();
            m_ipoType = type;
        }

        #region -------- Properties ---------

        /// <summary>
        /// Gets or Sets the type of the Ipo.
        /// </summary>
        public IpoType Type
        {
            get
            {
                return m_ipoType;
            }
            set
            {
                // Setting an equal value does nothing. Before the control is initialized the new
                // kind is only stored, and OnTileLoaded applies it later through UpdateIpoType.
                if (m_ipoType != value)
                {
                    m_ipoType = value;
                    if (IsInitialized)
                    {
                        UpdateIpoType();
                    }
                }
            }
        }
        #endregion -------- Properties ---------
        private void OnConnectionChanged(bool isConnected)
        {
            if (!Dispatcher.CheckAccess())
            {
                // BeginInvoke queues the call back onto the UI thread without blocking the raising
                // thread, so IsEnabled changes asynchronously.
                Dispatcher.BeginInvoke(new System.Action<bool>(OnConnectionChanged), isConnected);
            }
            else
            {
                IsEnabled = isConnected;
            }
        }

        private void UpdateIpoType()
        {
            // Nothing happens unless the configured kind differs from the subscribed one, so
            // repeated calls do not attach the same handlers twice.
            if (m_ipoTypeCurrent != m_ipoType)
            {
                // remove events from current type
                switch (m_ipoTypeCurrent)
                {
                    case IpoType.Motion:
                        Kinematic.KinematicsManager.Instance.ActiveRobotProgramInfoChanged -= UpdateProgramState;
                        Kinematic.KinematicsManager.Instance.MotionProgramRunStateChanged -= UpdateProgramState;
                        break;
                    case IpoType.Logic:
                        Kinematic.KinematicsManager.Instance.ActiveLogicProgramInfoChanged -= UpdateProgramState;
                        Kinematic.KinematicsManager.Instance.LogicProgramRunStateChanged -= UpdateProgramState;
                        break;
                    case IpoType.Mission:
                        Kinematic.KinematicsManager.Instance.ActiveMissionInfoChanged -= UpdateProgramState;
                        Kinematic.KinematicsManager.Instance.MissionRunStateChanged -= UpdateProgramState;
                        break;
                    case IpoType.None:
                        break;
                }
                // Recorded between the two switches, so the first switch detaches the old kind's
                // events and a later call detaches exactly the events added below.
                m_ipoTypeCurrent = m_ipoType;

                // add events for new type
                switch (m_ipoType)
                {
                    case IpoType.Motion:
                        HeaderMotionProgram.Visibility = Visibility.Visible;
                        HeaderLogicProgram.Visibility = Visibility.Collapsed;
                        HeaderMission.Visibility = Visibility.Collapsed;
                        Kinematic.KinematicsManager.Instance.ActiveRobotProgramInfoChanged += UpdateProgramState;
                        Kinematic.KinematicsManager.Instance.MotionProgramRunStateChanged += UpdateProgramState;
                        break;
                    case IpoType.Logic:
                        HeaderMotionProgram.Visibility = Visibility.Collapsed;
                        HeaderLogicProgram.Visibility = Visibility.Visible;
                        HeaderMission.Visibility = Visibility.Collapsed;
                        Kinematic.KinematicsManager.Instance.ActiveLogicProgramInfoChanged += UpdateProgramState;
                        Kinematic.KinematicsManager.Instance.LogicProgramRunStateChanged += UpdateProgramState;
                        break;
                    case IpoType.Mission:
                        HeaderMotionProgram.Visibility = Visibility.Collapsed;
                        HeaderLogicProgram.Visibility = Visibility.Collapsed;
                        HeaderMission.Visibility = Visibility.Visible;
                        Kinematic.KinematicsManager.Instance.ActiveMissionInfoChanged += UpdateProgramState;
                        Kinematic.KinematicsManager.Instance.MissionRunStateChanged += UpdateProgramState;
                        break;
                    case IpoType.None:
                        break;
                }
                // Refreshes at once so the tile reflects the new kind without waiting for that
                // kind's next event.
                UpdateProgramState();
            }
        }
        private void UpdateProgramState()
        {
            // The manager events may be raised from other threads, so BeginInvoke queues the
            // refresh on the UI thread asynchronously.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(UpdateProgramState));
            }
            else
            {
                // These defaults remain when there is no robot or Type is None: not loaded, an
                // empty name, and a command text showing 1 of 0, since currentCmd 0 is displayed
                // plus one.
                bool fileLoaded = false;
                Prg.RunState runState = Prg.RunState.NotRunning;
                string programName = "";
                int currentCmd = 0;
                int commandCount = 0;
                Kinematic.RobotMaster robot = Kinematic.KinematicsManager.Instance.Robot;
                if (robot != null)
                {
                    switch (Type)
                    {
                        case IpoType.Motion:
                            // The displayed name comes from RobotProgramFileActive, but fileLoaded
                            // depends on whether RobotProgramFile is non-empty. The logic and
                            // mission cases follow the same pattern with their own fields.
                            programName = robot.CYVIREL.RobotProgramFileActive;
                            fileLoaded = !string.IsNullOrEmpty(robot.CYVIREL.RobotProgramFile);
                            runState = robot.CYVIREL.MotionProgramRunState;
                            currentCmd = robot.CYVIREL.RobotProgramCurrentCmd;
                            commandCount = robot.CYVIREL.RobotProgramCommandCount;
                            break;
                        case IpoType.Logic:
                            programName = robot.CYVIREL.LogicProgramFileActive;
                            fileLoaded = !string.IsNullOrEmpty(robot.CYVIREL.LogicProgramFile);
                            runState = robot.CYVIREL.LogicProgramRunState;
                            currentCmd = robot.CYVIREL.LogicProgramCurrentCmd;
                            commandCount = robot.CYVIREL.LogicProgramCommandCount;
                            break;
                        case IpoType.Mission:
                            programName = robot.CYVIREL.MissionFileActive;
                            fileLoaded = !string.IsNullOrEmpty(robot.CYVIREL.MissionFile);
                            runState = robot.CYVIREL.MissionRunState;
                            currentCmd = robot.CYVIREL.MissionCurrentCmd;
                            commandCount = robot.CYVIREL.MissionCommandCount;
                            break;
                    }
                }
                // With no file loaded, the name is hidden and only the not-loaded text shows, with
                // no color bar.
                if (!fileLoaded)
                {
                    ProgramNameValue.Visibility = Visibility.Collapsed;
                    StateNotLoaded.Visibility = Visibility.Visible;
                    StateNotRunning.Visibility = Visibility.Collapsed;
                    StateRunning.Visibility = Visibility.Collapsed;
                    StatePaused.Visibility = Visibility.Collapsed;
                    SetColorBar(Severity.Hidden);
                }
                else
                {
                    ProgramNameValue.Visibility = Visibility.Visible;
                    StateNotLoaded.Visibility = Visibility.Collapsed;
                    // Exactly one run-state text becomes visible: not running hides the bar,
                    // running shows the success color and paused shows the warning color.
                    switch (runState)
                    {
                        case Prg.RunState.NotRunning:
                            StateNotRunning.Visibility = Visibility.Visible;
                            StateRunning.Visibility = Visibility.Collapsed;
                            StatePaused.Visibility = Visibility.Collapsed;
                            SetColorBar(Severity.Hidden);
                            break;
                        case Prg.RunState.Running:
                            StateNotRunning.Visibility = Visibility.Collapsed;
                            StateRunning.Visibility = Visibility.Visible;
                            StatePaused.Visibility = Visibility.Collapsed;
                            SetColorBar(Severity.Success);
                            break;
                        case Prg.RunState.Paused:
                            StateNotRunning.Visibility = Visibility.Collapsed;
                            StateRunning.Visibility = Visibility.Collapsed;
                            StatePaused.Visibility = Visibility.Visible;
                            SetColorBar(Severity.Warning);
                            break;
                    }
                }
                // Drops a trailing ".xml" by cutting four characters; for example, "Pick.xml" (8
                // characters) becomes "Pick". EndsWith(string) compares case-sensitively using the
                // current culture.
                if (programName.EndsWith(".xml"))
                {
                    programName = programName.Substring(0, programName.Length - 4);
                }
                ProgramNameValue.Text = programName;
                // currentCmd is shown one-based, so currentCmd 4 with commandCount 10 fills the
                // format with 5 and 10.
                CommandValue.Text = string.Format(m_commandValueFormat, currentCmd + 1, commandCount);
            }
        }

        /// <summary>
        /// Brushes are looked up by resource key with FindResource, which throws on a missing key.
        /// Hidden or any other value hides the bar but keeps its layout space.
        /// </summary>
        private void SetColorBar(Severity severity)
        {
            switch (severity)
            {
                case Severity.Info:
                    {
                        // INFO
                        ColorBar.Background = (Brush)FindResource("IRC.Brushes.SignalInfo");
                        ColorBar.Visibility = Visibility.Visible;
                        break;
                    }
                case Severity.Success:
                    {
                        // SUCCESS
                        ColorBar.Background = (Brush)FindResource("IRC.Brushes.SignalSuccess");
                        ColorBar.Visibility = Visibility.Visible;
                        break;
                    }
                case Severity.Warning:
                    {
                        // WARNING
                        ColorBar.Background = (Brush)FindResource("IRC.Brushes.SignalWarning");
                        ColorBar.Visibility = Visibility.Visible;
                        break;
                    }
                case Severity.Error:
                    {
                        // ERROR
                        ColorBar.Background = (Brush)FindResource("IRC.Brushes.SignalDanger");
                        ColorBar.Visibility = Visibility.Visible;
                        break;
                    }
                case Severity.Hidden:
                default:
                    {
                        ColorBar.Visibility = Visibility.Hidden;
                        break;
                    }
            }
        }
        private void OnClick()
        {
            Prog.ProgramEditorSingleton.Instance.ProgramEditor.Show();
        }

        #region -------- UserControl_Click -------

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Records whether the press started over the tile, so a press elsewhere that is
            // released over the tile does not count as a click.
            m_ClickStarted = IsMouseOver;
        }

        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Both the press and the release must happen over the tile, and the flag is cleared
            // after every release so that an old press cannot combine with a later release.
            if (m_ClickStarted && IsMouseOver)
            {
                OnClick();
            }
            m_ClickStarted = false;
        }
        #endregion -------- UserControl_Click -------

        #region -------- Data Members and Accessors ----------

        /// <summary>
        /// The kind configured through Type; OnTileUnloaded sets it to None only for the duration
        /// of one UpdateIpoType call.
        /// </summary>
        private IpoType m_ipoType = IpoType.None;
        /// <summary>
        /// The kind whose manager events are currently attached. It differs from m_ipoType between
        /// a Type change before initialization and the next UpdateIpoType, and while the tile is
        /// unloaded.
        /// </summary>
        private IpoType m_ipoTypeCurrent = IpoType.None;
        private readonly string m_commandValueFormat;

        private bool m_ClickStarted = false;
        #endregion -------- Data Members and Accessors----------
    }
}
