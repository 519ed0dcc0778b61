/*
 * Lists the *.prj files found directly in the chosen folder as ProjectButton children of
 * ContentPanel and raises ProjectSelected with the clicked file's name. Setting Folder updates the
 * caption and rebuilds the list. Unloaded removes the buttons and their click handlers, and the
 * next Loaded rebuilds them from the same folder.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.IO;
using RobotControl.DataTypes;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaktionslogik für ProjectFolderControl.xaml
    /// </summary>
    public partial class ProjectFolderControl : UserControl
    {
        public ProjectFolderControl()
        {
            InitializeComponent();
            Unloaded += ProjectFolderControl_Unloaded;
            Loaded += ProjectFolderControl_Loaded;
        }

        private bool m_WasUnloaded = false;

        private void ProjectFolderControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Rebuilds only after an unload, so the first Load does no enumeration and keeps what
            // the Folder setter built.
            if (m_WasUnloaded)
            {
                m_WasUnloaded = false;
                RefreshProjects();
            }
        }

        private void ProjectFolderControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearProjects();
            m_WasUnloaded = true;
        }

        public event LoadProjectHandler ProjectSelected;

        public delegate void LoadProjectHandler(string filename, int velocitySetting);

        private string m_Folder = ".";

        private void ClearProjects()
        {
            // Every child is cast to ProjectButton, so the panel must hold nothing else.
            foreach (var child in ContentPanel.Children)
            {
                var projectButton = (ProjectButton)child;
                projectButton.Clicked -= OnProjectSelected;
            }

            ContentPanel.Children.Clear();
        }

        private void RefreshProjects()
        {
            ClearProjects();

            // Only the folder's top level is searched, and an empty folder leaves the panel empty.
            foreach (string filename in Directory.EnumerateFiles(m_Folder, "*.prj", SearchOption.TopDirectoryOnly))
            {
                ProjectButton projectButton = new ProjectButton();
                projectButton.Filename = filename;
                projectButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                projectButton.Width = Double.NaN;
                projectButton.Clicked += OnProjectSelected;

                ContentPanel.Children.Add(projectButton);
            }
        }

        private void OnProjectSelected(string filename)
        {
            if (ProjectSelected != null)
            {
                ProjectSelected(filename, -1);
            }
        }

        public string Folder
        {
            get { return m_Folder; }
            set
            {
                if (value != m_Folder)
                {
                    m_Folder = value;
                    // With DataDirectory "D:\Data" and value "D:\Data\Demo", the caption becomes
                    // "\Demo" and then "Demo". A value equal to the data directory gives an empty
                    // caption.
                    string caption = m_Folder.Replace(Blackboard.Instance.DataDirectory, "");
                    Caption.Text = caption.Length > 0 ? caption.Substring(1) : caption;

                    RefreshProjects();
                }
            }
        }
    }
}
