/*
 * Defines a ribbon tab item that has an identifier, can be shown or hidden, and raises AppUIEvent
 * notifications.
 */
namespace RobotControl.PkgUserInterface.Apps.Elements.Ribbon
{
    public delegate void AppUIEventHandler(Events.AppUIEvent appEvent);

    public interface IRibbonTabItem
    {
        event AppUIEventHandler UIEvent;
        string Identifier { get; }
        void SetVisible(bool isVisible);
    }
}
