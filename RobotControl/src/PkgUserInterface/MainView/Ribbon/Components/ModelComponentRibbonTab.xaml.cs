/*
 * Defines the trail display modes, each with a Description display name and an explicitly set
 * value from 0 to 4.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RobotControl.PkgUserInterface.Apps.Elements.Ribbon;
using RobotControl.PkgUserInterface.Apps.Elements.Events;

namespace RobotControl.PkgUserInterface.MainView.Ribbon.Components
{
    public enum TrailInfoModes
    {
        /// <summary>
        /// NoTrail is 0, which is the enum's default value, so an unassigned TrailInfoModes field
        /// reads as NoTrail.
        /// </summary>
        [System.ComponentModel.Description("No Trail")]
        NoTrail = 0,

        [System.ComponentModel.Description("Single Color")]
        SingleColor = 1,

        [System.ComponentModel.Description("DigitalIO Config")]
        DigitalIO = 2,

        [System.ComponentModel.Description("Orientation Config")]
        Orientation = 3,

        [System.ComponentModel.Description("Speed Config")]
        Speed = 4,
    }
}
