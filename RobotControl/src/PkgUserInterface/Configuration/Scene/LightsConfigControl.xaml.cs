/*
 * Edits the scene's ambient brightness, the light-position markers and a list of up to
 * SceneManager.PointLightCountMax point lights, each shown as a LightConfigControl in spLights.
 * Ambient and marker changes flow from the view model to SceneManager. Point light edits,
 * additions and removals are pushed to SceneManager by the child's position in spLights, so that
 * position serves as the light's index. Init loads the scene state and, by default, backs it up
 * for Restore. Save serializes everything into a Lights XML element and sends it to the robot
 * controller's project file.
 */
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.Scene;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.Scene
{
    /// <summary>
    /// Backs the ambient brightness box and the show-positions check box. LightsConfigControl also
    /// uses it as a plain value holder for its backup copy.
    /// </summary>
    public class LightsConfigControl_ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;


        private double m_ambientLightStrength;

        public double AmbientLightBrightness
        {
            get
            {
                return m_ambientLightStrength;
            }
            set
            {
                if (m_ambientLightStrength != value)
                {
                    m_ambientLightStrength = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AmbientLightBrightness)));
                }
            }
        }


        private bool m_showLightPos;

        public bool ShowLightPos
        {
            get
            {
                return m_showLightPos;
            }
            set
            {
                if (m_showLightPos != value)
                {
                    m_showLightPos = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowLightPos)));
                }
            }
        }
    }

    public partial class LightsConfigControl : UserControl
    {
        private bool m_isInited = false;
        /// <summary>
        /// Holds the ambient and marker values from the last backing Init, which Restore writes
        /// back.
        /// </summary>
        private readonly LightsConfigControl_ViewModel m_configBackup = new LightsConfigControl_ViewModel();
        /// <summary>
        /// Holds the point lights returned by GetLights at the last backing Init. Restore rebuilds
        /// both the editors and the scene lights from this list.
        /// </summary>
        private readonly List<SceneManager.Light> m_lightsBackup = new List<SceneManager.Light>();

        public LightsConfigControl()
        {
            InitializeComponent();

            LightsConfigControl_ViewModel vm = (LightsConfigControl_ViewModel)DataContext;
            vm.PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// Both events are wired before Set, but Set mutes the child's ValueChanged, so loading a
        /// light does not write it back to the scene. When config is null, the editor keeps its
        /// view model's initial values.
        /// </summary>
        private Control CreatePointLightConfigControl(int index, SceneManager.Light config = null)
        {
            LightConfigControl ctx = new LightConfigControl(index);
            ctx.ValueChanged += OnLightChanged;
            ctx.RemoveRequest += OnLightRemoveRequest;

            if (config != null)
                ctx.Set(config);

            return ctx;
        }

        private void SetPointLightConfigControls(SceneManager.Light[] lights)
        {
            spLights.Children.Clear();

            for (int i = 0; i < lights.Length; ++i)
            {
                spLights.Children.Add(CreatePointLightConfigControl(i, lights[i]));
            }

            // Disables Add once the number of editors reaches the maximum.
            bAddPointLight.IsEnabled = spLights.Children.Count < SceneManager.PointLightCountMax;
        }

        /// <summary>
        /// Collects the lights in spLights order and skips any child that is not a
        /// LightConfigControl.
        /// </summary>
        private SceneManager.Light[] GetPointLights()
        {
            List<SceneManager.Light> things = new List<SceneManager.Light>();

            foreach (object child in spLights.Children)
            {
                LightConfigControl ctx = child as LightConfigControl;

                if (ctx != null)
                    things.Add(ctx.Light);
            }

            return things.ToArray();
        }

        /// <summary>
        /// Both scene values are written on any change, whichever property raised it.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            LightsConfigControl_ViewModel vm = (LightsConfigControl_ViewModel)DataContext;

            SceneManager scn = SceneManager.Instance;
            scn.AmbientLightBrightness = (float)vm.AmbientLightBrightness;
            scn.ShowLightPosition = vm.ShowLightPos;

            SceneManager.Instance.ScheduleRedraw();
        }

        public void Init(bool backup = true)
        {
            m_isInited = true;

            LightsConfigControl_ViewModel vm = (LightsConfigControl_ViewModel)DataContext;
            // The handler is detached so that loading the scene's values into the view model does
            // not write them back.
            vm.PropertyChanged -= OnPropertyChanged;
            SceneManager scn = SceneManager.Instance;
            SceneManager.Light[] lights = scn.GetLights();
            vm.AmbientLightBrightness = scn.AmbientLightBrightness;
            vm.ShowLightPos = scn.ShowLightPosition;

            // The Restore defaults button calls Init with backup false. The backup therefore keeps
            // the state from the last backing Init, and Cancel can still undo the defaults.
            if (backup)
            {
                m_configBackup.AmbientLightBrightness = vm.AmbientLightBrightness;
                m_configBackup.ShowLightPos = vm.ShowLightPos;
            }

            if (backup)
            {
                m_lightsBackup.Clear();
                m_lightsBackup.AddRange(lights);
            }

            SetPointLightConfigControls(lights);

            vm.PropertyChanged += OnPropertyChanged;

            m_isInited = true;
        }

        public void Restore()
        {
            LightsConfigControl_ViewModel vm = (LightsConfigControl_ViewModel)DataContext;
            vm.PropertyChanged -= OnPropertyChanged;
            vm.AmbientLightBrightness = m_configBackup.AmbientLightBrightness;
            vm.ShowLightPos = m_configBackup.ShowLightPos;
            vm.PropertyChanged += OnPropertyChanged;
            // The handler was detached above, so the restored values are written to the scene here.
            OnPropertyChanged(vm, null);

            // The editors are rebuilt first, with their events muted by Set. The scene then
            // receives the whole backed-up list at once.
            SetPointLightConfigControls(m_lightsBackup.ToArray());

            SceneManager.Instance.SetLights(m_lightsBackup.ToArray());

            SceneManager.Instance.ScheduleRedraw();
        }

        public void Save()
        {
            if (!m_isInited)
                return;

            LightsConfigControl_ViewModel vm = (LightsConfigControl_ViewModel)DataContext;

            XmlDocument doc = new XmlDocument();
            // Builds a Lights root holding one Ambient Light element, followed by one Point Light
            // element per editor in list order.
            XmlElement envElem = doc.CreateElement("Lights");
            _ = doc.AppendChild(envElem);

            XmlElement ambLightElem = doc.CreateElement("Light");
            ambLightElem.SetAttribute("Type", "Ambient");
            // The invariant culture keeps "." as the decimal separator whatever the user's locale.
            // "F3" turns brightness 0.5 into "0.500".
            ambLightElem.SetAttribute("Brightness", vm.AmbientLightBrightness.ToString("F3",
                                                                                       CultureInfo.InvariantCulture));
            _ = envElem.AppendChild(ambLightElem);

            foreach (object child in spLights.Children)
            {
                LightConfigControl childAsLight = child as LightConfigControl;

                if (childAsLight != null)
                {
                    SceneManager.Light light = childAsLight.Light;
                    XmlElement lightElem = doc.CreateElement("Light");
                    lightElem.SetAttribute("Type", "Point");
                    lightElem.SetAttribute("Brightness", light.Brightness.ToString("F3",
                                                                                    CultureInfo.InvariantCulture));
                    // Positions and colors are written with two decimals, so x = 1.234 becomes
                    // "1.23" and finer values are rounded in what is sent.
                    lightElem.SetAttribute("PosX", light.Position.x.ToString("F2", CultureInfo.InvariantCulture));
                    lightElem.SetAttribute("PosY", light.Position.y.ToString("F2", CultureInfo.InvariantCulture));
                    lightElem.SetAttribute("PosZ", light.Position.z.ToString("F2", CultureInfo.InvariantCulture));
                    lightElem.SetAttribute("ColR", light.Color.x.ToString("F2", CultureInfo.InvariantCulture));
                    lightElem.SetAttribute("ColG", light.Color.y.ToString("F2", CultureInfo.InvariantCulture));
                    lightElem.SetAttribute("ColB", light.Color.z.ToString("F2", CultureInfo.InvariantCulture));
                    _ = envElem.AppendChild(lightElem);
                }
            }

            string str = doc.OuterXml;
            // Sends the result as XML text under the ProjectFile/Environment path. Nothing is sent
            // when there is no robot.
            KinematicsManager.Instance.Robot?.CYVIREL.UpdateProjectXMLElement("ProjectFile/Environment", str);
        }

        /// <summary>
        /// Finds the sender by reference in spLights. Its position there is the scene index passed
        /// to SetLight.
        /// </summary>
        private void OnLightChanged(LightConfigControl ctx)
        {
            for (int i = 0; i < spLights.Children.Count; ++i)
            {
                if (spLights.Children[i] == ctx)
                {
                    SceneManager.Instance.SetLight(i, ctx.Light);
                    SceneManager.Instance.ScheduleRedraw();
                    return;
                }
            }
        }

        /// <summary>
        /// The scene is reset first so that Init reads the defaults back into the view model and
        /// the editors.
        /// </summary>
        private void bRestoreDefaults_Click(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.SetDefaultLights();
            Init(backup: false);
        }

        /// <summary>
        /// After removal, the remaining editors are renumbered 0..n-1 so their headers stay
        /// consecutive. For example, removing the second of three makes the old third read "Point
        /// light 2". Add is re-enabled because the count is now below the maximum, and the whole
        /// list replaces the scene's lights.
        /// </summary>
        private void OnLightRemoveRequest(LightConfigControl ctx)
        {
            try
            {
                spLights.Children.Remove(ctx);

                for (int i = 0; i < spLights.Children.Count; ++i)
                {
                    LightConfigControl child = spLights.Children[i] as LightConfigControl;

                    if (child != null)
                        child.Index = i;
                }

                bAddPointLight.IsEnabled = true;

                SceneManager.Light[] lights = GetPointLights();
                SceneManager.Instance.SetLights(lights);
                SceneManager.Instance.ScheduleRedraw();
            }
            catch { }
        }

        private void bAddPointLight_Click(object sender, RoutedEventArgs e)
        {
            if (spLights.Children.Count < SceneManager.PointLightCountMax)
            {
                // The new editor's index is the count before adding, so it goes last.
                spLights.Children.Add(CreatePointLightConfigControl(spLights.Children.Count, null));
                bAddPointLight.IsEnabled = spLights.Children.Count < SceneManager.PointLightCountMax;

                SceneManager.Light[] lights = GetPointLights();
                SceneManager.Instance.SetLights(lights);
                SceneManager.Instance.ScheduleRedraw();
            }
        }
    }
}
