namespace RobotControl.PkgUserInterface.Apps.Elements.Events
{
  /// <summary>
  /// Signals change of UI text box content
  /// </summary>
  public class TextChangedEvent : AppUIEvent
  {
    /// <summary>
    /// New text content of the control
    /// </summary>
    public readonly string Text;

    public TextChangedEvent(string sourceIdentifier, string text) : base(sourceIdentifier)
    {
      Text = text;
    }

    public override string ToString()
    {
      return $"TextChangedEvent: Element \"{SourceName}\" changed text to \"{Text}\"";
    }

    public override string ToCYVIRELString()
    {
      var text = (Text ?? "")
        .Replace("&", "&amp;")
        .Replace("\"", "&quot;");
      text = StringUtils.EscapeBackslash(text);
      return $"{SourceName} text \"{text}\"";
    }
  }
}
