/*
 * Holds the gantry settings shown on the configuration screen. For each of the X, Y and Z axes it
 * keeps a length, a min and max limit and an enable flag, plus two Visibility values for the view.
 * Every setter raises PropertyChanged only when the stored value actually differs. The copy
 * constructor and Equals work as a pair: a caller can take a snapshot of the model and later
 * compare it field by field to find out whether anything was edited.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace RobotControl.PkgUserInterface.Configuration.Robot
{
  /// <summary>
  /// Only the typed Equals is implemented. object.Equals and GetHashCode are not overridden, so
  /// untyped comparisons and hash-based collections still compare by reference.
  /// </summary>
  public class GantryConfigurationControl_ViewModel: INotifyPropertyChanged, IEquatable<GantryConfigurationControl_ViewModel>
  {
    public event PropertyChangedEventHandler PropertyChanged;

    private double m_lengthX;
    private double m_lengthY;
    private double m_lengthZ;

    private double m_minX;
    private double m_maxX;
    private double m_minY;
    private double m_maxY;
    private double m_minZ;
    private double m_maxZ;

    /// <summary>
    /// A default-constructed model reports all three axes as enabled until they are set otherwise.
    /// </summary>
    private bool m_enabledX = true;
    private bool m_enabledY = true;
    private bool m_enabledZ = true;

    /// <summary>
    /// Both fields start at the enum default, Visibility.Visible, so a new model shows both the
    /// settings area and the wrong-kinematic area until values are assigned.
    /// </summary>
    private Visibility m_visibilityConfig;
    private Visibility m_visibilityWrongKinematic;

    public GantryConfigurationControl_ViewModel()
    { }

    /// <summary>
    /// Copies every backing field of o but not its PropertyChanged subscribers, so changes to the
    /// copy notify nobody who listens to the original. o must not be null.
    /// </summary>
    public GantryConfigurationControl_ViewModel(GantryConfigurationControl_ViewModel o)
    {
      m_lengthX = o.m_lengthX;
      m_lengthY = o.m_lengthY;
      m_lengthZ = o.m_lengthZ;

      m_maxX = o.m_maxX;
      m_maxY = o.m_maxY;
      m_maxZ = o.m_maxZ;

      m_minX = o.m_minX;
      m_minY = o.m_minY;
      m_minZ = o.m_minZ;

      m_enabledX = o.m_enabledX;
      m_enabledY = o.m_enabledY;
      m_enabledZ = o.m_enabledZ;

      m_visibilityConfig = o.m_visibilityConfig;
      m_visibilityWrongKinematic = o.m_visibilityWrongKinematic;
    }

    /// <summary>
    /// True only when all fourteen fields match. Doubles are compared with ==, so 0.1 + 0.2 and 0.3
    /// differ, and NaN never equals itself, so a NaN in any value makes a model unequal even to its
    /// own copy. other must not be null.
    /// </summary>
    public bool Equals(GantryConfigurationControl_ViewModel other)
    {
      return ((m_lengthX == other.m_lengthX) &&
              (m_lengthY == other.m_lengthY) &&
              (m_lengthZ == other.m_lengthZ) &&

              (m_maxX == other.m_maxX) &&
              (m_maxY == other.m_maxY) &&
              (m_maxZ == other.m_maxZ) &&

              (m_minX == other.m_minX) &&
              (m_minY == other.m_minY) &&
              (m_minZ == other.m_minZ) &&

              (m_enabledX == other.m_enabledX) &&
              (m_enabledY == other.m_enabledY) &&
              (m_enabledZ == other.m_enabledZ) &&

              (m_visibilityConfig == other.m_visibilityConfig) &&
              (m_visibilityWrongKinematic == other.m_visibilityWrongKinematic));
    }

    public double LengthX
    {
      get { return m_lengthX; }
      // The != guard keeps repeated assignments silent: setting 500 over 500 raises nothing, while
      // changing 500 to 600 raises one event named LengthX. All other setters below follow the
      // same pattern.
      set
      {
        if (m_lengthX != value)
        {
          m_lengthX = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LengthX)));
        }
      }
    }

    public double LengthY
    {
      get { return m_lengthY; }
      set
      {
        if (m_lengthY != value)
        {
          m_lengthY = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LengthY)));
        }
      }
    }

    public double LengthZ
    {
      get { return m_lengthZ; }
      set
      {
        if (m_lengthZ != value)
        {
          m_lengthZ = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LengthZ)));
        }
      }
    }

    /// <summary>
    /// Min and max limits are stored independently. Nothing here checks that MinX stays below MaxX
    /// or within LengthX.
    /// </summary>
    public double MinX
    {
      get { return m_minX; }
      set
      {
        if (m_minX != value)
        {
          m_minX = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinX)));
        }
      }
    }

    public double MaxX
    {
      get { return m_maxX; }
      set
      {
        if (m_maxX != value)
        {
          m_maxX = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaxX)));
        }
      }
    }

    public double MinY
    {
      get { return m_minY; }
      set
      {
        if (m_minY != value)
        {
          m_minY = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinY)));
        }
      }
    }

    public double MaxY
    {
      get { return m_maxY; }
      set
      {
        if (m_maxY != value)
        {
          m_maxY = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaxY)));
        }
      }
    }

    public double MinZ
    {
      get { return m_minZ; }
      set
      {
        if (m_minZ != value)
        {
          m_minZ = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinZ)));
        }
      }
    }

    public double MaxZ
    {
      get { return m_maxZ; }
      set
      {
        if (m_maxZ != value)
        {
          m_maxZ = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaxZ)));
        }
      }
    }

    /// <summary>
    /// The enable flags take part in Equals like the numeric values, so switching an axis off and
    /// back on leaves the model equal to its snapshot again.
    /// </summary>
    public bool EnabledX
    {
      get { return m_enabledX; }
      set
      {
        if (m_enabledX != value)
        {
          m_enabledX = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledX)));
        }
      }
    }

    public bool EnabledY
    {
      get { return m_enabledY; }
      set
      {
        if (m_enabledY != value)
        {
          m_enabledY = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledY)));
        }
      }
    }

    public bool EnabledZ
    {
      get { return m_enabledZ; }
      set
      {
        if (m_enabledZ != value)
        {
          m_enabledZ = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledZ)));
        }
      }
    }

    /// <summary>
    /// VisibilityConfig and VisibilityWrongKinematic are independent, and nothing here keeps them
    /// opposite. A caller that wants one area shown and the other hidden must set both.
    /// </summary>
    public Visibility VisibilityConfig
    {
      get { return m_visibilityConfig; }
      set
      {
        if (m_visibilityConfig != value)
        {
          m_visibilityConfig = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibilityConfig)));
        }
      }
    }
    
    /// <summary>
    /// Because Equals includes this value, changing only which area is visible also makes a model
    /// differ from its snapshot.
    /// </summary>
    public Visibility VisibilityWrongKinematic
    {
      get { return m_visibilityWrongKinematic; }
      set
      {
        if (m_visibilityWrongKinematic != value)
        {
          m_visibilityWrongKinematic = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibilityWrongKinematic)));
        }
      }
    }
  }
}
