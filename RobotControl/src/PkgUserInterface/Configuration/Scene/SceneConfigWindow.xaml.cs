/*
 * Hosts the scene configuration control in a dialog centred on the main window. Save stores the
 * control's edits and marks the dialog saved; every other close, including Cancel or a robot list
 * change, calls the control's Cancel instead.
 */
using RobotControl.Kinematic;
using System;
using System.Windows;

namespace RobotControl.PkgUserInterface.Configuration.Scene
{
  public partial class SceneConfigWindow: Window
  {
    public SceneConfigWindow()
    {
      InitializeComponent();

      cfgCtrl.Init();

      Closed += OnClosed;
      Owner = MainWindow.Instance;

      KinematicsManager.Instance.RobotListChanged += OnRobotChanged;
    }

    private void OnRobotChanged()
    {
      // Unsubscribes before closing so the singleton manager keeps no handler on a closed window.
      KinematicsManager.Instance.RobotListChanged -= OnRobotChanged;
      Dispatcher.Invoke(() => Close());
    }

    private void OnClosed(object sender, EventArgs e)
    {
      KinematicsManager.Instance.RobotListChanged -= OnRobotChanged;
      if (!m_isSaved)
        cfgCtrl.Cancel();
    }

    private bool m_isSaved;

    private void bSave_Click(object sender, RoutedEventArgs e)
    {
      cfgCtrl.Save();
      m_isSaved = true;

      Close();
    }

    private void bCancel_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }
  }
}
