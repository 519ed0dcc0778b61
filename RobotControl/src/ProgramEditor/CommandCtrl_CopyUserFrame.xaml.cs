/*
 * Editor panel for a command that copies one frame into another. The constructor stores the
 * command and calls UpdateLogic, which runs on the UI thread, clears both combo boxes and loads
 * the command's description, source and destination into them. When a robot controller is
 * connected, its user frame names are offered as both source and destination, and the base and
 * tool frames as sources only. Every edit in a control is written back into the command between
 * SignalBeginEdit and SignalEndEdit, with SignalCaptionChanged in between, so the parent can
 * rebuild the caption from both frame names and the description.
 */
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.Programs;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaktionslogik für CommandCtrl_CopyUserFrame.xaml
    /// </summary>
    public partial class CommandCtrl_CopyUserFrame : CommandCtrl
    {
        /// <summary>
        /// Command being edited. When it is null, UpdateLogic blanks every control and all the
        /// handlers do nothing.
        /// </summary>
        CommandCopyUserFrame MyCommand;

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="command"></param>
        /// <param name="kinematicInfo"></param>
        public CommandCtrl_CopyUserFrame(CommandCopyUserFrame command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            this.InitializeComponent();
            MySource.LostFocus += MySource_LostFocus;
            MyCommand = command;
            // This runs after InitializeComponent because UpdateLogic writes to the named controls
            // that it creates.
            UpdateLogic();
        }

        public override Command GenericCommand => MyCommand;

        /// <summary>
        /// Aktualisieren, basierend auf dem aktuellen Programm
        /// </summary>
        protected override void UpdateLogic()
        {
            // Called from another thread, the method re-enters itself through a synchronous
            // Dispatcher.Invoke, so the caller waits until the controls are filled.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => UpdateLogic());
                return;
            }

            IsUpdating = true;

            // The item lists are rebuilt on every update. Because both boxes are editable, the
            // Text set below stays visible even when the controller does not list that frame name,
            // or when it is offline.
            MySource.Items.Clear();
            MyDestination.Items.Clear();
            if (MyCommand == null)
            {
                MyDescription.Text = "";
                MySource.Text = "";
                MyDestination.Text = "";
            }
            else
            {
                // Description
                MyDescription.Text = MyCommand.Description;
                
                // Von
                MySource.Text = MyCommand.SourceFrame;

                // Nach
                MyDestination.Text = MyCommand.DestinationFrame;

                RobotMaster robot = KinematicsManager.Instance.Robot;
                // The null-conditional makes a missing robot yield null, and comparing with true
                // treats that the same as a disconnected controller, so the lists stay empty.
                if (robot?.CYVIREL.IsConnected == true)
                {
                    // Only the keys of the returned user frames are used, as names.
                    var userframes = robot.CYVIREL.GetUserFrames();

                    foreach (var userframe in userframes)
                    {
                        MySource.Items.Add(userframe.Key);
                        MyDestination.Items.Add(userframe.Key);
                    }
                    // The base and tool frames are added to the source list only, so they can be
                    // copied from but are never offered as a destination.
                    MySource.Items.Add(LorviRel.BaseFrame);
                    MySource.Items.Add(LorviRel.ToolFrame);
                }
            }

            IsUpdating = false;
        }

        //*****************************

        /// <summary>
        /// Caption des Parent-GroupBox
        /// </summary>
        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                {
                    return ("");
                }
                 
                string caption = App.LoadString("CommandCtrl_CopyUserFrame", MyCommand.SourceFrame, MyCommand.DestinationFrame);
                // A description is appended only when it is not empty. For example, the
                // description "Pick" yields the localized text followed by " - Pick".
                if (MyCommand.Description != "")
                {
                    caption += " - " + MyCommand.Description;
                }

                return (caption);
            }
        }

        //*****************************
        //*****************************
        // Events

        /// <summary>
        /// Description changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyDescription_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        //*****************************

        /// <summary>
        /// Quelle geändert
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MySource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.SourceFrame = MySource.SelectedItem?.ToString() ?? MySource.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        /// <summary>
        /// Writes the same value as SelectionChanged once the list has closed, so the command gets
        /// the box's text as it stands after the choice.
        /// </summary>
        private void MySource_DropDownClosed(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.SourceFrame = MySource.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Picks up a source name the user typed by hand.
        /// </summary>
        private void MySource_LostFocus(object sender, RoutedEventArgs e)
        {
            if (MyCommand != null && MyCommand.SourceFrame != MySource.Text)
            {
                SignalBeginEdit();
                MyCommand.SourceFrame = MySource.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        //*****************************

        private void CopyDestinationToCommand()
        {
            if (MyCommand != null)
            {
                // Three different events call this method for a single change, so the comparison
                // keeps an unchanged name from signalling an edit again.
                if (MyCommand.DestinationFrame != MyDestination.Text)
                {
                    SignalBeginEdit();
                    MyCommand.DestinationFrame = MyDestination.Text;
                    SignalCaptionChanged();
                    SignalEndEdit();
                }
            }
        }

        /// <summary>
        /// Ziel geändert
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyDestination_DropDownClosed(object sender, EventArgs e)
        {
            CopyDestinationToCommand();
        }

        private void MyDestination_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CopyDestinationToCommand();
        }

        /// <summary>
        /// Losing focus picks up a name the user typed by hand, which raises no selection or
        /// drop-down event.
        /// </summary>
        private void MyDestination_LostFocus(object sender, RoutedEventArgs e)
        {
            CopyDestinationToCommand();
        }
    }
}
