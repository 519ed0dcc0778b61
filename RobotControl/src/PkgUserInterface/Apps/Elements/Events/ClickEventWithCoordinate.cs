/*
 * Click event that also carries the click position as fractions of the element's size, so 0.25
 * means a quarter of the width or height.
 */
using System.Globalization;

namespace RobotControl.PkgUserInterface.Apps.Elements.Events
{
    /// <summary>
    /// Signals UI button click/release with relative coordinates of the click
    /// </summary>
    public class ClickEventWithCoordinate : ClickEvent
    {
      public readonly double X;
      public readonly double Y;

      public ClickEventWithCoordinate(string sourceIdentifier, double x, double y, bool isClicked = true)
        : base(sourceIdentifier, isClicked)
      {
        X = x;
        Y = y;
      }

      public override string ToString()
      {
        if (IsClicked)
        {
          // Fractions are shown as percentages, so X = 0.25 prints as 25%.
          return $"ClickEventWithCoordinate: Element \"{SourceName}\" clicked at X={X * 100}%, Y={Y * 100}%";
        }
        else
        {
          return $"ClickEventWithCoordinate: Element \"{SourceName}\" click released at X={X * 100}%, Y={Y * 100}%";
        }
      }

      public override string ToCYVIRELString()
      {
        // Gives text such as "img clickat True 0.25 0.5"; the flag uses bool.ToString, and
        // invariant culture keeps the decimal point a dot in every locale.
        return $"{SourceName} clickat {IsClicked} {X.ToString(CultureInfo.InvariantCulture)} {Y.ToString(CultureInfo.InvariantCulture)}";
      }
  }
}
