using System;
using Newtonsoft.Json;

namespace RobotControl.PkgUserInterface.Apps.Elements.Events
{
  /// <summary>
  /// Base class representing UI event
  /// </summary>
  public abstract class AppUIEvent
  {
    /// <summary>
    /// Name of the UI element which has generated the event
    /// </summary>
    public string SourceName { get; private set; }

    public AppUIEvent(string sourceIdentifier)
    {
      SourceName = sourceIdentifier;
      if(String.IsNullOrEmpty(sourceIdentifier))
      {
        throw new ArgumentNullException("empty UI identifier");
      }
    }

    /// <summary>
    /// String message for CYVIREL (part of message body)
    /// </summary>
    public abstract string ToCYVIRELString();
  }
}
