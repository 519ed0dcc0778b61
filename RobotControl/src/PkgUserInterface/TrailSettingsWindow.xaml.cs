/*
 * Edits the tool-trail settings of the robot shown in the scene: one trail colour, three signal
 * slots and a maximum velocity. The colour lives in TrailSettingsWindow_ViewModel, bound to the
 * spin boxes, and its SingleColorChanged event repaints the preview swatch. The signal and
 * velocity controls are filled and read directly. Init copies the current TrailSettings into the
 * controls at construction, and Save writes them back to the live TrailSettings, then stores them
 * as XML in the project file through the robot's CYVIREL.
 */
using log4net;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RobotControl.Visualization;
using System.Windows.Controls.Primitives;
using RobotControl.DataTypes;
using RobotControl.Scene;
using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.Primitives;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Holds the trail colour as three components from 0 to 1, white by default. Each setter raises
    /// PropertyChanged for the binding and SingleColorChanged for the preview, but only when the
    /// value actually changes.
    /// </summary>
    public class TrailSettingsWindow_ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public delegate void ChangeHandler();

        /// <summary>
        /// Raised once per changed component, so a preset that changes all three fires it three
        /// times.
        /// </summary>
        public event ChangeHandler SingleColorChanged;

        public double SingleColorRed
        {
            get { return m_singleColorRed; }
            set
            {
                if (m_singleColorRed != value)
                {
                    m_singleColorRed = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SingleColorRed"));
                    SingleColorChanged?.Invoke();
                }
            }
        }

        public double SingleColorGreen
        {
            get { return m_singleColorGreen; }
            set
            {
                if (m_singleColorGreen != value)
                {
                    m_singleColorGreen = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SingleColorGreen"));
                    SingleColorChanged?.Invoke();
                }
            }
        }

        public double SingleColorBlue
        {
            get { return m_singleColorBlue; }
            set
            {
                if (m_singleColorBlue != value)
                {
                    m_singleColorBlue = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SingleColorBlue"));
                    SingleColorChanged?.Invoke();
                }
            }
        }

        double m_singleColorRed = 1.0;
        double m_singleColorGreen = 1.0;
        double m_singleColorBlue = 1.0;

        public TrailSettingsWindow_ViewModel()
        {
        }
    }

    /// <summary>
    /// Interaction logic for TrailSettingsWindow.xaml
    /// </summary>
    public partial class TrailSettingsWindow : Window
    {
        static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public TrailSettingsWindow()
        {
            this.InitializeComponent();

            ((TrailSettingsWindow_ViewModel)this.DataContext).SingleColorChanged += OnSingleColorChanged;

            // Init runs after the subscription to SingleColorChanged, so loading the current
            // colour also repaints the preview.
            this.Init();
        }

        /// <summary>
        /// Positions match the item order of the three type combo boxes (DOut, DIn, GSig); any
        /// other type selects the first item.
        /// </summary>
        private static int IndexFromDIOType(TrailSettings.DIOType type)
        {
            switch (type)
            {
                case TrailSettings.DIOType.DOut: return 0;
                case TrailSettings.DIOType.DIn: return 1;
                case TrailSettings.DIOType.GSig: return 2;
                default: return 0;
            }
        }

        /// <summary>
        /// Inverse of IndexFromDIOType, keyed on the combo items' Tag strings; an unknown or null
        /// tag falls back to DOut.
        /// </summary>
        private TrailSettings.DIOType DIOTypeFromString(string str)
        {
            switch (str)
            {
                case "DOut": return TrailSettings.DIOType.DOut;
                case "DIn": return TrailSettings.DIOType.DIn;
                case "GSig": return TrailSettings.DIOType.GSig;
                default: return TrailSettings.DIOType.DOut;
            }
        }

        /// <summary>
        /// Without a robot visualization the signal combos stay unselected, velocity shows 0 and
        /// the colour keeps its white default.
        /// </summary>
        private void Init()
        {
            TrailSettingsWindow_ViewModel viewModel = (TrailSettingsWindow_ViewModel)this.DataContext;

            TrailSettings.DIOType type = TrailSettings.DIOType.DOut;
            int signal = 0;

            var sceneNode = SceneManager.Instance.GetRobotSceneElement();
            VisualizationRobot vis = sceneNode?.Vis as VisualizationRobot;
            if (vis != null)
            {
                // GetTrailSignal fills type and signal through ref for slots 0, 1 and 2 in turn.
                // The same two variables are reused, so each call overwrites the previous slot's
                // values.
                vis.ToolTrail.TrailSettings.GetTrailSignal(0, ref type, ref signal);
                m_TypeCombo1.SelectedIndex = IndexFromDIOType(type);
                MyChannelNumericUpDown1.Value = signal + 1;

                vis.ToolTrail.TrailSettings.GetTrailSignal(1, ref type, ref signal);
                m_TypeCombo2.SelectedIndex = IndexFromDIOType(type);
                MyChannelNumericUpDown2.Value = signal + 1;

                vis.ToolTrail.TrailSettings.GetTrailSignal(2, ref type, ref signal);
                m_TypeCombo3.SelectedIndex = IndexFromDIOType(type);
                MyChannelNumericUpDown3.Value = signal + 1;

                MaxVelocityUpDown.Value = vis.ToolTrail.TrailSettings.VelocityMax;

                var settings = vis.ToolTrail.TrailSettings;
                if (settings != null)
                {
                    viewModel.SingleColorRed = settings.Color.x;
                    viewModel.SingleColorGreen = settings.Color.y;
                    viewModel.SingleColorBlue = settings.Color.z;
                }
            }
            else
            {
                MaxVelocityUpDown.Value = 0.0;
            }

            // Called explicitly because the setters only notify on change; a loaded colour equal
            // to the white default would otherwise leave the swatch unpainted.
            OnSingleColorChanged();
        }

        /// <summary>
        /// Writes the dialog values into the live TrailSettings object and then persists them. Does
        /// nothing when the scene has no robot visualization.
        /// </summary>
        private void ApplyConfiguration()
        {
            var sceneNode = SceneManager.Instance.GetRobotSceneElement();
            VisualizationRobot vis = sceneNode?.Vis as VisualizationRobot;
            if (vis != null)
            {
                TrailSettings settings = vis.ToolTrail.TrailSettings;
                if (settings == null)
                {
                    log.Error("Could not set trail configuration: robot not available");
                    return;
                }

                TrailSettingsWindow_ViewModel viewModel = (TrailSettingsWindow_ViewModel)this.DataContext;
                settings.Color = new Vector3(viewModel.SingleColorRed, viewModel.SingleColorGreen, viewModel.SingleColorBlue);

                // A signal slot whose combo box has no selection keeps its current type.
                ComboBoxItem typeItem = m_TypeCombo1.SelectedItem as ComboBoxItem;
                if (typeItem != null)
                {
                    string type = typeItem.Tag as string;
                    for (int i = 0; i < SceneManager.Instance.SceneElementsCount; i++)
                    {
                        settings.SetTrailSignalType(0, DIOTypeFromString(type));
                    }
                }

                ComboBoxItem typeItem2 = m_TypeCombo2.SelectedItem as ComboBoxItem;
                if (typeItem2 != null)
                {
                    string type2 = typeItem2.Tag as string;
                    settings.SetTrailSignalType(1, DIOTypeFromString(type2));
                }

                ComboBoxItem typeItem3 = m_TypeCombo3.SelectedItem as ComboBoxItem;
                if (typeItem3 != null)
                {
                    string type3 = typeItem3.Tag as string;
                    settings.SetTrailSignalType(2, DIOTypeFromString(type3));
                }

                // Channels are shown from 1 as in the IO views (Init adds 1), so the stored channel
                // is one less than the shown value, e.g. 3 becomes 2. An empty box gives -1, which
                // is then stored as -2.
                int chn = MyChannelNumericUpDown1.Value ?? -1;
                chn--;
                settings.SetTrailSignalNumber(0, chn);
                int chn2 = MyChannelNumericUpDown2.Value ?? -1;
                chn2--;
                settings.SetTrailSignalNumber(1, chn2);
                int chn3 = MyChannelNumericUpDown3.Value ?? -1;
                chn3--;
                settings.SetTrailSignalNumber(2, chn3);

                // An empty velocity box stores -1.
                var velocity = MaxVelocityUpDown.Value ?? -1;
                settings.VelocityMax = velocity;

                ApplyToFile();
            }
        }

        /// <summary>
        /// Static, so the current settings can be saved without opening the window. It serializes
        /// TrailSettings with ToXml and passes the XML to the CYVIREL for the ProjectFile/Environment
        /// element. A missing visualization, settings object or CYVIREL makes it do nothing, and an
        /// exception is only logged.
        /// </summary>
        public static void ApplyToFile()
        {
            var sceneNode = SceneManager.Instance.GetRobotSceneElement();
            VisualizationRobot vis = sceneNode?.Vis as VisualizationRobot;
            if (vis != null)
            {
                TrailSettings settings = vis.ToolTrail.TrailSettings;
                var cyvirel = KinematicsManager.Instance.Robot?.CYVIREL;
                if (settings != null && cyvirel != null)
                {
                    try
                    {
                        string configuration = settings.ToXml();
                        cyvirel.UpdateProjectXMLElement("ProjectFile/Environment", configuration);
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("Could not apply trail settings to project configuration file: {0}", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Closes the dialog without touching TrailSettings.
        /// </summary>
        private void bCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        /// <summary>
        /// Setting DialogResult requires the window to have been opened with ShowDialog. The rest
        /// of the handler still runs, so ApplyConfiguration reads the control values after the
        /// dialog has been told to close.
        /// </summary>
        private void bSave_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            ApplyConfiguration();
        }

        /// <summary>
        /// Scales each 0 to 1 component to a byte by truncation: 0.5 gives 127.5, stored as 127,
        /// and 1.0 gives 255.
        /// </summary>
        private void OnSingleColorChanged()
        {
            TrailSettingsWindow_ViewModel vm = (TrailSettingsWindow_ViewModel)this.DataContext;
            bSingleColorPreview.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(
                (byte)(255.0 * vm.SingleColorRed),
                (byte)(255.0 * vm.SingleColorGreen),
                (byte)(255.0 * vm.SingleColorBlue)));
        }

        /// <summary>
        /// Copies a preset colour into the view model, which updates the spin boxes through the
        /// binding and the swatch through SingleColorChanged. A tag with no matching case leaves
        /// the colour unchanged.
        /// </summary>
        private void cbSingleColorPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem selected = cbSingleColorPreset.SelectedItem as ComboBoxItem;
            if (selected != null)
            {
                Vector3 color = null;
                switch (selected.Tag)
                {
                    case "Red":     color = TrailSettings.ColorRed; break;
                    case "Orange":  color = TrailSettings.ColorOrange; break;
                    case "Yellow":  color = TrailSettings.ColorYellow; break;
                    case "Green":   color = TrailSettings.ColorGreen; break;
                    case "Blue":    color = TrailSettings.ColorBlue; break;
                    case "Purple":  color = TrailSettings.ColorPurple; break;
                    case "Black":   color = TrailSettings.ColorBlack; break;
                    case "Gray":    color = TrailSettings.ColorGray; break;
                    case "White":   color = TrailSettings.ColorWhite; break;
                }
                if (color != null)
                {
                    TrailSettingsWindow_ViewModel vm = (TrailSettingsWindow_ViewModel)this.DataContext;
                    vm.SingleColorRed = color.x;
                    vm.SingleColorGreen = color.y;
                    vm.SingleColorBlue = color.z;
                }
            }
        }
    }
}
