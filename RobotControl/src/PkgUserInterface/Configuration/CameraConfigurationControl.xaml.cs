/*
 * Shows the robot's cameras as editable entry controls, lets the user add entries of the two
 * supported types under generated unique names or remove them, reports pending changes and applies
 * the list to the robot controller. InitAsync must run first: on the UI thread it rebuilds the
 * list from CameraManager, only while the robot is connected, and only then sets
 * IsConfigInitialized, which also enables the control. IsChanged and Apply do nothing before that.
 * m_cameraAddedOrRemoved tracks list-level changes between InitAsync, the add and remove handlers,
 * and Apply.
 */
using RobotControl.Hardware.Camera;
using RobotControl.Kinematic;
using RobotControl.ProgramEditor.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


    namespace RobotControl.PkgUserInterface.Configuration
    {
    /// <summary>
    /// Interaction logic for CameraConfigurationControl.xaml
    /// </summary>
    public partial class CameraConfigurationControl : UserControl, IConfigurationSection
    {
        /// <summary>
        /// Backing field; changing it also sets IsEnabled, so the section can't be edited until it
        /// is initialized.
        /// </summary>
        bool m_isConfigInitialized = false;

        /// <summary>
        /// Yes if this section's configuration has already been initialized
        /// </summary>
        public bool IsConfigInitialized {
            get
            { return m_isConfigInitialized; }
            protected set
            {
                if (m_isConfigInitialized != value)
                {
                    m_isConfigInitialized = value;
                    // The setter can be reached off the UI thread through InitAsync, but IsEnabled
                    // must be set on the UI thread, so such calls are queued with BeginInvoke,
                    // which reads the field when it runs.
                    if (!Dispatcher.CheckAccess())
                    {
                        // If called from other than GUI thread.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.IsEnabled = m_isConfigInitialized;
                        }));
                    }
                    else
                    {
                        this.IsEnabled = m_isConfigInitialized;
                    }
                }
            }
        }

        public CameraConfigurationControl()
        {
            InitializeComponent();
            // Stays disabled until InitAsync has loaded the camera list.
            this.IsEnabled = false; // Starts disabled
            List<string> cameraTypesStr = new List<string>();
            cameraTypesStr.Add(CameraIFMO2D.CameraTypeName);
            cameraTypesStr.Add(CameraUSB.CameraTypeName);
            // After sorting, SelectedIndex 0 is the alphabetically first type name.
            cameraTypesStr.Sort();
            CbAddCameraTypeEmbCtrl.ItemsSource = cameraTypesStr;
            CbAddCameraTypeEmbCtrl.SelectedIndex = 0;
        }

        public void ResetInitialized()
        {
            IsConfigInitialized = false;
        }

        public Task InitAsync()
        {
            // Disables the section before the rebuild; if the robot isn't connected, it stays
            // disabled and the list stays empty.
            ResetInitialized();
            // The returned task completes once the rebuild has run on the UI thread.
            return Dispatcher.BeginInvoke(new Action(() =>
            {
                CameraListEmbCtrl.Children.Clear();
                if (KinematicsManager.Instance.Robot?.IsConnected == true)
                {
                    foreach (CameraInterface camera in CameraManager.Instance.CameraList)
                    {
                        if (camera != null)
                        {
                            CameraListEntryControl entry = MakeCameraListEntry(camera);
                            // A camera of a type without a list entry is left alone: not listed.
                            if (entry == null)
                                continue;
                            CameraListEmbCtrl.Children.Add(entry);
                            entry.ButtonRemoveCameraClicked += OnButtonRemoveCameraEmbCtrlClicked;
                        }
                    }

                    // The freshly loaded list matches CameraManager, so no add or remove is
                    // pending.
                    m_cameraAddedOrRemoved = false;
                    IsConfigInitialized = true;
                }
            })).Task;
        }
        /// <summary>
        /// Chooses the entry control by the camera's runtime type and returns null for any other
        /// type.
        /// </summary>
        CameraListEntryControl MakeCameraListEntry(CameraInterface camera)
        {
            // Add control element

            if ((camera as CameraIFMO2D) != null)
            {
                return new CameraIFMO2DListEntryControl((CameraIFMO2D)camera);
            }
            if ((camera as CameraUSB) != null)
            {
                return new CameraUSBListEntryControl((CameraUSB)camera);
            }
     
            return null;
        }
        /// <summary>
        /// Creates a new camera of the type whose CameraTypeName equals typeStr, with the given
        /// name, or returns null when neither type matches.
        /// </summary>
        CameraListEntryControl MakeCameraListEntry(string typeStr, string name)
        {
            // Add control element

            if (typeStr == CameraIFMO2D.CameraTypeName)
            {
                return new CameraIFMO2DListEntryControl(new CameraIFMO2D(name));
            }
            if (typeStr == CameraUSB.CameraTypeName)
            {
                return new CameraUSBListEntryControl(new CameraUSB(name));
            }

            return null;
        }

        /// <summary>
        /// Set by the add and remove handlers and cleared by InitAsync and Apply, so IsChanged can
        /// report changes to the list itself that no entry's own IsChanged would show.
        /// </summary>
        bool m_cameraAddedOrRemoved = false;

        /// <summary>
        /// Compares device configuration sent by Core with the one we have here in GUI
        /// </summary>
        /// <returns> Yes when any difference is detected </returns>
        public bool IsChanged()
        {
            // Before initialization nothing counts as changed.
            if (!IsConfigInitialized)
                return false;

            if (m_cameraAddedOrRemoved)
                return true;

            // Only the two known entry types are checked; any other child is skipped.
            foreach (UserControl entryControl in CameraListEmbCtrl.Children)
            {
                if ((entryControl as CameraIFMO2DListEntryControl) != null)
                {
                    if (((CameraIFMO2DListEntryControl)entryControl).IsChanged())
                        return true;
                }
                else
                 if ((entryControl as CameraUSBListEntryControl) != null)
                {
                    if (((CameraUSBListEntryControl)entryControl).IsChanged())
                        return true;
                }
            }


            return false;
        }
        /// <summary>
        /// Applies all settings to hardware
        /// </summary>
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            if (IsConfigInitialized)
            {

                    RobotMaster robot = KinematicsManager.Instance.Robot;
                    if (robot?.IsConnected == true)
                    {
                        // Starts from every registered camera of a listed type and strikes out those
                        // still listed, so what remains was removed in the panel. Example: the
                        // manager holds A, B, C and the panel lists A, C, so removedCameras ends as B.
                        List<CameraInterface> removedCameras = new List<CameraInterface>(CameraManager.Instance.CameraList.Where(c => c is CameraIFMO2D || c is CameraUSB));
                        foreach (UserControl entryControl in CameraListEmbCtrl.Children)
                        {
                            if (entryControl != null)
                            {
                                var entry = entryControl as CameraListEntryControl;
                                if (entry != null)
                                {
                                    removedCameras.Remove(entry.GetCamera());
                                    // The entry writes its edits into its camera before that
                                    // camera is passed to Add, whether it is new or already
                                    // registered; then its change flag is cleared.
                                    entry.Apply();
                                    CameraManager.Instance.Add(entry.GetCamera());
                                    entry.ResetChanged();
                                }

                            }
                        }

                        m_cameraAddedOrRemoved = false;

                        // Slow save process in the background
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            foreach (var camera in removedCameras)
                            {
                            CameraManager.Instance.Remove(camera);
                            }
                        robot.CYVIREL.SendClearCameras();
                        robot.CYVIREL.SendCameraConfigurationAll();
                        });

                    }
                }
        }

        private void BAddCameraEmbCtrl_Click(object sender, RoutedEventArgs e)
        {
            // With no type selected, nothing can be created.
            if (CbAddCameraTypeEmbCtrl.SelectedItem == null)
                return;

            string baseName = "MyCamera";
            string name;
            int index = 0;
            // Tries MyCamera, MyCamera1, MyCamera2 and so on until neither CameraManager nor an
            // entry on the page has the name. Example: if MyCamera and MyCamera1 exist, the loop
            // stops at MyCamera2.
            do
            {
                name = baseName + (index > 0 ? index.ToString() : "");
                index++;
            } while (CameraManager.Instance.CheckNameExists(name)
                     || CameraListEmbCtrl.Children.OfType<CameraListEntryControl>().Any(entry => entry.GetCamera().Name == name));

            CameraListEntryControl control = MakeCameraListEntry(CbAddCameraTypeEmbCtrl.SelectedItem.ToString(), name);

            control.ButtonRemoveCameraClicked += OnButtonRemoveCameraEmbCtrlClicked;

            CameraListEmbCtrl.Children.Add(control);

            // The new camera exists only in this entry until Apply registers it.
            m_cameraAddedOrRemoved = true;
        }

        /// <summary>
        /// Handler for an entry's ButtonRemoveCameraClicked; sender is the entry to drop from the
        /// panel.
        /// </summary>
        public void OnButtonRemoveCameraEmbCtrlClicked(UserControl sender)
        {
            // Actual camera will be removed later when doing apply, because camera with same name may still be in use at this time 
            CameraListEmbCtrl.Children.Remove(sender);

            m_cameraAddedOrRemoved = true;
        }
    }
    /// <summary>
    /// Holds a camera name for binding and raises PropertyChanged for CameraName only when the
    /// value actually differs.
    /// </summary>
    public class CameraIFMO2DListEntryControl_ViewModel : CameraNameUnique_ViewModel, INotifyPropertyChanged
    {
        private string _cameraName;
        public string CameraName
        {
            get { return _cameraName;}
            set { if (_cameraName != value) { _cameraName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CameraName")); } }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        
    }
}
