/*
 * Lets the user browse the project folders under the user data directory, pick a .prj file and
 * raise ProjectSelected with the chosen voltage, hardware connection and timer precision. Setting
 * CurrentFolder normalizes the path and, on change, RefreshFolder rebuilds the header, the sibling
 * and sub-folder button panels and the project list. Folder buttons carry their full path in Tag
 * and navigate by setting CurrentFolder again. Recent projects come from the startup configuration
 * and are rebuilt when that list or the data directory changes. Stored voltage and timer precision
 * are written back into the controls whenever the control becomes visible.
 */
using log4net;
using Multimedia;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Scene;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaktionslogik für OpenProjectControl2.xaml
    /// </summary>
    public partial class OpenProjectControl2 : UserControl
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shared by all instances and looked up once, because FindResource needs an element while
        /// the static CreateFolderButton does not have one.
        /// </summary>
        private static Style TabButtonStyle = null;

        // Delegates
        public delegate void LoadProjectHandler(string filename, VelocitySetting velocitySetting, bool connectToHardware, CoreProcessController.TimerPrecision timerPrecision);

        // Members
        private readonly List<System.Windows.Controls.RadioButton> m_siblingFolderButtons = new List<RadioButton>();
        /// <summary>
        /// Mirror the buttons in SubFolderPanel and SiblingFolderPanel; both are cleared together
        /// with their panels.
        /// </summary>
        private readonly List<System.Windows.Controls.RadioButton> m_subFolderButtons = new List<RadioButton>();
        /// <summary>
        /// Empty until the constructor sets it, so the first assignment always triggers a refresh.
        /// </summary>
        private string m_CurrentFolder = "";

        // Events
        public event LoadProjectHandler ProjectSelected;
        public string CurrentFolder
        {
            get { return m_CurrentFolder; }
            set
            {
                // GetFullPath resolves relative parts and '..' segments, so such forms of the same
                // folder compare equal and don't refresh twice.
                string newFolder = Path.GetFullPath(value);
                if (m_CurrentFolder != newFolder)
                {
                    m_CurrentFolder = newFolder;
                    RefreshFolder();
                }
            }
        }

        public OpenProjectControl2()
        {
            InitializeComponent();
            // For resource files, we need to modify the custom style, only setting "TargetType" will break
            if (TabButtonStyle == null)
            {
                TabButtonStyle = (Style)FindResource("BackstageTabHeaderRadio2");
            }

            // Must come after InitializeComponent, because the refresh it triggers fills the named
            // panels.
            CurrentFolder = PathSingleton.Instance.ProjectsBaseDir;

            // Try to receive info if the data directory moved
            PathSingleton.Instance.DataDirectoryUpgraded += OnDataDirectoryUpgraded;

            // Refresh recent projects
            RefreshRecentProjects();

            // Refresh if the visibility changes
            this.IsVisibleChanged += IsVisibleChangedHandler;

            // Get notified when a project was loaded
            Scene.ProjectManager.Instance.ProjectLoaded += OnProjectLoaded;

            // Observe changed in recent projects
            Blackboard.Instance.StartUpConfiguration.RecentProjectsChanged += OnRecentProjectsChanged;

            // Enable/Disable certain controls based on the expert mode
            Blackboard.Instance.ExpertModeChanged += OnExpertModeChanged;
            // Called once so the current mode applies before any change event arrives.
            OnExpertModeChanged();

            // The link button stays visible only for one short software name from the string
            // resources.
            if (App.LoadString("SWNameShort") != "iRC")
            {
                RBTXButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Forces the sub-folder list to rebuild even though CurrentFolder is unchanged, since the
        /// folder contents may have moved; the recent list is rebuilt too.
        /// </summary>
        private void OnDataDirectoryUpgraded()
        {
            // Do not reset CurrentDirectory, because that may change the custom path
            RefreshFolder(true);
            RefreshRecentProjects();
        }

        public void IsVisibleChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only on becoming visible: the stored voltage and timer precision overwrite what the
            // user picked before.
            if ((bool)e.NewValue)
            {
                UpdateVelocitySettingButtons();
                UpdateTimerPrecisionBox();
            }
        }

        private void OnExpertModeChanged()
        {
            var visibility = Blackboard.Instance.ExpertMode ? Visibility.Visible : Visibility.Collapsed;
            tbConnectToHardware.Visibility = visibility;
            cbConnectToHardware.Visibility = visibility;
        }

        private void OnRecentProjectsChanged()
        {
            RefreshRecentProjects();
        }

        /// <summary>
        /// Tag holds the full folder path used by OnFolderButtonClicked; buttons without a
        /// GroupName in one panel share that parent, so WPF treats them as one radio group.
        /// </summary>
        private static RadioButton CreateFolderButton(String text, String tag)
        {
            RadioButton folderButton = new RadioButton
            {
                Content = text,
                Style = TabButtonStyle,
                Tag = tag
            };

            return folderButton;
        }

        /// <summary>
        /// Parent folder whose children the sibling panel shows; null after hiding, which forces a
        /// rebuild on the next visit.
        /// </summary>
        private string m_siblingFoldersDisplayedParent;
        private void UpdateSiblingFolders(bool hide)
        {
            if (hide)
            {
                m_siblingFoldersDisplayedParent = null;
                m_siblingFolderButtons.Clear();
                SiblingFolderPanel.Children.Clear();
                return;
            }

            // Check if we have the same folder and no update is necessary
            string parentFolder = Directory.GetParent(CurrentFolder).FullName;
            // Moving between siblings keeps the same buttons, and radio grouping alone moves the
            // check mark.
            if (m_siblingFoldersDisplayedParent == parentFolder)
            {
                return;
            }
            m_siblingFoldersDisplayedParent = parentFolder;

            // Clear
            m_siblingFolderButtons.Clear();
            SiblingFolderPanel.Children.Clear();

            // Re-create
            IEnumerable<string> subFolders = GetSortedDirectories(parentFolder);

            // Fill
            foreach (string folder in subFolders)
            {
                RadioButton b = CreateFolderButton(Path.GetFileName(folder), folder);
                b.Click += OnFolderButtonClicked;
                m_siblingFolderButtons.Add(b);
                SiblingFolderPanel.Children.Add(b);

                if (folder == CurrentFolder)
                {
                    b.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Folder whose children the sub-folder panel shows; the force flag bypasses this cache.
        /// </summary>
        private string m_subFoldersDisplayedParent;
        private void UpdateSubFolders(bool force)
        {
            string parentFolder = CurrentFolder;

            // Check if we have the same folder and no update is necessary
            if ((m_subFoldersDisplayedParent == parentFolder) && (force == false))
            {
                return;
            }
            m_subFoldersDisplayedParent = parentFolder;

            // Clear
            m_subFolderButtons.Clear();
            SubFolderPanel.Children.Clear();

            // Re-create
            IEnumerable<string> subFolders = GetSortedDirectories(parentFolder);

            // Fill
            foreach (string folder in subFolders)
            {
                RadioButton b = CreateFolderButton(Path.GetFileName(folder), folder);
                b.Click += OnFolderButtonClicked;
                m_subFolderButtons.Add(b);
                SubFolderPanel.Children.Add(b);

                if (folder == CurrentFolder)
                {
                    b.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Lists only *.prj files directly in the current folder; a missing folder leaves the panel
        /// empty.
        /// </summary>
        private void UpdateProjects()
        {
            ProjectsPanel.Children.Clear();

            if (Directory.Exists(CurrentFolder))
            {
                IEnumerable<string> projectFiles = Directory.EnumerateFiles(CurrentFolder, "*.prj", SearchOption.TopDirectoryOnly);

                foreach (string file in projectFiles)
                {
                    ProjectButton button = new ProjectButton();
                    button.Filename = file;
                    button.Clicked += OnProjectSelected;
                    ProjectsPanel.Children.Add(button);
                }
            }
        }

        /// <summary>
        /// Can be called from any thread; off the UI thread it re-queues itself with the same force
        /// value.
        /// </summary>
        private void RefreshFolder(bool force = false)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<bool>(RefreshFolder), force);
                return;
            }

            // Do some some consistency checks first
            if (!Directory.Exists(CurrentFolder))
            {
                // Reset
                CurrentFolder = PathSingleton.Instance.ProjectsBaseDir;
            }

            // Fill header
            string fullFolder = CurrentFolder.Substring(PathSingleton.Instance.UserDataDirectory.Length + 1);
            // With user data directory D, CurrentFolder D\Data\Projects\Foo gives fullFolder
            // Data\Projects\Foo and the header Projects\Foo; CurrentFolder must start with D plus
            // one separator.
            MyCurrentFolder.Text = fullFolder.Substring(fullFolder.IndexOf('\\') + 1); // this removes "Data\"

            // Subfoldering handling
            // Disable subfolder button if we are in the root folder, (root folder has exactly one subfolders named "data")
            string parentParentFolderFullPath = Directory.GetParent(Directory.GetParent(CurrentFolder).FullName).FullName;
            // True when CurrentFolder sits two levels below the user data directory, e.g.
            // D\Data\Projects; then Up is disabled, Back is hidden and the sibling panel is
            // cleared.
            bool isInRootFolder = (parentParentFolderFullPath == PathSingleton.Instance.UserDataDirectory);
            MyFolderUp.IsEnabled = !isInRootFolder;
            SiblingFolderBackButton.Visibility = !isInRootFolder ? Visibility.Visible : Visibility.Collapsed;

            // Sibling folder
            UpdateSiblingFolders(isInRootFolder);

            // Sub folder
            UpdateSubFolders(force);

            // Projects
            UpdateProjects();

            // Disable it, when modifying myRobots
            bool enableProjectButtons = !CurrentFolder.Contains(@"Data\Projects\MyRobots");
            // Contains is a case-sensitive substring test, so every folder below MyRobots also
            // disables both voltage options.
            Rb24V.IsEnabled = enableProjectButtons;
            Rb48V.IsEnabled = enableProjectButtons;
        }

        /// <summary>
        /// Keeps the file system's enumeration order and only moves the first entry whose path ends
        /// with MyRobots to the front, e.g. A, MyRobots, B becomes MyRobots, A, B.
        /// </summary>
        private IEnumerable<String> GetSortedDirectories(string folder)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    return new List<string>();
                }

                List<String> subFolders = new List<string>(Directory.EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly));
                String myRobotsFolder = null;

                foreach (String folderName in subFolders)
                {
                    if (folderName.EndsWith(@"MyRobots"))
                    {
                        myRobotsFolder = folderName;
                        break;
                    }
                }

                // Ensure that MyRobots is the first option (due to sorting)
                if (myRobotsFolder != null)
                {
                    subFolders.Remove(myRobotsFolder);
                    subFolders.Insert(0, myRobotsFolder);
                }

                return subFolders;
            }
            catch (Exception E)
            {
                // A missing folder or any file system error yields an empty list, so the panel
                // shows no buttons; errors are also logged as warnings.
                log.WarnFormat("Could not get directories from {0}: {1}", folder, E.Message);
                return new List<string>();
            }
        }

        private void OnFolderButtonClicked(object sender, RoutedEventArgs e)
        {
            RadioButton button = sender as RadioButton;
            // Tag is the full path set by CreateFolderButton; the setter ignores a click on the
            // current folder.
            CurrentFolder = button.Tag as string;
        }

        private void OnFolderUpButtonClicked(object sender, RoutedEventArgs e)
        {
            // Both the Up and the Back button land here; neither is usable in the root folder.
            CurrentFolder = Directory.GetParent(CurrentFolder).FullName;
        }

        /// <summary>
        /// Runs for buttons in both the folder list and the recent list, collecting the load
        /// options before raising ProjectSelected.
        /// </summary>
        private void OnProjectSelected(string filename)
        {
            // Get user setting
            VelocitySetting velocitySetting = SelectedVelocitySetting;          

            // Workaorund: Load as project manager's internal does not detect
            if (filename.Contains("MyRobots"))
            {
                // Any path containing MyRobots, including recent entries, loads with Automatic
                // whatever the radio buttons show.
                velocitySetting = VelocitySetting.Automatic;
            }

            // Workaround: Load timer precision
            CoreProcessController.TimerPrecision timerPrecision = CoreProcessController.TimerPrecision.Auto;
            // No selection or an unknown Tag leaves Auto; the tags compared here must match those
            // on the combo box items.
            if ((cbTimerPrecision.SelectedItem as ComboBoxItem) is ComboBoxItem comboBoxItem)
            {
                if (comboBoxItem.Tag is string tag)
                {
                    switch (tag)
                    {
                        case "auto":
                            timerPrecision = CoreProcessController.TimerPrecision.Auto;
                            break;

                        case "simulation":
                            timerPrecision = CoreProcessController.TimerPrecision.Simulation;
                            break;

                        case "normal":
                            timerPrecision = CoreProcessController.TimerPrecision.Normal;
                            break;

                        case "busywait":
                            timerPrecision = CoreProcessController.TimerPrecision.Busywait;
                            break;

                        case "timeslot":
                            timerPrecision = CoreProcessController.TimerPrecision.Timeslot;
                            break;
                    }
                }
            }

            // The checkbox is read even while expert mode hides it, and an indeterminate state
            // counts as false.
            ProjectSelected?.Invoke(filename, velocitySetting, cbConnectToHardware.IsChecked.GetValueOrDefault(), timerPrecision);
        }

        private void OnProjectLoaded()
        {
        }

        private void RefreshRecentProjects()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)InvokeRefreshRecentProjects);
                return;
            }

            InvokeRefreshRecentProjects();
        }

        private void InvokeRefreshRecentProjects()
        {
            // Clean panel
            foreach (object o in MyRecentProjects.Children)
            {
                ((ProjectButton)o).Clicked -= OnProjectSelected;
            }
            // Handlers are detached in the loop above first so the discarded buttons no longer
            // call OnProjectSelected.
            MyRecentProjects.Children.Clear();

            // Get recent project filenames
            string[] recentProjects = Blackboard.Instance.StartUpConfiguration.RecentProjects;
            // An empty list hides the whole recent section, including its Show and Hide buttons.
            if (recentProjects.Length <= 0)
            {
                spRecentProjects.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Remove duplicate project names
                Dictionary<string, string> usedProjects = new Dictionary<string, string>();
                // The first path seen for each file name wins, e.g. A\x.prj followed by B\x.prj
                // keeps only A\x.prj.
                foreach (string filename in recentProjects)
                {
                    string underlyingName = Path.GetFileName(filename);
                    if (!usedProjects.ContainsKey(underlyingName))
                    {
                        usedProjects.Add(underlyingName, filename);
                    }
                }

                // Fill panel
                spRecentProjects.Visibility = Visibility.Visible;
                // Walks the stored list again rather than the dictionary, so the buttons keep the
                // stored order.
                foreach (string filename in recentProjects)
                {
                    if (usedProjects.ContainsValue(filename))
                    {
                        ProjectButton button = new ProjectButton();
                        button.Filename = filename;
                        button.Clicked += OnProjectSelected;
                        MyRecentProjects.Children.Add(button);
                        usedProjects.Remove(Path.GetFileName(filename));
                    }
                }
            }

            // Re-applies the stored voltage after each rebuild of the recent list.
            UpdateVelocitySettingButtons();
        }

        /// <summary>
        /// 48 V wins if checked; Automatic comes back only when neither radio is checked.
        /// </summary>
        private VelocitySetting SelectedVelocitySetting
        {
            get
            {
                if (Rb48V.IsChecked ?? false)
                {
                    return VelocitySetting.Voltage48V;
                }
                if (Rb24V.IsChecked ?? false)
                {
                    return VelocitySetting.Voltage24V;
                }

                return VelocitySetting.Automatic;
            }
        }

        private void UpdateVelocitySettingButtons()
        {
            // Every stored value but 48 V, Automatic included, checks 24 V; the shared GroupName
            // unchecks the other radio.
            if (Blackboard.Instance.StartUpConfiguration.LatestProjectVelocitySetting == VelocitySetting.Voltage48V)
            {
                Rb48V.IsChecked = true;
            }
            else // Default
            {
                Rb24V.IsChecked = true;
            }
        }

        private void UpdateTimerPrecisionBox()
        {
            // Selecting an item by IsSelected sets the combo box selection that OnProjectSelected
            // reads; unknown values fall back to Auto.
            switch (Blackboard.Instance.StartUpConfiguration.TimerPrecision)
            {
                case CoreProcessController.TimerPrecision.Auto:
                    cbiTPAuto.IsSelected = true;
                    break;
                case CoreProcessController.TimerPrecision.Simulation:
                    cbiTPSimulation.IsSelected = true;
                    break;
                case CoreProcessController.TimerPrecision.Normal:
                    cbiTPNormal.IsSelected = true;
                    break;
                case CoreProcessController.TimerPrecision.Busywait:
                    cbiTPBusywait.IsSelected = true;
                    break;
                case CoreProcessController.TimerPrecision.Timeslot:
                    cbiTPTimeslot.IsSelected = true;
                    break;
                default:
                    cbiTPAuto.IsSelected = true;
                    break;
            }
        }

        /// <summary>
        /// Hiding only collapses the list view and swaps the two buttons; the list itself is still
        /// rebuilt on changes.
        /// </summary>
        private void bHideRecent_Click(object sender, RoutedEventArgs e)
        {
            svRecentProjects.Visibility = Visibility.Collapsed;
            bHideRecent.Visibility = Visibility.Collapsed;
            bShowRecent.Visibility = Visibility.Visible;
        }

        private void bShowRecent_Click(object sender, RoutedEventArgs e)
        {
            svRecentProjects.Visibility = Visibility.Visible;
            bHideRecent.Visibility = Visibility.Visible;
            bShowRecent.Visibility = Visibility.Collapsed;
        }

        private void RBTXButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the address held in the URL string resource.
            MainWindow.OpenWebsite(App.LoadString("URLRBTX"));
        }
    }
}
