/*
 * Edits one path command step by copying its values into the panel's controls and writing every
 * control change straight back into the same command object. Construction stores the command and
 * the program editor, points the file-exists validator at the edited program's folder, and calls
 * UpdateLogic. UpdateLogic fills the controls from the command, or shows defaults and disables the
 * groups when there is no command. Each change handler wraps a single property write in the
 * SignalBeginEdit, SignalCaptionChanged, SignalEndEdit bracket, and Caption rebuilds its text from
 * the command. File selection runs through an open dialog whose FileOk handler rejects files
 * outside the base folder; the chosen path is stored relative to that folder.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;

using log4net;

using Xceed.Wpf.Toolkit;

using RobotControl.Programs;
using RobotControl.PkgUserInterface.Message;


namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Control for editing the command path.
    /// </summary>
    public partial class CommandCtrl_Path : CommandCtrl
    {
        /// <summary>
        /// Logger keyed to this class's type; in this class it records only failures of the file
        /// selection dialog.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Reference to command in robot file
        /// </summary>
        private readonly CommandPath MyCommand;

        /// <summary>
        /// Reference to the program editor.
        /// </summary>
        private readonly ProgramCtrl m_programCtrl;

        /// <summary>
        /// Default ctor
        /// </summary>
        /// <param name="kinematicInfo">The kinematic info. Required to update velocity.</param>
        /// <param name="command">The command that is edited.</param>
        public CommandCtrl_Path(CommandPath command,  Kinematic.KinematicInfo kinematicInfo, ProgramCtrl programCtrl)
            : base(kinematicInfo)
        {
            InitializeComponent();

            // Every handler below checks this for null before writing into it, so with a null
            // command all control changes are ignored.
            MyCommand = command;

            m_programCtrl = programCtrl;
            // The validation rule checks names against the folder of the edited program; for
            // example, a program at C:\Progs\A\main.prg gives C:\Progs\A.
            string parent_dir = System.IO.Path.GetDirectoryName(m_programCtrl.FileName);
            valFileExists.ParentDir = parent_dir;

            // Must run after MyCommand is assigned, because it reads the command to fill the
            // controls.
            UpdateLogic();
        }

        public override Command GenericCommand
        {
            get { return MyCommand; }
        }

        /// <summary>
        /// Updates the caption of this control.
        /// </summary>
        /// <returns>Caption for this control</returns>
        public override string Caption
        {
            get
            {
                // Without a command the caption is empty instead of a formatted string full of
                // blanks.
                if (MyCommand == null)
                {
                    return "";
                }
                else
                {
                    // The resource string receives the file name, then the six offset texts in X,
                    // Y, Z, Alpha, Beta, Gamma order.
                    string caption = App.LoadString("CommandCtrl_Path_Caption",
                                                     MyCommand.File,
                                                     MyCommand.OffsetXString, MyCommand.OffsetYString, MyCommand.OffsetZString,
                                                     MyCommand.OffsetAlphaString,    MyCommand.OffsetBetaString, MyCommand.OffsetGammaString);
                    // The description is appended only when it is not empty, for example "caption
                    // - weld seam".
                    if (MyCommand.Description != "")
                    {
                        caption = caption + " - " + MyCommand.Description;
                    }
                    return caption;
                }
            }
        }


        /// <summary>
        /// Enabled or disables the logic for this gui
        /// </summary>
        protected override void UpdateLogic()
        {
            // Set while controls are loaded from the command. Apart from the smoothing handler, the
            // change handlers in this class do not check it, so any other assignment below that
            // changes a control's value still runs its handler and writes that value back into MyCommand.
            IsUpdating = true;
            // Caps the first velocity at the robot's Cartesian maximum, or leaves it unbounded
            // when no robot or kinematic info is loaded.
            tbVelocity1.Maximum = Kinematic.KinematicsManager.Instance.Robot?.KinematicInfo?.VelocityMaxCart ?? double.PositiveInfinity;
            if (MyCommand == null)
            {
                // No command selected
                MyParametersGroupBox.IsEnabled = false;
                // Neutral defaults while the parameter and description groups are disabled. The
                // handlers return early for a null command, so none of these values is stored.
                tbFile.Text                   = "";
                tbVelocity1.Value             = 0.0;
                tbVelocity2.Value = 0.0;
                MyOffsetX.Text                  = "";
                MyOffsetY.Text                  = "";
                MyOffsetZ.Text                  = "";
                MyOffsetAlpha.Text              = "";
                MyOffsetBeta.Text               = "";
                MyOffsetGamma.Text              = "";
                tbScaling.Value               = 1.0;
                tbStartDist.Value              = 0.0;
                tbEndDist.Value                = 0.0;
                // With a null command the type handler returns before setting the channel maximum,
                // so only the markup's minimum of 1 applies here.
                MyChannelNumericUpDown.Value = 21;
                MyTypeComboBox.SelectedIndex = 0;
                MySmoothingComboBox.SelectedIndex = 0;
                MyDescriptionGroupBox.IsEnabled = false;
                MyDescription.Text            = "";
            }
            else
            {
                // Command selected
                MyParametersGroupBox.IsEnabled = true;
                tbFile.Text                   = MyCommand.File;
                tbVelocity1.Value             = MyCommand.velMms;
                tbVelocity2.Value             = MyCommand.velMms2;
                MyOffsetX.Text                  = MyCommand.OffsetXString;
                MyOffsetY.Text                  = MyCommand.OffsetYString;
                MyOffsetZ.Text                  = MyCommand.OffsetZString;
                MyOffsetAlpha.Text              = MyCommand.OffsetAlphaString;
                MyOffsetBeta.Text               = MyCommand.OffsetBetaString;
                MyOffsetGamma.Text              = MyCommand.OffsetGammaString;
                tbScaling.Value               = MyCommand.Scaling; 
                tbDeltaZ.Value                = MyCommand.DeltaZ;
                tbAngleResolution.Value       = MyCommand.AngleResolution;
                tbStartDist.Value              = MyCommand.StartDist;
                tbEndDist.Value                = MyCommand.EndDist;
                // The channel value is set before the type below; its Maximum is changed only by
                // the type selection handler.
                MyChannelNumericUpDown.Value = MyCommand.Channel;

                // local true maps to index 0 "Local" and false to index 1 "Global". When the index
                // actually changes, the SelectionChanged event also sets the channel maximum.
                if (MyCommand.local) // local
                {
                    MyTypeComboBox.SelectedIndex = 0;
                }
                else // global
                {
                    MyTypeComboBox.SelectedIndex = 1;
                }

                // Only the exact value 1 checks the box. Any other value, for example 2, shows
                // unchecked, and unchecking later stores 0.
                if (MyCommand.AutomElementOrder == 1)
                {
                    MyStateCheckBox.IsChecked = true;
                }
                else
                {
                    MyStateCheckBox.IsChecked = false;
                }


                // Same rule as the element order: only exactly 1 shows as checked.
                if (MyCommand.UsePointElements == 1)
                {
                    MyPointCheckBox.IsChecked = true;
                }
                else
                {
                    MyPointCheckBox.IsChecked = false;
                }



                 // Exact equality: only 1.0 selects "On". For example, 0.5 selects "Off"; the
                 // smoothing handler ignores this change while IsUpdating is set.
                 if (MyCommand.Smoothing == 1.0)
                {
                    MySmoothingComboBox.SelectedIndex = 0;
                }
                 else
                {
                    MySmoothingComboBox.SelectedIndex = 1;
                }
                MyDescriptionGroupBox.IsEnabled = true;
                MyDescription.Text            = MyCommand.Description;
            }
            IsUpdating = false;
        }


        /// <summary>
        /// Path file string has changed
        /// </summary>
        private void tbFile_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Stores the name on every keystroke, then takes the validator's folder from the
            // program file again. The dialog handler assigns tbFile.Text after setting its own
            // folder, so this line overrides that folder.
            SetFileName(tbFile.Text);
            string parent_dir = System.IO.Path.GetDirectoryName(m_programCtrl.FileName);
            valFileExists.ParentDir = parent_dir;
        }

        /// <summary>
        /// Path file changed
        /// </summary>
        private void SetFileName(string filename)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                // The bracket every handler here uses: begin the edit, change one property, signal
                // the caption, end the edit.
                SignalBeginEdit();
                // Stored as typed, even while the binding shows a validation error, because
                // TextChanged fires regardless of validation.
                MyCommand.File = filename;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Callback called when select file button is pressed.
        /// </summary>
        private void bSelectFile_Click(object sender, RoutedEventArgs e)
        {
            // Any failure from the dialog or the path handling is logged and swallowed, so it
            // never reaches the caller.
            try
            {
                // Exit if no command selected
                if (MyCommand != null)
                {
                    // Create dialog box
                    OpenFileDialog dlg = new OpenFileDialog();
                    // Filters, inital directory and file name
                    dlg.Title = App.LoadString("CommandCtrl_Path_FileDialogTitle");
                    dlg.Filter = App.LoadString("CommandCtrl_Path_FileFilter");
                    // The dialog opens in the programs base folder with the current text
                    // pre-filled; the FileOk handler applies the folder rule before the dialog
                    // closes.
                    dlg.InitialDirectory = DataTypes.PathSingleton.Instance.ProgramsBaseDir;
                    dlg.FileName = tbFile.Text;
                    
                    // Dialog box style
                    dlg.CheckFileExists = true;
                    // Together with CheckFileExists, only existing files in existing folders can
                    // be confirmed.
                    dlg.CheckPathExists = true;
                    dlg.Multiselect = false;            // Don't allow multiple selection
                    dlg.ShowReadOnly = true;
                    
                    // Need to forbid selection of files outside baseDir, but allow subdirs
                    dlg.FileOk += Dlg_FileOk;
                    
                    // Show open file dialog box
                    Nullable<bool> result = dlg.ShowDialog();
                    // Process open file dialog box results 
                    if (result == true)
                    {
                        // Open document
                        string full_filename = System.IO.Path.GetFullPath(dlg.FileName);

                        string parent_dir;
                        // Same base choice as Dlg_FileOk: the program's folder, or the programs
                        // base folder while the program has no file name.
                        if (!String.IsNullOrEmpty(m_programCtrl.FileName))
                        {
                            parent_dir = System.IO.Path.GetDirectoryName(m_programCtrl.FileName);
                        }
                        else
                        {
                            parent_dir = DataTypes.PathSingleton.Instance.ProgramsBaseDir;
                        }

                        string filename;
                        // Example: base C:\Progs\A and selection C:\Progs\A\sub\p.txt give
                        // sub\p.txt, because the + 1 drops the separator after the base. A path
                        // not starting with the base keeps only its file name, p.txt.
                        if (full_filename.StartsWith(parent_dir))
                        {
                            filename = full_filename.Substring(parent_dir.Length + 1); // + 1 to remove leading backslash
                        }
                        else
                        {
                            filename = System.IO.Path.GetFileName(full_filename);
                        }
                        SetFileName(filename);

                        // Assigning tbFile.Text below raises tbFile_TextChanged, which stores the
                        // name a second time and resets the validator folder from the program
                        // file.
                        valFileExists.ParentDir = parent_dir;
                        tbFile.Text = filename;
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CommandCtrl Path: Could not select path file: {0}", ex.Message);
            }
        }


        /// <summary>
        /// Runs when the user confirms a file. Setting e.Cancel to true keeps the dialog open so
        /// another file can be picked.
        /// </summary>
        private void Dlg_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Need to forbid selection of files outside baseDir, but allow subdirs
            Uri parentDir;
            string parent = System.IO.Path.GetDirectoryName(m_programCtrl.FileName);
            if (!string.IsNullOrEmpty(parent))
            {
                // The trailing separator matters for Uri.IsBaseOf, which ignores everything after
                // the base's last separator. Without it, base C:\Progs\A acts as C:\Progs\ and
                // C:\Progs\B\x.txt would pass; with C:\Progs\A\ only A and its subfolders pass.
                parentDir = new Uri(WithTrailingSeparator(parent));
            }
            else
            {
                parentDir = new Uri(WithTrailingSeparator(DataTypes.PathSingleton.Instance.ProgramsBaseDir));
            }
            var s = sender as FileDialog;
            // Multiselect is off, so FileName holds the one chosen path.
            bool selectedFileIsIllegal = !parentDir.IsBaseOf(new Uri(s.FileName));
            if (selectedFileIsIllegal)
            {
                // The message shows the base in URI form, for example /C:/Progs/A/, with forward
                // slashes.
                string MyString = App.LoadString("ProgramEditorInvalidFolder", parentDir.AbsolutePath);

                MessageDialog.ShowError(MyString, App.LoadString("ProgramEditorInvalidFolderMsgBoxTitle"), true, MessageDialog.Buttons.OK, true);
                e.Cancel = true;
            }
            else
            {
                e.Cancel = false;
            }
        }

        /// <summary>
        /// Appends a backslash so that the directory itself is used as base and not its parent
        /// </summary>
        private static string WithTrailingSeparator(string dir)
        {
            // Only a backslash counts as a separator; for example, C:\Progs becomes C:\Progs\.
            // Null or empty input comes back unchanged.
            if (!string.IsNullOrEmpty(dir) && !dir.EndsWith("\\"))
            {
                return dir + "\\";
            }
            return dir;
        }
        
        /// <summary>
        /// Velocity number up/down control value has changed
        /// </summary>
        private void tbVelocity_ValueChanged1(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
         
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A cleared control has a null Value, which is stored as 0.0.
                MyCommand.velMms = tbVelocity1.Value ?? 0.0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
           
            
        }

        /// <summary>
        /// Works like the first velocity, but has no robot-based maximum, only the markup's minimum
        /// of 0.
        /// </summary>
        private void tbVelocity_ValueChanged2(object sender, RoutedPropertyChangedEventArgs<object> e)
        {

            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.velMms2 = tbVelocity2.Value ?? 0.0;
                SignalCaptionChanged();
                SignalEndEdit();
            }


        }

        /// <summary>
        /// Angle resolution number up/down control value has changed
        /// </summary>
        private void tbAngleResolution_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A cleared field stores 1.0 here, unlike the other numeric fields, which fall
                // back to 0.0.
                MyCommand.AngleResolution = tbAngleResolution.Value ?? 1.0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Index 0 "On" stores 1.0. Any other index, including -1 for no selection, stores 0.0.
        /// </summary>
        private void ComboBoxSmoothing_ValueChanged(object sender, SelectionChangedEventArgs e)
        {
            // Exit if no command selected or controls are being loaded
            if (MyCommand != null && !IsUpdating)
            {
                SignalBeginEdit();
                if (MySmoothingComboBox.SelectedIndex == 0)
                    MyCommand.Smoothing = 1.0;
                else
                    MyCommand.Smoothing = 0.0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Toggle between with or without A/B element
        /// </summary>
        private void MyPointComboBox_Checked(object sender, RoutedEventArgs e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // Stored as 1 or 0; UpdateLogic reads back only exactly 1 as checked.
                MyCommand.UsePointElements = 1;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Toggle between with or without A/B element
        /// </summary>
        private void MyPointComboBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.UsePointElements = 0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Delta Z number up/down control value has changed
        /// </summary>
        private void tbDeltaZ_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A cleared field stores 0.0.
                MyCommand.DeltaZ = tbDeltaZ.Value ?? 0.0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        private void tbScaling_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A cleared field stores a scaling of 0.0, whereas the default shown without a
                // command is 1.0.
                MyCommand.Scaling = tbScaling.Value ?? 0.0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void tbStartDist_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A cleared field stores 0.0. Nothing in this class relates the start distance to
                // the end distance.
                MyCommand.StartDist = tbStartDist.Value ?? 0.0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        private void tbEndDist_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A cleared field stores 0.0, the same fallback as the start distance.
                MyCommand.EndDist = tbEndDist.Value ?? 0.0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Description text string has changed
        /// </summary>
        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // Also changes the caption, since Caption appends the description.
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }







        /// <summary>
        /// The offset text is stored unparsed in the command's string property, and Caption formats
        /// these same strings.
        /// </summary>
        private void MyCoordX_TextChanged(object sender, EventArgs e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.OffsetXString = MyOffsetX.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyCoordY_TextChanged(object sender, EventArgs e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.OffsetYString = MyOffsetY.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyCoordZ_TextChanged(object sender, EventArgs e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.OffsetZString = MyOffsetZ.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyOffsetAlpha_TextChanged(object sender, EventArgs e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.OffsetAlphaString = MyOffsetAlpha.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyOffsetBeta_TextChanged(object sender, EventArgs e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.OffsetBetaString = MyOffsetBeta.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyOffsetGamma_TextChanged(object sender, EventArgs e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.OffsetGammaString = MyOffsetGamma.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }





        /// <summary>
        /// Parameter state  is selected
        /// </summary>
        private void MyStateComboBox_Checked(object sender, RoutedEventArgs e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // Stores 1 when checked and 0 when unchecked; UpdateLogic treats any value other
                // than 1 as unchecked.
                MyCommand.AutomElementOrder = 1;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Parameter state is unselected
        /// </summary>
        private void MyStateComboBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.AutomElementOrder = 0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        private void MyChannelNumericUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A cleared control stores channel 1, the markup's minimum.
                MyCommand.Channel = MyChannelNumericUpDown.Value ?? 1;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        private void MyTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // Exit if no command selected
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // Index 0 is local; any other index, including -1, counts as global.
                if (MyTypeComboBox.SelectedIndex ==0)
                {
                    MyCommand.local = true;
                }
                else
                {
                    MyCommand.local = false;
                }
                if(MyCommand.local) // local
                {
                    // The channel's upper limit follows the chosen scope: DigitalOutputCountMax
                    // for local, GlobalSignalCountMax for global.
                    MyChannelNumericUpDown.Maximum = Kinematic.RobotMaster.DigitalOutputCountMax;
                }
                else
                {
                    MyChannelNumericUpDown.Maximum = Kinematic.RobotMaster.GlobalSignalCountMax;
                }
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyStateComboBoxChannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}
