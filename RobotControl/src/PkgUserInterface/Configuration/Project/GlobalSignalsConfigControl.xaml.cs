using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface.Configuration.Project
{
  /// <summary>
  /// Configuration control for global signals management.
  /// </summary>
  public partial class GlobalSignalsConfigControl : UserControl, IConfigurationSection
  {
    /// <summary>
    /// Utility class to manage one global signal parameters (as it is displayed in GUI).
    /// </summary>
    public class GlobalSignalConfig : IEditableObject, IEquatable<GlobalSignalConfig>
    {
      /// <summary>
      /// Signal number (starting with 1).
      /// </summary>
      public int Number { get; set; }

      /// <summary>
      /// Signal number as a string, with the 'GSig' prefix.
      /// </summary>
      public string NumberStr
      {
        get
        {
          return "GSig" + Number.ToString();
        }
        set
        {
        }
      }

      /// <summary>
      /// Signal user-defined name.
      /// </summary>
      public string Name { get; set; }

      /// <summary>
      /// Signal visibility in the client GUI.
      /// </summary>
      public bool IsVisible { get; set; }

      /// <summary>
      /// Constructor.
      /// </summary>
      /// <param name="number">Signal number (starting with 1).</param>
      /// <param name="name">Signal user-defined name.</param>
      /// <param name="isVisible">Signal visibility in the client GUI.</param>
      public GlobalSignalConfig(int number, string name, bool isVisible)
      {
        Number = number;
        Name = name;
        IsVisible = isVisible;
      }

      /// <summary>
      /// Copy constructor.
      /// </summary>
      /// <param name="other">Another object.</param>
      public GlobalSignalConfig(GlobalSignalConfig other)
      {
        Number = other.Number;
        Name = other.Name;
        IsVisible = other.IsVisible;
      }

      #region IEditableObject Members

      private int m_numberBackup;
      private string m_nameBackup;
      private bool m_visibleBackup;
      private bool m_editStarted;

      /// <summary>
      /// See IEditableObject.BeginEdit().
      /// </summary>
      public void BeginEdit()
      {
        m_numberBackup = Number;
        m_nameBackup = Name;
        m_visibleBackup = IsVisible;
        m_editStarted = true;
      }

      /// <summary>
      /// See IEditableObject.EndEdit().
      /// </summary>
      public void EndEdit()
      {
        m_editStarted = false;
      }

      /// <summary>
      /// See IEditableObject.CancelEdit().
      /// </summary>
      public void CancelEdit()
      {
        if (m_editStarted)
        {
          Number = m_numberBackup;
          Name = m_nameBackup;
          IsVisible = m_visibleBackup;
        }
      }
      #endregion

      #region IEquatable<GlobalSignalConfig> Members

      /// <summary>
      /// See IEquatable<>.Equals()
      /// </summary>
      /// <param name="other">Another Object to compare.</param>
      /// <returns>True if objects are identical, false otherwise.</returns>
      public bool Equals(GlobalSignalConfig other)
      {
        return Number == other.Number
          && Name == other.Name
          && IsVisible == other.IsVisible;
      }
      #endregion
    }

    private bool m_isConfigInitialized = false;
    /// <summary>
    /// Indicates if this configuration control was correctly initialized and is really usable.
    /// </summary>
    public bool IsConfigInitialized
    {
      get
      {
        return m_isConfigInitialized;
      }
      protected set
      {
        if (m_isConfigInitialized != value)
        {
          m_isConfigInitialized = value;
          if (!this.Dispatcher.CheckAccess())
          {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              IsEnabled = m_isConfigInitialized;
            }));
          }
          else
          {
            IsEnabled = m_isConfigInitialized;
          }
        }
      }
    }
    /// <summary>
    /// Discard the current data.
    /// </summary>
    public void ResetInitialized()
    {
      if (!this.Dispatcher.CheckAccess())
      {
        this.Dispatcher.Invoke(new Action(ResetInitialized));
      }
      else
      {
        m_dataLock.EnterWriteLock();
        try
        {
          IsConfigInitialized = false;
          m_data.Clear();
          m_originalData.Clear();
        }
        finally
        {
          m_dataLock.ExitWriteLock();
        }
      }
    }

    private readonly System.Collections.ObjectModel.ObservableCollection<GlobalSignalConfig> m_data = new System.Collections.ObjectModel.ObservableCollection<GlobalSignalConfig>();
    private readonly List<GlobalSignalConfig> m_originalData = new List<GlobalSignalConfig>();
    private readonly System.Threading.ReaderWriterLockSlim m_dataLock = new System.Threading.ReaderWriterLockSlim();

    /// <summary>
    /// Constructor.
    /// </summary>
    public GlobalSignalsConfigControl()
    {
      InitializeComponent();
      this.IsEnabled = false;
      Table.ItemsSource = m_data;
    }

    /// <summary>
    /// Asynchronous initialization actions.
    /// </summary>
    /// <returns>A <see cref="Task"/> object allowing to wait for the end of this asynchronous initialization if needed.</returns>
    public Task InitAsync()
    {
      ResetInitialized();
      return this.Dispatcher.BeginInvoke(new Action(() =>
      {
        var robot = KinematicsManager.Instance.Robot;
        if (robot?.IsConnected == true)
        {
          System.UInt64 lowerVis = robot.CYVIREL.GsigLowerVisibility;
          System.UInt64 upperVis = robot.CYVIREL.GsigUpperVisibility;
          m_dataLock.EnterWriteLock();
          try
          {
            for (int i = 0; i < RobotMaster.GlobalSignalCountMax; i++)
            {
              bool vis = true;
              if (i < 64)
              {
                vis = (lowerVis >> i & 1) != 0;
              }
              else
              {
                vis = (upperVis >> (i - 64) & 1) != 0;
              }
              var globsig = new GlobalSignalConfig(i + 1, robot.GetGlobalSignalName(i, false), vis);
              m_data.Add(globsig);
              m_originalData.Add(new GlobalSignalConfig(globsig));
            }
            IsConfigInitialized = true;
          }
          finally
          {
            m_dataLock.ExitWriteLock();
          }
        }
      })).Task;
    }

    /// <summary>
    /// Tell if the config changed.
    /// </summary>
    /// <returns>True if the config changed, False otherwise.</returns>
    public bool IsChanged()
    {
      if (!IsConfigInitialized)
      {
        return false;
      }
      else
      {
        m_dataLock.EnterReadLock();
        try
        {
          if (m_data.Count != m_originalData.Count)
          {
            return true;
          }
          else
          {
            for (int i = 0; i < m_data.Count; i++)
            {
              if (m_data[i].Number != m_originalData[i].Number)
              {
                return true;
              }
              else if (!m_data[i].Equals(m_originalData[i]))
              {
                return true;
              }
            }
          }
        }
        finally
        {
          m_dataLock.ExitReadLock();
        }
        return false;
      }
    }
    /// <summary>
    /// Save the screen configuration.
    /// </summary>
    /// <param name="requiresRestartCore">Set to True if the changes applied require to restart core server.</param>
    /// <param name="requiresRestartGUI">Set to True if the changes applied require to restart GUI client.</param>
    public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
    {
      var robot = KinematicsManager.Instance.Robot;
      if (IsConfigInitialized && robot?.IsConnected == true)
      {
        List<string> names = new List<string>();
        List<bool> visible = new List<bool>();
        m_dataLock.EnterReadLock();
        try
        {
          for (int i = 0; i < RobotMaster.GlobalSignalCountMax; i++)
          {
            names.Add(m_data.Where(x => x.Number == (i + 1)).Select(x => x.Name).FirstOrDefault());
            visible.Add(m_data.Where(x => x.Number == (i + 1)).Select(x => x.IsVisible).FirstOrDefault());
          }
          // Update the original data
          for (int i = 0; i < m_data.Count && i < m_originalData.Count; i++)
          {
            m_originalData[i] = new GlobalSignalConfig(m_data[i]);
          }
        }
        finally
        {
          m_dataLock.ExitReadLock();
        }
        robot.SetGlobalSignalNames(names);
        robot.CYVIREL.SetGlobalSignalNames(names);
        robot.CYVIREL.SetGlobalSignalVisibility(visible.ToArray());
      }
    }

    private void bShowAll_Click(object sender, RoutedEventArgs e)
    {
      m_dataLock.EnterWriteLock();
      try
      {
        foreach (var item in m_data)
        {
          item.IsVisible = true;
        }
        Table.ItemsSource = null;
        Table.ItemsSource = m_data;
      }
      finally
      {
        m_dataLock.ExitWriteLock();
      }
    }

    private void bHideAll_Click(object sender, RoutedEventArgs e)
    {
      m_dataLock.EnterWriteLock();
      try
      {
        foreach (var item in m_data)
        {
          item.IsVisible = false;
        }
        Table.ItemsSource = null;
        Table.ItemsSource = m_data;
      }
      finally
      {
        m_dataLock.ExitWriteLock();
      }
    }
  }
}
