using System.Globalization;

namespace RobotControl.PkgUserInterface.Apps.Elements.Events
{
  /// <summary>
  /// Signals change of UI number box content
  /// </summary>
  public class NumberChangedEvent : AppUIEvent
  {
    /// <summary>
    /// New number content of the control
    /// </summary>
    public readonly double Number;

    public NumberChangedEvent(string sourceIdentifier, double number) : base(sourceIdentifier)
    {
      Number = number;
    }

    public override string ToString()
    {
      return $"NumberChangedEvent: Element \"{SourceName}\" changed value to {Number}";
    }

    public override string ToCYVIRELString()
    {
      return $"{SourceName} number {Number.ToString(CultureInfo.InvariantCulture)}";
    }
  }
}
