/*
 * Displays a project tile: assigning Filename sets the name label and the full-path tooltip, and
 * loads a preview from a PNG that sits beside the project file. While the tile is loaded, it
 * listens for the connection manager's thumbnail notifications, so a regenerated thumbnail for
 * this project reloads the preview. UpdateImage queues its work on the control's dispatcher, so it
 * can be called from outside the UI thread. A click raises Clicked with the filename exactly as
 * assigned.
 */
using log4net;
using RobotControl.DataTypes;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for ProjectButton.xaml
    /// </summary>
    public partial class ProjectButton : UserControl
    {
        #region delegates

        /// <summary>
        /// Receives m_Filename as it was assigned, which may be relative, not the resolved
        /// AbsolutePath.
        /// </summary>
        public delegate void FileEventHandler(string filename);
        public event FileEventHandler Clicked;

        #endregion


        #region properties

        public string Filename
        {
            get { return m_Filename; }
            set
            {
                // Assigning the same value again changes nothing and does not reload the image; a
                // rewritten thumbnail is picked up through OnThumbnailUpdated instead.
                if (m_Filename != value)
                {
                    m_Filename = value;
                    // For example, "Cell\Pick.proj" shows as "Pick", while the tooltip gets the
                    // resolved absolute path.
                    FilenameText.Text = System.IO.Path.GetFileNameWithoutExtension(m_Filename);
                    MyToolTipText.Text = AbsolutePath;

                    UpdateImage();
                }
            }
        }


        #endregion


        #region public and override methods

        public ProjectButton()
        {
            InitializeComponent();
            // The preview stays hidden until the first Filename assignment runs UpdateImage.
            PreviewImage.Visibility = Visibility.Hidden;
            Loaded += OnLoad;
            Unloaded += OnUnload;
        }

        #endregion


        #region private methods and eventhandling

        void OnLoad(object sender, RoutedEventArgs e)
        {
            // Subscribing on Loaded and removing the handler on Unloaded keeps the singleton from
            // referencing tiles that are no longer shown; the pair also works when a tile is
            // loaded more than once.
            ConnectionSingleton.Instance.ConnectionManager.ThumbnailUpdated += OnThumbnailUpdated;
        }

        void OnUnload(object sender, RoutedEventArgs e)
        {
            ConnectionSingleton.Instance.ConnectionManager.ThumbnailUpdated -= OnThumbnailUpdated;
        }

        private void OnThumbnailUpdated(string file)
        {
            // Matches by exact string only: the notified file must equal this project's path with
            // its extension replaced by ".png", so a difference in case or separators is not
            // recognised.
            if (file == System.IO.Path.ChangeExtension(AbsolutePath, ".png"))
            {
                UpdateImage();
            }
        }

        private void UpdateImage()
        {
            // BeginInvoke returns immediately, and the path is read when the queued action runs,
            // so it uses whatever Filename holds at that point.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    string filename = System.IO.Path.ChangeExtension(AbsolutePath, ".png");
                    if (!String.IsNullOrEmpty(filename) && System.IO.File.Exists(filename))
                    {
                        var uri = new Uri(filename, UriKind.Absolute);

                        var image = new BitmapImage();
                        image.BeginInit();
                        // OnLoad reads the whole file during EndInit, so the PNG is not held open,
                        // and IgnoreImageCache makes a thumbnail rewritten under the same path
                        // load fresh instead of coming from the cache.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                        image.UriSource = uri;
                        image.EndInit();

                        PreviewImage.Source = image;
                        PreviewImage.Visibility = Visibility.Visible;
                        PreviewNotAvailable.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        PreviewImage.Visibility = Visibility.Collapsed;
                        PreviewNotAvailable.Visibility = Visibility.Visible;
                    }
                }
                catch (System.Exception ex)
                {
                    // Any load failure is logged and shows the placeholder, so no exception
                    // escapes the dispatcher callback.
                    log.ErrorFormat("Could not load project thumbnail: {0}", ex.Message);
                    PreviewImage.Visibility = Visibility.Hidden;
                    PreviewNotAvailable.Visibility = Visibility.Visible;
                }
            }));
        }

        private void Project_Clicked(object sender, RoutedEventArgs e)
        {
            Clicked?.Invoke(m_Filename);
        }

        #endregion


        #region properties

        /// <summary>
        /// A rooted Filename is used unchanged; a relative one is joined to
        /// PathSingleton.Instance.ProjectsBaseDir, e.g. "Cell\A.proj" becomes
        /// ProjectsBaseDir\Cell\A.proj.
        /// </summary>
        private string AbsolutePath
        {
            get
            {
                if (System.IO.Path.IsPathRooted(Filename))
                    return Filename;

                return System.IO.Path.Combine(PathSingleton.Instance.ProjectsBaseDir, Filename);
            }
        }

        #endregion

        private string m_Filename;

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
