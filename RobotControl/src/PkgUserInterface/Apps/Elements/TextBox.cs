/*
 * Text input that raises a TextChangedEvent only when keyboard focus leaves and the text differs
 * from the last reported or set value, so typing alone raises nothing.
 */
using RobotControl.PkgUserInterface.Apps.Elements.Events;
using System.Windows;
using System.Windows.Input;

namespace RobotControl.PkgUserInterface.Apps.Elements
{
  internal class TextBox : AppUserControl
  {
    private readonly System.Windows.Controls.TextBox UITextBox;
    private string m_textBeforeChange;

    public override UIElement MainControl => UITextBox;

    public TextBox(string identifier, string defaultText, string label = null) : base(identifier, label)
    {
      m_textBeforeChange = defaultText;
      UITextBox = new System.Windows.Controls.TextBox();
      if (identifier?.Length > 0)
      {
        UITextBox.Name = identifier;
      }
      UITextBox.Text = defaultText;
      UITextBox.Margin = DefaultMargin;
      UITextBox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      UITextBox.LostKeyboardFocus += OnLostKeyboardFocus;
      UITextBox.MinWidth = 100;
    }

    private void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
      var text = UITextBox.Text;
      // Leaving the box without edits, or after undoing them, raises no event.
      if (m_textBeforeChange != text)
      {
        m_textBeforeChange = text;
        if (!string.IsNullOrEmpty(Identifier))
        {
          RaiseAppUIEvent(new TextChangedEvent(Identifier, text));
        }
      }
    }

    public void SetText(string text)
    {
      UITextBox.Text = text;
      // Moving the baseline keeps text set from code from being reported on the next focus loss.
      m_textBeforeChange = text;
    }
  }
}
