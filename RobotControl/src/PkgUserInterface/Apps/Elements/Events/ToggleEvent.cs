namespace RobotControl.PkgUserInterface.Apps.Elements.Events
{
  /// <summary>
  /// Signals change of UI toggle button content
  /// </summary>
  internal class ToggleEvent : AppUIEvent
  {
    /// <summary>
    /// Toggle state of the control
    /// </summary>
    public readonly bool State;

    public ToggleEvent(string sourceIdentifier, bool state) : base(sourceIdentifier)
    {
      State = state;
    }

    public override string ToString()
    {
      return $"ToggleEvent: Element \"{SourceName}\" changed state to {State}";
    }

    public override string ToCYVIRELString()
    {
      return $"{SourceName} toggle {State.ToString()}";
    }
  }
}
