/*
 * Keeps one StationOptionsUserControl per station for a mapping form and tracks the map's name.
 * Setting NumStations first notifies the view and then resizes Stations, which raises its own
 * collection notification for each control added or removed.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterfaceNavigation
{
  /// <summary>
  /// This is the view model for the InitialMappingOptions.cs forms.
  /// </summary>
  public class InitiallMappingOptions_ViewModel : INotifyPropertyChanged
  {
    #region Private fields...
    private int m_NumStations = 0;
    #endregion

    #region Public properties...

    public event PropertyChangedEventHandler PropertyChanged;
    public int NumStations 
    { 
      get { return this.m_NumStations; }
      set
      {
        if (value != this.m_NumStations)
        {
          // set the local field
          this.m_NumStations = value;
          
          // Fire the property changed event for the front end
          this.PropertyChanged?.Invoke (this, new PropertyChangedEventArgs ("NumStations"));

          // update the items
          this.UpdateItems ();
        }
      }
    }

    /// <summary>
    /// Grows by appending new controls and shrinks by removing from the end, so existing panels
    /// keep their place. Going from 3 to 5 adds indexes 3 and 4, going from 5 to 2 removes indexes
    /// 4, 3 and 2, and 0 empties the list.
    /// </summary>
    private void UpdateItems ()
    {
      // Add user controls as necessary
      while (Stations.Count () < this.m_NumStations)
      {
        this.Stations.Add (new StationOptionsUserControl ());
      }

      // Remove user controls as necessary
      while (this.Stations.Count > this.m_NumStations)
      {
        this.Stations.RemoveAt (this.Stations.Count - 1);
      }
    }

    private string m_MapName = "";
    public string MapName { 
      get { return m_MapName; }
      set
      {
        if (value != m_MapName)
        {
          this.m_MapName = value;

          // Fire the property changed event for the front end
          this.PropertyChanged?.Invoke (this, new PropertyChangedEventArgs ("MapName"));
        }
      }
    }

    /// <summary>
    /// Getter-only, so bindings always see the same collection instance, whose contents follow
    /// NumStations through UpdateItems.
    /// </summary>
    public ObservableCollection<StationOptionsUserControl> Stations { get; } = new ();
    #endregion
  }
}
