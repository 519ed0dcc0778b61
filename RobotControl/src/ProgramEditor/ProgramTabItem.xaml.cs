/*
 * Hosts one robot program's ProgramCtrl as a tab and keeps the tab header in step with it,
 * rebuilding the header text whenever the modified flag, the active-command state or the loaded
 * file changes. Cut and set-start requests raised by the ProgramCtrl are forwarded through this
 * tab's own events, with the set-start request gaining the program's file name. Load and save
 * results are reported as status text through RequestToolStripUpdate. The close button lives in
 * the tab's template, so it is looked up and wired only after the tab has loaded, and unhooked
 * again on unload.
 */
using log4net;
using RobotControl.DataTypes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor
{
    public partial class ProgramTabItem : TabItem
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Plain public field with no logic attached here; callers set and read it directly.
        /// </summary>
        public bool IsMissionTab = false;

        public delegate void RequestCloseHandler(ProgramTabItem item);
        public delegate void RequestSetStartHandler(string fileName, uint number);
        public delegate void RequestToolStripUpdateHandler(string message);

        /// <summary>
        /// Found in the template by OnLoaded; stays null until the template lookup succeeds, so
        /// OnUnloaded checks it before unhooking.
        /// </summary>
        private Button m_closeButton = null;

        public CommandCtrlHolder SelectedCommandCtrl { get { return ProgramControl.SelectedCommandCtrl; } }

        public event RequestCutHandler RequestCut;
        private void IssueCutRequest(IEnumerable<uint> numbers, Guid id)
        {
            RequestCut?.Invoke(numbers, id);
        }

        public event RequestSetStartHandler SetStartRequest;
        private void SetStart(uint number)
        {
            string fileName = ProgramControl.FileName;
            SetStartRequest?.Invoke(fileName, number);
        }

        public event RequestCloseHandler RequestClose;
        private void RequestCloseTab()
        {
            RequestClose?.Invoke(this);
        }

        public event RequestToolStripUpdateHandler RequestToolStripUpdate;

        public event ModifiedHandler ModifiedFlagChanged;

        /// <summary>
        /// Set by SetActiveCommand and cleared by SetNoActiveCommand; UpdateFileName reads it to
        /// decide on the "●" header prefix.
        /// </summary>
        private bool MyHasActiveCommandFlag = false;

        /// <summary>
        /// Created once with the tab and shown as its Content; every load, save and
        /// command-highlight call is delegated to it.
        /// </summary>
        public ProgramCtrl ProgramControl { get; private set; } = new ProgramCtrl();
       
        public ProgramTabItem()
        {
            Content = ProgramControl;

            // Sets an initial header, which is the EmptyProgramName text since no file is loaded
            // yet.
            UpdateFileName();

            ProgramControl.RequestCut += MyProgramControl_RequestCut;
            ProgramControl.SetStartRequest += MyProgramControl_SetStartRequest;
            ProgramControl.ModifiedFlagChanged += MyProgramControl_ModifiedFlagChanged;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

           
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {

            // Polls on a background task because the templated close button may not exist yet when
            // Loaded fires; each attempt runs on the UI thread through Dispatcher.Invoke, since
            // template lookups must happen there.
            Task.Factory.StartNew(() =>
            {
                DateTime t1 = DateTime.Now;

                while (m_closeButton == null)
                {
                    Dispatcher.Invoke(() =>
                    {
                        TryFindResource("StyleProgramTabItem");

                        Template.FindName("StyleProgramTabItem", this);

                         m_closeButton = (Button)Template.FindName("bProgramTabClose", this);
                        if (m_closeButton != null)
                        {
                            // Hooked once per load: the loop stops as soon as the button is found.
                            m_closeButton.Click += OnButtonCloseClicked;
                        }

                    });

                    if (m_closeButton == null)
                    {
                        // We failed, let's give it another attempt
                        var ts = DateTime.Now - t1;
                        // Retries every 500 ms until 15 seconds have passed since the first
                        // attempt, giving about 30 attempts before the error is logged and polling
                        // stops.
                        if (ts < TimeSpan.FromSeconds(15))
                        {
                            Thread.Sleep(TimeSpan.FromMilliseconds(500));
                        }
                        else
                        {
                            log.Error($"Could not connect program tab close button");
                            break;
                        }
                    }
               }


            });


        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (m_closeButton != null)
            {
                m_closeButton.Click -= OnButtonCloseClicked;
                // Looked up and hooked again when the tab is loaded again
                m_closeButton = null;
            }
        }

        private void OnButtonCloseClicked(object sender, RoutedEventArgs e)
        {
            RequestCloseTab();
        }


        /// <summary>
        /// Path of the program relative to ProgramsBaseDir, or null when no file is loaded; unlike
        /// the header text it keeps the extension.
        /// </summary>
        public string FileName
        {
            get
            {
                if (ProgramControl.FileName != null)
                {
                    string programPath = Path.GetFullPath(ProgramControl.FileName);
                    string basePath = PathSingleton.Instance.ProgramsBaseDir;
                    string fileDir = Path.GetDirectoryName(programPath);

                    string relativePath;

                    // Only cuts off the base directory when the file lies below it; the extra 1
                    // skips the separator after the base path.
                    if (fileDir.Length > basePath.Length)
                        relativePath = Path.Combine(fileDir.Substring(basePath.Length + 1), Path.GetFileName(programPath));
                    else
                        relativePath = ProgramControl.FileName;


                    return relativePath;
                }

                return null;
            }
        }

        /// <summary>
        /// Builds the header as an optional "●" for a running program, then the relative name
        /// without extension (or the EmptyProgramName text), then "*" when unsaved; for example
        /// "Sub\Weld" under the base folder, running and modified, becomes "●Sub\Weld*".
        /// </summary>
        private void UpdateFileName()
        {
            string tabText = "";

            if (MyHasActiveCommandFlag)
            {
                tabText += "●";
            }

            if (ProgramControl.FileName != null)
            {
                string programPath = Path.GetFullPath(ProgramControl.FileName);
                string basePath = PathSingleton.Instance.ProgramsBaseDir;
                string fileDir = Path.GetDirectoryName(programPath);


                string relativePath;

                // With base "C:\Progs" and file "C:\Progs\Sub\Weld.prg", fileDir "C:\Progs\Sub" is
                // longer, so Substring(9) gives "Sub" and the header name is "Sub\Weld"; a file
                // directly in the base folder gives just "Weld".
                if (fileDir.Length > basePath.Length)
                    relativePath = Path.Combine(fileDir.Substring(basePath.Length + 1), Path.GetFileNameWithoutExtension(ProgramControl.FileName));
                else
                    relativePath = Path.GetFileNameWithoutExtension(ProgramControl.FileName);

                tabText += relativePath; 
            }
            else
            {
                tabText += App.LoadString("EmptyProgramName");
            }

            if (ProgramControl.IsModified)
            {
                tabText += "*";
            }


            Header = tabText;
        }

        void MyProgramControl_ModifiedFlagChanged()
        {
            // Header is refreshed before listeners are notified, so they see the new "*" state
            // already shown.
            UpdateFileName();

            ModifiedFlagChanged?.Invoke();
        }

        private void MyProgramControl_SetStartRequest(uint idx)
        {
            SetStart(idx);
        }

        private void MyProgramControl_RequestCut(System.Collections.Generic.IEnumerable<uint> numbers, Guid id)
        {
            IssueCutRequest(numbers, id);
        }

        /// <summary>
        /// The load context is passed by ref so changes made by ProgramControl.LoadFromFile reach
        /// the caller; the header is refreshed whether or not loading succeeded.
        /// </summary>
        public bool LoadFromFile(string fileName, ref ProgramCtrl.ProgramLoadContext programLoadContext)
        {
            bool success = ProgramControl.LoadFromFile(fileName, ref programLoadContext);
         
            if (success)
            {
                RequestToolStripUpdate?.Invoke(App.LoadString("ProgramTabLoaded", fileName));
            }
            else
            {
                RequestToolStripUpdate?.Invoke(App.LoadString("ProgramTabErrorLoading", fileName));
            }

            UpdateFileName();

            return success;
        }

        public void SaveToFile(string fileName, bool force)
        {
            // Skips writing when nothing changed, unless forced or the program reports a
            // configuration conflict.
            if (force || ProgramControl.IsModified || ProgramControl.HasConfigurationConflict)
            {
                if (ProgramControl.SaveToFile(fileName))
                {
                    RequestToolStripUpdate?.Invoke(App.LoadString("ProgramTabSaved", fileName));
                    ProgramControl.IsModified = false;
                }
                else
                {
                    RequestToolStripUpdate?.Invoke(App.LoadString("ProgramTabErrorSaving", fileName));
                }

                UpdateFileName();
            }
        }


        /// <summary>
        /// The flag is set before the header refresh so the "●" marker appears together with the
        /// highlighted command.
        /// </summary>
        public void SetActiveCommand(uint cmdNr)
        {
            MyHasActiveCommandFlag = true;

            UpdateFileName();
            ProgramControl.SetActiveCommand(cmdNr);
        }

        public void SetNoActiveCommand()
        {
            MyHasActiveCommandFlag = false;

            UpdateFileName();
            ProgramControl.SetNoActiveCommand();
        }

    }
}
