/*
 * Hosts the command-sequence editor for one robot program inside a scroll viewer, and adds file
 * input/output and edit history around it. Edits made in the child control arrive as operation
 * events, which are pushed onto an undo buffer; Undo and Redo take them back out and hand each one
 * to the matching child method. Loading reads an XML file's Header and checks the software major
 * version and the robot configuration against the running setup, asking for confirmation where
 * they differ. It then replaces the header values with the current ones, clamps command velocities
 * and installs the commands behind a new start entry. Saving writes the current header and every
 * command back. A ProgramLoadContext passed by ref carries confirmations across several loads, and
 * Clear resets the editor to a single start entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using log4net;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.PkgControlRobot;
using RobotControl.PkgUserInterface.Message;
using RobotControl.PkgUserInterface;
using RobotControl.Programs;
using static RobotControl.PkgUserInterface.RobotConsistencyErrorWindow;
using RobotControl.Sensors;
using static RobotControl.ProgramEditor.ProgramCtrl;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for ProgramCtrl.xaml
    /// </summary>
    public partial class ProgramCtrl : UserControl
    {
        /// <summary>
        /// Velocity setting of the loaded program: read from the file header during loading, then
        /// replaced by the current robot's setting and passed into the start entry.
        /// </summary>
        private VelocitySetting MyVelocitySetting;

        /// <summary>
        /// Carries the user's answers across several LoadFromStream calls; the caller passes the
        /// same instance by ref so that an All answer to the version dialog, or an accepted
        /// configuration, is not asked about again for later files.
        /// </summary>
        public class ProgramLoadContext
        {
            /// <summary>
            /// Set when the user answers All to the version dialog; later files with a different
            /// major version are then only marked modified.
            /// </summary>
            public bool unequalVersionConfirmed = false;
            /// <summary>
            /// The file configuration last accepted in the consistency window; a later file whose
            /// configuration equals it skips the window entirely.
            /// </summary>
            public ConfigurationSet lastConfirmedConfiguration = null;
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public event RequestCutHandler RequestCut;

        /// <summary>
        /// Re-raises a cut request from the child control unchanged; with no subscriber nothing
        /// happens.
        /// </summary>
        private void IssueCutRequest(IEnumerable<uint> numbers, Guid id)
        {
            RequestCut?.Invoke(numbers, id);
        }

        public event EventHandler<MyProgramLinesChanged> ProgramLinesChanged;
        public event ModifiedHandler ModifiedFlagChanged;

        /// <summary>
        /// Delegates to the child control, which owns the flag; loading sets it when a version or
        /// configuration mismatch was accepted.
        /// </summary>
        public bool IsModified
        {
            get { return MyCommandSequenceControl.IsModified; }
            set { MyCommandSequenceControl.IsModified = value; }
        }

        public event SelectionHandler SetStartRequest;

        private void SetStart(uint number)
        {
            SetStartRequest?.Invoke(number);
        }

        /// <summary>
        /// Snapshot taken in the constructor from the robot present at that time, or a default
        /// instance; loading uses its VelocityMaxCart to clamp command speeds.
        /// </summary>
        private RobotControl.Kinematic.KinematicInfo KinematicInfo { get; set; }

        /// <summary>
        /// Refreshed by UpdateRobotHardware from the current robot; its ProtocolName goes into the
        /// start entry.
        /// </summary>
        private RobotControl.Hardware.HardwareProtocol HardwareInterface { get; set; }

        public string RobotName { get; private set; }
        public string RobotType { get; private set; }
        public string GripperType { get; private set; }
        public string Software { get; private set; }
        public string FileName { get; private set; }
        public string KinematicType { get; private set; }
        /// <summary>
        /// Set when a loaded file differs in software major version or robot configuration; only a
        /// successful save clears it.
        /// </summary>
        public bool HasConfigurationConflict { get; private set; }

        public ProgramCtrl()
        {
            // InitializeComponent must run first so MyCommandSequenceControl and Scroller exist
            // before they are used below.
            InitializeComponent();

            // The null-conditional falls back to a default KinematicInfo when no robot is loaded
            // yet, so the child never receives null here.
            KinematicInfo = RobotControl.Kinematic.KinematicsManager.Instance.Robot?.KinematicInfo ?? new RobotControl.Kinematic.KinematicInfo();

            MyCommandSequenceControl.KinematicInfo = this.KinematicInfo;
            MyCommandSequenceControl.RequestCut += MyCommandSequenceControl_RequestCut;
            MyCommandSequenceControl.SetStartRequest += MyCommandSequenceControl_SetStartRequest;
            // Every edit the child reports (value change, swap, insert, delete) is routed to the
            // handlers in the Undo region, which push it onto MyUndoBuffer.
            MyCommandSequenceControl.ValueChanged += new ValueChangeHandler(MyCommandSequenceControl_ValueChanged);
            MyCommandSequenceControl.CommandsSwapped += new SwapCommandsHandler(MyCommandSequenceControl_CommandsSwapped);
            MyCommandSequenceControl.CommandsInserted += new InsertionHandler(MyCommandSequenceControl_CommandsInserted);
            MyCommandSequenceControl.CommandsDeleted += new DeletionHandler(MyCommandSequenceControl_CommandsDeleted);
            MyCommandSequenceControl.ModifiedFlagChanged += new ModifiedHandler(MyCommandSequenceControl_ModifiedFlagChanged);

            // Clear fills the child with a single start entry built from the current robot, so a
            // new editor already shows it.
            Clear();
            Loaded += OnLoaded;

            // Width is recalculated on every layout pass and visibility change, so the child
            // follows the viewport as it is resized.
            Scroller.LayoutUpdated += OnScrollerLayoutUpdated;
            Scroller.IsVisibleChanged += OnIsVisibleChanged;
            Scroller.PreviewMouseWheel += ScrollViewer_PreviewMouseWheel;

            // Gives the child a back reference to this control; it is set last, after all handlers
            // and the initial Clear.
            MyCommandSequenceControl.ProgramCtrl = this;
        }


        /// <summary>
        /// Scrolls by the raw wheel delta in pixels, so a Delta of +120 moves the offset up by 120
        /// pixels. Marking the event handled keeps inner controls from scrolling as well.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) 
        {
            RecalculateChildSize();
        }

        private void OnScrollerLayoutUpdated(object sender, EventArgs e)
        {
            RecalculateChildSize();
        }

        private void RecalculateChildSize()
        {
            // Keeps the child at least 480 wide: a viewport of 300 yields 480 and a horizontal
            // scroll range, while a viewport of 800 yields 800.
            MyCommandSequenceControl.Width = Math.Max(480.0, Scroller.ViewportWidth);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            RecalculateChildSize();
        }

        public void OnSetActive()
        {
            MyCommandSequenceControl.OnSetActive();
        }

        #region Undo

        // hold the edit history
        private readonly UndoBuffer MyUndoBuffer = new UndoBuffer();


        /// <summary>
        /// Re-raises the child's modified-flag change to subscribers of this control's
        /// ModifiedFlagChanged.
        /// </summary>
        private void MyCommandSequenceControl_ModifiedFlagChanged()
        {
            ModifiedFlagChanged?.Invoke();
        }

        /// <summary>
        /// Deletions, insertions and swaps are always recorded, unlike value changes.
        /// </summary>
        private void MyCommandSequenceControl_CommandsDeleted(DeleteOperation operation)
        {
            MyUndoBuffer.Push(operation);
            MyUndoBuffer.LogStack();
        }

        private void MyCommandSequenceControl_CommandsInserted(InsertOperation operation)
        {
            MyUndoBuffer.Push(operation);
            MyUndoBuffer.LogStack();
        }

        private void MyCommandSequenceControl_CommandsSwapped(SwapCommands operation)
        {
            MyUndoBuffer.Push(operation);
            MyUndoBuffer.LogStack();
        }

        private void MyCommandSequenceControl_ValueChanged(ValueChange change)
        {
            // A value change is recorded only when its XML actually differs, so an edit that
            // leaves a command unchanged adds no undo step.
            if (change.XmlBefore != change.XmlAfter)
            {
                MyUndoBuffer.Push(change);
                MyUndoBuffer.LogStack();
            }
        }

        /// <summary>
        /// Pops the newest operation and hands it to the child method that reverses its kind; an
        /// operation of any other kind throws NotImplementedException after it has already been
        /// popped.
        /// </summary>
        public void Undo()
        {
            if(!MyUndoBuffer.CanUndo)
                return;

            EditOperation operation = MyUndoBuffer.Pop();
            if (operation is ValueChange)
            {
                MyCommandSequenceControl.UndoValueChange(operation as ValueChange);
            }
            else if (operation is SwapCommands)
            {
                MyCommandSequenceControl.UndoSwapCommands(operation as SwapCommands);
            }
            else if (operation is InsertOperation)
            {
                MyCommandSequenceControl.UndoInsertOperation(operation as InsertOperation);
            }
            else if (operation is DeleteOperation)
            {
                MyCommandSequenceControl.UndoDeleteOperation(operation as DeleteOperation);
                // A cut is recorded as two operations. When the popped deletion is marked
                // IsPartOfCutOperation, the recursive Undo also reverses the next operation Pop
                // returns, so one Undo restores the whole cut.
                if(((DeleteOperation)operation).IsPartOfCutOperation)
                    Undo();
            }
            else
            {
                throw new NotImplementedException();
            }
            MyUndoBuffer.LogStack();
        }

        /// <summary>
        /// Mirrors Undo, taking the operation from Stash; nothing happens when CanRedo is false.
        /// </summary>
        public void Redo()
        {
            if(!MyUndoBuffer.CanRedo)
                return;

            EditOperation operation = MyUndoBuffer.Stash();
            if (operation is ValueChange)
            {
                MyCommandSequenceControl.RedoValueChange(operation as ValueChange);
            }
            else if (operation is SwapCommands)
            {
                MyCommandSequenceControl.RedoSwapCommands(operation as SwapCommands);
            }
            else if (operation is InsertOperation)
            {
                MyCommandSequenceControl.RedoInsertOperation(operation as InsertOperation);
                // On redo the insertion of a cut comes first; its IsPartOfCutOperation mark makes
                // Redo recurse so the paired deletion is replayed too, keeping undo and redo
                // symmetric.
                if (((InsertOperation)operation).IsPartOfCutOperation)
                 Redo();
            }
            else if (operation is DeleteOperation)
            {
                MyCommandSequenceControl.RedoDeleteOperation(operation as DeleteOperation);
            }
            else
            {
                throw new NotImplementedException();
            }
            MyUndoBuffer.LogStack();
        }

        #endregion

        // Event Handlers
        void MyCommandSequenceControl_SetStartRequest(uint idx)
        {
            SetStart(idx);
        }

        public void Cut(IEnumerable<uint> numbers, Guid id)
        {
            MyCommandSequenceControl.Cut(numbers, id);
        }

        void MyCommandSequenceControl_RequestCut(IEnumerable<uint> numbers, Guid id)
        {
            IssueCutRequest(numbers, id);
        }

        public bool AllowDelete(uint cmdNr)
        {
            return MyCommandSequenceControl.AllowDelete(cmdNr);
        }

        public bool CanUndo { get { return MyUndoBuffer.CanUndo; } }
        public bool CanRedo { get { return MyUndoBuffer.CanRedo; } }
        public uint CommandCount { get { return MyCommandSequenceControl.CommandCount; } }

        public void SelectUpTo(uint idx)
        {
            MyCommandSequenceControl.SelectUpTo(idx);
        }

        public List<uint> Selection { get { return MyCommandSequenceControl.Selection; } }

        public void SelectCommands(List<uint> selection) { MyCommandSequenceControl.SelectCommands(selection); }

        public void SelectAll()
        {
            MyCommandSequenceControl.SelectAll();
        }

        //Getter
        public int SelectedCommandIndex { get { return MyCommandSequenceControl.SelectedCommandIndex; } }

        /// <summary>
        /// Write the program sequence to an XML file.
        /// </summary>
        public bool SaveToFile(string fileName)
        {
            log.InfoFormat("Saving program to file {0}", fileName);
            try
            {
                // File.Create creates the file or overwrites an existing one; the using block
                // closes it before the properties below are updated.
                using (FileStream stream = File.Create(fileName))
                {
                    SaveToStream(stream);
                }
                // Only a completed write records the new name and clears the conflict flag,
                // because the file now carries the current header.
                FileName = fileName;
                HasConfigurationConflict = false;
                return true;
            }
            catch (Exception e)
            {
                // On any failure the error is logged and shown, FileName keeps its previous value
                // and false is returned.
                log.ErrorFormat("Exception while writing program file {0} from editor: {1}", fileName, e.Message);

                string title = App.LoadString("ProgramErrorMsgBoxTitle");
                MessageDialog.ShowError(App.LoadString("ProgramCtrlWriteError", e.Message), title, true, MessageDialog.Buttons.OK, true);
            }
            return false;
        }

        /// <summary>
        /// Read a program from an XML file and load its commands into the Editor.
        /// </summary>
        /// <param name="fileName">File Path to load the file from</param>
        public bool LoadFromFile(string fileName, ref ProgramLoadContext programLoadContext)
        {
            bool retVal = false;
            try
            {
                // History is discarded before the file is even opened, so it stays empty if the
                // load is cancelled or fails.
                MyUndoBuffer.Clear();
                using (FileStream stream = File.OpenRead(fileName))
                {
                    // LoadFromStream shows its own dialogs and returns false on cancel or error;
                    // only a completed load takes the new file name.
                    retVal = LoadFromStream(stream, fileName, ref programLoadContext);
                    stream.Close();
                }
                if (retVal)
                    FileName = fileName;
            }
            catch (Exception e)
            {
                // Reached for errors opening the file, since LoadFromStream catches its own
                // exceptions.
                log.ErrorFormat("Exception while reading program {0} into editor: {1}", fileName, e.Message);

                string title = App.LoadString("ProgramErrorMsgBoxTitle");
                MessageDialog.ShowError(App.LoadString("ProgramCtrlReadError", e.Message), title, true, MessageDialog.Buttons.OK, true);
                retVal = false;
            }
            return retVal;
        }

        //############## Save and Load functions #############################

        private void SaveToStream(Stream stream)
        {
            // Writes UTF-8 into the caller's stream; disposing the writer at the end of the using
            // also closes that stream.
            using (var textWriter = new XmlTextWriter(stream, Encoding.UTF8))
            {
                // With no robot loaded, the header falls back to VelocitySetting.Voltage24V;
                // otherwise the robot's own setting is written.
                var velocitySetting = VelocitySetting.Voltage24V;
                RobotMaster robot = KinematicsManager.Instance.Robot;
                if (robot != null)
                {
                    velocitySetting = robot.VelocitySetting;
                }

                // Step 1: make nice layout options for the file
                textWriter.Formatting = System.Xml.Formatting.Indented;
                textWriter.Indentation = 4;

                // Step 2: write header stuff
                textWriter.WriteStartDocument();
                textWriter.WriteStartElement("Program");
                textWriter.WriteStartElement("Header");
                textWriter.WriteAttributeString("RobotName", RobotName);
                textWriter.WriteAttributeString("RobotType", RobotType);
                textWriter.WriteAttributeString("GripperType", GripperType);
                textWriter.WriteAttributeString("Software", Software);
                // Stored as an integer through VelocitySettingHelper.ToInt; loading reads it back
                // with int.TryParse and FromInt.
                textWriter.WriteAttributeString("VelocitySetting", VelocitySettingHelper.ToInt(velocitySetting).ToString());
                textWriter.WriteEndElement();

                // Step 3: write the commands
                foreach (Command command in MyCommandSequenceControl.GetCommands())
                {
                    // Each command writes itself as an element after Header inside Program;
                    // loading treats every element other than Header as a command, in the same
                    // order.
                    command.WriteToXml(textWriter);
                }

                // Step 4: clean up - write the end tag
                textWriter.WriteEndElement();
                // WriteEndDocument closes any element still open, and Flush pushes the buffered
                // text to the stream before disposal.
                textWriter.WriteEndDocument();
                textWriter.Flush();
            }
        }

        /// <summary>
        /// Copies the current robot's HardwareInterface into the property; returns false, leaving
        /// the previous value, when no robot exists.
        /// </summary>
        private bool UpdateRobotHardware()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot == null)
                return false;

            HardwareInterface = robot.HardwareInterface;

            return true;
        }

        /// <summary>
        /// The Header element drives the version and configuration checks, and every other element
        /// becomes a command. The commands are installed behind a new start entry only after the
        /// whole stream is read, so a cancelled or failed load leaves the editor's commands as they
        /// were. Every exception is logged, shown and turned into a false result.
        /// </summary>
        public bool LoadFromStream(Stream stream, string fn, ref ProgramLoadContext programLoadContext)
        {
            try
            {
                log.InfoFormat("Reading program {0} into editor", fn);
                RobotMaster robot = KinematicsManager.Instance.Robot;

                List<Command> newCommands = new List<Command>();

                using (var textReader = new XmlTextReader(stream))
                {
                    // DTDs in the file are ignored rather than processed.
                    textReader.DtdProcessing = DtdProcessing.Ignore;

                    // jump to content
                    textReader.MoveToContent();
                    // MoveToContent stops on the root Program element and the first Read moves
                    // past it, so the root is never taken for a command.
                    while (textReader.Read())
                    {
                        // only handle "real" opening tags, no headers
                        if (textReader.NodeType == XmlNodeType.Element)
                        {
                            if (textReader.Name == "Header")
                            {
                                GripperType = KinematicsManager.Instance.Robot?.ToolName ?? "";

                                Software = textReader.GetAttribute("Software") ?? "";

                                RobotName = textReader.GetAttribute("RobotName") ?? "";
                                // The file's robot type is reduced to its last '/' segment, so
                                // "Series/Model" becomes "Model".
                                RobotType = SplitRobotType(textReader.GetAttribute("RobotType") ?? "");
                                GripperType = textReader.GetAttribute("GripperType") ?? "";
                                string id = textReader.GetAttribute("VelocitySetting");

                                // Automatic is the default when the attribute is missing or not an
                                // integer; a numeric value goes through
                                // VelocitySettingHelper.FromInt.
                                MyVelocitySetting = VelocitySetting.Automatic;
                                if (int.TryParse(id, out int velocitySetting))
                                {
                                    MyVelocitySetting = VelocitySettingHelper.FromInt(velocitySetting);
                                }


                                int majorVersion = -1;
                                if (Software?.Length > 0)
                                {
                                    try
                                    {
                                        // Takes the major number from the Software attribute; for
                                        // "V902-3-7" the major is 3. When there is no match, or
                                        // the major group is empty because \d* also matches
                                        // nothing, no version check is made.
                                        Match match = Regex.Match(Software, @"V902-(?<major>\d*)-(?<minor>\d*)");
                                        if (match.Length > 0 && int.TryParse(match.Groups["major"].Value, out majorVersion))
                                        {
                                            // Only major numbers are compared, and minor numbers
                                            // are ignored. With the app at major 4, a file at 3
                                            // sets appIsOlder and a file at 5 sets appIsNewer;
                                            // either one raises the conflict.
                                            bool appIsOlder = majorVersion < App.SWVersionMajor;
                                            bool appIsNewer = majorVersion > App.SWVersionMajor;

                                            if (appIsNewer || appIsOlder)
                                            {
                                                HasConfigurationConflict = true;

                                                if (!programLoadContext.unequalVersionConfirmed)
                                                {
                                                    string fileName = Path.GetFileName(fn);
                                                    string title;
                                                    string message;

                                                    if (appIsNewer)
                                                    {
                                                        title = App.LoadString("ProgramCtrlTitleLoading");
                                                        message = App.LoadString("ProgramCtrlCreatedByNewerVer", fileName, App.LoadString("SWNameShort"));
                                                    }
                                                    else
                                                    {
                                                        title = App.LoadString("ProgramCtrlTitleLoading");
                                                        message = App.LoadString("ProgramCtrlCreatedByOldVer", fileName, App.LoadString("SWNameShort"));
                                                    }

                                                    // NoResult and Cancel abort the load with false
                                                    // before any command is read. One accepts this file
                                                    // only; All also sets unequalVersionConfirmed so
                                                    // later loads with the same context skip the dialog.
                                                    // Both acceptances mark the program modified.
                                                    switch (AcceptOneAllCancelDialog.Show(message, title))
                                                    {
                                                        case AcceptOneAllCancelDialog.ResultType.NoResult:
                                                        case AcceptOneAllCancelDialog.ResultType.Cancel:
                                                            return false;
                                                        case AcceptOneAllCancelDialog.ResultType.One:
                                                            MyCommandSequenceControl.IsModified = true;
                                                            break;
                                                        case AcceptOneAllCancelDialog.ResultType.All:
                                                            programLoadContext.unequalVersionConfirmed = true;
                                                            MyCommandSequenceControl.IsModified = true;
                                                            break;
                                                    }
                                                }
                                                else
                                                {
                                                    // Already confirmed with All: the file is accepted
                                                    // without a dialog but still marked modified.
                                                    MyCommandSequenceControl.IsModified = true;
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception) 
                                    { 
                                    }
                                }

                                // The running robot's values; an empty name or type becomes "n/a"
                                // before the comparison.
                                string robotName = KinematicsManager.Instance.Robot?.RobotName ?? "";
                                string robotType = KinematicsManager.Instance.Robot?.RobotType ?? "";

                                if (robotName.Length == 0)
                                    robotName = "n/a";

                                if (robotType.Length == 0)
                                    robotType = "n/a";

                                string gripperType = KinematicsManager.Instance.Robot?.ToolName ?? "";
                                VelocitySetting velocitySettingCurrent = robot?.VelocitySetting ?? VelocitySetting.Automatic;

                                // The current type keeps only its last segment after '\' or '/',
                                // with empty parts dropped, so "A\B/C" gives "C".
                                char[] robotTypeSeparatorChars = { '\\', '/' };
                                string[] robotTypeSplit = robotType.Split(robotTypeSeparatorChars, StringSplitOptions.RemoveEmptyEntries);

                                if (robotTypeSplit.Length > 1) { robotType = robotTypeSplit[robotTypeSplit.Length - 1]; }

                                // The file's configuration uses the header values read above; the
                                // current one uses the robot's values.
                                ConfigurationSet typeInFile = new ConfigurationSet(RobotName, RobotType, GripperType, MyVelocitySetting);
                                ConfigurationSet typeCurrent = new ConfigurationSet(robotName, robotType, gripperType, velocitySettingCurrent);

                                // The window is skipped when this file's configuration equals the
                                // one last accepted in the same context; a null
                                // lastConfirmedConfiguration never matches.
                                if (programLoadContext.lastConfirmedConfiguration?.Equals(typeInFile) != true)
                                {
                                    // ConfigurationSet.Equals receives, as its second argument,
                                    // whether the file's velocity setting converts to a negative
                                    // integer.
                                    if (!typeCurrent.Equals(typeInFile, (int)MyVelocitySetting < 0))
                                    {
                                        HasConfigurationConflict = true;

                                        // Declining in RobotConsistencyErrorWindow aborts the load
                                        // with false. Accepting remembers the file's configuration
                                        // in the context and marks the program modified.
                                        if (!RobotConsistencyErrorWindow.Show(typeCurrent, typeInFile, fn))
                                            return false;

                                        programLoadContext.lastConfirmedConfiguration = typeInFile;
                                        MyCommandSequenceControl.IsModified = true;
                                    }
                                }

                                // After the checks, the header values are replaced by the current
                                // robot's, so the start entry and any later save carry the present
                                // setup rather than the file's.
                                RobotName = robotName;
                                RobotType = SplitRobotType(robotType);
                                GripperType = gripperType;
                                MyVelocitySetting = velocitySettingCurrent;
                                // Software is reset to this application's name and version.
                                Software = App.SWNameShort + " " + App.SWVersionMajorMinor;

                                // Without a robot no hardware interface can be taken, and the load
                                // stops with false before any command is installed.
                                if (!UpdateRobotHardware())
                                    return false;

                                // The header is fully handled; continue skips the command parsing
                                // below.
                                continue;
                            }


                            // Every element other than Header goes to Command.FromXML. A
                            // NotImplementedException raised during the load reaches the first
                            // catch, which reports it with its own message.
                            Command newCommand = Command.FromXML(textReader);
                            newCommands.Add(newCommand);
                            if (newCommand is CommandLinear)
                            {
                                // Linear speeds above the kinematic maximum are clamped down to
                                // it: with VelocityMaxCart at 500, a stored velMms of 800 loads as
                                // 500.
                                double m = KinematicInfo.VelocityMaxCart;
                                if (newCommand.velMms > m)
                                {
                                    newCommand.velMms = m;
                                }
                            }
                            else if (newCommand is CommandJoint)
                            {
                                // Joint speeds are percentages and are capped at 100.
                                if (newCommand.velPercent > 100)
                                {
                                    newCommand.velPercent = 100;
                                }
                            }
                            else if (newCommand is CommandRelative)
                            {
                                // Relative commands carry both kinds of speed, so both limits
                                // apply.
                                double m = KinematicInfo.VelocityMaxCart;
                                if (newCommand.velMms > m)
                                {
                                    newCommand.velMms = m;
                                }
                                if (newCommand.velPercent > 100)
                                {
                                    newCommand.velPercent = 100;
                                }
                            }
                            else if (newCommand is CommandSwitchCase)
                            {
                                // Each switch-case command is announced through
                                // ProgramLinesChanged as it is read, before the commands are
                                // installed.
                                ProgramLinesChanged?.Invoke(this, new MyProgramLinesChanged(0, true, newCommand));
                            }
                        }
                    }
                    // With no robot, the kinematic type is the enum default.
                    KinematicInfo.KinematicType kinematicType = robot?.KinematicInfo.KinType ?? default(KinematicInfo.KinematicType);
                    // A new start entry carrying the current header, hardware protocol and
                    // velocity setting becomes the first command, ahead of those read from the
                    // file.
                    newCommands.Insert(0, new FakeCommandStart(RobotName, RobotType, GripperType, Software, kinematicType, HardwareInterface.ProtocolName, MyVelocitySetting));
                    // Commands reach the child only here, after the whole file was read without
                    // cancel or error.
                    MyCommandSequenceControl.SetCommands(newCommands);
                    return true;
                }
            }
            catch (NotImplementedException e)
            {
                // Reported with its own message; false is then returned below, like any other
                // failure.
                log.ErrorFormat("Error: Could not load program, command not implemented in editor: {0}", e.Message);

                string title = App.LoadString("ProgramErrorMsgBoxTitle");
                MessageDialog.ShowError(App.LoadString("ProgramCtrlCommandNotImplementedError",e.Message), title, true, MessageDialog.Buttons.OK, true);
            }
            catch (Exception e)
            {
                log.ErrorFormat("Error: Could not load program into editor: {0}", e.Message);

                string title = App.LoadString("ProgramErrorMsgBoxTitle");
                MessageDialog.ShowError(App.LoadString("ProgramCtrlReadError", e.Message), title, true, MessageDialog.Buttons.OK, true);
            }
            return false;
        }

        #region properties of command

        /// <summary>
        /// Returns the currently selected command control.
        /// </summary>
        public CommandCtrlHolder SelectedCommandCtrl
        {
            get { return MyCommandSequenceControl.SelectedCommandCtrl; }
        }

        #endregion

        //############### functions to control the command sequence interface ##############
        private string SplitRobotType(string robotType)
        {
            // Keeps the text after the last '/': "Series/Model" gives "Model", "Model" stays
            // "Model", and "Model/" gives an empty string because empty parts are kept.
            var robotTypeSplit = robotType.Split('/');
            if (robotTypeSplit.Length > 0)
                return robotTypeSplit[robotTypeSplit.Length - 1];
            return "";
        }

        /// <summary>
        /// Clears the all commands from the command sequence interface.
        /// </summary>
        public void Clear()
        {
            // Resets to an empty program for the current robot: header values come from the robot,
            // or are empty strings and Automatic when none is loaded, and the child gets a single
            // start entry.
            RobotMaster robot = KinematicsManager.Instance.Robot;

            MyCommandSequenceControl.Clear();
            FileName = null;

            RobotName = KinematicsManager.Instance.Robot?.RobotName ?? "";
            RobotType = SplitRobotType(KinematicsManager.Instance.Robot?.RobotType ?? "");
            GripperType = KinematicsManager.Instance.Robot?.ToolName ?? "";
            Software = App.SWNameShort + " " + App.SWVersionMajorMinor;
            MyVelocitySetting = robot?.VelocitySetting ?? VelocitySetting.Automatic;

            // HardwareInterface keeps its previous value, possibly null, when no robot exists, so
            // ProtocolName is read with the null-conditional below.
            UpdateRobotHardware();

            var commands = new Command[] { new FakeCommandStart(RobotName, RobotType, GripperType, Software, robot?.KinematicInfo.KinType ?? default(KinematicInfo.KinematicType), HardwareInterface?.ProtocolName, MyVelocitySetting) };
            MyCommandSequenceControl.SetCommands(commands);
        }

        /// <summary>
        /// Add a list of command at the position given by index.
        /// </summary>
        /// <param name="index">Insertion point.</param>
        /// <param name="commands">Command list that should be inserted.</param>
        public void InsertCommands(int index, Command[] commands)
        {
            MyCommandSequenceControl.InsertCommands(index, commands, true);
        }

        public List<uint> ComputeSelection()
        {
            return MyCommandSequenceControl.ComputeSelection();
        }

        public void CopyCommandsToClipboard(List<uint> commands)
        {
            MyCommandSequenceControl.CopyCommandsToClipboard(commands);
        }

        public void CutCommandsToClipboard(List<uint> commands)
        {
            MyCommandSequenceControl.CutCommandsToClipboard(commands);
        }

        public bool CanPaste { get { return MyCommandSequenceControl.CanPaste; } }

        public void Paste()
        {
            MyCommandSequenceControl.Paste();
        }

        public void SetActiveCommand(uint cmdNr) { MyCommandSequenceControl.SetActiveCommand(cmdNr); }

        public void SetNoActiveCommand() { MyCommandSequenceControl.SetNoActiveCommand(); }

        public void SelectCommand(int idx)
        {
            MyCommandSequenceControl.SelectCommand(idx);
        }

        public bool IsCommandSelected(uint cmdNr)
        {
            return MyCommandSequenceControl.IsSelected(cmdNr);
        }

        /// <summary>
        /// Deletes the highlighted commands in the program sequence.
        /// </summary>
        public void DeleteSelected()
        {
            MyCommandSequenceControl.DeleteSelected();
        }

        /// <summary>
        /// Moving and the CanMove checks take an int index, unlike the uint command numbers used
        /// for selection and cuts.
        /// </summary>
        public void MoveUp(int idx) { MyCommandSequenceControl.MoveUp(idx); }
        public void MoveDown(int idx) { MyCommandSequenceControl.MoveDown(idx); }
        public bool CanMoveUp(int idx) { return MyCommandSequenceControl.CanMoveUp(idx); }
        public bool CanMoveDown(int idx) { return MyCommandSequenceControl.CanMoveDown(idx); }

        public void CollapseAll() { MyCommandSequenceControl.CollapseAll(); }
        public void ExpandSelection() { MyCommandSequenceControl.ExpandSelection(); }
        public void CollapseSelection() { MyCommandSequenceControl.CollapseSelection(); }

        /// <summary>
        /// Passes all drawing inputs to the child's DrawCommands; commandPoints is passed by ref,
        /// so whatever the child assigns to it is visible to the caller.
        /// </summary>
        public void DrawOnMap(Canvas canvas, Pose startPose, Pose prePauseMissionSeed, Pose currentPose, int lastCompletedCmd, int activeCmd, ref List<Pose> commandPoints)
        {
            MyCommandSequenceControl.DrawCommands(canvas, startPose, prePauseMissionSeed, currentPose, lastCompletedCmd, activeCmd, ref commandPoints);
        }
    }
}
