/*
 * A WPF user control that shows a program file's name, without folder or extension, and marks by
 * its border brushes whether that program is the active one. Each setter stores its field first,
 * then updates the visuals it owns.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for ProgramControl.xaml
    /// </summary>
    public partial class ProgramControl : UserControl
    {
        public ProgramControl()
        {
            // This must run before either setter is used, since both touch named elements created
            // by the markup.
            InitializeComponent();
        }
        
        public string Filename
        {
            get
            {
                return m_Filename;
            }
            set
            {
                m_Filename = value;

                string label;
                // Null, empty or "n/a" falls through to the fixed "AutoGen.xml" label.
                if ((m_Filename != null) && (m_Filename != "n/a") && (m_Filename.Length > 0))
                {
                    string fileFullPath = System.IO.Path.GetFullPath(m_Filename);
                    string folder = System.IO.Path.GetDirectoryName(fileFullPath);

                    label = System.IO.Path.Combine(folder, System.IO.Path.GetFileNameWithoutExtension(fileFullPath));
                    // Strips the folder and its separator, e.g. "C:\progs\pick.xml" becomes
                    // "pick"; trimming the separator first keeps a root folder like "C:\" from
                    // cutting one character too many.
                    label = label.Substring(folder.TrimEnd(System.IO.Path.DirectorySeparatorChar).Length + 1);
                }
                else
                {
                    label = "AutoGen.xml";
                }

                this.FilenameLabel.Text = label;
            }
        }
        private string m_Filename = "";


        public bool IsActiveProgram
        {
            get
            {
                return m_bIsActive;
            }

            set
            {
                m_bIsActive = value;

                if (m_bIsActive)
                {
                    // Resource references resolve dynamically, so the brushes follow theme
                    // changes.
                    Border.SetResourceReference(Border.BackgroundProperty, "DiagonalFilling");
                    Border.SetResourceReference(Border.BorderBrushProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                }
                else
                {
                    Border.SetResourceReference(Border.BackgroundProperty, "Fluent.Ribbon.Brushes.AccentColorBrush20");
                    Border.SetResourceReference(Border.BorderBrushProperty, "GrayBrush4");
                }
            }
        }
        private bool m_bIsActive = false;
    }
}
