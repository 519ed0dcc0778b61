/*
 * The list of command lines of one program: one CommandCtrlHolder per command, in program order,
 * the start line first. It keeps the numbering (a line's Number is its index and its command's
 * cmdNr), the nesting of the block commands (Loop…EndLoop, If…Else…EndIf,
 * SwitchCase…Case…DefaultCase…EndSwitchCase, Matrix…MatrixEnd) as indentation, the selection,
 * the clipboard shared by all program tabs, moves, and the case lines of switch commands. Every
 * change of the list is reported as an edit operation (insert, delete, swap) and every edit of a
 * command as a value change; ProgramCtrl keeps them for undo and hands them back to the Undo* and
 * Redo* methods. Commands are copied as their program XML and read back with Command.FromXML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Xml;
using log4net;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for CommandSequenceCtrl.xaml
    /// </summary>
    public partial class CommandSequenceCtrl : UserControl
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Place of a command in the block structure: it opens a block, separates its parts, closes
        /// it, or is a plain command.
        /// </summary>
        private enum BlockRole { None, Open, Middle, Close }

        /// <summary>
        /// The command lines in program order; MyPanel shows the same holders in the same order.
        /// </summary>
        private readonly List<CommandCtrlHolder> MyHolders = new List<CommandCtrlHolder>();

        private bool MyIsModifiedFlag = false;

        /// <summary>
        /// Line of the last single selection; a shift click selects from here.
        /// </summary>
        private int MyAnchor = -1;

        /// <summary>
        /// Line marked as running, or -1; it is scrolled into view only when it changes.
        /// </summary>
        private long MyActiveNumber = -1;

        /// <summary>
        /// Clipboard shared by all program tabs: the program XML of the copied commands, one entry
        /// per command, in program order.
        /// </summary>
        private static List<string> MyClipboard = new List<string>();

        /// <summary>
        /// Identifies the pending cut; Guid.Empty while the clipboard holds a copy. The cut
        /// commands are removed from their program when they are pasted.
        /// </summary>
        private static Guid MyCutId = Guid.Empty;

        /// <summary>
        /// The program the pending cut was taken from.
        /// </summary>
        private static CommandSequenceCtrl MyCutSource;

        /// <summary>
        /// The cut commands themselves, so that they are found again after their lines moved.
        /// </summary>
        private static List<Command> MyCutCommands = new List<Command>();

        public CommandSequenceCtrl()
        {
            InitializeComponent();
        }

        public event RequestCutHandler RequestCut;
        public event SelectionHandler SetStartRequest;
        public event ValueChangeHandler ValueChanged;
        public event SwapCommandsHandler CommandsSwapped;
        public event InsertionHandler CommandsInserted;
        public event DeletionHandler CommandsDeleted;
        public event ModifiedHandler ModifiedFlagChanged;

        /// <summary>
        /// Kinematics the command controls are built for.
        /// </summary>
        public KinematicInfo KinematicInfo { get; set; } = new KinematicInfo();

        /// <summary>
        /// The program control around this list; controls that resolve files relative to the
        /// program get it.
        /// </summary>
        public ProgramCtrl ProgramCtrl { get; set; }

        /// <summary>
        /// Set by every change of the list or of a command; a change raises ModifiedFlagChanged.
        /// </summary>
        public bool IsModified
        {
            get { return MyIsModifiedFlag; }
            set
            {
                if (MyIsModifiedFlag != value)
                {
                    MyIsModifiedFlag = value;
                    ModifiedFlagChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Number of program commands; the start line is not counted.
        /// </summary>
        public uint CommandCount
        {
            get { return (uint)MyHolders.Count(h => !(CommandOf(h) is FakeCommandStart)); }
        }

        #region commands

        /// <summary>
        /// The commands in program order, the start line included (it writes nothing).
        /// </summary>
        public IEnumerable<Command> GetCommands()
        {
            return MyHolders.Select(CommandOf).Where(c => c != null).ToList();
        }

        /// <summary>
        /// Replaces all lines by the given commands; the modified flag and the edit history are
        /// left to the caller.
        /// </summary>
        public void SetCommands(IEnumerable<Command> commands)
        {
            RemoveAll();
            int index = 0;
            foreach (Command command in commands)
            {
                InsertHolder(index++, CreateHolder(command));
            }
            MyAnchor = -1;
            MyActiveNumber = -1;
            UpdateStructure();
        }

        /// <summary>
        /// Removes all lines; the list is then unmodified.
        /// </summary>
        public void Clear()
        {
            RemoveAll();
            MyAnchor = -1;
            MyActiveNumber = -1;
            if (MyCutSource == this)
            {
                ForgetCut();
            }
            IsModified = false;
        }

        /// <summary>
        /// Inserts the commands before line index (after the start line at the earliest, at the
        /// end at the latest). With recordOperation the insertion is reported for undo.
        /// </summary>
        public void InsertCommands(int index, Command[] commands, bool recordOperation)
        {
            if (commands == null || commands.Length == 0)
            {
                return;
            }

            index = Math.Max(MyHolders.Count > 0 ? 1 : 0, Math.Min(index, MyHolders.Count));
            for (int k = 0; k < commands.Length; k++)
            {
                InsertHolder(index + k, CreateHolder(commands[k]));
            }
            UpdateStructure();
            IsModified = true;

            if (recordOperation)
            {
                CommandsInserted?.Invoke(new InsertOperation(index, XmlOfLines(index, commands.Length)));
            }
        }

        /// <summary>
        /// A line can be deleted unless it is the start line or a block marker.
        /// </summary>
        public bool AllowDelete(uint cmdNr)
        {
            return cmdNr > 0 && cmdNr < MyHolders.Count && MyHolders[(int)cmdNr].AllowDelete;
        }

        /// <summary>
        /// Deletes the selected lines; a selected block command takes its whole block with it.
        /// The line after the deleted ones is selected.
        /// </summary>
        public void DeleteSelected()
        {
            List<int> lines = LinesToDelete(SelectedLines());
            if (lines.Count == 0)
            {
                return;
            }
            DeleteLines(lines, false);
            SelectCommand(Math.Min(lines[0], MyHolders.Count - 1));
        }

        public bool CanMoveUp(int idx)
        {
            return idx >= 2 && idx < MyHolders.Count && SwapAllowed(idx - 1, idx);
        }

        public bool CanMoveDown(int idx)
        {
            return idx >= 1 && idx + 1 < MyHolders.Count && SwapAllowed(idx, idx + 1);
        }

        /// <summary>
        /// Swaps line idx with the line above it.
        /// </summary>
        public void MoveUp(int idx)
        {
            if (CanMoveUp(idx))
            {
                SwapLines(idx - 1, idx);
                CommandsSwapped?.Invoke(new SwapCommands(idx - 1, idx));
                MyAnchor = idx - 1;
                MyHolders[idx - 1].BringIntoView();
            }
        }

        /// <summary>
        /// Swaps line idx with the line below it.
        /// </summary>
        public void MoveDown(int idx)
        {
            if (CanMoveDown(idx))
            {
                SwapLines(idx, idx + 1);
                CommandsSwapped?.Invoke(new SwapCommands(idx, idx + 1));
                MyAnchor = idx + 1;
                MyHolders[idx + 1].BringIntoView();
            }
        }

        #endregion

        #region clipboard

        public bool CanPaste
        {
            get { return MyClipboard.Count > 0; }
        }

        /// <summary>
        /// Copies the commands, completed to whole blocks, to the clipboard of all tabs.
        /// </summary>
        public void CopyCommandsToClipboard(List<uint> commands)
        {
            List<int> lines = CompleteBlocks(commands.Select(c => (int)c));
            MyClipboard = lines.Select(l => ToXml(CommandOf(MyHolders[l]))).ToList();
            ForgetCut();
        }

        /// <summary>
        /// Copies the commands like CopyCommandsToClipboard; they are removed from this program
        /// when they are pasted, here or in another tab.
        /// </summary>
        public void CutCommandsToClipboard(List<uint> commands)
        {
            CopyCommandsToClipboard(commands);
            List<int> lines = CompleteBlocks(commands.Select(c => (int)c));
            if (lines.Count > 0)
            {
                MyCutId = Guid.NewGuid();
                MyCutSource = this;
                MyCutCommands = lines.Select(l => CommandOf(MyHolders[l])).ToList();
            }
        }

        /// <summary>
        /// Pastes the clipboard after the selected line, or at the end.
        /// </summary>
        public void Paste()
        {
            int selected = SelectedCommandIndex;
            PasteAt(selected >= 0 ? selected + 1 : MyHolders.Count);
        }

        /// <summary>
        /// Removes the commands of the pending cut id from this program, if they were cut here;
        /// called for every tab when a cut was pasted into another one.
        /// </summary>
        public void Cut(IEnumerable<uint> numbers, Guid id)
        {
            if (id == Guid.Empty || id != MyCutId || MyCutSource != this)
            {
                return;
            }
            List<int> lines = CutLines();
            if (lines.Count > 0)
            {
                DeleteLines(lines, false);
            }
        }

        private void PasteAt(int index)
        {
            if (!CanPaste)
            {
                return;
            }

            Command[] commands;
            try
            {
                commands = MyClipboard.Select(FromXml).ToArray();
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not paste commands: {0}", e.Message);
                return;
            }

            index = Math.Max(1, Math.Min(index, MyHolders.Count));
            if (MyCutId != Guid.Empty && MyCutSource == this)
            {
                // A move within this program: the insertion and the deletion are undone and redone
                // together.
                InsertCommands(index, commands, false);
                List<int> lines = CutLines();
                CommandsInserted?.Invoke(new InsertOperation(index, XmlOfLines(index, commands.Length)) { IsPartOfCutOperation = lines.Count > 0 });
                if (lines.Count > 0)
                {
                    DeleteLines(lines, true);
                }
                ForgetCut();
            }
            else
            {
                InsertCommands(index, commands, true);
                if (MyCutId != Guid.Empty)
                {
                    Guid id = MyCutId;
                    List<uint> numbers = MyCutSource?.CutLines().Select(l => (uint)l).ToList() ?? new List<uint>();
                    RequestCut?.Invoke(numbers, id);
                    ForgetCut();
                }
            }

            // The pasted lines may have moved up when cut lines above them were removed.
            int first = MyHolders.FindIndex(h => CommandOf(h) == commands[0]);
            if (first >= 0)
            {
                SelectCommand(first);
                for (int i = first; i < first + commands.Length && i < MyHolders.Count; i++)
                {
                    MyHolders[i].IsSelected = true;
                }
            }
        }

        private static void ForgetCut()
        {
            MyCutId = Guid.Empty;
            MyCutSource = null;
            MyCutCommands = new List<Command>();
        }

        /// <summary>
        /// Lines of this program that hold commands of the pending cut, ascending.
        /// </summary>
        private List<int> CutLines()
        {
            var lines = new List<int>();
            for (int i = 0; i < MyHolders.Count; i++)
            {
                if (MyCutCommands.Contains(CommandOf(MyHolders[i])))
                {
                    lines.Add(i);
                }
            }
            return lines;
        }

        #endregion

        #region selection

        /// <summary>
        /// Numbers of the selected lines, ascending.
        /// </summary>
        public List<uint> Selection
        {
            get { return SelectedLines().Select(l => (uint)l).ToList(); }
        }

        /// <summary>
        /// The last selected line, or -1.
        /// </summary>
        public int SelectedCommandIndex
        {
            get { return MyHolders.FindLastIndex(h => h.IsSelected); }
        }

        public CommandCtrlHolder SelectedCommandCtrl
        {
            get
            {
                int index = SelectedCommandIndex;
                return index >= 0 ? MyHolders[index] : null;
            }
        }

        public bool IsSelected(uint cmdNr)
        {
            return cmdNr < MyHolders.Count && MyHolders[(int)cmdNr].IsSelected;
        }

        /// <summary>
        /// Selects exactly the given lines.
        /// </summary>
        public void SelectCommands(List<uint> selection)
        {
            for (int i = 0; i < MyHolders.Count; i++)
            {
                MyHolders[i].IsSelected = selection.Contains((uint)i);
            }
        }

        /// <summary>
        /// Selects every line but the start line.
        /// </summary>
        public void SelectAll()
        {
            foreach (CommandCtrlHolder holder in MyHolders)
            {
                holder.IsSelected = !(CommandOf(holder) is FakeCommandStart);
            }
        }

        /// <summary>
        /// Selects only line idx and scrolls it into view; an index outside the list clears the
        /// selection.
        /// </summary>
        public void SelectCommand(int idx)
        {
            for (int i = 0; i < MyHolders.Count; i++)
            {
                MyHolders[i].IsSelected = i == idx;
            }
            if (idx >= 0 && idx < MyHolders.Count)
            {
                MyAnchor = idx;
                MyHolders[idx].BringIntoView();
            }
        }

        /// <summary>
        /// Selects the lines from the last single selection to idx.
        /// </summary>
        public void SelectUpTo(uint idx)
        {
            int anchor = MyAnchor >= 0 && MyAnchor < MyHolders.Count ? MyAnchor : (int)idx;
            int from = Math.Min(anchor, (int)idx);
            int to = Math.Max(anchor, (int)idx);
            for (int i = 0; i < MyHolders.Count; i++)
            {
                MyHolders[i].IsSelected = i >= from && i <= to;
            }
        }

        /// <summary>
        /// The selected lines completed to whole blocks: a selected block line brings its block
        /// from the opening to the closing command. The start line is never part of it.
        /// </summary>
        public List<uint> ComputeSelection()
        {
            return CompleteBlocks(SelectedLines()).Select(l => (uint)l).ToList();
        }

        private List<int> SelectedLines()
        {
            return Enumerable.Range(0, MyHolders.Count).Where(i => MyHolders[i].IsSelected).ToList();
        }

        #endregion

        #region run marker, folding, drawing

        /// <summary>
        /// Marks line cmdNr as the running one; a new running line is scrolled into view.
        /// </summary>
        public void SetActiveCommand(uint cmdNr)
        {
            foreach (CommandCtrlHolder holder in MyHolders)
            {
                holder.IsActive = holder.Number == cmdNr;
            }
            if (MyActiveNumber != cmdNr && cmdNr < MyHolders.Count)
            {
                MyHolders[(int)cmdNr].BringIntoView();
            }
            MyActiveNumber = cmdNr;
        }

        public void SetNoActiveCommand()
        {
            foreach (CommandCtrlHolder holder in MyHolders)
            {
                holder.IsActive = false;
            }
            MyActiveNumber = -1;
        }

        public void CollapseAll()
        {
            foreach (CommandCtrlHolder holder in MyHolders)
            {
                holder.IsExpanded = false;
            }
        }

        public void ExpandSelection()
        {
            foreach (CommandCtrlHolder holder in MyHolders.Where(h => h.IsSelected))
            {
                holder.IsExpanded = true;
            }
        }

        public void CollapseSelection()
        {
            foreach (CommandCtrlHolder holder in MyHolders.Where(h => h.IsSelected))
            {
                holder.IsExpanded = false;
            }
        }

        /// <summary>
        /// Called when the tab of this program becomes the shown one: the selected line is
        /// scrolled into view and gets the keyboard focus.
        /// </summary>
        public void OnSetActive()
        {
            CommandCtrlHolder holder = SelectedCommandCtrl;
            if (holder != null)
            {
                holder.BringIntoView();
                holder.SetCommandFocus();
            }
        }

        /// <summary>
        /// Draws the platform commands as a chain on the map canvas, each starting at the pose the
        /// previous one ended at, and adds the end pose of every drawn command to commandPoints.
        /// After a pause (lastCompletedCmd set and a pre-pause seed given) the completed commands
        /// are laid out from that seed without being drawn, and the rest continues from the
        /// current pose.
        /// </summary>
        public void DrawCommands(Canvas canvas, Pose startPose, Pose prePauseMissionSeed, Pose currentPose, int lastCompletedCmd, int activeCmd, ref List<Pose> commandPoints)
        {
            if (commandPoints == null)
            {
                commandPoints = new List<Pose>();
            }

            bool resumed = lastCompletedCmd >= 0 && prePauseMissionSeed != null;
            Pose pose = new Pose(resumed ? prePauseMissionSeed : (startPose ?? currentPose ?? new Pose()));
            for (int i = 0; i < MyHolders.Count; i++)
            {
                CommandCtrlHolder holder = MyHolders[i];
                if (holder.ContainedCtrl == null || CommandOf(holder) is FakeCommandStart)
                {
                    continue;
                }

                bool completed = resumed && i <= lastCompletedCmd;
                if (resumed && i == lastCompletedCmd + 1 && currentPose != null)
                {
                    pose = new Pose(currentPose);
                }

                Pose end = holder.Draw(canvas, pose, activeCmd, i == MyHolders.Count - 1, !completed);
                // Commands that do not move the platform hand the same pose back.
                if (end != null && !ReferenceEquals(end, pose))
                {
                    pose = end;
                    if (!completed)
                    {
                        commandPoints.Add(new Pose(pose));
                    }
                }
            }
        }

        #endregion

        #region undo and redo

        public void UndoValueChange(ValueChange change)
        {
            HolderAt(change.Number)?.UndoValueChange(change);
            IsModified = true;
        }

        public void RedoValueChange(ValueChange change)
        {
            HolderAt(change.Number)?.RedoValueChange(change);
            IsModified = true;
        }

        public void UndoSwapCommands(SwapCommands operation)
        {
            SwapLines(operation.Index1, operation.Index2);
        }

        public void RedoSwapCommands(SwapCommands operation)
        {
            SwapLines(operation.Index1, operation.Index2);
        }

        public void UndoInsertOperation(InsertOperation operation)
        {
            for (int k = operation.CommandCount - 1; k >= 0; k--)
            {
                RemoveHolder(operation.Index + k);
            }
            UpdateStructure();
            IsModified = true;
        }

        public void RedoInsertOperation(InsertOperation operation)
        {
            Command[] commands = Enumerable.Range(0, operation.CommandCount).Select(k => FromXml(operation.CommandXml(k))).ToArray();
            InsertCommands(operation.Index, commands, false);
        }

        /// <summary>
        /// Puts the deleted commands back at their former lines, lowest line first.
        /// </summary>
        public void UndoDeleteOperation(DeleteOperation operation)
        {
            for (int k = 0; k < operation.CountElements; k++)
            {
                InsertHolder(operation.Index(k), CreateHolder(FromXml(operation.CommandXml(k))));
            }
            UpdateStructure();
            IsModified = true;
        }

        public void RedoDeleteOperation(DeleteOperation operation)
        {
            for (int k = operation.CountElements - 1; k >= 0; k--)
            {
                RemoveHolder(operation.Index(k));
            }
            UpdateStructure();
            IsModified = true;
        }

        #endregion

        #region lines

        private static Command CommandOf(CommandCtrlHolder holder)
        {
            return holder.ContainedCtrl?.GenericCommand;
        }

        private CommandCtrlHolder HolderAt(uint number)
        {
            return number < MyHolders.Count ? MyHolders[(int)number] : null;
        }

        private CommandCtrlHolder CreateHolder(Command command)
        {
            CommandCtrlHolder holder = CommandCtrlHolder.FromCommand(command, KinematicInfo, ProgramCtrl);
            holder.SelectionRequested += Holder_SelectionRequested;
            holder.DeselectionRequested += Holder_DeselectionRequested;
            holder.AddSelectionRequest += Holder_AddSelectionRequest;
            holder.RemoveSelectionRequest += Holder_DeselectionRequested;
            holder.SelectUpToRequest += SelectUpTo;
            holder.DeletionRequested += Holder_DeletionRequested;
            holder.MoveUpRequested += Holder_MoveUpRequested;
            holder.MoveDownRequested += Holder_MoveDownRequested;
            holder.CopyRequested += Holder_CopyRequested;
            holder.CutRequested += Holder_CutRequested;
            holder.PasteRequested += Holder_PasteRequested;
            holder.SetStartRequest += Holder_SetStartRequest;
            holder.ValueChanged += Holder_ValueChanged;
            if (command is CommandSwitchCase)
            {
                command.AddOrDeleteNumberOfCasesEvent += SwitchCase_AddOrDeleteNumberOfCases;
            }
            return holder;
        }

        private void InsertHolder(int index, CommandCtrlHolder holder)
        {
            MyHolders.Insert(index, holder);
            MyPanel.Children.Insert(index, holder);
        }

        private void RemoveHolder(int index)
        {
            Command command = CommandOf(MyHolders[index]);
            if (command is CommandSwitchCase)
            {
                command.AddOrDeleteNumberOfCasesEvent -= SwitchCase_AddOrDeleteNumberOfCases;
            }
            MyHolders.RemoveAt(index);
            MyPanel.Children.RemoveAt(index);
        }

        private void RemoveAll()
        {
            for (int i = MyHolders.Count - 1; i >= 0; i--)
            {
                RemoveHolder(i);
            }
        }

        private void SwapLines(int upper, int lower)
        {
            if (upper < 0 || lower >= MyHolders.Count || upper >= lower)
            {
                return;
            }
            CommandCtrlHolder a = MyHolders[upper];
            CommandCtrlHolder b = MyHolders[lower];
            MyHolders[upper] = b;
            MyHolders[lower] = a;
            MyPanel.Children.RemoveAt(lower);
            MyPanel.Children.RemoveAt(upper);
            MyPanel.Children.Insert(upper, b);
            MyPanel.Children.Insert(lower, a);
            UpdateStructure();
            IsModified = true;
        }

        /// <summary>
        /// Deletes the given lines (ascending) as one operation.
        /// </summary>
        private void DeleteLines(List<int> lines, bool isPartOfCutOperation)
        {
            var operation = new DeleteOperation { IsPartOfCutOperation = isPartOfCutOperation };
            foreach (int line in lines)
            {
                operation.Add(line, ToXml(CommandOf(MyHolders[line])));
            }
            for (int k = lines.Count - 1; k >= 0; k--)
            {
                RemoveHolder(lines[k]);
            }
            UpdateStructure();
            IsModified = true;
            CommandsDeleted?.Invoke(operation);
        }

        private List<string> XmlOfLines(int index, int count)
        {
            return Enumerable.Range(index, count).Select(i => ToXml(CommandOf(MyHolders[i]))).ToList();
        }

        /// <summary>
        /// Renumbers the lines, indents them by block depth (a block's inner markers sit at the
        /// level of its opening command) and enables the move buttons.
        /// </summary>
        private void UpdateStructure()
        {
            int depth = 0;
            for (int i = 0; i < MyHolders.Count; i++)
            {
                CommandCtrlHolder holder = MyHolders[i];
                holder.Number = (uint)i;
                BlockRole role = RoleOf(CommandOf(holder));
                if (role == BlockRole.Close && depth > 0)
                {
                    depth--;
                }
                holder.Level = (uint)(role == BlockRole.Middle && depth > 0 ? depth - 1 : depth);
                if (role == BlockRole.Open)
                {
                    depth++;
                }
            }

            for (int i = 0; i < MyHolders.Count; i++)
            {
                MyHolders[i].AllowUp = CanMoveUp(i);
                MyHolders[i].AllowDown = CanMoveDown(i);
            }
        }

        #endregion

        #region blocks

        private static BlockRole RoleOf(Command command)
        {
            if (command is CommandLoop or CommandIf or CommandSwitchCase or CommandMatrix)
                return BlockRole.Open;
            if (command is FakeCommandElse or FakeCommandCase or FakeCommandDefaultCase)
                return BlockRole.Middle;
            if (command is FakeCommandEndLoop or FakeCommandEndIf or FakeCommandEndSwitchCase or FakeCommandMatrixEnd)
                return BlockRole.Close;
            return BlockRole.None;
        }

        /// <summary>
        /// Which block a block command belongs to: 1 loop, 2 if, 3 switch-case, 4 matrix; 0 for
        /// other commands.
        /// </summary>
        private static int BlockKind(Command command)
        {
            if (command is CommandLoop or FakeCommandEndLoop)
                return 1;
            if (command is CommandIf or FakeCommandElse or FakeCommandEndIf)
                return 2;
            if (command is CommandSwitchCase or FakeCommandCase or FakeCommandDefaultCase or FakeCommandEndSwitchCase)
                return 3;
            if (command is CommandMatrix or FakeCommandMatrixEnd)
                return 4;
            return 0;
        }

        /// <summary>
        /// True when every block is closed by its own kind, in nesting order, with at most one
        /// Else per If, and Case lines only before the DefaultCase of their switch.
        /// </summary>
        private static bool IsWellFormed(IList<Command> commands)
        {
            var open = new Stack<(int kind, bool lastPartSeen)>();
            foreach (Command command in commands)
            {
                int kind = BlockKind(command);
                switch (RoleOf(command))
                {
                    case BlockRole.Open:
                        open.Push((kind, false));
                        break;
                    case BlockRole.Middle:
                        if (open.Count == 0 || open.Peek().kind != kind || open.Peek().lastPartSeen)
                            return false;
                        if (command is FakeCommandElse or FakeCommandDefaultCase)
                            open.Push((open.Pop().kind, true));
                        break;
                    case BlockRole.Close:
                        if (open.Count == 0 || open.Peek().kind != kind)
                            return false;
                        open.Pop();
                        break;
                }
            }
            return open.Count == 0;
        }

        /// <summary>
        /// Two neighbouring lines may change places when one of them is a plain command, or when
        /// the block structure stays intact (or was broken before).
        /// </summary>
        private bool SwapAllowed(int upper, int lower)
        {
            Command a = CommandOf(MyHolders[upper]);
            Command b = CommandOf(MyHolders[lower]);
            if (RoleOf(a) == BlockRole.None || RoleOf(b) == BlockRole.None)
            {
                return true;
            }

            List<Command> commands = MyHolders.Select(CommandOf).ToList();
            bool wellFormedBefore = IsWellFormed(commands);
            commands[upper] = b;
            commands[lower] = a;
            return IsWellFormed(commands) || !wellFormedBefore;
        }

        /// <summary>
        /// Line of the command that closes the block opened at line open; open itself when the
        /// block is not closed.
        /// </summary>
        private int BlockEnd(int open)
        {
            int depth = 0;
            for (int i = open + 1; i < MyHolders.Count; i++)
            {
                BlockRole role = RoleOf(CommandOf(MyHolders[i]));
                if (role == BlockRole.Open)
                {
                    depth++;
                }
                else if (role == BlockRole.Close)
                {
                    if (depth == 0)
                        return i;
                    depth--;
                }
            }
            return open;
        }

        /// <summary>
        /// Line of the command that opens the block a marker line belongs to; the line itself when
        /// there is none.
        /// </summary>
        private int BlockStart(int marker)
        {
            int depth = 0;
            for (int i = marker - 1; i >= 0; i--)
            {
                BlockRole role = RoleOf(CommandOf(MyHolders[i]));
                if (role == BlockRole.Close)
                {
                    depth++;
                }
                else if (role == BlockRole.Open)
                {
                    if (depth == 0)
                        return i;
                    depth--;
                }
            }
            return marker;
        }

        /// <summary>
        /// The lines completed to whole blocks, ascending, without the start line.
        /// </summary>
        private List<int> CompleteBlocks(IEnumerable<int> lines)
        {
            var result = new SortedSet<int>();
            foreach (int line in lines)
            {
                if (line <= 0 || line >= MyHolders.Count)
                {
                    continue;
                }
                int start = line;
                BlockRole role = RoleOf(CommandOf(MyHolders[line]));
                if (role == BlockRole.Middle || role == BlockRole.Close)
                {
                    start = BlockStart(line);
                }
                int end = RoleOf(CommandOf(MyHolders[start])) == BlockRole.Open ? BlockEnd(start) : start;
                for (int i = start; i <= end; i++)
                {
                    result.Add(i);
                }
            }
            return result.ToList();
        }

        /// <summary>
        /// The deletable lines among the given ones, a block command with its whole block,
        /// ascending. Markers alone are not deleted.
        /// </summary>
        private List<int> LinesToDelete(IEnumerable<int> lines)
        {
            var result = new SortedSet<int>();
            foreach (int line in lines)
            {
                if (line < 0 || !AllowDelete((uint)line))
                {
                    continue;
                }
                int end = RoleOf(CommandOf(MyHolders[line])) == BlockRole.Open ? BlockEnd(line) : line;
                for (int i = line; i <= end; i++)
                {
                    result.Add(i);
                }
            }
            return result.ToList();
        }

        /// <summary>
        /// Adds a case line before the DefaultCase of the switch, or removes its last case line,
        /// as the switch's case count asks; the switch's NumberOfCases follows.
        /// </summary>
        private void SwitchCase_AddOrDeleteNumberOfCases(object sender, MyCaseNumberChanged e)
        {
            CommandSwitchCase switchCase = sender as CommandSwitchCase;
            int start = MyHolders.FindIndex(h => CommandOf(h) == switchCase);
            if (switchCase == null || start < 0)
            {
                return;
            }

            int end = BlockEnd(start);
            int defaultCase = -1;
            int lastCase = -1;
            int depth = 0;
            for (int i = start + 1; i < end; i++)
            {
                Command command = CommandOf(MyHolders[i]);
                BlockRole role = RoleOf(command);
                if (role == BlockRole.Close)
                {
                    depth--;
                }
                else if (depth == 0 && command is FakeCommandCase)
                {
                    lastCase = i;
                }
                else if (depth == 0 && command is FakeCommandDefaultCase)
                {
                    defaultCase = i;
                }
                if (role == BlockRole.Open)
                {
                    depth++;
                }
            }

            if (!e.deleteCase)
            {
                double previousMax = lastCase >= 0 ? ((FakeCommandCase)CommandOf(MyHolders[lastCase])).ValueMax : switchCase.ValueMax;
                var newCase = new FakeCommandCase { ValueMin = previousMax + 1, ValueMax = previousMax + 1 };
                InsertCommands(defaultCase >= 0 ? defaultCase : Math.Max(end, start + 1), new Command[] { newCase }, true);
                switchCase.NumberOfCases++;
            }
            else if (lastCase >= 0)
            {
                DeleteLines(new List<int> { lastCase }, false);
                switchCase.NumberOfCases--;
            }
        }

        #endregion

        #region holder requests

        private void Holder_SelectionRequested(uint index)
        {
            SelectCommand((int)index);
        }

        private void Holder_DeselectionRequested(uint index)
        {
            CommandCtrlHolder holder = HolderAt(index);
            if (holder != null)
            {
                holder.IsSelected = false;
            }
        }

        private void Holder_AddSelectionRequest(uint index)
        {
            CommandCtrlHolder holder = HolderAt(index);
            if (holder != null)
            {
                holder.IsSelected = true;
                MyAnchor = (int)index;
            }
        }

        private void Holder_DeletionRequested(uint index)
        {
            if (IsSelected(index))
            {
                DeleteSelected();
                return;
            }
            List<int> lines = LinesToDelete(new[] { (int)index });
            if (lines.Count > 0)
            {
                DeleteLines(lines, false);
            }
        }

        private void Holder_MoveUpRequested(uint index)
        {
            MoveUp((int)index);
        }

        private void Holder_MoveDownRequested(uint index)
        {
            MoveDown((int)index);
        }

        /// <summary>
        /// A selected line copies the whole selection, any other line only itself.
        /// </summary>
        private List<uint> LinesFor(uint index)
        {
            return IsSelected(index) ? Selection : new List<uint> { index };
        }

        private void Holder_CopyRequested(uint index)
        {
            CopyCommandsToClipboard(LinesFor(index));
        }

        private void Holder_CutRequested(uint index)
        {
            CutCommandsToClipboard(LinesFor(index));
        }

        private void Holder_PasteRequested(uint index)
        {
            PasteAt((int)index + 1);
        }

        private void Holder_SetStartRequest(uint index)
        {
            SetStartRequest?.Invoke(index);
        }

        private void Holder_ValueChanged(ValueChange change)
        {
            if (change.XmlBefore != change.XmlAfter)
            {
                IsModified = true;
            }
            ValueChanged?.Invoke(change);
        }

        #endregion

        #region XML

        private static string ToXml(Command command)
        {
            using (var writer = new StringWriter())
            {
                var xmlWriter = new XmlTextWriter(writer);
                command.WriteToXml(xmlWriter);
                xmlWriter.Flush();
                return writer.ToString();
            }
        }

        private static Command FromXml(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                var xmlReader = new XmlTextReader(reader) { DtdProcessing = DtdProcessing.Ignore };
                xmlReader.XmlResolver = null;
                xmlReader.MoveToContent();
                return Command.FromXML(xmlReader);
            }
        }

        #endregion
    }
}
