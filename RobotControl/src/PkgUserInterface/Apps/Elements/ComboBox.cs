/*
 * Wraps a WPF combo box bound to an observable list of strings and raises a TextChangedEvent with
 * the selected text when the user picks a different item. m_currentValue holds the last known
 * selection and is updated both by the handler and by the setters, so selections made through
 * SetSelection or SetItems are not reported back as events.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using RobotControl.PkgUserInterface.Apps.Elements.Events;

namespace RobotControl.PkgUserInterface.Apps.Elements
{
  internal class ComboBox : AppUserControl
  {
    private readonly System.Windows.Controls.ComboBox UIComboBox;
    private readonly object m_updateLock = new object();

    public string DefaultItem { get; private set; } = "";
    private readonly ObservableCollection<string> m_items = new ObservableCollection<string>();
    private string m_currentValue;


    public override UIElement MainControl => UIComboBox;

    public ComboBox(string identifier, List<string> items, string defaultItem, string label = null) : base(identifier, label)
    {
      DefaultItem = defaultItem;
      m_currentValue = defaultItem;

      UIComboBox = new System.Windows.Controls.ComboBox();
      if (identifier?.Length > 0)
      {
        UIComboBox.Name = identifier;
      }

      UIComboBox.MinWidth = 100;
      UIComboBox.Margin = DefaultMargin;
      foreach (var item in items)
      {
        m_items.Add(item);
      }
      UIComboBox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      UIComboBox.ItemsSource = m_items;
      UIComboBox.SelectedItem = defaultItem;
      UIComboBox.SelectionChanged += OnSelectionChanged;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // TryEnter returns at once if another thread holds the lock, so this handler skips the
      // change instead of blocking the UI thread.
      if (Monitor.TryEnter(m_updateLock))
      {
        try
        {
          // Without an identifier no event is raised, which also avoids the exception AppUIEvent
          // throws on an empty source name.
          if (!string.IsNullOrEmpty(Identifier))
          {
            var newValue = UIComboBox.SelectedItem?.ToString();
            // A null selection, as after the list is cleared, is ignored and the previous value is
            // kept.
            if (newValue != null && m_currentValue != newValue)
            {
              m_currentValue = newValue;
              RaiseAppUIEvent(new TextChangedEvent(Identifier, newValue));
            }
          }
        }
        finally
        {
          Monitor.Exit(m_updateLock);
        }
      }
    }


    public void SetSelection(string value)
    {
      // Stored before the selection is applied, so the SelectionChanged this triggers finds an
      // equal value and raises nothing.
      m_currentValue = value;
      UIComboBox.SelectedItem = value;
    }


    public void SetItems(List<string> items, string selection)
    {
      lock (m_updateLock)
      {
        // Clearing drops the selection to null, which the handler ignores; SetSelection then
        // restores a selection without raising an event.
        m_items.Clear();
        foreach (var item in items)
        {
          m_items.Add(item);
        }

        SetSelection(selection);
      }
    }
  }
}
