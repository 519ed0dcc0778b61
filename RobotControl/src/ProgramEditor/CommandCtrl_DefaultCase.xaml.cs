using RobotControl.Kinematic;
using RobotControl.Programs;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor
{
    /// <summary>The control for the FakeCommandDefaultCase Command class</summary>
    public partial class CommandCtrl_DefaultCase : CommandCtrl
    {
        // variables living for the entire lifecycle
        private FakeCommandDefaultCase MyCommand;


        // --------------------
        // --- constructors ---
        // --------------------

        /// <summary>Constructor using the FakeCommandDefaultCase command</summary>
        /// <param name="command">The FakeCommandDefaultCase command</param>
        /// <param name="kinematicInfo">The KinematicInfo class containing information about the kinematics</param>
        public CommandCtrl_DefaultCase(FakeCommandDefaultCase command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            InitializeComponent();
            MyCommand = command;
            UpdateLogic();
        }

        /// <summary>Get the generic command belonging to the control</summary>
        public override Command GenericCommand => MyCommand;


        // ----------------------
        // --- event handlers ---
        // ----------------------

        /// <summary>Update the enabled state of this control and fill all forms with the properties of the parameter contained in the class</summary>
        protected override void UpdateLogic()
        {
            // prepare updating
            IsUpdating = true;

            // if no command is set, disable the description
            if (MyCommand == null)
            {
                MyDescriptionGroupBox.IsEnabled = false;
                MyDescription.Text = "";
            }
            else
            {
                MyDescriptionGroupBox.IsEnabled = true;
                MyDescription.Text = MyCommand.Description;
            }

            // complete updating
            IsUpdating = false;
        }

        /// <summary>Property for getting the caption of the main expander control</summary>
        public override string Caption
        {
            get
            {
                // handle no command
                if (MyCommand == null) return "";

                // get description
                string Caption = "";
                if (MyCommand.Description != "") Caption += " - " + MyCommand.Description;

                // return result
                return Caption;
            }
        }
        private void MyDescription_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
