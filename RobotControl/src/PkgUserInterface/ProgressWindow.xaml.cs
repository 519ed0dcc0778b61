/*
 * Shows a WPF progress dialog and, once loaded, strips the system menu style from its window, so
 * the caption shows no system menu or buttons. Minimum, Maximum and Value pass through to the XAML
 * progress bar, and each setter refreshes the percentage label; Description passes through to a
 * text label.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();
            // The style change waits for Loaded because the native window handle is not available
            // during construction.
            this.Loaded += OnLoaded;
        }

        #region Definition Windows API
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;
        
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        #endregion
        
        private void OnLoaded(Object sender, RoutedEventArgs e)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // Reads the current style and clears only the system menu bit, keeping every other
            // style bit.
            SetWindowLong(hwnd, GWL_STYLE, 
                GetWindowLong(hwnd, GWL_STYLE) & (~WS_SYSMENU));
        }

        #region Progress Bar Stuffs
        public double Minimum
        {
            get { return MyProgressBar.Minimum; }
            set 
            { 
                MyProgressBar.Minimum = value;
                UpdatePercent();
            }
        }
        
        public double Maximum
        {
            get { return MyProgressBar.Maximum; }
            set 
            { 
                MyProgressBar.Maximum = value;
                UpdatePercent();
            }
        }

        public double Value
        {
            get { return MyProgressBar.Value; }
            set 
            { 
                MyProgressBar.Value = value;
                UpdatePercent();
            }
        }

        private void UpdatePercent()
        {
            double max = MyProgressBar.Maximum - MyProgressBar.Minimum;
            
            // A zero range would divide by zero, so the label is blanked instead.
            if (max == 0)
            {
                MyPercentageLabel.Text = "";
                return;
            }

            double val = MyProgressBar.Value - MyProgressBar.Minimum;
            // The int cast truncates: minimum 10, maximum 40 and value 20 give 100*10/30 = 33.3,
            // shown as 33 %.
            double per = (int)(100 * val / max);
            
            MyPercentageLabel.Text = String.Format("{0:F0} %", per);
        }
        

        public string Description
        {
            get { return MyDescriptionLabel.Text; }
            set { MyDescriptionLabel.Text = value; } 
        }
        #endregion
    }
}
