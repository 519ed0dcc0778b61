/*
 * The WPF side of an app. uiInit (from "APP <id> UIRegister <uiInit>") is an XML document whose
 * root holds a <ribbon label="..."> with the groups of the app's ribbon tab (read by
 * AppDefinedRibbon) and optionally a <main> with the elements of the app's main UI (read by
 * AppDefinedControl):
 *
 *   <ui>
 *     <ribbon label="Gripper"><group name="g" label="Gripper"><button name="open" label="Open" /></group></ribbon>
 *     <main><text name="state" value="idle" /></main>
 *   </ui>
 *
 * The controls are built on the UI thread and registered with the main window by the app's id;
 * their UI events go out through AppManager.UIEvent. The ribbon's about button opens the app
 * info dialog, its split-screen toggle moves the main UI and tells the controller.
 */
using System.Collections.Generic;
using System.Xml;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface;
using RobotControl.PkgUserInterface.Apps;
using RobotControl.PkgUserInterface.Apps.Elements.Ribbon;

namespace RobotControl.Apps
{
    public partial class App
    {
        private AppDefinedRibbon m_ribbon;
        private AppDefinedControl m_mainControl;

        private void CreateUI(XmlNode ribbonNode, XmlNode mainNode)
        {
            MainWindow.Instance.Dispatcher.Invoke(() =>
            {
                AppDefinedRibbon ribbon = new AppDefinedRibbon(ribbonNode);
                ribbon.UIEvent += appEvent => AppManager.Instance.OnUIEvent(Id, appEvent);
                ribbon.AboutDialogRequested += () => new AppInfoDialog(this).ShowDialog();
                ribbon.OnSplitScreenRequested += OnSplitScreenRequested;

                AppDefinedControl mainControl = null;
                if (mainNode != null)
                {
                    mainControl = new AppDefinedControl(mainNode);
                    mainControl.UIEvent += appEvent => AppManager.Instance.OnUIEvent(Id, appEvent);
                }

                bool splitScreen;
                lock (m_uiLock)
                {
                    m_ribbon = ribbon;
                    m_mainControl = mainControl;
                    m_hasUI = true;
                    splitScreen = m_isSplitScreen;
                }
                ribbon.SetSplitScreen(splitScreen);

                MainControl mainCtrl = MainWindow.Instance.MainCtrl;
                mainCtrl.RegisterAppRibbon(Id, ribbon);
                if (mainControl != null)
                {
                    mainCtrl.RegisterAppMainUI(Id, mainControl, splitScreen);
                }
                else
                {
                    mainCtrl.UnregisterAppUIMain(Id);
                }
            });
        }

        /// <summary>The user switched the ribbon's split-screen toggle.</summary>
        private void OnSplitScreenRequested(bool splitScreen)
        {
            if (splitScreen == IsSplitScreen)
            {
                return;
            }
            IsSplitScreen = splitScreen;
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot?.IsConnected == true)
            {
                robot.CYVIREL.SendAppSplitScreen(Id, splitScreen);
            }
        }

        /// <summary>
        /// Queued on the UI thread, so the CYVIREL reader thread never waits for the UI; applies
        /// the value IsSplitScreen has when it runs.
        /// </summary>
        private void UpdateSplitScreenUI()
        {
            MainWindow.Instance.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                bool splitScreen = IsSplitScreen;
                GetUI(out AppDefinedRibbon ribbon, out AppDefinedControl mainControl);
                ribbon?.SetSplitScreen(splitScreen);
                if (mainControl != null)
                {
                    MainWindow.Instance.MainCtrl.RegisterAppMainUI(Id, mainControl, splitScreen);
                }
            }));
        }

        private void RemoveRibbonAndMainUI()
        {
            lock (m_uiLock)
            {
                m_ribbon = null;
                m_mainControl = null;
            }
            MainWindow.Instance.MainCtrl.UnregisterAppRibbonAndMainUI(Id);
        }

        private void RemoveMainUI()
        {
            lock (m_uiLock)
            {
                if (m_mainControl == null)
                {
                    return;
                }
                m_mainControl = null;
            }
            MainWindow.Instance.MainCtrl.UnregisterAppUIMain(Id);
        }

        private void GetUI(out AppDefinedRibbon ribbon, out AppDefinedControl mainControl)
        {
            lock (m_uiLock)
            {
                ribbon = m_ribbon;
                mainControl = m_mainControl;
            }
        }

        private void SetBooleanOnUI(string element, bool value)
        {
            GetUI(out AppDefinedRibbon ribbon, out AppDefinedControl mainControl);
            ribbon?.SetBoolean(element, value);
            mainControl?.SetBoolean(element, value);
        }

        private void SetComboOptionsOnUI(string element, List<string> options, string text)
        {
            GetUI(out AppDefinedRibbon ribbon, out AppDefinedControl mainControl);
            mainControl?.SetComboOptions(element, options, text);
        }

        private void SetImageOnUI(string element, System.Drawing.Bitmap image)
        {
            GetUI(out AppDefinedRibbon ribbon, out AppDefinedControl mainControl);
            mainControl?.SetImage(element, image);
        }

        private void SetNumberOnUI(string element, double value)
        {
            GetUI(out AppDefinedRibbon ribbon, out AppDefinedControl mainControl);
            mainControl?.SetNumber(element, value);
        }

        private void SetTextOnUI(string element, string value)
        {
            GetUI(out AppDefinedRibbon ribbon, out AppDefinedControl mainControl);
            mainControl?.SetText(element, value);
        }

        private void SetVisibleOnUI(string element, bool value)
        {
            GetUI(out AppDefinedRibbon ribbon, out AppDefinedControl mainControl);
            ribbon?.SetVisible(element, value);
            mainControl?.SetVisible(element, value);
        }
    }
}
