/*
 * Event for a button press or release, serialised for CYVIREL as the source name, "click" and a
 * lowercase flag, for example "btn1 click true".
 */
namespace RobotControl.PkgUserInterface.Apps.Elements.Events
{
  /// <summary>
  /// Signals UI button click/release
  /// </summary>
  public class ClickEvent : AppUIEvent
  {
    /// <summary>
    /// True on press, false on release
    /// </summary>
    public readonly bool IsClicked;

    public ClickEvent(string sourceIdentifier, bool isClicked = true) : base(sourceIdentifier)
    {
      IsClicked = isClicked;
    }

    public override string ToString()
    {
      if (IsClicked)
      {
        return $"ClickEvent: Element \"{SourceName}\" clicked";
      }
      else
      {
        return $"ClickEvent: Element \"{SourceName}\" released";
      }
    }

    public override string ToCYVIRELString()
    {
      return $"{SourceName} click {(IsClicked ? "true" : "false")}";
    }
  }
}
