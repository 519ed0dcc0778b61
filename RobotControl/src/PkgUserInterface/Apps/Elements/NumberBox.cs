/*
 * Numeric input built on the toolkit's DoubleUpDown that raises a NumberChangedEvent when its
 * value differs from the last reported one, checked when keyboard focus is lost and shortly after
 * each spin. m_valueBeforeChange is the shared baseline: the handlers update it whenever they
 * report, and SetValue updates it so values set from code are not reported later.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;
using RobotControl.PkgUserInterface.Apps.Elements.Events;

namespace RobotControl.PkgUserInterface.Apps.Elements
{
  internal class NumberBox : AppUserControl
  {
    private readonly DoubleUpDown UINumberBox;
    private double m_valueBeforeChange;

    public override UIElement MainControl => UINumberBox;

    public NumberBox(string identifier, double defaultValue = 0, double min = double.MinValue, double max = double.MaxValue, string label = null) : base(identifier, label)
    {
      m_valueBeforeChange = defaultValue;

      UINumberBox = new DoubleUpDown();
      if (identifier?.Length > 0)
      {
        UINumberBox.Name = identifier;
      }

      UINumberBox.Value = defaultValue;
      UINumberBox.Minimum = min;
      UINumberBox.Maximum = max;
      // Entered values outside min and max are clipped to the nearest limit.
      UINumberBox.ClipValueToMinMax = true;
      UINumberBox.Margin = DefaultMargin;
      UINumberBox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      UINumberBox.LostKeyboardFocus += OnLostKeyboardFocus;
      UINumberBox.Spinned += OnSpinned;
      UINumberBox.MinWidth = 100;
    }

    private void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
      // An empty box reads as 0, so clearing it is reported as a change to 0 unless the value was
      // already 0.
      var value = UINumberBox.Value.GetValueOrDefault();
      if (m_valueBeforeChange != value)
      {
        m_valueBeforeChange = value;
        if (!string.IsNullOrEmpty(Identifier))
        {
          RaiseAppUIEvent(new NumberChangedEvent(Identifier, value));
        }
      }
    }

    private void OnSpinned(object sender, SpinEventArgs e)
    {
      // The check runs on a background task and is then marshalled back to the main window's
      // dispatcher, where the control and the baseline are accessed.
      Task.Factory.StartNew(() =>
      {
        // task delay needed in order to UD activates the latest value
        Task.Delay(5).Wait();
        MainWindow.Instance.Dispatcher.Invoke(() =>
        {
          var value = UINumberBox.Value.GetValueOrDefault();
          if (m_valueBeforeChange != value)
          {
            m_valueBeforeChange = value;
            if (!string.IsNullOrEmpty(Identifier))
            {
              RaiseAppUIEvent(new NumberChangedEvent(Identifier, value));
            }
          }
        });
      });
    }

    public void SetValue(double value)
    {
      UINumberBox.Value = value;
      // Updated after the control so the next focus loss or spin finds no difference for this
      // value.
      m_valueBeforeChange = value;
    }
  }
}
