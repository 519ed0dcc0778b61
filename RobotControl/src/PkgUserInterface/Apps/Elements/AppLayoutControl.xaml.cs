/*
 * Declares the contract for layout controls that accept AppUserControl elements through
 * AddElement.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace RobotControl.PkgUserInterface.Apps.Elements
{
    internal interface IAppLayoutControl
    {
        void AddElement(AppUserControl appUserControl);
    }
}
