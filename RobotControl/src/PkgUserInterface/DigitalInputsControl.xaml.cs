/*
 * Three WPF user controls show the current robot's digital inputs, digital outputs and global
 * signals as checkboxes built from the signal names of KinematicsManager.Instance.Robot. Each
 * control rebuilds its boxes in InvokeUpdateConfiguration when it loads or when a configuration
 * event fires. A periodic timer, started on Loaded and stopped on Unloaded, then pulls each
 * signal's state into the boxes. Ticks and events are passed to the UI thread through the
 * Dispatcher before any control is touched. Ticking a box writes the new state to the robot using
 * the box's Tag, which holds the signal index; refreshes unhook the handlers first so a pulled
 * value is never written back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RobotControl.Kinematic;
using Multimedia;

namespace RobotControl.PkgUserInterface
{
  /// <summary>
  /// Interaction logic for DigitalInputsControl.xaml
  /// </summary>
  public partial class DigitalInputsControl : UserControl
  {
    /// <summary>
    /// Boxes in display order, kept parallel to MyCaptions; each box's Tag holds its channel number
    /// as an int, which the Checked, Unchecked and refresh code casts back.
    /// </summary>
    private readonly List<CheckBox> MyCheckBoxes = new List<CheckBox>();
    private readonly List<TextBlock> MyCaptions = new List<TextBlock>();
    private int m_FirstChannel = 0;
    private string m_Caption = "External inputs";
    /// <summary>
    /// Exclusive upper bound of the channel range; the constructor always overwrites this start
    /// value with firstChannel + channelCount.
    /// </summary>
    private int m_LastChannel = 10 - 1;
    /// <summary>
    /// Periodic timer whose Tick drives UpdateStates every 200 ms; it runs only between Loaded and
    /// Unloaded.
    /// </summary>
    private readonly Timer RefreshTimer;

    /// <summary>
    /// First channel index shown; a change takes effect only at the next InvokeUpdateConfiguration,
    /// since the setter rebuilds nothing.
    /// </summary>
    public int FirstChannel
    {
      get { return (m_FirstChannel); }
      set
      {
        if (m_FirstChannel != value)
        {
          m_FirstChannel = value;
        }
      }
    }

    public int LastChannel
    {
      get { return (m_LastChannel); }
      set
      {
        if (m_LastChannel != value)
        {
          m_LastChannel = value;
        }
      }
    }

    /// <summary>
    /// Setting a different caption also writes it straight to the GroupBox header, so it must not
    /// run before InitializeComponent has created GroupBox.
    /// </summary>
    public string Caption
    {
      get { return (m_Caption); }
      set
      {
        if (m_Caption != value)
        {
          m_Caption = value;
          GroupBox.Header = value;
        }
      }
    }

    /// <summary>
    /// channelCount is a count, not an end index: firstChannel 4 with channelCount 8 shows channels
    /// 4 to 11, labelled DIn5 to DIn12; a count of 0 leaves the control collapsed once it is
    /// configured.
    /// </summary>
    public DigitalInputsControl(string caption = "", int firstChannel = 0, int channelCount = 0)
    {
      InitializeComponent();
      FirstChannel = firstChannel;
      LastChannel = firstChannel + channelCount;
      // Runs after InitializeComponent because the setter writes to GroupBox; an empty caption
      // differs from the "External inputs" start value and so clears the header.
      Caption = caption;
      // Any of these events rebuilds the boxes; they may be raised off the UI thread, which
      // UpdateConfiguration handles.
      KinematicsManager.Instance.DigitalIOConfigChanged          += UpdateConfiguration;
      KinematicsManager.Instance.RobotListChanged                += UpdateConfiguration;
      KinematicsManager.Instance.ConnectionChanged               += UpdateConfiguration;
      Unloaded                                                   += OnUnloaded;
      Loaded                                                     += OnLoaded;

      RefreshTimer = new Timer();
      RefreshTimer.Mode = TimerMode.Periodic;
      RefreshTimer.Period = 200;
      RefreshTimer.Resolution = 50;
      RefreshTimer.Tick += RefreshTimer_Tick;
    }

    /// <summary>
    /// The tick may arrive on a thread other than the UI thread; UpdateStates forwards it to the
    /// dispatcher.
    /// </summary>
    private void RefreshTimer_Tick(object sender, EventArgs e)
    {
      UpdateStates();
    }

    /// <summary>
    /// The user cleared a box, so the channel from Tag is set to false on the current robot;
    /// nothing is sent when no robot is selected.
    /// </summary>
    private void OnSignalUnchecked(object sender, RoutedEventArgs e)
    {
      var myControl = (sender as CheckBox);
      var signalIndex = (int)myControl.Tag;
      KinematicsManager.Instance.Robot?.SetDigitalInputState(signalIndex, false);
    }

    private void OnSignalChecked(object sender, RoutedEventArgs e)
    {
      var myControl = (sender as CheckBox);
      var signalIndex = (int)myControl.Tag;
      KinematicsManager.Instance.Robot?.SetDigitalInputState(signalIndex, true);
    }

    /// <summary>
    /// Reapplies the header, builds the boxes for the current robot, then starts polling, so
    /// refreshes work on a filled box list.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
      KinematicsManager.Instance.DigitalIOConfigChanged          -= UpdateConfiguration;
      KinematicsManager.Instance.RobotListChanged                -= UpdateConfiguration;
      KinematicsManager.Instance.ConnectionChanged               -= UpdateConfiguration;
      KinematicsManager.Instance.DigitalIOConfigChanged          += UpdateConfiguration;
      KinematicsManager.Instance.RobotListChanged                += UpdateConfiguration;
      KinematicsManager.Instance.ConnectionChanged               += UpdateConfiguration;
      GroupBox.Header = m_Caption;
      UpdateConfiguration();
      RefreshTimer.Start();
    }

    /// <summary>
    /// Stops polling; a later Loaded rebuilds the boxes and restarts the timer.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
      RefreshTimer.Stop();
      KinematicsManager.Instance.DigitalIOConfigChanged          -= UpdateConfiguration;
      KinematicsManager.Instance.RobotListChanged                -= UpdateConfiguration;
      KinematicsManager.Instance.ConnectionChanged               -= UpdateConfiguration;
    }

    /// <summary>
    /// Rebuilds the grid from scratch: old boxes are unhooked and dropped, one box is created per
    /// channel in [FirstChannel, LastChannel), and the boxes are laid out in one or two columns.
    /// Must run on the UI thread.
    /// </summary>
    private void InvokeUpdateConfiguration()
    {
      for (int i = 0; i < MyCheckBoxes.Count; i++)
      {
        MyCheckBoxes[i].Checked -= OnSignalChecked;
        MyCheckBoxes[i].Unchecked -= OnSignalUnchecked;
      }
      // Clearing Children also removes the Separator declared in XAML; it is added back only in
      // the two-column layout.
      MyPanel.Children.Clear();
      MyPanel.RowDefinitions.Clear();
      MyCheckBoxes.Clear();
      MyCaptions.Clear();
      var myRobot = KinematicsManager.Instance.Robot;
      // Without a robot the control hides and keeps no boxes, so the refresh loop has nothing to
      // update.
      if (myRobot == null)
      {
        Visibility = Visibility.Collapsed;
        return;
      }
      for (int channel = FirstChannel; channel < LastChannel; channel++)
      {
        // A null name still gets a box, labelled only with its number.
        string label = myRobot.GetDigitalInputName(channel, true);
        if (label == null)
        {
          label = "";
        }

        CheckBox checkBox = new CheckBox();
        TextBlock textBlock = new TextBlock();
        // Example: channel 2 named "Clamp" becomes "Clamp (DIn3)"; numbering is 1-based and does
        // not depend on culture.
        label = label + " (DIn" + (channel + 1).ToString(CultureInfo.InvariantCulture) + ")";
        textBlock.Text = label;
        checkBox.Content = textBlock;
        checkBox.Margin = new Thickness(0);
        checkBox.Tag = channel;
        checkBox.Checked += OnSignalChecked;
        checkBox.Unchecked += OnSignalUnchecked;
        checkBox.Margin = new Thickness(4, 8, 4, 8);

        // Inputs are writable only on a connected robot in simulation; otherwise the box only
        // mirrors the polled state.
        checkBox.IsEnabled = myRobot.IsConnected && ConnectionSingleton.Instance.IsSimulation;

        MyCaptions.Add(textBlock);
        MyCheckBoxes.Add(checkBox);
      }
      if (MyCheckBoxes.Count == 0)
      {
        Visibility = Visibility.Collapsed;
      }
      else
      {
        Visibility = Visibility.Visible;
        // More than three boxes switch to two columns, filled row by row.
        if (MyCheckBoxes.Count > 3)
        {
          // Rounded up: 5 boxes give 3 rows, 4 give 2.
          int rowCount = (MyCheckBoxes.Count + 1) / 2;
          for (int i = 0; i < rowCount; i++)
          {
            RowDefinition row = new RowDefinition();
            row.Height = GridLength.Auto;
            MyPanel.RowDefinitions.Add(row);
          }

          // Add separator
          if (MyCheckBoxes.Count > 1)
          {
            // The separator sits in grid column 1, between the two box columns, and spans every
            // row.
            MyPanel.Children.Add(Separator);
            Grid.SetColumn(Separator, 1);
            Grid.SetRow(Separator, 0);
            Grid.SetRowSpan(Separator, rowCount);
          }

          for (int i = 0; i < MyCheckBoxes.Count; i++)
          {
            // Box 3 of 5 goes to row 1 with column index 1, which maps to grid column 2 on the far
            // side of the separator.
            int row = i / 2;
            int column = i % 2;


            MyPanel.Children.Add(MyCheckBoxes[i]);
            Grid.SetRow(MyCheckBoxes[i], row);
            Grid.SetColumn(MyCheckBoxes[i], column * 2);

          }
        }
        else
        {
          // Up to three boxes: one Auto row each, all in grid column 0.
          for (int i = 0; i < MyCheckBoxes.Count; i++)
          {
            RowDefinition row = new RowDefinition();
            row.Height = GridLength.Auto;
            MyPanel.RowDefinitions.Add(row);
          }
          for (int i = 0; i < MyCheckBoxes.Count; i++)
          {
            int row = i;
            int column = 0;

            MyPanel.Children.Add(MyCheckBoxes[i]);
            Grid.SetRow(MyCheckBoxes[i], row);
            Grid.SetColumn(MyCheckBoxes[i], column * 2);
          }
        }
      }
    }

    private void UpdateConfiguration(bool isConnected) => UpdateConfiguration();

    /// <summary>
    /// Entry point for events and Loaded: runs the rebuild directly on the UI thread; from any
    /// other thread it queues the rebuild with BeginInvoke and returns before it has run.
    /// </summary>
    private void UpdateConfiguration()
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke(new Action(InvokeUpdateConfiguration));
        return;
      }
      InvokeUpdateConfiguration();
    }

    /// <summary>
    /// Pulls each box's input state from the robot; does nothing when no robot is selected, leaving
    /// the boxes as they were.
    /// </summary>
    private void InvokeUpdateStates()
    {
      var myRobot = KinematicsManager.Instance.Robot;
      if (myRobot == null) return;
      for (int i=0; i<MyCheckBoxes.Count; i++)
      {
        var signalIndex = (int)MyCheckBoxes[i].Tag;
        var myValue = myRobot.GetDigitalInputState(signalIndex);
        // IsChecked is a nullable bool, so an indeterminate box also counts as different and gets
        // set.
        if (MyCheckBoxes[i].IsChecked != myValue)
        {
          // Handlers are detached around the assignment so that a polled change is not sent back
          // to the robot as if the user had clicked.
          MyCheckBoxes[i].Checked -= OnSignalChecked;
          MyCheckBoxes[i].Unchecked -= OnSignalUnchecked;

          MyCheckBoxes[i].IsChecked = myValue;

          MyCheckBoxes[i].Checked += OnSignalChecked;
          MyCheckBoxes[i].Unchecked += OnSignalUnchecked;
        }

      }
    }

    /// <summary>
    /// Called from the timer; queues the refresh on the dispatcher when off the UI thread.
    /// </summary>
    private void UpdateStates()
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke(new Action(InvokeUpdateStates));
        return;
      }
      InvokeUpdateStates();
    }

  }

  public partial class DigitalOutputsControl : UserControl
  {
    /// <summary>
    /// Same roles as in DigitalInputsControl; the Tag of each box holds its output channel.
    /// </summary>
    private readonly List<CheckBox> MyCheckBoxes = new List<CheckBox>();
    private readonly List<TextBlock> MyCaptions = new List<TextBlock>();
    private int m_FirstChannel = 0;
    private string m_Caption = "External outputs";
    private int m_LastChannel = 10 - 1;
    private readonly Timer RefreshTimer;

    public int FirstChannel
    {
      get { return (m_FirstChannel); }
      set
      {
        if (m_FirstChannel != value)
        {
          m_FirstChannel = value;
        }
      }
    }

    public int LastChannel
    {
      get { return (m_LastChannel); }
      set
      {
        if (m_LastChannel != value)
        {
          m_LastChannel = value;
        }
      }
    }

    public string Caption
    {
      get { return (m_Caption); }
      set
      {
        if (m_Caption != value)
        {
          m_Caption = value;
          GroupBox.Header = value;
        }
      }
    }

    public DigitalOutputsControl(string caption = "", int firstChannel = 0, int channelCount = 0)
    {
      InitializeComponent();
      FirstChannel = firstChannel;
      LastChannel = firstChannel + channelCount;
      Caption = caption;
      KinematicsManager.Instance.DigitalIOConfigChanged += UpdateConfiguration;
      KinematicsManager.Instance.RobotListChanged       += UpdateConfiguration;
      // Unlike the inputs control, a change in run state also rebuilds the boxes, which re-reads
      // IsConnected for their enabled state.
      KinematicsManager.Instance.RunStateChanged        += UpdateConfiguration;
      KinematicsManager.Instance.ConnectionChanged      += UpdateConfiguration;
      Unloaded                            += OnUnloaded;
      Loaded                              += OnLoaded;

      RefreshTimer = new Timer();
      RefreshTimer.Mode = TimerMode.Periodic;
      RefreshTimer.Period = 200;
      RefreshTimer.Resolution = 50;
      RefreshTimer.Tick += RefreshTimer_Tick;
    }

    private void RefreshTimer_Tick(object sender, EventArgs e)
    {
      UpdateStates();
    }

    /// <summary>
    /// Set while an output write is in progress; any Checked or Unchecked raised during that time
    /// is ignored rather than written again.
    /// </summary>
    private bool m_bRecursed;
    /// <summary>
    /// The user cleared a box: writes false to the output channel in Tag, unless a write is already
    /// under way.
    /// </summary>
    private void OnSignalUnchecked(object sender, RoutedEventArgs e)
    {
      if (!m_bRecursed)
      {
        m_bRecursed = true;

        var myControl = (sender as CheckBox);
        var signalIndex = (int)myControl.Tag;
        KinematicsManager.Instance.Robot?.SetDigitalOutputState(signalIndex, false);

        m_bRecursed = false;
      }
    }

    private void OnSignalChecked(object sender, RoutedEventArgs e)
    {
      if (!m_bRecursed)
      {
        m_bRecursed = true;

        var myControl = (sender as CheckBox);
        var signalIndex = (int)myControl.Tag;
        KinematicsManager.Instance.Robot?.SetDigitalOutputState(signalIndex, true);

        m_bRecursed = false;
      }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
      KinematicsManager.Instance.DigitalIOConfigChanged -= UpdateConfiguration;
      KinematicsManager.Instance.RobotListChanged       -= UpdateConfiguration;
      KinematicsManager.Instance.RunStateChanged        -= UpdateConfiguration;
      KinematicsManager.Instance.ConnectionChanged      -= UpdateConfiguration;
      KinematicsManager.Instance.DigitalIOConfigChanged += UpdateConfiguration;
      KinematicsManager.Instance.RobotListChanged       += UpdateConfiguration;
      KinematicsManager.Instance.RunStateChanged        += UpdateConfiguration;
      KinematicsManager.Instance.ConnectionChanged      += UpdateConfiguration;
      GroupBox.Header = m_Caption;
      UpdateConfiguration();
      RefreshTimer.Start();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
      RefreshTimer.Stop();
      KinematicsManager.Instance.DigitalIOConfigChanged -= UpdateConfiguration;
      KinematicsManager.Instance.RobotListChanged       -= UpdateConfiguration;
      KinematicsManager.Instance.RunStateChanged        -= UpdateConfiguration;
      KinematicsManager.Instance.ConnectionChanged      -= UpdateConfiguration;
    }

    private void InvokeUpdateConfiguration()
    {
      for (int i = 0; i < MyCheckBoxes.Count; i++)
      {
        MyCheckBoxes[i].Checked -= OnSignalChecked;
        MyCheckBoxes[i].Unchecked -= OnSignalUnchecked;
      }
      MyPanel.Children.Clear();
      MyPanel.RowDefinitions.Clear();
      MyCheckBoxes.Clear();
      MyCaptions.Clear();
      var myRobot = KinematicsManager.Instance.Robot;
      if (myRobot == null)
      {
        Visibility = Visibility.Collapsed;
        return;
      }

      // Read once so every box in this rebuild gets the same enabled state; outputs are writable
      // whenever the robot is connected, whether simulated or not.
      bool bIsConnected = myRobot.IsConnected;
      for (int channel = FirstChannel; channel < LastChannel; channel++)
      {
        string label = myRobot.GetDigitalOutputName(channel, true);
        // A nameless channel is left out entirely when the range starts at 10 or 11; in any other
        // range it gets a box labelled only with its number.
        if (label == null)
        {
          if (FirstChannel == 10 || FirstChannel == 11)
          {
            continue;
          }
          else
          {
            label = "";
          }
        }

        CheckBox checkBox = new CheckBox();
        TextBlock textBlock = new TextBlock();
        // Example: channel 0 named "Lamp" gives "Lamp (DOut1)".
        label = label + " (DOut" + (channel + 1).ToString(CultureInfo.InvariantCulture) + ")";
        textBlock.Text = label;
        checkBox.Content = textBlock;
        checkBox.Margin = new Thickness(0);
        checkBox.Tag = channel;
        checkBox.Checked += OnSignalChecked;
        checkBox.Unchecked += OnSignalUnchecked;
        checkBox.Margin = new Thickness(4, 8, 4, 8);

        checkBox.IsEnabled = bIsConnected;

        MyCaptions.Add(textBlock);
        MyCheckBoxes.Add(checkBox);
      }
      if (MyCheckBoxes.Count == 0)
      {
        Visibility = Visibility.Collapsed;
      }
      else
      {
        Visibility = Visibility.Visible;
        // Same layout rule as for inputs: more than three boxes use two columns with the
        // separator, otherwise a single column.
        if (MyCheckBoxes.Count > 3)
        {
          int rowCount = (MyCheckBoxes.Count + 1) / 2;
          for (int i = 0; i < rowCount; i++)
          {
            RowDefinition row = new RowDefinition();
            row.Height = GridLength.Auto;
            MyPanel.RowDefinitions.Add(row);
          }

          // Add separator
          if (MyCheckBoxes.Count > 1)
          {
            MyPanel.Children.Add(Separator);
            Grid.SetColumn(Separator, 1);
            Grid.SetRow(Separator, 0);
            Grid.SetRowSpan(Separator, rowCount);
          }

          for (int i = 0; i < MyCheckBoxes.Count; i++)
          {
            int row = i / 2;
            int column = i % 2;

            MyPanel.Children.Add(MyCheckBoxes[i]);
            Grid.SetRow(MyCheckBoxes[i], row);
            Grid.SetColumn(MyCheckBoxes[i], column * 2);
          }
        }
        else
        {
          for (int i = 0; i < MyCheckBoxes.Count; i++)
          {
            RowDefinition row = new RowDefinition();
            row.Height = GridLength.Auto;
            MyPanel.RowDefinitions.Add(row);
          }
          for (int i = 0; i < MyCheckBoxes.Count; i++)
          {
            int row = i;
            int column = 0;

            MyPanel.Children.Add(MyCheckBoxes[i]);
            Grid.SetRow(MyCheckBoxes[i], row);
            Grid.SetColumn(MyCheckBoxes[i], column * 2);
          }
        }
      }
    }

    private void UpdateConfiguration(bool isConnected) => UpdateConfiguration();

    private void UpdateConfiguration()
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke(new Action(InvokeUpdateConfiguration));
        return;
      }
      InvokeUpdateConfiguration();
    }

    /// <summary>
    /// Pulls each output state; with no robot selected every box reads false and is unchecked.
    /// </summary>
    private void InvokeUpdateStates()
    {
      for (int i = 0; i < MyCheckBoxes.Count; i++)
      {
        var signalIndex = (int)MyCheckBoxes[i].Tag;
        bool myValue = KinematicsManager.Instance.Robot?.GetDigitalOutputState(signalIndex) ?? false;
        if (MyCheckBoxes[i].IsChecked != myValue)
        {
          // Detaching the handlers keeps the polled value from being written back; the m_bRecursed
          // guard alone would not stop this, since it is set only during a user write.
          MyCheckBoxes[i].Checked -= OnSignalChecked;
          MyCheckBoxes[i].Unchecked -= OnSignalUnchecked;

          MyCheckBoxes[i].IsChecked = myValue;

          MyCheckBoxes[i].Checked += OnSignalChecked;
          MyCheckBoxes[i].Unchecked += OnSignalUnchecked;

        }
      }
    }

    private void UpdateStates()
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke(new Action(InvokeUpdateStates));
        return;
      }
      InvokeUpdateStates();
    }
  }

  public partial class GlobalSignalsControl : UserControl
  {
    /// <summary>
    /// Boxes for named global signals only; the Tag of each holds the signal index i.
    /// </summary>
    private readonly List<CheckBox> MyCheckBoxes = new List<CheckBox>();
    private readonly List<TextBlock> MyCaptions = new List<TextBlock>();
    private readonly Timer RefreshTimer;

    /// <summary>
    /// Unlike the other controls, configuration changes are followed only on the robot selected
    /// when this constructor runs; with no robot at that point, the boxes are rebuilt only on
    /// Loaded.
    /// </summary>
    public GlobalSignalsControl()
    {
      InitializeComponent();
      var myRobot = KinematicsManager.Instance.Robot;
      if (myRobot != null)
      {
        myRobot.DigitalIOConfigChanged += UpdateConfiguration;
      }
      Unloaded += OnUnloaded;
      Loaded += OnLoaded;

      RefreshTimer = new Timer();
      RefreshTimer.Mode = TimerMode.Periodic;
      RefreshTimer.Period = 200;
      RefreshTimer.Resolution = 50;
      RefreshTimer.Tick += RefreshTimer_Tick;
    }

    private void RefreshTimer_Tick(object sender, EventArgs e)
    {
      UpdateSignals();
    }

    /// <summary>
    /// Writes false for the global signal in Tag; nothing is written when no robot is selected.
    /// </summary>
    private void OnSignalUnchecked(object sender, RoutedEventArgs e)
    {
      var myControl = (sender as CheckBox);
      var signalIndex = (int)myControl.Tag;
      KinematicsManager.Instance.Robot?.SetGlobalSignalState(signalIndex, false);
    }

    private void OnSignalChecked(object sender, RoutedEventArgs e)
    {
      var myControl = (sender as CheckBox);
      var signalIndex = (int)myControl.Tag;
      KinematicsManager.Instance.Robot?.SetGlobalSignalState(signalIndex, true);
    }

    /// <summary>
    /// No caption here, since the XAML has no GroupBox; builds the boxes, then starts polling.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
      UpdateConfiguration();
      RefreshTimer.Start();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
      RefreshTimer.Stop();
    }

    /// <summary>
    /// Scans every index below RobotMaster.GlobalSignalCountMax and creates a box only for signals
    /// with a non-empty name, so gaps in the numbering are skipped rather than shown blank.
    /// </summary>
    private void InvokeUpdateConfiguration()
    {
      for (int i = 0; i < MyCheckBoxes.Count; i++)
      {
        MyCheckBoxes[i].Checked -= OnSignalChecked;
        MyCheckBoxes[i].Unchecked -= OnSignalUnchecked;
      }
      MyPanel.Children.Clear();
      MyPanel.RowDefinitions.Clear();
      MyCheckBoxes.Clear();
      MyCaptions.Clear();
      var myRobot = KinematicsManager.Instance.Robot;
      if (myRobot != null)
      {
        bool bIsConnected = myRobot?.IsConnected ?? false;
        for (int i = 0; i < RobotMaster.GlobalSignalCountMax; i++)
        {
          if (!string.IsNullOrEmpty(myRobot.GetGlobalSignalName(i, false)))
          {
            CheckBox checkBox = new CheckBox();
            TextBlock textBlock = new TextBlock();
            string label = myRobot?.GetGlobalSignalName(i, false) ?? "";
            // Example: index 4 named "Ready" gives "Ready (GSig5)".
            label = label + " (GSig" + (i + 1).ToString(CultureInfo.InvariantCulture) + ")";
            textBlock.Text = label;
            checkBox.Content = textBlock;
            checkBox.Margin = new Thickness(0);
            checkBox.Tag = i;
            checkBox.Checked += OnSignalChecked;
            checkBox.Unchecked += OnSignalUnchecked;
            checkBox.Margin = new Thickness(4, 8, 4, 8);
            checkBox.IsEnabled = bIsConnected;

            MyCaptions.Add(textBlock);
            MyCheckBoxes.Add(checkBox);
          }
        }
      }
      // With no robot, or no named signals, the control collapses.
      if (MyCheckBoxes.Count == 0)
      {
        Visibility = Visibility.Collapsed;
      }
      else
      {
        Visibility = Visibility.Visible;
        // Same layout rule as the other controls: more than three boxes use two columns around the
        // separator.
        if (MyCheckBoxes.Count > 3)
        {
          int rowCount = (MyCheckBoxes.Count + 1) / 2;
          for (int i = 0; i < rowCount; i++)
          {
            RowDefinition row = new RowDefinition();
            row.Height = GridLength.Auto;
            MyPanel.RowDefinitions.Add(row);
          }

          // Add separator
          if (MyCheckBoxes.Count > 1)
          {
            MyPanel.Children.Add(Separator);
            Grid.SetColumn(Separator, 1);
            Grid.SetRow(Separator, 0);
            Grid.SetRowSpan(Separator, rowCount);
          }

          for (int i = 0; i < MyCheckBoxes.Count; i++)
          {
            int row = i / 2;
            int column = i % 2;

            MyPanel.Children.Add(MyCheckBoxes[i]);
            Grid.SetRow(MyCheckBoxes[i], row);
            Grid.SetColumn(MyCheckBoxes[i], column * 2);
          }
        }
        else
        {
          for (int i = 0; i < MyCheckBoxes.Count; i++)
          {
            RowDefinition row = new RowDefinition();
            row.Height = GridLength.Auto;
            MyPanel.RowDefinitions.Add(row);
          }
          for (int i = 0; i < MyCheckBoxes.Count; i++)
          {
            int row = i;
            int column = 0;

            MyPanel.Children.Add(MyCheckBoxes[i]);
            Grid.SetRow(MyCheckBoxes[i], row);
            Grid.SetColumn(MyCheckBoxes[i], column * 2);
          }
        }
      }
    }

    /// <summary>
    /// Pulls each global signal state; a missing robot reads as false, which unchecks every box.
    /// </summary>
    private void InvokeUpdateSignals()
    {
      var myRobot = KinematicsManager.Instance.Robot;
      for (int i = 0; i < MyCheckBoxes.Count; i++)
      {
        var signalIndex = (int)MyCheckBoxes[i].Tag;
        var myValue = myRobot?.GetGlobalSignalState(signalIndex) ?? false;
        if (MyCheckBoxes[i].IsChecked != myValue)
        {
          MyCheckBoxes[i].Checked -= OnSignalChecked;
          MyCheckBoxes[i].Unchecked -= OnSignalUnchecked;

          MyCheckBoxes[i].IsChecked = myValue;

          MyCheckBoxes[i].Checked += OnSignalChecked;
          MyCheckBoxes[i].Unchecked += OnSignalUnchecked;
        }
      }
    }

    private void UpdateSignals()
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke(new Action(InvokeUpdateSignals));
        return;
      }
      InvokeUpdateSignals();
    }

    /// <summary>
    /// Runs the rebuild immediately on the UI thread, or queues it when called from another thread.
    /// </summary>
    private void UpdateConfiguration()
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke(new Action(InvokeUpdateConfiguration));
        return;
      }
      InvokeUpdateConfiguration();
    }

  }
}
