/*
 * Drives the move-to panel. It turns the entries of four tabs (absolute and relative joint moves,
 * absolute and relative Cartesian moves) into motion commands sent through the connected robot's
 * CYVIREL object, and it offers stop and reset actions. On load it subscribes to the KinematicsManager
 * singleton's connection and position-variable events and to each tab's visibility changes, and it
 * drops those subscriptions on unload. Init runs again on every connection change and sets default
 * speeds, limits and field contents, while UpdatePositionVariablesList keeps one shared name list
 * that feeds all four variable combo boxes. Each move handler takes its target either from the
 * typed fields or from a selected position variable, scales the view model's speeds and calls the
 * matching CYVIREL move.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using log4net;
using RobotControl.Hardware;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface.MoveTo
{
  /// <summary>
  /// Interaction logic for MoveToControl.xaml
  /// </summary>
  public partial class MoveToControl : UserControl
  {
    #region Properties

    //
    // Data Members
    //

    readonly ObservableCollection<String> m_positionVariables = new ObservableCollection<String>();
    /// <summary>
    /// Label of the placeholder entry kept at the head of the variable list; when a combo box shows
    /// it, no variable is chosen and the move handlers return without moving.
    /// </summary>
    private readonly string DefaultVariableString;

    #endregion

    //
    // Constructor

    public MoveToControl()
    {
      // The field is readonly, so the constructor is the only place it can be set; the text comes
      // from the application's string resources through App.LoadString.
      if (DefaultVariableString == null)
      {
        DefaultVariableString = App.LoadString("MoveToControl_defaultVariableString");
      }

      InitializeComponent();

      // All four combo boxes share one collection, so a single rebuild in
      // UpdatePositionVariablesList refreshes every tab at once.
      MoveToVariableJoint.ItemsSource = m_positionVariables;
      MoveToVariableJointRelative.ItemsSource = m_positionVariables;
      MoveToVariableLinear.ItemsSource = m_positionVariables;
      MoveToVariableLinearRelative.ItemsSource = m_positionVariables;

      // Subscriptions are made in Loaded rather than here, so they exist only while the control is
      // in the visual tree; OnUnloaded removes the same set, so the KinematicsManager singleton
      // does not keep a reference to a discarded control.
      Loaded += OnLoaded;
      Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
      KinematicsManager.Instance.PositionVariableAdded += OnPositionVariableAdded;
      KinematicsManager.Instance.PositionVariableRemoved += OnPositionVariableRemoved;
      KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;

      spJoint.IsVisibleChanged += TabJoint_IsVisibleChanged;
      spJointRelative.IsVisibleChanged += TabJointRelative_IsVisibleChanged;
      spLinear.IsVisibleChanged += TabLinear_IsVisibleChanged;
      spLinearRelative.IsVisibleChanged += TabLinearRelative_IsVisibleChanged;
      // Init runs after the subscriptions, so fields, limits and the variable list reflect
      // whatever robot is present at load time.
      Init();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
      KinematicsManager.Instance.PositionVariableAdded -= OnPositionVariableAdded;
      KinematicsManager.Instance.PositionVariableRemoved -= OnPositionVariableRemoved;
      KinematicsManager.Instance.ConnectionChanged -= OnConnectionChanged;

      spJoint.IsVisibleChanged -= TabJoint_IsVisibleChanged;
      spJointRelative.IsVisibleChanged -= TabJointRelative_IsVisibleChanged;
      spLinear.IsVisibleChanged -= TabLinear_IsVisibleChanged;
      spLinearRelative.IsVisibleChanged -= TabLinearRelative_IsVisibleChanged;
    }

    /// <summary>
    /// Connecting or disconnecting changes which robot, limits and variables apply, so the whole
    /// panel is re-initialized rather than patched.
    /// </summary>
    private void OnConnectionChanged(bool isConnected)
    {
      Init();
    }

    //
    // Event Handlers

    void TabJoint_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      // Entering the absolute tab refills its fields with the robot's present joints, so Move To
      // without edits targets the current pose; the relative tabs below instead start at zero,
      // which is a move of nothing.
      if (IsVisible) jlJoints.SetToCurrent();
    }

    void TabJointRelative_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (IsVisible) jlRelativeJoints.SetToZero();
    }

    void TabLinear_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (IsVisible) clLinear.SetToCurrent();
    }

    void TabLinearRelative_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (IsVisible) clRelativeLinear.SetToZero();
    }

    //
    // Methods

    private void Init()
    {
      // When called off the UI thread, the method queues itself on the dispatcher and returns, so
      // the controls are only ever touched from the thread that owns them.
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke((Action)Init, System.Array.Empty<object>());
        return;
      }

      // The view model is the instance created by the XAML DataContext; the cast relies on that
      // DataContext staying in place.
      MoveToControl_ViewModel viewModel = (MoveToControl_ViewModel) DataContext;
      RobotMaster robot = KinematicsManager.Instance.Robot;
      if (robot != null)
      {
        // The Cartesian tabs are usable only when the robot's kinematics report Cartesian motion
        // support; with no robot, both stay disabled.
        TabLinear.IsEnabled = robot.KinematicInfo.IsCartesianMotionSupported;
        TabLinearRelative.IsEnabled = robot.KinematicInfo.IsCartesianMotionSupported;

        // Joint velocity and acceleration are fractions from 0 to 1 (the spin boxes' range), which
        // the move handlers multiply by 100; Cartesian velocity is an absolute value that defaults
        // to half the robot's maximum, so a maximum of 250 gives 125.
        viewModel.VelocityJoint = 0.5;
        viewModel.VelocityCart = robot.KinematicInfo.VelocityMaxCart / 2.0;
        viewModel.Acceleration = 0.4;

        // The Cartesian velocity spin boxes are capped at the robot's maximum; with no robot, the
        // cap of 0 pins them at zero.
        nbVelocityLinear.Maximum = robot.KinematicInfo.VelocityMaxCart;
        nbVelocityRelativeLinear.Maximum = robot.KinematicInfo.VelocityMaxCart;

        // Set the fields based on where the robot currently is
        jlJoints.SetToCurrent();
        jlRelativeJoints.SetToZero();

        clLinear.SetToCurrent();
        clRelativeLinear.SetToZero();

        UpdatePositionVariablesList();
      }
      else
      {
        TabLinear.IsEnabled = false;
        TabLinearRelative.IsEnabled = false;

        viewModel.VelocityJoint = 0.5;
        viewModel.VelocityCart = 0;
        viewModel.Acceleration = 0.4;

        nbVelocityLinear.Maximum = 0;
        nbVelocityRelativeLinear.Maximum = 0;

        // Reset the fields
        jlJoints.SetToZero();
        jlRelativeJoints.SetToZero();

        clLinear.SetToZero();
        clRelativeLinear.SetToZero();

        // With no robot CYVIREL, the rebuilt list holds only the placeholder.
        UpdatePositionVariablesList();
      }
    }

    /// <summary>
    /// Computes whether commands can be issued (robot connected and its CYVIREL connection active) and
    /// publishes the result to the view model's HasControl.
    /// </summary>
    private void UpdateEnabledButtons()
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke((Action)UpdateEnabledButtons, System.Array.Empty<object>());
        return;
      }

      RobotMaster robot = KinematicsManager.Instance.Robot;
      // The null-conditional compare yields false when there is no robot, and the && means CYVIREL is
      // read only after the robot is known to be connected.
      bool hasControl = robot?.IsConnected == true && robot.CYVIREL.IsConnectionActive;

      ((MoveToControl_ViewModel)DataContext).HasControl = hasControl;
    }

    //
    // UI Event Handlers

    // Reset Buttons

    private void ResetJoint_Click(object sender, RoutedEventArgs e)
    {
      // Reset restores an absolute target to the current position and a relative offset to zero,
      // matching what each tab shows when it becomes visible.
      jlJoints.SetToCurrent();
    }

    private void ResetRelativeJoint_Click(object sender, RoutedEventArgs e)
    {
      jlRelativeJoints.SetToZero();
    }

    private void ResetLinear_Click(object sender, RoutedEventArgs e)
    {
      // The absolute Cartesian reset uses SetToCurrentUserFrame, whereas tab activation and Init
      // use SetToCurrent.
      clLinear.SetToCurrentUserFrame();
    }

    private void ResetRelativeLinear_Click(object sender, RoutedEventArgs e)
    {
      clRelativeLinear.SetToZero();
    }

    // Move Buttons

    private void bMoveToJoint_Click(object sender, RoutedEventArgs e)
    {
      RobotMaster robot = KinematicsManager.Instance.Robot;
      // Moves are sent only to a connected robot; with none, the click does nothing.
      if (robot?.IsConnected == true )
      {
        // Any exception from reading the variable or sending the command is logged here, so a
        // failed move never escapes the click handler.
        try
        {
          double[] robotJoints;
          double[] externalJoints;
          if (JointMoveToVariable.IsChecked == true)
          {
            string variableName = MoveToVariableJoint.SelectedItem as string;
            // variableName null, empty, or the default entry
            if (string.IsNullOrEmpty(variableName) == false && variableName != DefaultVariableString)
            {
              PositionVariable posVar = robot?.CYVIREL.Variables.GetPositionVariable(variableName);

              // The arrays are sized from the joint list control, and the stored joint array is
              // split: entries 0 to 5 go to the robot joints and entries from 6 on go to the
              // external axes. A variable with 9 joints fills 6 robot and 3 external values; one
              // with 6 leaves every external value at 0.
              robotJoints = new double[jlJoints.RobotJoints.Length];
              externalJoints = new double[jlJoints.ExternalJoints.Length];
              for (int i = 0; i < robotJoints.Length && i < posVar.joints.Length; ++i)
              {
                robotJoints[i] = posVar.joints[i];
              }
              for (int i = 0; i < externalJoints.Length && (i + 6) < posVar.joints.Length; ++i)
              {
                externalJoints[i] = posVar.joints[i + 6];
              }
            }
            else
            {
              return; // Nothing to do
            }
          }
          else
          {
            robotJoints = jlJoints.RobotJoints;
            externalJoints = jlJoints.ExternalJoints;
          }

          MoveToControl_ViewModel viewModel = (MoveToControl_ViewModel) DataContext;
          // VelocityJoint 0.5 and Acceleration 0.4 become 50 and 40; Math.Max turns any negative
          // value into 0.
          double velocity = Math.Max(0.0, 100 * viewModel.VelocityJoint);
          double acceleration = Math.Max(0.0, 100 * viewModel.Acceleration);

          // MoveToJoint reads six robot joints and three external joints by index, so both arrays
          // must hold at least that many entries; a shorter array throws, and the catch logs it.
          robot.CYVIREL.MoveToJoint(
              robotJoints[0],
              robotJoints[1],
              robotJoints[2],
              robotJoints[3],
              robotJoints[4],
              robotJoints[5],
              externalJoints[0],
              externalJoints[1],
              externalJoints[2],
              velocity,
              acceleration);
        }
        catch (Exception ex)
        {
          log.ErrorFormat("Could not move to joint: {0}", ex.Message);
        }
      }
    }

    private void bMoveToRelativeJoint_Click(object sender, RoutedEventArgs e)
    {
      RobotMaster robot = KinematicsManager.Instance.Robot;
      if (robot?.IsConnected == true)
      {
        try
        {
        double[] robotJoints;
        double[] externalJoints;
        // Builds the target the same way as the absolute joint move, but the values go to
        // MoveToJointRelative as offsets from the present pose.
        if (JointRelativeMoveToVariable.IsChecked == true)
        {
          string variableName = MoveToVariableJointRelative.SelectedItem as string;
          // variableName null, empty, or the default entry
          if (string.IsNullOrEmpty(variableName) == false && variableName != DefaultVariableString)
          {
            PositionVariable posVar = robot?.CYVIREL.Variables.GetPositionVariable(variableName);

            robotJoints = new double[jlJoints.RobotJoints.Length];
            externalJoints = new double[jlJoints.ExternalJoints.Length];
            for (int i = 0; i < robotJoints.Length && i < posVar.joints.Length; ++i)
            {
              robotJoints[i] = posVar.joints[i];
            }
            for (int i = 0; i < externalJoints.Length && (i + 6) < posVar.joints.Length; ++i)
            {
              externalJoints[i] = posVar.joints[i + 6];
            }
          }
          else
          {
            return; // Nothing to do
          }
        }
        else
        {
          robotJoints = jlRelativeJoints.RobotJoints;
          externalJoints = jlRelativeJoints.ExternalJoints;
        }

        MoveToControl_ViewModel viewModel = (MoveToControl_ViewModel)DataContext;
        double velocity = Math.Max(0.0, 100 * viewModel.VelocityJoint);
        double acceleration = Math.Max(0.0, 100 * viewModel.Acceleration);

        robot.CYVIREL.MoveToJointRelative(
            robotJoints[0],
            robotJoints[1],
            robotJoints[2],
            robotJoints[3],
            robotJoints[4],
            robotJoints[5],
            externalJoints[0],
            externalJoints[1],
            externalJoints[2],
            velocity, 
            acceleration);
        }
        catch (Exception ex)
        {
          log.ErrorFormat("Could not move to relative joint: {0}", ex.Message);
        }
      }
    }

    private void bMoveToLinear_Click(object sender, RoutedEventArgs e)
    {
      RobotMaster robot = KinematicsManager.Instance.Robot;
      if (robot?.IsConnected == true)
      {
        try
        {
          // w, p and r receive the A, B and C orientation values of the target.
          double x, y, z, w, p, r;
          double[] externalJoints;
          if (LinearMoveToVariable.IsChecked == true)
          {
            string variableName = MoveToVariableLinear.SelectedItem as string;
            // variableName null, empty, or the default entry
            if (string.IsNullOrEmpty(variableName) == false && variableName != DefaultVariableString)
            {
              // From a variable, the Cartesian pose comes from its X, Y, Z, A, B and C fields,
              // while the external axes still come from joint entries 6 onward.
              PositionVariable posVar = robot.CYVIREL.Variables.GetPositionVariable(variableName);

              externalJoints = new double[jlJoints.ExternalJoints.Length];

              x = posVar.X;
              y = posVar.Y;
              z = posVar.Z;
              w = posVar.A;
              p = posVar.B;
              r = posVar.C;

              for (int i = 0; i < externalJoints.Length && (i + 6) < posVar.joints.Length; ++i)
              {
                externalJoints[i] = posVar.joints[i + 6];
              }
            }
            else
            {
              return; // Nothing to do
            }
          }
          else
          {
            x = clLinear.X;
            y = clLinear.Y;
            z = clLinear.Z;
            w = clLinear.A;
            p = clLinear.B;
            r = clLinear.C;

            externalJoints = clLinear.ExternalJoints;
          }

          MoveToControl_ViewModel viewModel = (MoveToControl_ViewModel)DataContext;
          // Cartesian velocity is passed unscaled, unlike joint velocity, while acceleration is
          // still the 0 to 1 fraction times 100.
          double velocity = Math.Max(0.0, viewModel.VelocityCart);
          double acceleration = Math.Max(0.0, 100 * viewModel.Acceleration);
          // The target is expressed in the CYVIREL's active user frame, read at the moment of the
          // click.
          string userFrame = robot.CYVIREL.ActiveUserFrame;

          robot.CYVIREL.MoveToCart(
              x,
              y,
              z,
              w,
              p,
              r,
              externalJoints[0],
              externalJoints[1],
              externalJoints[2],
              velocity,
              userFrame,
              acceleration);
        }
        catch (Exception ex)
        {
          log.ErrorFormat("Could not move to cartesian position: {0}", ex.Message);
        }
      }
    }

    private void bMoveToRelativeLinear_Click(object sender, RoutedEventArgs e)
    {
      RobotMaster robot = KinematicsManager.Instance.Robot;
      if (robot?.IsConnected == true)
      {
        try
        {
        double x, y, z, w, p, r;
        double[] externalJoints;
        if (LinearRelativeMoveToVariable.IsChecked == true)
        {
          string variableName = MoveToVariableLinearRelative.SelectedItem as string;
          // variableName null, empty, or the default entry
          if (string.IsNullOrEmpty(variableName) == false && variableName != DefaultVariableString)
          {
            PositionVariable posVar = robot.CYVIREL.Variables.GetPositionVariable(variableName);

            externalJoints = new double[jlJoints.ExternalJoints.Length];

            x = posVar.X;
            y = posVar.Y;
            z = posVar.Z;
            w = posVar.A;
            p = posVar.B;
            r = posVar.C;

            for (int i = 0; i < externalJoints.Length && (i + 6) < posVar.joints.Length; ++i)
            {
              externalJoints[i] = posVar.joints[i + 6];
            }
          }
          else
          {
            return; // Nothing to do
          }
        }
        else
        {
          x = clRelativeLinear.X;
          y = clRelativeLinear.Y;
          z = clRelativeLinear.Z;
          w = clRelativeLinear.A;
          p = clRelativeLinear.B;
          r = clRelativeLinear.C;

          externalJoints = clRelativeLinear.ExternalJoints;
        }

        MoveToControl_ViewModel viewModel = (MoveToControl_ViewModel)DataContext;
        double velocity = Math.Max(0.0, viewModel.VelocityCart);
        double acceleration = Math.Max(0.0, 100 * viewModel.Acceleration);
        string userFrame = robot.CYVIREL.ActiveUserFrame;
        // The inputs match the absolute Cartesian move; the command differs, sending the six
        // values to MoveToRelativeCart.
        robot.CYVIREL.MoveToRelativeCart(
            x,
            y,
            z,
            w,
            p,
            r,
            externalJoints[0],
            externalJoints[1],
            externalJoints[2],
            velocity,
            userFrame,
            acceleration);
        }
        catch (Exception ex)
        {
          log.ErrorFormat("Could not move to relative cartesian position: {0}", ex.Message);
        }
      }
    }

    private void ButtonStop_Click(object sender, RoutedEventArgs e)
    {
      RobotMaster robot = KinematicsManager.Instance.Robot;
      if (robot?.IsConnected == true )
      {
        // All four tabs share this Stop handler, and it sends the stop only while the robot is
        // connected.
        robot.CYVIREL.MoveToStop();
      }
    }

    /// <summary>
    /// Both variable events just trigger a full rebuild of the name list; their arguments are not
    /// used.
    /// </summary>
    void OnPositionVariableAdded(String variableName, PositionVariable posVar)
    {
      UpdatePositionVariablesList();
    }

    void OnPositionVariableRemoved(String variableName)
    {
      UpdatePositionVariablesList();
    }

    void UpdatePositionVariablesList()
    {
      // Re-posts itself to the dispatcher when raised from another thread, as Init does, because
      // it changes the collection bound to the combo boxes.
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke((Action) UpdatePositionVariablesList, System.Array.Empty<object>());
        return;
      }

      // The placeholder always comes first, so the list is never empty, even without a robot.
      var newList = new List<string> { DefaultVariableString };

      if (KinematicsManager.Instance.Robot?.CYVIREL != null)
      {
        newList.AddRange(KinematicsManager.Instance.Robot.CYVIREL.Variables.PositionVariableNames);
      }

      // Compare the old list to the new
      bool changed = newList.Count != m_positionVariables.Count;
      // The loop runs only when the counts match, so indexing the old list stays in range, and it
      // stops at the first difference. For example, old [placeholder, P1, P2] and new
      // [placeholder, P1, P3] differ at index 2. Rebuilding only on a change leaves the combo
      // boxes' selections untouched when the names are the same.
      for (var i = 0; i < newList.Count && !changed; ++i)
      {
        if (newList[i] != m_positionVariables[i])
        {
          changed = true;
        }
      }

      // If they differ, 
      if (changed)
      {
        // Save the selected values
        string selectedJoint = DefaultVariableString;
        string selectedJointRelative = DefaultVariableString;
        string selectedLinear = DefaultVariableString;
        string selectedLinearRelative = DefaultVariableString;

        // Selections are captured before Clear, because removing the items from the shared
        // collection also drops each combo box's selected item.
        if (MoveToVariableJoint.SelectedItem != null)
          selectedJoint = MoveToVariableJoint.SelectedItem as string;

        if (MoveToVariableJointRelative.SelectedItem != null)
          selectedJointRelative = MoveToVariableJointRelative.SelectedItem as string;

        if (MoveToVariableLinear.SelectedItem != null)
          selectedLinear = MoveToVariableLinear.SelectedItem as string;

        if (MoveToVariableLinearRelative.SelectedItem != null)
          selectedLinearRelative = MoveToVariableLinearRelative.SelectedItem as string;

        // Apply the changes
        m_positionVariables.Clear();
        for (var i = 0; i < newList.Count; ++i)
        {
          m_positionVariables.Add(newList[i]);
        }

        // Reset selection
        MoveToVariableJoint.SelectedValue = selectedJoint;
        // Each combo box is given back its previous name, so a selection survives the rebuild as
        // long as that variable still exists.
        MoveToVariableJointRelative.SelectedValue = selectedJointRelative;
        MoveToVariableLinear.SelectedValue = selectedLinear;
        MoveToVariableLinearRelative.SelectedValue = selectedLinearRelative;
      }
    }

    #region Joint OnChecked
    /// <summary>
    /// Choosing Values enables the typed-in fields, and choosing Variable disables them; the move
    /// handlers decide by the radio button state, not by the list's IsEnabled.
    /// </summary>
    private void JointMoveToValues_Checked(object sender, RoutedEventArgs e)
    {
      // Make sure this isn't called before InitializeComponent is called
      if (IsInitialized)
      {
        // Make the joint list active
        jlJoints.IsEnabled = true;
      }
    }
    
    private void JointMoveToVariable_Checked(object sender, RoutedEventArgs e)
    {
      // Make sure this isn't called before InitializeComponent is called
      if (IsInitialized)
      {
        // Make the joint list inactive
        jlJoints.IsEnabled = false;
      }
    }

    private void JointRelativeMoveToValues_Checked(object sender, RoutedEventArgs e)
    {
      // Make sure this isn't called before InitializeComponent is called
      if (IsInitialized)
      {
        // Make the relative joint list active
        jlRelativeJoints.IsEnabled = true;
      }
    }

    private void JointRelativeMoveToVariable_Checked(object sender, RoutedEventArgs e)
    {
      // Make sure this isn't called before InitializeComponent is called
      if (IsInitialized)
      {
        // Make the relative joint list inactive
        jlRelativeJoints.IsEnabled = false;
      }
    }
    #endregion

    #region Cartesian OnChecked

    /// <summary>
    /// Follows the same pattern as the joint tabs, applied to the two Cartesian lists.
    /// </summary>
    private void LinearMoveToValues_Checked(object sender, RoutedEventArgs e)
    {
      // Make sure this isn't called before InitializeComponent is called
      if (IsInitialized)
      {
        // Make the linear list active
        clLinear.IsEnabled = true;
      }
    }

    private void LinearMoveToVariable_Checked(object sender, RoutedEventArgs e)
    {
      // Make sure this isn't called before InitializeComponent is called
      if (IsInitialized)
      {
        // Make the linear list inactive
        clLinear.IsEnabled = false;
      }
    }

    private void LinearRelativeMoveToValues_Checked(object sender, RoutedEventArgs e)
    {
      // Make sure this isn't called before InitializeComponent is called
      if (IsInitialized)
      {
        // Make the relative linear list active
        clRelativeLinear.IsEnabled = true;
      }
    }

    private void LinearRelativeMoveToVariable_Checked(object sender, RoutedEventArgs e)
    {
      // Make sure this isn't called before InitializeComponent is called
      if (IsInitialized)
      {
        // Make the relative linear list inactive
        clRelativeLinear.IsEnabled = false;
      }
    }
    #endregion

    /// <summary>
    /// Logger named after this class, used by the catch blocks of the move handlers.
    /// </summary>
    private static  readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
  }
}
