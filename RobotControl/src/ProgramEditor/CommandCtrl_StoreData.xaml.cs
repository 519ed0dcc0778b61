/*
 * Edits one store-data program step in place: the loaded CommandStoreData is pushed into the
 * controls by UpdateLogic, and each control handler writes its field straight back into that same
 * command object. The type box chooses between a number, a position taken from the current pose,
 * and a fixed position, and it controls which groups are visible. A fixed position holds
 * Cartesian, joint and external-axis values side by side, which the user can fill from the robot
 * or convert into each other through the controller's CYVIREL client. While the buttons fill several
 * spin boxes at once, IsBulkEditing stops the per-field handlers, and the button then writes the
 * model once inside a single begin/end edit.
 */
using log4net;
using RobotControl.DataTypes;
using static RobotControl.Hardware.LorviRel;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface;
using RobotControl.PkgUserInterface.Message;
using RobotControl.Programs;
using System;
using System.Collections.Generic;
using System.Windows;

namespace RobotControl.ProgramEditor
{
  public partial class CommandCtrl_StoreData : CommandCtrl
  {
    #region Properties

    /// <summary>
    /// The edited step. It is readonly and assigned once in the constructor, and every handler
    /// reads and writes through it, so the editor and the program share one object rather than a
    /// copy kept in sync.
    /// </summary>
    private readonly CommandStoreData MyCommand;
    /// <summary>
    /// A single logger for this class, used for coordinate-conversion failures.
    /// </summary>
    private readonly static ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Set by the three fill buttons while they write whole rows of spin boxes. Every ValueChanged
    /// handler checks it, so those programmatic changes do not each open a separate edit; the
    /// button writes the command itself afterwards.
    /// </summary>
    private bool IsBulkEditing = false;

    /// <summary>
    /// Hands the edited step to the CommandCtrl base as its generic command.
    /// </summary>
    public override RobotControl.Programs.Command GenericCommand => MyCommand;

    public override bool CanTouchUp
    {
      // Touch-up only applies to fixed positions; a number, or a position that starts from the
      // current pose, has no stored values to overwrite.
      get => MyCommand != null && MyCommand.varType == "position" && !MyCommand.InitializeWithCurrentPosition;
    }

    /// <summary>
    /// Stelle die Werte des markierten Kommandos auf die Istposition ein
    /// </summary>
    public override void TouchUpCommand()
    {
      // Same condition as CanTouchUp, checked again so a direct call on another step type does
      // nothing.
      if (MyCommand.varType == "position" && !MyCommand.InitializeWithCurrentPosition)
      {
        // Reads name and type for index 0 from Blackboard and passes them as the selector to
        // GetPose. The third out value is discarded.
        Blackboard.Instance.GetNameAndType(0, out string space, out string type, out _);
        Blackboard.Instance.GetPose(space, type, out RobotState state);

        // Only axes the kinematics reports are copied. With four robot axes, for example, A5 and
        // A6 and their stored values stay as they were.
        if (KinematicInfo.RobotAxes.Count > 0)
        {
          MyCommand.InitialValuesJoints[0] = (float)state.axis[0];
          ConstantA1.Value = MyCommand.InitialValuesJoints[0];
        }
        if (KinematicInfo.RobotAxes.Count > 1)
        {
          MyCommand.InitialValuesJoints[1] = (float)state.axis[1];
          ConstantA2.Value = MyCommand.InitialValuesJoints[1];
        }
        if (KinematicInfo.RobotAxes.Count > 2)
        {
          MyCommand.InitialValuesJoints[2] = (float)state.axis[2];
          ConstantA3.Value = MyCommand.InitialValuesJoints[2];
        }
        if (KinematicInfo.RobotAxes.Count > 3)
        {
          MyCommand.InitialValuesJoints[3] = (float)state.axis[3];
          ConstantA4.Value = MyCommand.InitialValuesJoints[3];
        }
        if (KinematicInfo.RobotAxes.Count > 4)
        {
          MyCommand.InitialValuesJoints[4] = (float)state.axis[4];
          ConstantA5.Value = MyCommand.InitialValuesJoints[4];
        }
        if (KinematicInfo.RobotAxes.Count > 5)
        {
          MyCommand.InitialValuesJoints[5] = (float)state.axis[5];
          ConstantA6.Value = MyCommand.InitialValuesJoints[5];
        }
        // External axes use slots 6 to 8 of both state.axis and InitialValuesJoints, after the six
        // robot-axis slots.
        if (KinematicInfo.ExternalAxes.Count > 0)
        {
          MyCommand.InitialValuesJoints[6] = (float)state.axis[6];
          ConstantE1.Value = MyCommand.InitialValuesJoints[6];
        }
        if (KinematicInfo.ExternalAxes.Count > 1)
        {
          MyCommand.InitialValuesJoints[7] = (float)state.axis[7];
          ConstantE2.Value = MyCommand.InitialValuesJoints[7];
        }
        if (KinematicInfo.ExternalAxes.Count > 2)
        {
          MyCommand.InitialValuesJoints[8] = (float)state.axis[8];
          ConstantE3.Value = MyCommand.InitialValuesJoints[8];
        }

        // The Cartesian position is the translation column (column 3, rows 0 to 2) of the
        // user-frame matrix. The orientation is taken from the separate A_User/B_User/C_User
        // values.
        MyCommand.InitialValuePos.x = (float)state.matUser[0, 3];
        MyCommand.InitialValuePos.y = (float)state.matUser[1, 3];
        MyCommand.InitialValuePos.z = (float)state.matUser[2, 3];
        MyCommand.InitialValueOri.x = (float)state.A_User;
        MyCommand.InitialValueOri.y = (float)state.B_User;
        MyCommand.InitialValueOri.z = (float)state.C_User;
        // The model is written before the controls. IsBulkEditing is not set here, so each
        // control's ValueChanged handler runs and stores back the same float it was just given.
        ConstantX.Value = MyCommand.InitialValuePos.x;
        ConstantY.Value = MyCommand.InitialValuePos.y;
        ConstantZ.Value = MyCommand.InitialValuePos.z;
        ConstantA.Value = MyCommand.InitialValueOri.x;
        ConstantB.Value = MyCommand.InitialValueOri.y;
        ConstantC.Value = MyCommand.InitialValueOri.z;
      }
    }

    #endregion

    #region Constructor

    /// <summary>
    /// Builds the editor for one command and the kinematic description the axis rows depend on.
    /// </summary>
    public CommandCtrl_StoreData(CommandStoreData command, KinematicInfo kinematicInfo)
        : base(kinematicInfo)
    {
      // The XAML loads while MyCommand is still null, so any handler raised during loading hits
      // its null guard and leaves the command alone.
      InitializeComponent();
      MyCommand = command;
      // Fills the controls only after MyCommand is set. Calling it earlier would take the
      // empty-command branch.
      UpdateLogic();
    }

    #endregion

    #region Working method

    /// <summary>
    /// Copies the command into every control and sets visibility to match its type. It is called
    /// from the constructor and through the CommandCtrl base whenever the shown command needs to be
    /// reloaded.
    /// </summary>
    protected override void UpdateLogic()
    {
      // Raised for the whole refresh and lowered at the end. No handler in this class checks
      // IsUpdating, so the ValueChanged and TextChanged handlers still run and write the same
      // values back.
      IsUpdating = true;

      // With no command, only the parameter row is reset. Group visibility and the axis fields
      // keep whatever they showed before.
      if (MyCommand == null)
      {
        MyDescription.Text = "";
        MyValue.Value = 0.0;
        MyVariable.Text = "";
        MyType.SelectedIndex = 0;
      }
      else
      {
        MyDescription.Text = MyCommand.Description;
        // Any varType other than "position" is handled as a number by the else branch below.
        if (MyCommand.varType == "position")
        {
          MyValue.Visibility = Visibility.Hidden;
          MySeperator.Visibility = Visibility.Hidden;
          MyCaption.Visibility = Visibility.Hidden;
          // Current-pose mode stores no fixed values, so all three position groups are hidden.
          if (MyCommand.InitializeWithCurrentPosition)
          {
            MyType.SelectedIndex = 0;
            MyCartesianGroupBox.Visibility = Visibility.Hidden;
            MyJointGroupBox.Visibility = Visibility.Hidden;
            MyExternalsGroupBox.Visibility = Visibility.Hidden;
          }
          else
          {
            // Axis units, limits and row visibility are set before the groups are shown and before
            // the stored joint values are written into the spin boxes below.
            RefreshAxes();
            MyType.SelectedIndex = 2;
            MyCartesianGroupBox.Visibility = Visibility.Visible;
            MyJointGroupBox.Visibility = Visibility.Visible;
            MyExternalsGroupBox.Visibility = Visibility.Visible;
          }
        }
        else
        {
          // Setting index 1 can raise MyType_SelectedIndexChanged, which writes varType "number"
          // into the command.
          MyType.SelectedIndex = 1;
          MyValue.Visibility = Visibility.Visible;
          MySeperator.Visibility = Visibility.Visible;
          MyCaption.Visibility = Visibility.Visible;
          MyCartesianGroupBox.Visibility = Visibility.Hidden;
          MyJointGroupBox.Visibility = Visibility.Hidden;
          MyExternalsGroupBox.Visibility = Visibility.Hidden;
        }
        // All position fields are filled whatever the type, so hidden boxes still hold the stored
        // values. Switching to Position later then shows them, and the HasValue checks in the calc
        // buttons find values present.
        ConstantX.Value = MyCommand.InitialValuePos.x;
        ConstantY.Value = MyCommand.InitialValuePos.y;
        ConstantZ.Value = MyCommand.InitialValuePos.z;
        ConstantA.Value = MyCommand.InitialValueOri.x;
        ConstantB.Value = MyCommand.InitialValueOri.y;
        ConstantC.Value = MyCommand.InitialValueOri.z;
        // Slots 0 to 5 are the robot axes A1 to A6 and slots 6 to 8 the external axes E1 to E3.
        // InitialValuesJoints is therefore indexed up to 8.
        ConstantA1.Value = MyCommand.InitialValuesJoints[0];
        ConstantA2.Value = MyCommand.InitialValuesJoints[1];
        ConstantA3.Value = MyCommand.InitialValuesJoints[2];
        ConstantA4.Value = MyCommand.InitialValuesJoints[3];
        ConstantA5.Value = MyCommand.InitialValuesJoints[4];
        ConstantA6.Value = MyCommand.InitialValuesJoints[5];
        ConstantE1.Value = MyCommand.InitialValuesJoints[6];
        ConstantE2.Value = MyCommand.InitialValuesJoints[7];
        ConstantE3.Value = MyCommand.InitialValuesJoints[8];
        MyVariable.Text = MyCommand.varName;
        MyValue.Value = MyCommand.InitialValueNumber;
        // Changing IsChecked raises Checked or Unchecked, both handled by
        // PersistenceCheckbox_CheckChanged.
        MyPersistenceCheckbox.IsChecked = MyCommand.isPersistent;
      }

      IsUpdating = false;
    }


    #endregion

    #region Main Information

    /// <summary>
    /// Builds the one-line text shown for this step in the program. A variable-name wrapper comes
    /// first, then the type-specific value, then " - description" when the description is not
    /// empty.
    /// </summary>
    public override string Caption
    {
      get
      {
        if (MyCommand == null)
        {
          return "";
        }

        string result;
        // Current-pose positions show only a fixed resource text. Fixed positions list every
        // Cartesian value and each configured axis.
        if (MyCommand.varType == "position")
        {
          if (MyCommand.InitializeWithCurrentPosition)
          {
            result = App.LoadString("CommandCtrl_StoreData_CurrentPosition");
          }
          else
          {
            string valueStr = "";
            // Lengths are formatted with FormatMM and angles with FormatDegree, giving "X=…, Y=…,
            // Z=…, A=…, B=…, C=…".
            valueStr += $"X={string.Format(UnitsProvider.Instance.FormatMM, MyCommand.InitialValuePos.x)}";
            valueStr += $", Y={string.Format(UnitsProvider.Instance.FormatMM, MyCommand.InitialValuePos.y)}";
            valueStr += $", Z={string.Format(UnitsProvider.Instance.FormatMM, MyCommand.InitialValuePos.z)}";
            valueStr += $", A={string.Format(UnitsProvider.Instance.FormatDegree, MyCommand.InitialValueOri.x)}";
            valueStr += $", B={string.Format(UnitsProvider.Instance.FormatDegree, MyCommand.InitialValueOri.y)}";
            valueStr += $", C={string.Format(UnitsProvider.Instance.FormatDegree, MyCommand.InitialValueOri.z)}";

            // Only configured robot axes are listed. With five robot axes, A1 to A5 are appended,
            // each with the format JointFormat returns for its index.
            for (int i = 0; i < KinematicInfo.RobotAxes.Count; i++)
            {
              valueStr += $", A{i+1}={string.Format(UnitsProvider.Instance.JointFormat(i), MyCommand.InitialValuesJoints[i])}";
            }

            for (int i = 0; i < KinematicInfo.ExternalAxes.Count; i++)
            {
              // External axes are numbered from E1 but read slot and format at i + 6. With two
              // external axes, "E1" uses slot 6 and "E2" uses slot 7.
              valueStr += $", E{i + 1}={string.Format(UnitsProvider.Instance.JointFormat(i + 6), MyCommand.InitialValuesJoints[(i+6)])}";
            }

            result = App.LoadString("CommandCtrl_StoreData_Position", valueStr);
          }
        }
        else
        {
          // Numbers are inserted with the default ToString of InitialValueNumber, not with a unit
          // format.
          result = App.LoadString("CommandCtrl_StoreData_Value", $"{MyCommand.InitialValueNumber}");
        }

        // The variable name and the value text from above are passed together into the caption
        // resource.
        result = App.LoadString("CommandCtrl_StoreData_Caption", $"{MyCommand.varName}", result);
        // An empty description adds nothing, so the caption ends with the value text.
        if (MyCommand.Description != "")
        {
          result += $" - {MyCommand.Description}";
        }
        return result;
      }
    }

    /// <summary>
    /// Every keystroke becomes its own edit: the description is stored between SignalBeginEdit and
    /// SignalEndEdit, and the caption is refreshed in between.
    /// </summary>
    private void MyDescription_TextChanged(object sender, EventArgs e)
    {
      if (MyCommand != null)
      {
        SignalBeginEdit();
        MyCommand.Description = MyDescription.Text;
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    /// <summary>
    /// Stores the variable name on every keystroke, following the same begin, change, caption, end
    /// pattern. Empty text is stored as it is.
    /// </summary>
    private void MyVariable_TextChanged(object sender, EventArgs e)
    {
      if (MyCommand != null)
      {
        SignalBeginEdit();
        MyCommand.varName = MyVariable.Text;
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    /// <summary>
    /// Passe Zeilen nach Laden entsprechend aktiver Achsen an
    /// </summary>
    private void RefreshAxes()
    {
      // Without a robot from KinematicsManager the rows keep their current state. With the XAML
      // defaults, every spin box is shown, every "-" placeholder is hidden and no units are set.
      if (KinematicsManager.Instance.Robot != null)
      {
        //Joints
        if (KinematicInfo.RobotAxes.Count >= 1)
        {
          // Row n is shown only when the kinematics has more than n robot axes. Its unit text and
          // number format come from UnitsProvider, and its step and range from JointIncrement,
          // JointMin and JointMax for the same index.
          UnitA1.Text = UnitsProvider.Instance.JointUnits(0);
          UnitA1.Visibility = Visibility.Visible;
          ConstantA1.FormatString = UnitsProvider.Instance.JointFormatString(0);
          ConstantA1.Increment = JointIncrement(0);
          ConstantA1.Minimum = JointMin(0);
          ConstantA1.Maximum = JointMax(0);
          ConstantA1.Visibility = Visibility.Visible;
          NoA1.Visibility = Visibility.Hidden;
        }
        else
        {
          // Missing axes show the "-" placeholder in place of the spin box. The hidden box keeps
          // its value, which ButtonCalcCartesian still reads.
          UnitA1.Visibility = Visibility.Hidden;
          ConstantA1.Visibility = Visibility.Hidden;
          NoA1.Visibility = Visibility.Visible;
        }
        if (KinematicInfo.RobotAxes.Count >= 2)
        {
          UnitA2.Text = UnitsProvider.Instance.JointUnits(1);
          UnitA2.Visibility = Visibility.Visible;
          ConstantA2.FormatString = UnitsProvider.Instance.JointFormatString(1);
          ConstantA2.Increment = JointIncrement(1);
          ConstantA2.Minimum = JointMin(1);
          ConstantA2.Maximum = JointMax(1);
          ConstantA2.Visibility = Visibility.Visible;
          NoA2.Visibility = Visibility.Hidden;
        }
        else
        {
          UnitA2.Visibility = Visibility.Hidden;
          ConstantA2.Visibility = Visibility.Hidden;
          NoA2.Visibility = Visibility.Visible;
        }

        if (KinematicInfo.RobotAxes.Count >= 3)
        {
          UnitA3.Text = UnitsProvider.Instance.JointUnits(2);
          UnitA3.Visibility = Visibility.Visible;
          ConstantA3.FormatString = UnitsProvider.Instance.JointFormatString(2);
          ConstantA3.Increment = JointIncrement(2);
          ConstantA3.Minimum = JointMin(2);
          ConstantA3.Maximum = JointMax(2);
          ConstantA3.Visibility = Visibility.Visible;
          NoA3.Visibility = Visibility.Hidden;
        }
        else
        {
          UnitA3.Visibility = Visibility.Hidden;
          ConstantA3.Visibility = Visibility.Hidden;
          NoA3.Visibility = Visibility.Visible;
        }
        if (KinematicInfo.RobotAxes.Count >= 4)
        {
          UnitA4.Text = UnitsProvider.Instance.JointUnits(3);
          UnitA4.Visibility = Visibility.Visible;
          ConstantA4.FormatString = UnitsProvider.Instance.JointFormatString(3);
          ConstantA4.Increment = JointIncrement(3);
          ConstantA4.Minimum = JointMin(3);
          ConstantA4.Maximum = JointMax(3);
          ConstantA4.Visibility = Visibility.Visible;
          NoA4.Visibility = Visibility.Hidden;
        }
        else
        {
          UnitA4.Visibility = Visibility.Hidden;
          ConstantA4.Visibility = Visibility.Hidden;
          NoA4.Visibility = Visibility.Visible;
        }
        if (KinematicInfo.RobotAxes.Count >= 5)
        {
          UnitA5.Text = UnitsProvider.Instance.JointUnits(4);
          UnitA5.Visibility = Visibility.Visible;
          ConstantA5.FormatString = UnitsProvider.Instance.JointFormatString(4);
          ConstantA5.Increment = JointIncrement(4);
          ConstantA5.Minimum = JointMin(4);
          ConstantA5.Maximum = JointMax(4);
          ConstantA5.Visibility = Visibility.Visible;
          NoA5.Visibility = Visibility.Hidden;
        }
        else
        {
          UnitA5.Visibility = Visibility.Hidden;
          ConstantA5.Visibility = Visibility.Hidden;
          NoA5.Visibility = Visibility.Visible;
        }

        if (KinematicInfo.RobotAxes.Count >= 6)
        {
          UnitA6.Text = UnitsProvider.Instance.JointUnits(5);
          UnitA6.Visibility = Visibility.Visible;
          ConstantA6.FormatString = UnitsProvider.Instance.JointFormatString(5);
          ConstantA6.Increment = JointIncrement(5);
          ConstantA6.Minimum = JointMin(5);
          ConstantA6.Maximum = JointMax(5);
          ConstantA6.Visibility = Visibility.Visible;
          NoA6.Visibility = Visibility.Hidden;
        }
        else
        {
          UnitA6.Visibility = Visibility.Hidden;
          ConstantA6.Visibility = Visibility.Hidden;
          NoA6.Visibility = Visibility.Visible;
        }

        //Extern
        if (KinematicInfo.ExternalAxes.Count >= 1)
        {
          // E1 to E3 use joint indices 6 to 8 for units, format and limits, matching their slots
          // in InitialValuesJoints.
          UnitE1.Text = UnitsProvider.Instance.JointUnits(6);
          UnitE1.Visibility = Visibility.Visible;
          ConstantE1.FormatString = UnitsProvider.Instance.JointFormatString(6);
          ConstantE1.Increment = JointIncrement(6);
          ConstantE1.Minimum = JointMin(6);
          ConstantE1.Maximum = JointMax(6);
          ConstantE1.Visibility = Visibility.Visible;
          NoE1.Visibility = Visibility.Hidden;
        }
        else
        {
          UnitE1.Visibility = Visibility.Hidden;
          ConstantE1.Visibility = Visibility.Hidden;
          NoE1.Visibility = Visibility.Visible;
        }

        if (KinematicInfo.ExternalAxes.Count >= 2)
        {
          UnitE2.Text = UnitsProvider.Instance.JointUnits(7);
          UnitE2.Visibility = Visibility.Visible;
          ConstantE2.FormatString = UnitsProvider.Instance.JointFormatString(7);
          ConstantE2.Increment = JointIncrement(7);
          ConstantE2.Minimum = JointMin(7);
          ConstantE2.Maximum = JointMax(7);
          ConstantE2.Visibility = Visibility.Visible;
          NoE2.Visibility = Visibility.Hidden;
        }
        else
        {
          UnitE2.Visibility = Visibility.Hidden;
          ConstantE2.Visibility = Visibility.Hidden;
          NoE2.Visibility = Visibility.Visible;
        }

        if (KinematicInfo.ExternalAxes.Count >= 3)
        {
          UnitE3.Text = UnitsProvider.Instance.JointUnits(8);
          UnitE3.Visibility = Visibility.Visible;
          ConstantE3.FormatString = UnitsProvider.Instance.JointFormatString(8);
          ConstantE3.Increment = JointIncrement(8);
          ConstantE3.Minimum = JointMin(8);
          ConstantE3.Maximum = JointMax(8);
          ConstantE3.Visibility = Visibility.Visible;
          NoE3.Visibility = Visibility.Hidden;
        }
        else
        {
          UnitE3.Visibility = Visibility.Hidden;
          ConstantE3.Visibility = Visibility.Hidden;
          NoE3.Visibility = Visibility.Visible;
        }

      }
    }

    /// <summary>
    /// Maps the combo index onto the command: 0 is a position from the current pose, 1 is a number,
    /// and 2 is a fixed position. The change is bracketed by SignalBeginEdit and SignalEndEdit like
    /// the other edits.
    /// </summary>
    private void MyType_SelectedIndexChanged(object sender, EventArgs e)
    {
      if (MyCommand != null)
      {
        SignalBeginEdit();
        switch (MyType.SelectedIndex)
        {
          // Current-pose mode sets InitializeWithCurrentPosition, which also turns CanTouchUp off,
          // and hides all fixed-value groups.
          case 0:
            MyCommand.varType = "position";
            MyValue.Visibility = Visibility.Hidden;
            MySeperator.Visibility = Visibility.Hidden;
            MyCaption.Visibility = Visibility.Hidden;
            MyCommand.InitializeWithCurrentPosition = true;
            MyCartesianGroupBox.Visibility = Visibility.Hidden;
            MyJointGroupBox.Visibility = Visibility.Hidden;
            MyExternalsGroupBox.Visibility = Visibility.Hidden;
            break;

          // The number case clears InitializeWithCurrentPosition, so the position flag does not
          // carry over to a later switch back to Position.
          case 1:
            MyCommand.varType = "number";
            MyValue.Visibility = Visibility.Visible;
            MySeperator.Visibility = Visibility.Visible;
            MyCaption.Visibility = Visibility.Visible;
            MyCommand.InitializeWithCurrentPosition = false;
            MyCartesianGroupBox.Visibility = Visibility.Hidden;
            MyJointGroupBox.Visibility = Visibility.Hidden;
            MyExternalsGroupBox.Visibility = Visibility.Hidden;
            break;

          // A fixed position needs InitializeWithCurrentPosition to be false. Both this and
          // varType decide CanTouchUp and the Caption branch.
          case 2:
            MyCommand.varType = "position";
            MyValue.Visibility = Visibility.Hidden;
            MySeperator.Visibility = Visibility.Hidden;
            MyCaption.Visibility = Visibility.Hidden;
            MyCommand.InitializeWithCurrentPosition = false;
            // The rows are refreshed before the groups become visible, because UpdateLogic only
            // does this when it loads a fixed position.
            RefreshAxes();
            MyCartesianGroupBox.Visibility = Visibility.Visible;
            MyJointGroupBox.Visibility = Visibility.Visible;
            MyExternalsGroupBox.Visibility = Visibility.Visible;
            break;
        }
        // The caption changes with the type, so it is refreshed before the edit is closed.
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    #endregion
    #region Fast Input of numbers
    /// <summary>
    /// Writes the numeric value unless a fill button is updating controls.
    /// </summary>
    private void MyValue_ValueChanged(object sender, EventArgs e)
    {
      if (MyCommand != null && !IsBulkEditing)
      {
        SignalBeginEdit();
        // A cleared spin box has no value and is stored as 0.
        MyCommand.InitialValueNumber = MyValue.Value.GetValueOrDefault();
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }
    /// <summary>
    /// One handler per Cartesian field: X, Y and Z go to InitialValuePos and A, B and C to
    /// InitialValueOri, each skipped during bulk filling.
    /// </summary>
    private void ConstantX_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (MyCommand != null && !IsBulkEditing)
      {
        SignalBeginEdit();
        // The double from the control is narrowed to float for storage, and an empty box becomes
        // 0.
        MyCommand.InitialValuePos.x = (float)(ConstantX.Value.GetValueOrDefault());
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }
    private void ConstantY_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (MyCommand != null && !IsBulkEditing)
      {
        SignalBeginEdit();
        MyCommand.InitialValuePos.y = (float)(ConstantY.Value.GetValueOrDefault());
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    private void ConstantZ_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (MyCommand != null && !IsBulkEditing)
      {
        SignalBeginEdit();
        MyCommand.InitialValuePos.z = (float)(ConstantZ.Value.GetValueOrDefault());
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    private void ConstantA_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (MyCommand != null && !IsBulkEditing)
      {
        SignalBeginEdit();
        MyCommand.InitialValueOri.x = (float)(ConstantA.Value.GetValueOrDefault());
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    private void ConstantB_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (MyCommand != null && !IsBulkEditing)
      {
        SignalBeginEdit();
        MyCommand.InitialValueOri.y = (float)(ConstantB.Value.GetValueOrDefault());
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    private void ConstantC_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (MyCommand != null && !IsBulkEditing)
      {
        SignalBeginEdit();
        MyCommand.InitialValueOri.z = (float)(ConstantC.Value.GetValueOrDefault());
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    /// <summary>
    /// Joint handlers write slot 0 for A1 through slot 5 for A6.
    /// </summary>
    private void ConstantA1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (MyCommand != null && !IsBulkEditing)
      {
        SignalBeginEdit();
        MyCommand.InitialValuesJoints[0] = (float)(ConstantA1.Value.GetValueOrDefault());
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    private void ConstantA2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (MyCommand != null && !IsBulkEditing)
      {
        SignalBeginEdit();
        MyCommand.InitialValuesJoints[1] = (float)(ConstantA2.Value.GetValueOrDefault());
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    private void ConstantA3_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (MyCommand != null && !IsBulkEditing)
      {
        SignalBeginEdit();
        MyCommand.InitialValuesJoints[2] = (float)(ConstantA3.Value.GetValueOrDefault());
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    private void ConstantA4_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (MyCommand != null && !IsBulkEditing)
      {
        SignalBeginEdit();
        MyCommand.InitialValuesJoints[3] = (float)(ConstantA4.Value.GetValueOrDefault());
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    private void ConstantA5_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (MyCommand != null && !IsBulkEditing)
      {
        SignalBeginEdit();
        MyCommand.InitialValuesJoints[4] = (float)(ConstantA5.Value.GetValueOrDefault());
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    private void ConstantA6_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (MyCommand != null && !IsBulkEditing)
      {
        SignalBeginEdit();
        MyCommand.InitialValuesJoints[5] = (float)(ConstantA6.Value.GetValueOrDefault());
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    /// <summary>
    /// External-axis handlers write slots 6 to 8 for E1 to E3.
    /// </summary>
    private void ConstantE1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (MyCommand != null && !IsBulkEditing)
      {
        SignalBeginEdit();
        MyCommand.InitialValuesJoints[6] = (float)(ConstantE1.Value.GetValueOrDefault());
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    private void ConstantE2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (MyCommand != null && !IsBulkEditing)
      {
        SignalBeginEdit();
        MyCommand.InitialValuesJoints[7] = (float)(ConstantE2.Value.GetValueOrDefault());
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    private void ConstantE3_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (MyCommand != null && !IsBulkEditing)
      {
        SignalBeginEdit();
        MyCommand.InitialValuesJoints[8] = (float)(ConstantE3.Value.GetValueOrDefault());
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }

    /// <summary>
    /// Converts the nine joint values to a Cartesian pose through the controller and shows it in
    /// the active user frame. It does nothing when there is no command or no robot.
    /// </summary>
    private async void ButtonCalcCartesian_Click(object sender, RoutedEventArgs e)
    {
      RobotMaster robot = KinematicsManager.Instance.Robot;
      if (MyCommand != null && robot != null)
      {
        // The flag stays set across the await. During the conversion, changes made to any spin
        // box, by the user or by the results, are not written to the command by the handlers.
        IsBulkEditing = true;
        try
        {
          // All nine boxes must hold a value, including external axes that are hidden for this
          // robot. If one is empty, the exception below is shown as a conversion error.
          if (ConstantA1.Value.HasValue && ConstantA2.Value.HasValue && ConstantA3.Value.HasValue && ConstantA4.Value.HasValue &&
            ConstantA5.Value.HasValue && ConstantA6.Value.HasValue && ConstantE1.Value.HasValue && ConstantE2.Value.HasValue && ConstantE3.Value.HasValue)
          {
            // The array is sized by RobotState.maxAxes but filled at indices 0 to 8, so the code
            // relies on maxAxes being at least 9.
            double[] joints = new double[RobotState.maxAxes];
            joints[0] = ConstantA1.Value.Value;
            joints[1] = ConstantA2.Value.Value;
            joints[2] = ConstantA3.Value.Value;
            joints[3] = ConstantA4.Value.Value;
            joints[4] = ConstantA5.Value.Value;
            joints[5] = ConstantA6.Value.Value;
            joints[6] = ConstantE1.Value.Value;
            joints[7] = ConstantE2.Value.Value;
            joints[8] = ConstantE3.Value.Value;

            try
            {
              // The controller is given 2 seconds. A timeout or connection failure surfaces either
              // as an unsuccessful result or as an exception caught just below.
              TranslateKinematicResult result = await robot.CYVIREL.TranslateToCartAsync(joints, TimeSpan.FromSeconds(2));

              if (result.Success)
              {
                Vector3 pos = result.CartPosition;
                Vector3 ori = result.CartOrientation;

                // The pose is built from the controller's result so it can be moved into the
                // active user frame.
                Matrix44 tcpPose = new Matrix44(pos, ori);
                IReadOnlyDictionary<string, UserFrame> baseFrames = robot.CYVIREL.GetUserFrames();
                string activeBase = robot.CYVIREL.ActiveUserFrame;
                // If the active frame name is not among the controller's user frames, the
                // base-frame pose from the controller is used as it is.
                if (baseFrames.ContainsKey(activeBase))
                {
                  baseFrames[activeBase].GetUserPose(tcpPose, out pos, out ori);
                }

                // These assignments happen while IsBulkEditing is set, so the six Cartesian
                // handlers do not write the command one field at a time.
                ConstantX.Value = pos.x;
                ConstantY.Value = pos.y;
                ConstantZ.Value = pos.z;
                ConstantA.Value = ori.x;
                ConstantB.Value = ori.y;
                ConstantC.Value = ori.z;

                // The command receives the whole position and orientation in one edit, with a
                // single caption refresh.
                SignalBeginEdit();
                MyCommand.InitialValuePos = pos;
                MyCommand.InitialValueOri = ori;
                SignalCaptionChanged();
                SignalEndEdit();
              }
              else
              {
                // When the controller reports failure, the command and boxes are left unchanged
                // and its error text is shown and logged.
                MessageDialog.ShowError(App.LoadString("CommandCtrl_CoordTransFailed", result.ErrorMessage));
                log.ErrorFormat("Could not translate position from joint to cart: {0}", result.ErrorMessage);
              }
            }
            catch (Exception e2)
            {
              // Exceptions from the controller call are handled here, so they never reach the
              // outer ConvertCartError handler.
              MessageDialog.ShowError(App.LoadString("CommandCtrl_CoordTransFailed", e2.Message));
              log.ErrorFormat("Could not translate position from joint to cart: {0}", e2.Message);
            }
          }
          else
          {
            // Thrown only to reach the outer catch below, which wraps the parse-error text in the
            // ConvertCartError message.
            throw new Exception(App.LoadString("CommandCtrl_StoreData_ParseError"));
          }
        }
        catch (Exception ex)
        {
          // Reached for the missing-value case and for anything thrown outside the inner try.
          MessageDialog.ShowError(App.LoadString("CommandCtrl_StoreData_ConvertCartError", ex.Message), App.LoadString("Error"));
        }
        // Runs after either catch path, so the per-field handlers become active again.
        IsBulkEditing = false;
      }
    }

    /// <summary>
    /// The reverse of ButtonCalcCartesian: it converts the six Cartesian boxes, read as user-frame
    /// values, into joints through the controller.
    /// </summary>
    private async void ButtonCalcJoints_Click(object sender, RoutedEventArgs e)
    {
      RobotMaster robot = KinematicsManager.Instance.Robot;
      if (MyCommand != null && robot != null)
      {
        IsBulkEditing = true;
        try
        {
          // Only the six Cartesian boxes must hold values. The joint boxes are not read.
          if (ConstantX.Value.HasValue && ConstantY.Value.HasValue && ConstantZ.Value.HasValue && ConstantA.Value.HasValue && ConstantB.Value.HasValue && ConstantC.Value.HasValue)
          {
            //Orientation
            double a = ConstantA.Value.GetValueOrDefault();
            double b = ConstantB.Value.GetValueOrDefault();
            double c = ConstantC.Value.GetValueOrDefault();
            //Cartesian Position
            double x = ConstantX.Value.GetValueOrDefault();
            double y = ConstantY.Value.GetValueOrDefault();
            double z = ConstantZ.Value.GetValueOrDefault();

            // These start as the box values and are passed unchanged to the controller when the
            // active user frame is not found.
            Vector3 user_pos = new Vector3(x, y, z);
            Vector3 user_ori = new Vector3((float)a, (float)b, (float)c);
            Matrix44 tcpPose = new Matrix44(new Vector3(x, y, z), new Vector3((float)a, (float)b, (float)c));
            IReadOnlyDictionary<string, UserFrame> baseFrames = robot.CYVIREL.GetUserFrames();
            string activeBase = robot.CYVIREL.ActiveUserFrame;
            // GetBasePose turns the user-frame pose into the base-frame pose the controller call
            // receives. An exception here goes to the outer catch.
            if (baseFrames.ContainsKey(activeBase))
            {
              baseFrames[activeBase].GetBasePose(tcpPose, out user_pos, out user_ori);
            }

            try
            {
              // The controller call has the same 2-second limit as the Cartesian conversion.
              TranslateKinematicResult result = await robot.CYVIREL.TranslateToJointAsync(user_pos, user_ori, TimeSpan.FromSeconds(2));

              if (result.Success)
              {
                // Only A1 to A6 are set from the result. E1 to E3 keep their current values.
                ConstantA1.Value = result.Joints[0];
                ConstantA2.Value = result.Joints[1];
                ConstantA3.Value = result.Joints[2];
                ConstantA4.Value = result.Joints[3];
                ConstantA5.Value = result.Joints[4];
                ConstantA6.Value = result.Joints[5];

                SignalBeginEdit();
                // Slots 0 to 5 are written in one edit, so the external-axis slots 6 to 8 in the
                // command stay unchanged.
                for (int i = 0; i < 6; i++)
                {
                  MyCommand.InitialValuesJoints[i] = (float)result.Joints[i];
                }
                SignalCaptionChanged();
                SignalEndEdit();
              }
              else
              {
                MessageDialog.ShowError(App.LoadString("CommandCtrl_CoordTransFailed", result.ErrorMessage));
                log.ErrorFormat("Could not translate position from joint to cart: {0}", result.ErrorMessage);
              }
            }
            catch (Exception e2)
            {
              MessageDialog.ShowError(App.LoadString("CommandCtrl_CoordTransFailed", e2.Message));
              log.ErrorFormat("Could not translate position from joint to cart: {0}", e2.Message);
            }

          }
          else
          {
            // Reached when any Cartesian box is empty. The outer catch shows it with the
            // ConvertJointError text.
            throw new Exception(App.LoadString("CommandCtrl_StoreData_ParseError"));
          }
        }
        catch (Exception ex)
        {
          // Shows errors from the missing-value check and from the user-frame conversion before
          // the controller call.
          MessageDialog.ShowError(App.LoadString("CommandCtrl_StoreData_ConvertJointError", ex.Message), App.LoadString("Error"));
        }
        // Clears the flag on every path that reaches this point, including both catches.
        IsBulkEditing = false;
      }
    }

    /// <summary>
    /// Fills a fixed position from the live robot state: all nine joints, and the Cartesian pose
    /// converted into the active user frame. Unlike TouchUpCommand, it reads robot.RobotState
    /// rather than Blackboard and checks neither the type nor the axis counts.
    /// </summary>
    private void ButtonTouchUp_Click(object sender, RoutedEventArgs e)
    {
      RobotMaster robot = KinematicsManager.Instance.Robot;
      if (MyCommand != null && robot != null)
      {
        // Set before the eighteen control assignments below so that each does not become its own
        // edit.
        IsBulkEditing = true;
        // The state is read once and used for both joints and pose, so the two describe the same
        // moment.
        RobotState state = robot.RobotState;
        ConstantA1.Value = state.axis[0];
        ConstantA2.Value = state.axis[1];
        ConstantA3.Value = state.axis[2];
        ConstantA4.Value = state.axis[3];
        ConstantA5.Value = state.axis[4];
        ConstantA6.Value = state.axis[5];
        ConstantE1.Value = state.axis[6];
        ConstantE2.Value = state.axis[7];
        ConstantE3.Value = state.axis[8];

        // The base-frame matrix is kept for the user-frame conversion below.
        Matrix44 tcpPose = state.mat;
        IReadOnlyDictionary<string, UserFrame> baseFrames = robot.CYVIREL.GetUserFrames();
        string activeBase = robot.CYVIREL.ActiveUserFrame;
        // These fallback values are the base-frame translation and ABC angles in degrees. They are
        // used when the active user frame is not found.
        Vector3 pos = state.mat.GetTranslation();
        Vector3 ori = new Vector3();
        state.mat.GetABCDeg(out ori.x, out ori.y, out ori.z);
        // When the frame exists, its user-frame pose replaces both fallback values.
        if (baseFrames.ContainsKey(activeBase))
        {
          baseFrames[activeBase].GetUserPose(tcpPose, out pos, out ori);
        }

        ConstantX.Value = pos.x;
        ConstantY.Value = pos.y;
        ConstantZ.Value = pos.z;
        ConstantA.Value = ori.x;
        ConstantB.Value = ori.y;
        ConstantC.Value = ori.z;

        SignalBeginEdit();
        // Copies as many slots as both arrays have, so neither array is indexed past its end.
        for (int i = 0; i < state.axis.Length && i < MyCommand.InitialValuesJoints.Length; i++)
        {
          MyCommand.InitialValuesJoints[i] = (float)state.axis[i];
        }
        MyCommand.InitialValuePos.x = pos.x;
        MyCommand.InitialValuePos.y = pos.y;
        MyCommand.InitialValuePos.z = pos.z;
        MyCommand.InitialValueOri.x = ori.x;
        MyCommand.InitialValueOri.y = ori.y;
        MyCommand.InitialValueOri.z = ori.z;
        // Cleared before the caption refresh and end of edit, so later user input goes back
        // through the per-field handlers.
        IsBulkEditing = false;

        SignalCaptionChanged();
        SignalEndEdit();
      }
    }
    #endregion
    #region Persitence
    /// <summary>
    /// Stores the persistence flag for both check and uncheck.
    /// </summary>
    private void PersistenceCheckbox_CheckChanged(object sender, RoutedEventArgs e)
    {
      if (MyCommand != null)
      {
        SignalBeginEdit();
        // An indeterminate (null) check state is stored as not persistent.
        MyCommand.isPersistent = MyPersistenceCheckbox.IsChecked.GetValueOrDefault();
        SignalCaptionChanged();
        SignalEndEdit();
      }
    }
    #endregion

  }
}
