/*
 * Holds an active and an inactive icon for a dropdown button and tells bound views through
 * PropertyChanged whenever either one is replaced.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace RobotControl.PkgUserInterface.Apps.Elements.Ribbon
{
  public class RibbonDropDownButton_ViewModel : INotifyPropertyChanged
  {
    #region Constructor...

    public RibbonDropDownButton_ViewModel()
    {
    }

    #endregion

    #region Data visible to the interface...
    ImageSource m_iconActive;
    public ImageSource IconActive
    {
      get { return this.m_iconActive; }
      set
      {
        // The comparison is by reference, so assigning the same ImageSource again raises no
        // notification, while an equal but distinct instance does.
        if (this.m_iconActive != value)
        {
          this.m_iconActive = value;

          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconActive)));
        }
      }
    }

    ImageSource m_iconInactive;
    public ImageSource IconInactive
    {
      get { return this.m_iconInactive; }
      set
      {
        // Both icons stay null until a caller sets them.
        if (this.m_iconInactive != value)
        {
          this.m_iconInactive = value;

          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconInactive)));
        }
      }
    }
    #endregion

    #region INotifyPropertyChanged Members

    public event PropertyChangedEventHandler PropertyChanged;

    #endregion
  }
}
