// Stand-in for OpenTK's GLWpfControl (namespace OpenTK.Wpf): only the members RobotControl uses.
// No OpenGL context is made: the control is an empty element that draws nothing.
using System;
using System.Windows;

namespace OpenTK.Wpf
{
    /// <summary>The OpenGL version and render mode asked of GLWpfControl.Start.</summary>
    public class GLWpfControlSettings
    {
        public int MajorVersion { get; set; } = 3;

        public int MinorVersion { get; set; } = 3;

        public bool RenderContinuously { get; set; } = true;
    }

    /// <summary>An empty element in place of the OpenGL surface.</summary>
    public class GLWpfControl : FrameworkElement
    {
        public bool RenderContinuously { get; set; } = true;

        /// <summary>Raised for each frame to draw; never raised here, as there is no OpenGL context.</summary>
        public event Action<TimeSpan> Render;

        /// <summary>The framebuffer a frame is drawn into (0: none here).</summary>
        public int Framebuffer { get; }

        /// <summary>Takes the render mode from the settings; no OpenGL context is made.</summary>
        public void Start(GLWpfControlSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            this.RenderContinuously = settings.RenderContinuously;
        }
    }
}
