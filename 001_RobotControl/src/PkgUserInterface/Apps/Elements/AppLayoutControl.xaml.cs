using RobotControl.PkgUserInterface.Apps.Elements.Commands.Activation.Triggers;
using RobotControl.PkgUserInterface.Apps.Elements.Commands.Activation.Conditions;
using RobotControl.PkgUserInterface.Apps.Elements.Constants.Events;
using RobotControl.PkgUserInterface.Apps.Elements.Commands.Activation.Operations;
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
