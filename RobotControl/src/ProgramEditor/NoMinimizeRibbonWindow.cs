/*
 * Ribbon window without a minimize option: it replaces the window commands with a subclass that
 * disables and collapses the template's PART_Min button. Once the native handle exists, it also
 * clears the minimize-box bit from the window style.
 */
using Fluent;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace RobotControl.ProgramEditor
{
    public class NoMinimizeRibbonWindow : RibbonWindow
    {
        public NoMinimizeRibbonWindow()
            : base()
        {
            WindowCommands = new NoMinimizeWindowCommands();
        }

        /// <summary>
        /// Index passed to GetWindowLong and SetWindowLong to read and write the window style bits.
        /// </summary>
        private static readonly int GWL_STYLE = -16;
        private static readonly int WS_MINIMIZEBOX = 0x20000;

        [DllImport("User32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("User32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLongPtr(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// OnSourceInitialized is the first point where the window handle exists; reading the style
        /// first keeps every bit except the minimize box.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var hwnd = new WindowInteropHelper(this).Handle;
            var currentStyle = GetWindowLongPtr(hwnd, GWL_STYLE);
            SetWindowLongPtr(hwnd, GWL_STYLE, (int)(currentStyle & ~WS_MINIMIZEBOX));
        }

        public class NoMinimizeWindowCommands : WindowCommands
        {
            /// <summary>
            /// The template part can be looked up only after base.OnApplyTemplate has applied the
            /// template.
            /// </summary>
            public override void OnApplyTemplate()
            {
                base.OnApplyTemplate();

                var minButton = GetTemplateChild("PART_Min") as System.Windows.Controls.Button;
                minButton.IsEnabled = false;
                minButton.Visibility = Visibility.Collapsed;
            }
        }
    }
}
