/*
 * Provides one row of the program editor: a caption bar with number, title, details text, an
 * active marker, expand and move buttons and a context menu, above a collapsible border that hosts
 * the command's editing control (CommandCtrl). The row keeps no program list of its own. Delete,
 * move, copy, cut, paste, start-here and selection changes are raised as SelectionHandler events
 * carrying the row's Number, and the owner acts on them. Edits inside the hosted control arrive as
 * BeginEdit/EndEdit pairs; the command is serialized to XML at both points and reported through
 * ValueChanged as one ValueChange, which UndoValueChange and RedoValueChange later feed back to
 * the control. FromCommand builds a row by choosing the control and title from the command's
 * runtime type, and the owner then sets Number, Level, IsSelected, IsExpanded and IsActive, which
 * drive the row's appearance.
 */
using System.CodeDom.Compiler;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using System.Xml.Serialization;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor;

/// <summary>
/// Interaction logic for CommandCtrlHolder.xaml
/// </summary>
public partial class CommandCtrlHolder
{
    /// <summary>
    /// Width of the indentation column per nesting level, in WPF device-independent units; Level 3
    /// gives an 18 * 3 = 54 wide column.
    /// </summary>
    private const uint MyIndentation = 18;

    /// <summary>
    /// Starts as true so that the constructor's Expand(false) passes the change check in Expand and
    /// actually collapses the border and swaps the symbols; starting at false would make that call
    /// do nothing.
    /// </summary>
    private bool MyIsExpandedFlag = true;
    /// <summary>
    /// Null until ContainedCtrl is assigned; the edit and caption handlers are attached only while
    /// a control is held here.
    /// </summary>
    private CommandCtrl MyContent;
    private uint MyLevel;
    /// <summary>
    /// Mirrored into the hosted command's cmdNr both by the Number setter and by the ContainedCtrl
    /// setter, so the order in which the owner assigns them does not matter.
    /// </summary>
    private uint MyNumber;

    private bool MyIsSelectedFlag;
    private bool MyIsActiveFlag;

    /// <summary>
    /// XML snapshot of the command taken in MyContent_BeginEdit; MyContent_EndEdit pairs it with
    /// the new XML. It is not cleared afterwards, so an EndEdit without a preceding BeginEdit
    /// reuses the previous snapshot, or null if none was taken.
    /// </summary>
    private string? MyValueBeforeEdit;

    /// <summary>
    /// Set while TouchUpCommand runs: the edits the control reports meanwhile are recorded as one.
    /// </summary>
    private bool MyIsTouchingUpFlag;

    public static readonly RoutedUICommand ToggleExpansion = new RoutedUICommand("ToggleExpansion", "ToggleExpansion", typeof(CommandCtrlHolder));
    public static readonly RoutedUICommand ToggleSelection = new RoutedUICommand("ToggleSelection", "ToggleSelection", typeof(CommandCtrlHolder));

    /// <summary>
    /// Runs the appearance methods once after InitializeComponent so a new row starts with the
    /// unselected styles, a zero-width indentation (MyLevel is 0) and a collapsed body before the
    /// owner sets anything.
    /// </summary>
    public CommandCtrlHolder()
    {
        InitializeComponent();
        UpdateColor();
        UpdateIndentation();
        Expand(false);
    }

    /// <summary>
    /// Used by the "start here" menu item; the owner receives this row's Number as the requested
    /// start point.
    /// </summary>
    private void SetStart()
    {
        SetStartRequest?.Invoke(Number);
    }

    public bool IsActive
    {
        get => MyIsActiveFlag;
        set
        {
            // The label changes only when the flag actually changes: a filled dot for the active
            // row, empty text otherwise.
            if (MyIsActiveFlag != value)
            {
                MyIsActiveFlag = value;
                MyIndicatorLabel.Text = MyIsActiveFlag ? "●" : "";
            }
        }
    }

    public bool IsExpanded
    {
        get => MyIsExpandedFlag;
        set => Expand(value);
    }

    /// <summary>
    /// Shows or hides the border hosting the command control and swaps which of the expand and
    /// contract symbols is visible; asking for the current state does nothing.
    /// </summary>
    private void Expand(bool bExpand)
    {
        if (bExpand != MyIsExpandedFlag)
        {
            MyIsExpandedFlag = bExpand;
            if (MyIsExpandedFlag)
            {
                MyBorder.Visibility = Visibility.Visible;
                SymbolExpand.Visibility = Visibility.Collapsed;
                SymbolContract.Visibility = Visibility.Visible;
            }
            else
            {
                MyBorder.Visibility = Visibility.Collapsed;
                SymbolExpand.Visibility = Visibility.Visible;
                SymbolContract.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// The state is read back from IsEnabled. Hidden is used instead of Collapsed so the button
    /// keeps its layout space and the caption bar does not shift when moving is not possible.
    /// </summary>
    public bool AllowUp
    {
        get => MyUpButton.IsEnabled;
        set
        {
            MyUpButton.IsEnabled = value;
            MyUpButton.Visibility = value ? Visibility.Visible : Visibility.Hidden;
        }
    }

    public bool AllowDown
    {
        get => MyDownButton.IsEnabled;
        set
        {
            MyDownButton.IsEnabled = value;
            MyDownButton.Visibility = value ? Visibility.Visible : Visibility.Hidden;
        }
    }

    /// <summary>
    /// Setting the same value again is ignored, so the label and cmdNr are only rewritten on a real
    /// change.
    /// </summary>
    public uint Number
    {
        get => MyNumber;
        set
        {
            if (MyNumber != value)
            {
                MyNumber = value;
                MyNumberLabel.Text = MyNumber.ToString();
                if ((MyContent != null) && (MyContent.GenericCommand != null))
                {
                    // Casts the unsigned row number to the int cmdNr that the command stores; a
                    // hosted control set later gets the same value in the ContainedCtrl setter.
                    MyContent.GenericCommand.cmdNr = (int)value;
                }
            }
        }
    }

    public void UpdateIndentation()
    {
        // Recomputed from the current level; Level 2 gives GridLength(36).
        IndentationColumn.Width = new GridLength(MyIndentation * MyLevel);
    }

    /// <summary>
    /// Unlike Number and IsSelected, the setter does not compare with the old value and always
    /// recomputes the indentation.
    /// </summary>
    public uint Level
    {
        get => MyLevel;
        set
        {
            MyLevel = value;
            UpdateIndentation();
        }
    }

    public bool IsSelected
    {
        get => MyIsSelectedFlag;
        set
        {
            if (MyIsSelectedFlag != value)
            {
                MyIsSelectedFlag = value;
                UpdateColor();
            }
        }
    }

    /// <summary>
    /// SetResourceReference creates dynamic resource references, so the caption, body and command
    /// bar follow a later change of the named styles and brushes without calling this again.
    /// </summary>
    private void UpdateColor()
    {
        if (MyIsSelectedFlag)
        {
            MyCaptionPanel.SetResourceReference(StyleProperty, "Selected");
            MyBorder.SetResourceReference(StyleProperty, "Selected2");
            CommandBar.SetResourceReference(ForegroundProperty, "IRC.Brushes.ProgramEditor.Command.ForegroundSelected");
        }
        else
        {
            MyCaptionPanel.SetResourceReference(StyleProperty, "Unselected");
            MyBorder.SetResourceReference(StyleProperty, "Unselected2");
            CommandBar.SetResourceReference(ForegroundProperty, "IRC.Brushes.ProgramEditor.Command.Foreground");
        }
    }

    /// <summary>
    /// True when there is no control or no command; false for the marker rows Else, EndIf, EndLoop,
    /// Start, MatrixEnd, DefaultCase, EndSwitchCase and Case. It is evaluated on each read, but the
    /// close button only picks it up in the ContainedCtrl setter.
    /// </summary>
    public bool AllowDelete
    {
        get
        {
            return (MyContent == null) || (MyContent.GenericCommand == null) ||
                   ((MyContent.GenericCommand is not FakeCommandElse) && (MyContent.GenericCommand is not FakeCommandEndIf) &&
                    (MyContent.GenericCommand is not FakeCommandEndLoop) && (MyContent.GenericCommand is not FakeCommandStart) &&
                    (MyContent.GenericCommand is not FakeCommandMatrixEnd) && (MyContent.GenericCommand is not FakeCommandDefaultCase) &&
                    (MyContent.GenericCommand is not FakeCommandEndSwitchCase) && (MyContent.GenericCommand is not FakeCommandCase));
        }
    }

    /// <summary>
    /// Serializes the command after the edit and raises ValueChanged with the row number, the
    /// snapshot from BeginEdit and the new XML. Skipped while MyIsTouchingUpFlag is set, so the
    /// notifications a touch-up triggers inside the control are not reported one by one.
    /// </summary>
    private void MyContent_EndEdit()
    {
        if ((MyContent != null) && (MyContent.GenericCommand != null) && !MyIsTouchingUpFlag)
        {
            using (var writer = new StringWriter())
            {
                var xmlTextWriter = new XmlTextWriter(writer);
                MyContent.GenericCommand.WriteToXml(xmlTextWriter);
                // Both writers are flushed before writer.ToString() so buffered XML output is part
                // of the string.
                xmlTextWriter.Flush();
                writer.Flush();
                var change = new ValueChange(Number, MyValueBeforeEdit, writer.ToString());
                ValueChanged?.Invoke(change);
            }
        }
    }

    /// <summary>
    /// Takes the before-edit XML snapshot with the same serialization as MyContent_EndEdit, so both
    /// sides of a ValueChange have the same format. Skipped during a touch-up, so the snapshot
    /// taken before it is kept.
    /// </summary>
    private void MyContent_BeginEdit()
    {
        if ((MyContent != null) && (MyContent.GenericCommand != null) && !MyIsTouchingUpFlag)
        {
            using (var writer = new StringWriter())
            {
                var xmlTextWriter = new XmlTextWriter(writer);
                MyContent.GenericCommand.WriteToXml(xmlTextWriter);
                xmlTextWriter.Flush();
                writer.Flush();
                MyValueBeforeEdit = writer.ToString();
            }
        }
    }

    /// <summary>
    /// Copies the hosted control's Caption into the details label each time the control signals a
    /// caption change.
    /// </summary>
    private void MyContent_CaptionChanged()
    {
        MyDetailsLabel.Text = MyContent.Caption;
    }

    public CommandCtrl ContainedCtrl
    {
        get => MyContent;
        set
        {
            // The old control's handlers are detached and it is removed from the border before the
            // swap, so a replaced control no longer reports edits or caption changes to this row.
            if (MyContent != null)
            {
                MyContent.BeginEdit -= MyContent_BeginEdit;
                MyContent.EndEdit -= MyContent_EndEdit;
                MyContent.CaptionChanged -= MyContent_CaptionChanged;
                MyBorder.Child = null;
            }

            MyContent = value;

            // Evaluated after MyContent is replaced because AllowDelete reads the new command;
            // marker rows get a disabled, hidden close button that still takes its layout space.
            MyCloseButton.IsEnabled = AllowDelete;
            MyCloseButton.Visibility = AllowDelete ? Visibility.Visible : Visibility.Hidden;

            if (MyContent != null)
            {
                MyContent.Margin = new Thickness(4);
                MyBorder.Child = MyContent;
                MyContent.CaptionChanged += MyContent_CaptionChanged;
                MyContent.BeginEdit += MyContent_BeginEdit;
                MyContent.EndEdit += MyContent_EndEdit;
                // Shows the caption immediately, since CaptionChanged only covers later changes.
                MyDetailsLabel.Text = MyContent.Caption;
                if (MyContent.GenericCommand != null)
                {
                    // Aligns cmdNr with the row's current Number, which is still 0 right after
                    // construction.
                    MyContent.GenericCommand.cmdNr = (int)Number;
                }
            }
        }
    }

    /// <summary>
    /// Touches up the contained command (CommandCtrl.TouchUpCommand) and reports the whole change
    /// as one value change, also when the control changes the command before it signals an edit.
    /// </summary>
    public void TouchUpCommand()
    {
        // The snapshot is taken before the flag is set, because MyContent_BeginEdit ignores calls
        // while the flag is set; this captures the state even if the control changes the command
        // before it signals an edit itself.
        MyContent_BeginEdit();
        MyIsTouchingUpFlag = true;
        try
        {
            ContainedCtrl.TouchUpCommand();
        }
        finally
        {
            // The flag is cleared before MyContent_EndEdit, which would otherwise return early.
            // Being in finally, the final change is reported even when the control's touch-up
            // throws.
            MyIsTouchingUpFlag = false;
            MyContent_EndEdit();
        }
    }

    /// <summary>
    /// Hands the stored before-edit XML back to the control; with no control held this does
    /// nothing.
    /// </summary>
    public void UndoValueChange(ValueChange change)
    {
        MyContent?.UndoEdit(change.XmlBefore);
    }

    /// <summary>
    /// Counterpart of UndoValueChange, passing the after-edit XML.
    /// </summary>
    public void RedoValueChange(ValueChange change)
    {
        MyContent?.RedoEdit(change.XmlAfter);
    }

    // Events

    public event SelectionHandler SelectionRequested;
    /// <summary>
    /// Each of these SelectionHandler events is raised with this row's Number as its only argument.
    /// </summary>
    public event SelectionHandler DeselectionRequested;
    public event SelectionHandler DeletionRequested;
    public event SelectionHandler MoveUpRequested;
    public event SelectionHandler MoveDownRequested;
    public event SelectionHandler AddSelectionRequest;
    public event SelectionHandler RemoveSelectionRequest;
    public event SelectionHandler SelectUpToRequest;
    public event SelectionHandler SetStartRequest;
    public event SelectionHandler CopyRequested;
    public event SelectionHandler CutRequested;
    public event SelectionHandler PasteRequested;

    /// <summary>
    /// Raised only from MyContent_EndEdit, once per edit or once per whole touch-up.
    /// </summary>
    public event ValueChangeHandler ValueChanged;

    private void RequestSelectUpTo()
    {
        SelectUpToRequest?.Invoke(Number);
    }

    private void RequestAddSelection()
    {
        AddSelectionRequest?.Invoke(Number);
    }

    private void RequestRemoveSelection()
    {
        RemoveSelectionRequest?.Invoke(Number);
    }

    private void RequestSelection()
    {
        SelectionRequested?.Invoke(Number);
    }

    private void RequestDeselection()
    {
        DeselectionRequested?.Invoke(Number);
    }

    private void RequestDeletion()
    {
        (DeletionRequested)?.Invoke(Number);
    }

    /// <summary>
    /// SelectionRequested is raised first, so handlers of MoveUpRequested run after the selection
    /// request for this row has been delivered.
    /// </summary>
    private void RequestMoveUp()
    {
        RequestSelection();
        (MoveUpRequested)?.Invoke(Number);
    }

    /// <summary>
    /// Same order as RequestMoveUp: selection request first, then the move request.
    /// </summary>
    private void RequestMoveDown()
    {
        RequestSelection();
        (MoveDownRequested)?.Invoke(Number);
    }

    private void RequestCopySelection()
    {
        CopyRequested?.Invoke(Number);
    }

    private void RequestCutSelection()
    {
        CutRequested?.Invoke(Number);
    }

    private void RequestPasteAfter()
    {
        PasteRequested?.Invoke(Number);
    }

    public string Text
    {
        get => MyCaption.Text;
        set => MyCaption.Text = value;
    }

    /// <summary>
    /// Focuses the expand button in the caption bar, which lets keyboard focus leave the hosted
    /// control.
    /// </summary>
    public void SetCommandFocus()
    {
        MyExpandButton.Focus();
    }

    /// <summary>
    /// Toggles the body and requests selection only when the row is not already selected, so
    /// clicking the expand button on a selected row leaves an existing multi-selection alone.
    /// </summary>
    private void MyExpandButton_Click(object sender, RoutedEventArgs e)
    {
        IsExpanded = !IsExpanded;
        if (!IsSelected)
        {
            RequestSelection();
        }
    }

    private void MyCloseButton_Click(object sender, RoutedEventArgs e)
    {
        RequestDeletion();
    }

    private void MyUpButton_Click(object sender, RoutedEventArgs e)
    {
        RequestMoveUp();
    }

    private void MyDownButton_Click(object sender, RoutedEventArgs e)
    {
        RequestMoveDown();
    }

    /// <summary>
    /// Tests the command's runtime type in a fixed if/else chain and pairs it with the matching
    /// control and a localized title from App.LoadString. Path, PointSequence and Sub controls also
    /// receive programCtrl. SwitchCase, Case, EndSwitchCase and DefaultCase get literal titles. The
    /// row's Number is still 0 here, so cmdNr is set to 0 until the owner assigns Number.
    /// </summary>
    public static CommandCtrlHolder FromCommand(Command command, KinematicInfo kinematicInfo, ProgramCtrl programCtrl)
    {
        CommandCtrlHolder result = new CommandCtrlHolder();

        if (command is CommandApp)
        {
            result.ContainedCtrl = new CommandCtrl_App(command as CommandApp, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_App");
        }
        else if (command is CommandPause)
        {
            result.ContainedCtrl = new CommandCtrl_Pause(command as CommandPause, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Pause");
        }
        else if (command is CommandStop)
        {
            result.ContainedCtrl = new CommandCtrl_Stop(command as CommandStop, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Stop");
        }
        else if (command is CommandComment)
        {
            result.ContainedCtrl = new CommandCtrl_Comment(command as CommandComment, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Comment");
        }
        else if (command is CommandCamera)
        {
            result.ContainedCtrl = new CommandCtrl_Camera(command as CommandCamera, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Camera");
        }
        else if (command is CommandCameraTrigger)
        {
            result.ContainedCtrl = new CommandCtrl_CameraTrigger(command as CommandCameraTrigger, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_TriggerCamera");
        }
        else if (command is CommandDIO)
        {
            result.ContainedCtrl = new CommandCtrl_DIO(command as CommandDIO, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_DigitalOutput");
        }
        else if (command is CommandPath)
        {
            result.ContainedCtrl = new CommandCtrl_Path(command as CommandPath, kinematicInfo, programCtrl);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Path");
        }
        else if (command is CommandPointSequence)
        {
            result.ContainedCtrl = new CommandCtrl_PointSequence(command as CommandPointSequence, kinematicInfo, programCtrl);
            result.Text = App.LoadString("CommandCtrlHolder_Title_PointSequence");
        }
        else if (command is CommandGripper)
        {
            result.ContainedCtrl = new CommandCtrl_Gripper(command as CommandGripper, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Gripper");
        }
        else if (command is CommandIf)
        {
            result.ContainedCtrl = new CommandCtrl_If(command as CommandIf, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_If");
        }
        else if (command is CommandSwitchCase)
        {
            result.ContainedCtrl = new CommandCtrl_SwitchCase(command as CommandSwitchCase, kinematicInfo);
            result.Text = "SwitchCase";
        }
        else if (command is CommandJoint)
        {
            result.ContainedCtrl = new CommandCtrl_Joint(command as CommandJoint, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Joint");
        }
        else if (command is CommandLinear)
        {
            result.ContainedCtrl = new CommandCtrl_Linear(command as CommandLinear, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Linear");
        }
        else if (command is CommandJointToCart)
        {
            result.ContainedCtrl = new CommandCtrl_JointToCart(command as CommandJointToCart, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_JointToCart");
        }
        else if (command is CommandLoop)
        {
            result.ContainedCtrl = new CommandCtrl_Loop(command as CommandLoop, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Loop");
        }
        else if (command is CommandMathFunction)
        {
            result.ContainedCtrl = new CommandCtrl_MathFunction(command as CommandMathFunction, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Math");
        }
        else if (command is CommandMatrix)
        {
            result.ContainedCtrl = new CommandCtrl_Matrix(command as CommandMatrix, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Matrix");
        }
        else if (command is CommandMatrixDefinition)
        {
            result.ContainedCtrl = new CommandCtrl_MatrixDefinition(command as CommandMatrixDefinition, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_MatrixDefinition");
        }
        else if (command is CommandMatrixQuery)
        {
            result.ContainedCtrl = new CommandCtrl_MatrixQuery(command as CommandMatrixQuery, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_MatrixQuery");
        }
        else if (command is CommandRelative)
        {
            result.ContainedCtrl = new CommandCtrl_Relative(command as CommandRelative, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Relative");
        }
        else if (command is CommandSetVelocity)
        {
            result.ContainedCtrl = new CommandCtrl_SetVelocity(command as CommandSetVelocity, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_SetVelocity");
        }
        else if (command is CommandStoreData)
        {
            result.ContainedCtrl = new CommandCtrl_StoreData(command as CommandStoreData, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Store");
        }
        else if (command is CommandSub)
        {
            result.ContainedCtrl = new CommandCtrl_Sub(command as CommandSub, kinematicInfo, programCtrl);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Sub");
        }
        else if (command is CommandWait)
        {
            result.ContainedCtrl = new CommandCtrl_Wait(command as CommandWait, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Wait");
        }
        else if (command is CommandSpeak)
        {
            result.ContainedCtrl = new CommandCtrl_Speak(command as CommandSpeak, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Speak");
        }
        else if (command is CommandSound)
        {
            result.ContainedCtrl = new CommandCtrl_Sound(command as CommandSound, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Sound");
        }
        else if (command is CommandCircular)
        {
            result.ContainedCtrl = new CommandCtrl_Circular(command as CommandCircular, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Circular");
        }
        else if (command is FakeCommandElse)
        {
            result.ContainedCtrl = new CommandCtrl_Else(command as FakeCommandElse, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Else");
        }
        else if (command is FakeCommandCase)
        {
            result.ContainedCtrl = new CommandCtrl_Case(command as FakeCommandCase, kinematicInfo);
            result.Text = "Case";
        }
        else if (command is FakeCommandEndSwitchCase)
        {
            result.ContainedCtrl = new CommandCtrl_EndSwitchCase(command as FakeCommandEndSwitchCase, kinematicInfo);
            result.Text = "EndSwitchCase";
        }
        else if (command is FakeCommandDefaultCase)
        {
            result.ContainedCtrl = new CommandCtrl_DefaultCase(command as FakeCommandDefaultCase, kinematicInfo);
            result.Text = "DefaultCase";
        }
        else if (command is FakeCommandStart)
        {
            result.ContainedCtrl = new CommandCtrl_Start(command as FakeCommandStart, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Start");
        }
        else if (command is FakeCommandEndIf)
        {
            result.ContainedCtrl = new CommandCtrl_EndIf(command as FakeCommandEndIf, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_EndIf");
        }
        else if (command is FakeCommandEndLoop)
        {
            result.ContainedCtrl = new CommandCtrl_EndLoop(command as FakeCommandEndLoop, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_EndLoop");
        }
        else if (command is FakeCommandMatrixEnd)
        {
            result.ContainedCtrl = new CommandCtrl_EndMatrix(command as FakeCommandMatrixEnd, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_MatrixEnd");
        }
        else if (command is CommandCopyUserFrame)
        {
            result.ContainedCtrl = new CommandCtrl_CopyUserFrame(command as CommandCopyUserFrame, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_CopyUserFrame");
        }
        else if (command is CommandPltfForward)
        {
            result.ContainedCtrl = new CommandCtrlPltf_Forward(command as CommandPltfForward, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Forward");
        }
        else if (command is CommandPltfRotate)
        {
            result.ContainedCtrl = new CommandCtrlPltf_Rotate(command as CommandPltfRotate, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Rotate");
        }
        else if (command is CommandPltfMoveTo)
        {
            result.ContainedCtrl = new CommandCtrlPltf_MoveTo(command as CommandPltfMoveTo, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_MoveTo");
        }
        else if (command is CommandPltfExecuteProgram)
        {
            result.ContainedCtrl = new CommandCtrlPltf_ExecuteProgram(command as CommandPltfExecuteProgram, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_ExecuteProgram");
        }
        else if (command is CommandPltfFollowTrack)
        {
            result.ContainedCtrl = new CommandCtrlPltf_FollowTrack(command as CommandPltfFollowTrack, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_FollowTrack");
        }
        else if (command is CommandPltfWait)
        {
            // Shares the title resource key with CommandWait, so both wait commands show the same
            // caption.
            result.ContainedCtrl = new CommandCtrlPltf_Wait(command as CommandPltfWait, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Wait");
        }
        else if (command is CommandPltfTargetAlignment)
        {
            result.ContainedCtrl = new CommandCtrlPltf_TargetAlignment(command as CommandPltfTargetAlignment, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_TargetAlignment");
        }
        else if (command is CommandPltfLateral)
        {
            result.ContainedCtrl = new CommandCtrlPltf_Lateral(command as CommandPltfLateral, kinematicInfo);
            result.Text = App.LoadString("CommandCtrlHolder_Title_Lateral");
        }
        else
        {
            // Any other command type gets an EmptyCommandCtrl and no Text assignment, so the
            // caption keeps its XAML default.
            result.ContainedCtrl = new EmptyCommandCtrl(command, kinematicInfo);
        }
        return result;
    }

    /// <summary>
    /// Same behaviour as MyExpandButton_Click, reached through the routed ToggleExpansion command.
    /// </summary>
    private void ToggleExpansion_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        IsExpanded = !IsExpanded;
        if (!IsSelected)
        {
            RequestSelection();
        }
    }

    private void ToggleSelection_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Compares for equality, so only Ctrl alone toggles this row in or out of the selection;
        // with Ctrl+Shift, Modifiers is Control|Shift, the test fails and the Shift branch asks
        // for a range selection.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (IsSelected)
            {
                RequestRemoveSelection();
            }
            else
            {
                RequestAddSelection();
            }
        }
        else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
        {
            RequestSelectUpTo();
        }
        else
        {
            if (IsSelected)
            {
                // When the row is selected, expanded and focus is inside the hosted control, focus
                // moves back to the caption instead of selecting again; otherwise the row asks to
                // become the single selection.
                if (IsExpanded && ContainedCtrl != null && ContainedCtrl.IsKeyboardFocusWithin)
                {
                    SetCommandFocus();
                }
                else
                {
                    RequestSelection();
                }
            }
            else
            {
                RequestSelection();
            }
        }
    }

    /// <summary>
    /// Menu item states are recomputed on every right-click because they depend on the current
    /// selection, expansion, move permissions and command type.
    /// </summary>
    private void MyCaptionPanel_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        Menu_MoveUp.IsEnabled = AllowUp;
        Menu_MoveDown.IsEnabled = AllowDown;
        if (IsSelected)
        {
            Menu_Select.Header = App.LoadString("CommandCtrlHolder_Deselect");
        }
        else
        {
            Menu_Select.Header = App.LoadString("CommandCtrlHolder_Select");
        }

        if (IsExpanded)
        {
            Menu_Expand.Header = App.LoadString("CommandCtrlHolder_Collapse");
        }
        else
        {
            Menu_Expand.Header = App.LoadString("CommandCtrlHolder_Expand");
        }

        Menu_Remove.IsEnabled = AllowDelete;

        // ContainedCtrl is read without a null check here.
        Menu_TouchUp.IsEnabled = ContainedCtrl.CanTouchUp;

        // Start-here is disabled when there is no command and for the Else, EndIf, MatrixEnd,
        // EndLoop, Case, DefaultCase and EndSwitchCase markers. Unlike AllowDelete,
        // FakeCommandStart is not in this list, so the Start row can be picked as a start point.
        var isStartAllowed = true;
        if (Content != null && ContainedCtrl.GenericCommand != null)
        {
            if (ContainedCtrl.GenericCommand is FakeCommandElse or FakeCommandEndIf or FakeCommandMatrixEnd or FakeCommandEndLoop or FakeCommandEndLoop or FakeCommandCase or FakeCommandDefaultCase or FakeCommandEndSwitchCase)
            {
                isStartAllowed = false;
            }
        }
        else
        {
            isStartAllowed = false;
        }
        Menu_StartHere.IsEnabled = isStartAllowed;

        // Opens the context menu explicitly once its items have been set.
        Menu.IsOpen = true;
    }

    private void Menu_MoveUp_Click(object sender, RoutedEventArgs e)
    {
        RequestMoveUp();
    }

    private void Menu_MoveDown_Click(object sender, RoutedEventArgs e)
    {
        RequestMoveDown();
    }

    /// <summary>
    /// Flips the local flag and style directly instead of raising SelectionRequested or
    /// DeselectionRequested.
    /// </summary>
    private void Menu_Select_Click(object sender, RoutedEventArgs e)
    {
        IsSelected = !IsSelected;
    }

    /// <summary>
    /// Toggles the body without requesting selection, unlike the expand button and the
    /// ToggleExpansion command.
    /// </summary>
    private void Menu_Expand_Click(object sender, RoutedEventArgs e)
    {
        IsExpanded = !IsExpanded;
    }

    private void Menu_Remove_Click(object sender, RoutedEventArgs e)
    {
        RequestDeletion();
    }

    private void Menu_StartHere_Click(object sender, RoutedEventArgs e)
    {
        SetStart();
    }

    /// <summary>
    /// Goes through TouchUpCommand rather than calling the control directly, so the touch-up is
    /// reported as a single ValueChange.
    /// </summary>
    private void Menu_TouchUp_Click(object sender, RoutedEventArgs e)
    {
        TouchUpCommand();
    }

    private void Menu_Copy_Click(object sender, RoutedEventArgs e)
    {
        RequestCopySelection();
    }

    private void Menu_Cut_Click(object sender, RoutedEventArgs e)
    {
        RequestCutSelection();
    }

    private void Menu_Paste_Click(object sender, RoutedEventArgs e)
    {
        RequestPasteAfter();
    }

    /// <summary>
    /// Passes all arguments unchanged to the hosted control's Draw and returns the Pose it
    /// produces; MyContent is used without a null check.
    /// </summary>
    public Pose Draw(Canvas canvas, Pose startPose, int activeCmd, bool last, bool draw)
    {
        return MyContent.Draw(canvas, startPose, activeCmd, last, draw);
    }
}
