/*
 * Holds the one program editor window of the program. The window is created on first use, on the
 * UI thread, and lives until the main window closes (closing the editor only hides it). The ribbons
 * and the program status tile show it, the 2-D map and the joystick work on its tabs, and the
 * joystick adds joint and linear moves to the robot's current position through it.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace RobotControl.ProgramEditor
{
    public sealed class ProgramEditorSingleton
    {
        private static readonly Lazy<ProgramEditorSingleton> instance = new Lazy<ProgramEditorSingleton>(() => new ProgramEditorSingleton());

        /// <summary>
        /// Created and read on the UI thread only.
        /// </summary>
        private ProgramEditor m_programEditor;

        public static ProgramEditorSingleton Instance => instance.Value;

        private ProgramEditorSingleton()
        {
        }

        /// <summary>
        /// The editor window; created (hidden) on first use.
        /// </summary>
        public ProgramEditor ProgramEditor
        {
            get
            {
                Dispatcher dispatcher = Application.Current.Dispatcher;
                if (!dispatcher.CheckAccess())
                {
                    return dispatcher.Invoke(() => ProgramEditor);
                }
                if (m_programEditor == null)
                {
                    m_programEditor = new ProgramEditor();
                }
                return m_programEditor;
            }
        }

        /// <summary>
        /// Shows the editor window in front, also when it was hidden or minimized.
        /// </summary>
        public void ShowProgramEditor()
        {
            ProgramEditor editor = ProgramEditor;
            editor.Show();
            if (editor.WindowState == WindowState.Minimized)
            {
                editor.WindowState = WindowState.Normal;
            }
            editor.Activate();
        }

        /// <summary>
        /// Adds a joint move to the robot's current position after the selected line of the
        /// selected program.
        /// </summary>
        public void AddJointCommand()
        {
            ProgramEditor.AddJointCommand();
        }

        /// <summary>
        /// Adds a linear move to the robot's current pose after the selected line of the selected
        /// program.
        /// </summary>
        public void AddLinearCommand()
        {
            ProgramEditor.AddLinearCommand();
        }
    }
}
