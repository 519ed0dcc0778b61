/*
 * Edits one point-sequence command by linking each control of the panel to one property of a
 * CommandPointSequence. UpdateLogic copies the command into the controls while IsUpdating is
 * raised. Each change handler copies one control value back, calling SignalBeginEdit,
 * SignalCaptionChanged and SignalEndEdit in that order. The path file is stored relative to the
 * program file's folder: the file picker refuses files outside that folder, and the
 * ProgramFileExists rule receives it as ParentDir. The signal type choices set the upper limits of
 * the channel boxes, and the area check box turns the area coordinates on or off. With no command,
 * the panel shows defaults and stays disabled.
 */
using log4net;
using Microsoft.Win32;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;
using RobotControl.Programs;
using RobotControl.ProgramEditor.Validation;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for CommandCtrl_PointSequence.xaml
    /// </summary>
    public partial class CommandCtrl_PointSequence : CommandCtrl
    {
        /// <summary>
        /// Logger for this type; only the file picker's failures are written to it.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The command being edited; every handler writes into it. When it is null, UpdateLogic
        /// disables the parameter and description groups, and each handler returns without doing
        /// anything.
        /// </summary>
        readonly CommandPointSequence MyCommand;
        /// <summary>
        /// Owner program; its FileName gives the folder that the path file is relative to.
        /// </summary>
        readonly ProgramCtrl m_programCtrl;

        /// <summary>
        /// The command may be null, which gives a disabled panel showing defaults.
        /// </summary>
        public CommandCtrl_PointSequence(CommandPointSequence command, KinematicInfo kinematicInfo, ProgramCtrl programCtrl)
                 : base(kinematicInfo)
        {
            // Runs first so the named controls exist before they are used. Any handler that fires
            // while the XAML loads finds MyCommand still null and does nothing.
            InitializeComponent();
            MyCommand = command;
            m_programCtrl = programCtrl;
            // Relative file names in tbFile are checked against the program file's folder, so the
            // validation rule is given that folder before the text box is filled.
            string path = Path.GetDirectoryName(m_programCtrl.FileName);
            valFileExists.ParentDir = path;
            // Fills the controls from the command. Setting control values here raises the change
            // handlers, which write the same values back into the command.
            UpdateLogic();
        }

        /// <summary>
        /// Exposes the edited command to the base type as a plain Command.
        /// </summary>
        public override Command GenericCommand
        {
            get
            {
                return MyCommand;
            }
        }

        /// <summary>
        /// Copies the command into the controls. The order matters: each control assignment raises
        /// its change handler, which writes back into MyCommand.
        /// </summary>
        protected override void UpdateLogic()
        {
            // Raised for the whole time the controls are being filled, and lowered only at the
            // end.
            IsUpdating = true;

            // The velocity limit is the robot's Cartesian maximum. When there is no robot or no
            // kinematic info, the limit is positive infinity.
            tbVelocity.Maximum = KinematicsManager.Instance.Robot?.KinematicInfo?.VelocityMaxCart ?? double.PositiveInfinity;
            // Acceleration is a percentage, so it is capped at 100.
            tbAcceleration.Maximum = 100;

            // With no command, the handlers return at once, so these defaults change only the
            // controls and are never stored anywhere.
            if (MyCommand == null)
            {
                MyParametersGroupBox.IsEnabled = false;
                tbFile.Text = "";
                tbVelocity.Value = Blackboard.Instance.DefaultVelMms;
                tbAcceleration.Value = Blackboard.Instance.DefaultAcceleration;
                MyOffsetX.Text = "";
                MyOffsetY.Text = "";
                MyOffsetZ.Text = "";
                MyOffsetAlpha.Text = "";
                MyOffsetBeta.Text = "";
                MyOffsetGamma.Text = "";
                tbScaling.Value = 1;
                tbStartDist.Value = 0;
                tbEndDist.Value = 0;
                MyOutputChannelNumericUpDown.Value = 21;
                MyOutputTypeComboBox.SelectedIndex = 0;
                // Index 2 is the Time input, so the 100 set on the next line is shown with the ms
                // label and not as a channel number.
                MyInputTypeComboBox.SelectedIndex = 2;
                MyInputChannelNumericUpDown.Value = 100;
                MySmoothingComboBox.SelectedIndex = 0;
                MyFrameCombo.SelectedIndex = 0;               
                MyDescriptionGroupBox.IsEnabled = false;
                MyDescription.Text = "";
            }
            else
            {
                MyParametersGroupBox.IsEnabled = true;
                tbFile.Text = MyCommand.File;
                tbVelocity.Value = MyCommand.velMms;
                // Cast to int because the acceleration box is an IntegerUpDown.
                tbAcceleration.Value = (int)MyCommand.accelerationPercent;

                MyOffsetX.Text = MyCommand.OffsetXString;
                MyOffsetY.Text = MyCommand.OffsetYString;
                MyOffsetZ.Text = MyCommand.OffsetZString;
                MyStartX.Text = MyCommand.StartXString;
                MyStartY.Text = MyCommand.StartYString;
                MyStartZ.Text = MyCommand.StartZString;
                MyEndX.Text = MyCommand.EndXString;
                MyEndY.Text = MyCommand.EndYString;
                MyEndZ.Text = MyCommand.EndZString;
                MyOffsetAlpha.Text = MyCommand.OffsetAlphaString;
                MyOffsetBeta.Text = MyCommand.OffsetBetaString;
                MyOffsetGamma.Text = MyCommand.OffsetGammaString;
                tbScaling.Value = MyCommand.Scaling;
                tbDeltaZ.Value = MyCommand.DeltaZ;
                // The frame is restored through the combo box text, not through an index.
                MyFrameCombo.Text = MyCommand.Frame;
                
                // Any value other than 1 counts as unchecked. Checked and Unchecked fire only when
                // the state actually changes, which is why the area boxes are also enabled or
                // disabled explicitly further down.
                if (MyCommand.OnlyArea == 1)
                    MyCheckBoxArea.IsChecked = true;
                else
                    MyCheckBoxArea.IsChecked = false;

                tbStartDist.Value = MyCommand.StartDist;
                tbEndDist.Value = MyCommand.EndDist;

                // The channel values are set before the signal types. The type handlers then run
                // with the loaded values already in place and can clamp them to the new maximum.
                MyOutputChannelNumericUpDown.Value = MyCommand.OutputChannel;
                MyInputChannelNumericUpDown.Value = MyCommand.InputChannel;
                
                // DOUT is index 0 and GSIG is index 1. When the index changes,
                // MyOutputTypeComboBox_SelectionChanged runs and sets the channel maximum.
                if (MyCommand.OutputType == true)
                    MyOutputTypeComboBox.SelectedIndex = 0;
                else if (MyCommand.OutputType == false)
                    MyOutputTypeComboBox.SelectedIndex = 1;                

                MyInputTypeComboBox.SelectedIndex = MyCommand.InputType;
                
                // InputType 0, 1 and 2 match the DIN, GSIG and Time items. Any other value leaves
                // the current selection as it is.
                if (MyCommand.InputType == 0)
                    MyInputTypeComboBox.SelectedIndex = 0;
                else if (MyCommand.InputType == 1)
                    MyInputTypeComboBox.SelectedIndex = 1;
                else if (MyCommand.InputType == 2)
                    MyInputTypeComboBox.SelectedIndex = 2;

                

                // An AutomElementOrder of 1 selects "Automatic"; any other value selects "File".
                if (MyCommand.AutomElementOrder == 1)
                    MyStateComboBox.SelectedIndex = 0;
                else
                    MyStateComboBox.SelectedIndex = 1;


                // A UsePointElements of 1 selects "Yes"; any other value selects "No".
                if (MyCommand.UsePointElements == 1)
                    MyPointComboBox.SelectedIndex = 0;
                else
                    MyPointComboBox.SelectedIndex = 1;


                // A Smoothing of 1 selects "On"; any other value selects "Off".
                if (MyCommand.Smoothing == 1)
                    MySmoothingComboBox.SelectedIndex = 0;
                else
                    MySmoothingComboBox.SelectedIndex = 1;

                MyDescriptionGroupBox.IsEnabled = true;
                MyDescription.Text = MyCommand.Description;

                // Applied here directly, because the check box handlers do not run when IsChecked
                // keeps its previous value. The result matches what MyCheckBoxArea_Checked and
                // MyCheckBoxArea_Unchecked would set.
                if (MyCommand.OnlyArea == 1)
                {
                    MyStartX.IsEnabled = true;
                    MyStartY.IsEnabled = true;
                    MyStartZ.IsEnabled = true;
                    MyEndX.IsEnabled = true;
                    MyEndY.IsEnabled = true;
                    MyEndZ.IsEnabled = true;
                }
                else
                {
                    MyStartX.IsEnabled = false;
                    MyStartY.IsEnabled = false;
                    MyStartZ.IsEnabled = false;
                    MyEndX.IsEnabled = false;
                    MyEndY.IsEnabled = false;
                    MyEndZ.IsEnabled = false;
                }
                
            }

            IsUpdating = false;
        }

        /// <summary>
        /// The list caption is built from a resource format string with fourteen arguments: the
        /// file, the six offsets, the six area coordinates and the frame, in that order.
        /// </summary>
        public override string Caption
        {
            get
            {
                // With no command there is nothing to describe, so the caption is empty.
                if (MyCommand == null)
                {
                    return "";
                }
                string str = App.LoadString("CommandCtrl_Path_Caption", new object[] { MyCommand.File
                                                                                     , MyCommand.OffsetXString
                                                                                     , MyCommand.OffsetYString
                                                                                     , MyCommand.OffsetZString
                                                                                     , MyCommand.OffsetAlphaString
                                                                                     , MyCommand.OffsetBetaString
                                                                                     , MyCommand.OffsetGammaString
                                                                                     , MyCommand.StartXString
                                                                                     , MyCommand.StartYString
                                                                                     , MyCommand.StartZString
                                                                                     , MyCommand.EndXString
                                                                                     , MyCommand.EndYString
                                                                                     , MyCommand.EndZString
                                                                                     , MyCommand.Frame
                                                                                   });
                // A non-empty description is appended after a dash. For example, the description
                // "Edge" turns the caption into "<formatted caption> - Edge".
                if (MyCommand.Description != "")
                {
                    str += " - " + MyCommand.Description;
                }
                return str;
            }
        }

        /// <summary>
        /// Runs on every keystroke as well as on each program-set change.
        /// </summary>
        private void tbFile_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetFileName(tbFile.Text);

            // The folder is read again on each change so the rule follows the program's current
            // file name, which can differ from the one seen in the constructor.
            string path = Path.GetDirectoryName(m_programCtrl.FileName);
            valFileExists.ParentDir = path;
        }
        /// <summary>
        /// Shared by typing and by the file picker. Like every handler here, it calls
        /// SignalBeginEdit before changing the command and SignalEndEdit last.
        /// </summary>
        private void SetFileName(string filename)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.File = filename;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        /// <summary>
        /// Lets the user choose the path file and stores it relative to the program's folder. Any
        /// exception is logged and does not reach the caller.
        /// </summary>
        private void bSelectFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MyCommand != null)
                {
                    // The dialog opens in the programs base directory with the current name filled
                    // in. Dlg_FileOk rejects files outside the allowed folder before the dialog
                    // closes.
                    OpenFileDialog dlg = new OpenFileDialog();
                    dlg.Title = App.LoadString("CommandCtrl_Path_FileDialogTitle");
                    dlg.Filter = App.LoadString("CommandCtrl_Path_FileFilter");
                    dlg.InitialDirectory = PathSingleton.Instance.ProgramsBaseDir;
                    dlg.FileName = tbFile.Text;
                    dlg.CheckFileExists = true;
                    dlg.CheckPathExists = true;
                    dlg.Multiselect = false;
                    dlg.ShowReadOnly = true;
                    dlg.FileOk += Dlg_FileOk;
                    if (dlg.ShowDialog() == true)
                    {
                        string longFilePath = Path.GetFullPath(dlg.FileName);

                        string parentDir;

                        // Check if the program has a file name
                        if (!string.IsNullOrEmpty(m_programCtrl.FileName))
                        {
                            // Use the directory of the program file
                            parentDir = Path.GetDirectoryName(m_programCtrl.FileName);
                        }
                        else
                        {
                            // Use the programs base directory (unsaved program)
                            parentDir = PathSingleton.Instance.ProgramsBaseDir;
                        }

                        string fileName;
                        // Makes the path relative by cutting off the folder. For example, the
                        // folder C:\Progs\Job and the file C:\Progs\Job\paths\a.txt give
                        // paths\a.txt; the +1 removes the separator after the folder.
                        if (longFilePath.StartsWith(parentDir))
                        {
                            fileName = longFilePath.Substring(parentDir.Length + 1);
                        }
                        else
                        {
                            // For a file outside the folder, only the bare file name is kept.
                            fileName = Path.GetFileName(longFilePath);
                        }

                        SetFileName(fileName);
                        // Points the validation at the folder the name was made relative to.
                        valFileExists.ParentDir = parentDir;
                        // When the text differs from before, tbFile_TextChanged runs again. It
                        // stores the same name and sets ParentDir from the program file's folder.
                        tbFile.Text = fileName;
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CommandCtrl PointSequence: Could not select path file: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Checks the chosen file before the dialog closes. The folder is the program file's
        /// folder, or the programs base directory when that folder is empty.
        /// </summary>
        private void Dlg_FileOk(object sender, CancelEventArgs e)
        {
            Uri parentDir;

            string folder = Path.GetDirectoryName(m_programCtrl.FileName);
            if (!string.IsNullOrEmpty(folder))
            {
                parentDir = new Uri(folder + "\\");
            }
            else
            {
                parentDir = new Uri(PathSingleton.Instance.ProgramsBaseDir + "\\");
            }

            FileDialog dlg = sender as FileDialog;
            // Uri.IsBaseOf decides whether the chosen file lies under the folder. Setting Cancel
            // to true shows the error and keeps the dialog open, so the user can pick again.
            if (parentDir.IsBaseOf(new Uri(dlg.FileName)))
            {
                e.Cancel = false;
            }
            else
            {
                MessageDialog.ShowError(App.LoadString("ProgramEditorInvalidFolder", new object[] { parentDir.AbsolutePath }), App.LoadString("ProgramEditorInvalidFolderMsgBoxTitle"), true, MessageDialog.Buttons.OK, true);
                e.Cancel = true;
            }
        }
        private void tbVelocity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A cleared box has a null value, which is stored as 0.
                MyCommand.velMms = tbVelocity.Value ?? 0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void tbAcceleration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // The acceleration maximum of 100 is set in UpdateLogic; a cleared box stores 0.
                MyCommand.accelerationPercent = tbAcceleration.Value ?? 0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void ComboBoxSmoothing_ValueChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyCommand != null && !IsUpdating)
            {
                SignalBeginEdit();
                // "On" is index 0 and is stored as 1; "Off" and no selection are stored as 0.
                if (MySmoothingComboBox.SelectedIndex == 0)
                {
                    MyCommand.Smoothing = 1;
                }
                else
                {
                    MyCommand.Smoothing = 0;
                }
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void MyPointComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // "Yes" is index 0 and is stored as 1; any other index is stored as 0.
                if (MyPointComboBox.SelectedIndex == 0)
                {
                    MyCommand.UsePointElements = 1;
                }
                else
                {
                    MyCommand.UsePointElements = 0;
                }
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void tbDeltaZ_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.DeltaZ = tbDeltaZ.Value ?? 0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void tbScaling_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A cleared box stores a scaling of 0, not the default of 1 that is shown when
                // there is no command.
                MyCommand.Scaling = tbScaling.Value ?? 0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void tbStartDist_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // Clearing the start or end distance box stores 0.
                MyCommand.StartDist = tbStartDist.Value ?? 0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void tbEndDist_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.EndDist = tbEndDist.Value ?? 0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        /// <summary>
        /// The offset and area coordinate boxes store their raw text, so parsing that text is left
        /// to the command.
        /// </summary>
        private void MyCoordX_TextChanged(object sender, EventArgs e)
        {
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
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.OffsetGammaString = MyOffsetGamma.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void MyEndX_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.EndXString = MyEndX.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyEndY_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.EndYString = MyEndY.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyEndZ_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.EndZString = MyEndZ.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void MyStartX_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.StartXString = MyStartX.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyStartY_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.StartYString = MyStartY.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyStartZ_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.StartZString = MyStartZ.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// "Automatic" is index 0 and is stored as 1; "File" is stored as 0.
        /// </summary>
        private void MyStateComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                if (MyStateComboBox.SelectedIndex == 0)
                {
                    MyCommand.AutomElementOrder = 1;
                }
                else
                {
                    MyCommand.AutomElementOrder = 0;
                }
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

 

        private void MyChannelNumericUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // Unlike the motion boxes, a cleared channel box falls back to 1, not 0.
                MyCommand.OutputChannel = MyOutputChannelNumericUpDown.Value ?? 1;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void MyInputChannelNumericUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // With the Time input type, this value is a time in milliseconds, not a channel
                // number.
                MyCommand.InputChannel = MyInputChannelNumericUpDown.Value ?? 1;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Stores the output type and sets the channel limit that belongs to it. DOUT at index 0 is
        /// stored as true; anything else is stored as false.
        /// </summary>
        private void MyOutputTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                if (MyOutputTypeComboBox.SelectedIndex == 0)
                {
                    MyCommand.OutputType = true;
                    
                }

                else
                {
                    MyCommand.OutputType = false;
                }
                if (MyCommand.OutputType == true)
                {
                    MyOutputChannelNumericUpDown.Maximum = RobotMaster.DigitalOutputCountMax;
                }
                else
                    MyOutputChannelNumericUpDown.Maximum = RobotMaster.GlobalSignalCountMax;

                // A channel above the new limit is replaced by 21. For example, channel 40 with a
                // new maximum of 32 becomes 21, and that change raises
                // MyChannelNumericUpDown_ValueChanged, which stores it.
                if (MyOutputChannelNumericUpDown.Value > MyOutputChannelNumericUpDown.Maximum)
                    MyOutputChannelNumericUpDown.Value = 21;

                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        /// <summary>
        /// Stores the input type, swaps the Channel and Time/ms labels, and sets the limit for the
        /// value box.
        /// </summary>
        private void MyInputTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                if (MyInputTypeComboBox.SelectedIndex == 0)
                {
                    MyCommand.InputType = 0;
                    TextChannelInput.Visibility = Visibility.Visible;
                    TextTimeInput.Visibility = Visibility.Hidden;
                    TextmsInput.Visibility = Visibility.Hidden;
                }
                else if (MyInputTypeComboBox.SelectedIndex == 1)
                {
                    MyCommand.InputType = 1;
                    TextChannelInput.Visibility = Visibility.Visible;
                    TextTimeInput.Visibility = Visibility.Hidden;
                    TextmsInput.Visibility = Visibility.Hidden;
                }
                else
                {
                    MyCommand.InputType = 2;
                    TextChannelInput.Visibility = Visibility.Hidden;
                    TextTimeInput.Visibility = Visibility.Visible;
                    TextmsInput.Visibility = Visibility.Visible;
                }
                if (MyCommand.InputType == 0)
                {
                    MyInputChannelNumericUpDown.Maximum = RobotMaster.DigitalInputCountMax;
                }
                else if (MyCommand.InputType == 1)
                {
                    MyInputChannelNumericUpDown.Maximum = RobotMaster.GlobalSignalCountMax;
                }
                else if (MyCommand.InputType == 2)
                {
                    // A Time value has no upper limit.
                    MyInputChannelNumericUpDown.Maximum = null;
                }

                // With Maximum null, the lifted comparison yields false, so a Time value is never
                // reset. For DIN or GSIG, a value above the limit becomes 21.
                if (MyInputChannelNumericUpDown.Value > MyInputChannelNumericUpDown.Maximum)
                    MyInputChannelNumericUpDown.Value = 21;

                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        
        /// <summary>
        /// Wired to the frame box in XAML; the frame itself is stored by MyFrame_SelectionChanged.
        /// </summary>
        private void MyFrame_DropDownClosed(object sender, EventArgs e)
        {
        }

        private void MyFrame_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // The command stores a resource string for the frame, not the item text. That same
                // string appears as the last argument of the caption.
                if (MyFrameCombo.SelectedIndex == 0)
                   MyCommand.Frame = App.LoadString("CommandCtrl_PointSeq_Frame_DXFFile");
                else
                    MyCommand.Frame = App.LoadString("CommandCtrl_PointSeq_Frame_Robot");
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyStateComboBoxChannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
        /// <summary>
        /// Sets OnlyArea to 1 and enables the six area coordinate boxes, matching what UpdateLogic
        /// does when OnlyArea is 1.
        /// </summary>
        private void MyCheckBoxArea_Checked(object sender, RoutedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.OnlyArea = 1;
                SignalCaptionChanged();
                SignalEndEdit();
                MyStartX.IsEnabled = true;
                MyStartY.IsEnabled = true;
                MyStartZ.IsEnabled = true;
                MyEndX.IsEnabled = true;
                MyEndY.IsEnabled = true;
                MyEndZ.IsEnabled = true;
            }
        }
        /// <summary>
        /// Sets OnlyArea to 0 and disables the area coordinate boxes. Their stored text is kept in
        /// the command.
        /// </summary>
        private void MyCheckBoxArea_Unchecked(object sender, RoutedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.OnlyArea = 0;
                SignalCaptionChanged();
                SignalEndEdit();
                MyStartX.IsEnabled = false;
                MyStartY.IsEnabled = false;
                MyStartZ.IsEnabled = false;
                MyEndX.IsEnabled = false;
                MyEndY.IsEnabled = false;
                MyEndZ.IsEnabled = false;
            }
        }
    }
}
