/*
 * Edits one point light's position, color and brightness, which are bound to a view model created
 * in XAML. Any change to that view model is forwarded as ValueChanged to the owning list, and the
 * Remove button raises RemoveRequest. The owner assigns Index, which drives the header text, and
 * loads values through Set, which mutes ValueChanged so that loading does not echo back into the
 * scene.
 */
using RobotControl.Scene;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.Scene
{
    /// <summary>
    /// Holds one point light's position, color and brightness for two-way binding. Each setter
    /// raises PropertyChanged only when the value differs. A new editor starts as a white light of
    /// brightness 10 at the origin, the same values as LightConfigControl.Reset.
    /// </summary>
    public class LightConfigControl_ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;


        private float m_posX;

        public float PosX
        {
            get
            {
                return m_posX;
            }
            set
            {
                if (m_posX != value)
                {
                    m_posX = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PosX)));
                }
            }
        }


        private float m_posY;

        public float PosY
        {
            get
            {
                return m_posY;
            }
            set
            {
                if (m_posY != value)
                {
                    m_posY = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PosY)));
                }
            }
        }


        private float m_posZ;

        public float PosZ
        {
            get
            {
                return m_posZ;
            }
            set
            {
                if (m_posZ != value)
                {
                    m_posZ = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PosZ)));
                }
            }
        }


        private float m_colR = 1f;

        public float ColR
        {
            get
            {
                return m_colR;
            }
            set
            {
                if (m_colR != value)
                {
                    m_colR = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ColR)));
                }
            }
        }


        private float m_colG = 1f;

        public float ColG
        {
            get
            {
                return m_colG;
            }
            set
            {
                if (m_colG != value)
                {
                    m_colG = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ColG)));
                }
            }
        }


        private float m_colB = 1f;

        public float ColB
        {
            get
            {
                return m_colB;
            }
            set
            {
                if (m_colB != value)
                {
                    m_colB = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ColB)));
                }
            }
        }


        private float m_brightness = 10f;

        public float Brightness
        {
            get
            {
                return m_brightness;
            }
            set
            {
                if (m_brightness != value)
                {
                    m_brightness = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Brightness)));
                }
            }
        }


        /// <summary>
        /// A new scene light built from the current values.
        /// </summary>
        public SceneManager.Light Light => new SceneManager.Light(new DataTypes.Vector3(PosX, PosY, PosZ),
                                                                  new DataTypes.Vector3(ColR, ColG, ColB),
                                                                  Brightness);
    }

    /// <summary>
    ///   Interaction logic for LightConfigControl.xaml
    /// </summary>
    public partial class LightConfigControl : UserControl
    {
        public delegate void ChangedHandler(LightConfigControl ctx);

        public event ChangedHandler ValueChanged;

        public event ChangedHandler RemoveRequest;


        private readonly string m_headerFormat;

        /// <summary>
        /// Stays -1 until the owner assigns a position. The header shows Index + 1, so -1 would
        /// read 0.
        /// </summary>
        private int m_index = -1;

        public int Index
        {
            get
            {
                return m_index;
            }
            set
            {
                if (m_index != value)
                {
                    m_index = value;
                    UpdateHeader();
                }
            }
        }

        public LightConfigControl(int idx = -1)
        {
            // This runs before InitializeComponent, so the IsInitialized check in UpdateHeader
            // keeps it from touching tbHeader. The header is written again at the end of the
            // constructor.
            Index = idx;
            InitializeComponent();

            LightConfigControl_ViewModel vm = (LightConfigControl_ViewModel)DataContext;
            vm.PropertyChanged += OnPropertyChanged;

            // The XAML text "Point light {0}" becomes the format, so with Index 0 the header reads
            // "Point light 1".
            m_headerFormat = tbHeader.Text;
            UpdateHeader();
        }

        private void UpdateHeader()
        {
            // Header writes must happen on the UI thread, so calls from other threads are queued
            // there and return at once.
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke(new Action(UpdateHeader));
                return;
            }

            if (!IsInitialized)
                return;

            tbHeader.Text = string.Format(m_headerFormat, Index + 1);
        }

        public void Set(DataTypes.Vector3 position, DataTypes.Vector3 color, float brightness)
        {
            LightConfigControl_ViewModel vm = (LightConfigControl_ViewModel)DataContext;
            // The handler is detached during the seven assignments so that loading values raises
            // no ValueChanged.
            vm.PropertyChanged -= OnPropertyChanged;
            vm.PosX = position.x;
            vm.PosY = position.y;
            vm.PosZ = position.z;
            vm.ColR = color.x;
            vm.ColG = color.y;
            vm.ColB = color.z;
            vm.Brightness = brightness;
            vm.PropertyChanged += OnPropertyChanged;
        }

        public void Set(SceneManager.Light light)
        {
            Set(light.Position, light.Color, light.Brightness);
        }

        public void Reset()
        {
            // Resets to the origin position, white color (1, 1, 1) and brightness 10.
            Set(new DataTypes.Vector3(), new DataTypes.Vector3(1f, 1f, 1f), 10f);
        }

        public SceneManager.Light Light
        {
            get
            {
                LightConfigControl_ViewModel vm = (LightConfigControl_ViewModel)DataContext;
                return vm.Light;
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ValueChanged?.Invoke(this);
        }

        private void bRemove_Click(object sender, RoutedEventArgs e)
        {
            RemoveRequest?.Invoke(this);
        }
    }
}
