/*
 * Shows exactly one jog panel for the robot's current jog mode, and shows or hides the gripper
 * panel from a flag on the blackboard. When loaded, it refreshes both and then subscribes to
 * motion type, gripper flag and project load events. When unloaded, it detaches those same
 * handlers. Each refresh goes through an Update method: on the UI thread it calls the matching
 * Invoke method directly, and from any other thread it queues that method with BeginInvoke.
 */
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.Scene;
using System;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface
{
    public partial class JogControl : UserControl
    {
        public JogControl()
        {
            InitializeComponent();

            Loaded += JogControl_Loaded;
            Unloaded += JogControl_Unloaded;
        }

        private void JogControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Refreshing before subscribing makes the panel match the current state even if no
            // event fires afterwards.
            UpdateMotionType();
            UpdateGripper();
            KinematicsManager.Instance.MotionTypeChanged += new RobotChangedHandler(OnMotionTypeChanged);
            Blackboard.Instance.InteractionElementButtonGripperChanged += new ChangedHandler(OnInteractionElementButtonGripperChanged);
            ProjectManager.Instance.ProjectLoaded += new ChangedHandler(OnProjectLoaded);
        }

        private void OnProjectLoaded()
        {
            UpdateMotionType();
            UpdateGripper();            
        }

        private void OnInteractionElementButtonGripperChanged()
        {
            UpdateGripper();
        }

        private void JogControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // A freshly created delegate still removes the handler, because delegates compare
            // equal by target and method. Without this, the singletons would keep this control
            // alive and keep updating it after unload.
            KinematicsManager.Instance.MotionTypeChanged -= new RobotChangedHandler(OnMotionTypeChanged);
            Blackboard.Instance.InteractionElementButtonGripperChanged -= new ChangedHandler(OnInteractionElementButtonGripperChanged);
            ProjectManager.Instance.ProjectLoaded -= new ChangedHandler(OnProjectLoaded);
        }

        private void InvokeUpdateGripper()
        {
            // Collapsed rather than Hidden lets the Auto-width grid column shrink to zero, so the
            // jog panel gets the whole footer width.
            if (Blackboard.Instance.InteractionElementButtonGripper)
            {
                Gripper.Visibility = Visibility.Visible;
            } else
            {
                Gripper.Visibility = Visibility.Collapsed;
            }
        }

        private
        void UpdateGripper()
        {
            if (!Dispatcher.CheckAccess())
            {
                // Off the UI thread the update is queued asynchronously, so the visibility change
                // happens after this method returns.
                Dispatcher.BeginInvoke(new Action(InvokeUpdateGripper));
            }
            else
            {
                InvokeUpdateGripper();
            }
        }

        private void InvokeUpdateMotionType()
        {
            // With no robot present, the null-conditional yields null and the panel falls back to
            // joint jogging.
            MotionType type = KinematicsManager.Instance.Robot?.JogMode ?? MotionType.Joint;
            // All four jog panels share grid column 0, so each case shows exactly one of them and
            // collapses the other three.
            switch (type)
            {
                case MotionType.Platform:
                    {
                        Joints.Visibility = Visibility.Collapsed;
                        Tool.Visibility = Visibility.Collapsed;
                        Cartesian.Visibility = Visibility.Collapsed;
                        MobilePlatform.Visibility = Visibility.Visible;
                        break;
                    }
                case MotionType.CartBase:
                    {
                        Joints.Visibility = Visibility.Collapsed;
                        Tool.Visibility = Visibility.Collapsed;
                        Cartesian.Visibility = Visibility.Visible;
                        MobilePlatform.Visibility = Visibility.Collapsed;
                        break;
                    }
                case MotionType.CartTool:
                    {
                        Joints.Visibility = Visibility.Collapsed;
                        Tool.Visibility = Visibility.Visible;
                        Cartesian.Visibility = Visibility.Collapsed;
                        MobilePlatform.Visibility = Visibility.Collapsed;
                        break;
                    }
                case MotionType.Joint:
                    {
                        Joints.Visibility = Visibility.Visible;
                        Tool.Visibility = Visibility.Collapsed;
                        Cartesian.Visibility = Visibility.Collapsed;
                        MobilePlatform.Visibility = Visibility.Collapsed;
                        break;
                    }
                default:
                    // A motion type without a case here throws, so a new mode needs its own case.
                    // A throw from a queued BeginInvoke surfaces on the dispatcher.
                    throw new NotImplementedException();
            }            
        }

        void UpdateMotionType()
        {
            if (!Dispatcher.CheckAccess())
            {
                // Motion type events may arrive on another thread, so this path only touches the
                // controls through the dispatcher.
                Dispatcher.BeginInvoke(new Action(InvokeUpdateMotionType));
            }
            else
            {
                InvokeUpdateMotionType();

            }
        }

        private void OnMotionTypeChanged()
        {          
            UpdateMotionType();      
        }
    }
}
