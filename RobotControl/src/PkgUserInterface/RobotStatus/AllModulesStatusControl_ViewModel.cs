/*
 * Holds two Visibility values that a bound status view reads, and raises PropertyChanged with the
 * property's name only when a setter actually changes one, so the fields should only be written
 * through the setters.
 */
using System.ComponentModel;
using log4net;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.RobotStatus
{
    public class AllModulesStatusControl_ViewModel : INotifyPropertyChanged
    {
        // **************************************************************
        // ************************  Properties  ************************
        // **************************************************************

        #region Properties

        private Visibility m_visibilityAxisAdvice;
        /// <summary>
        /// The backing field has no initializer, so it starts at the enum default, Visible, and the
        /// axis hint shows until set otherwise.
        /// </summary>
        public Visibility VisibilityAxisAdvice
        {
            get { return m_visibilityAxisAdvice; }
            set
            {
                // Assigning the value already held does nothing, so bindings get no redundant
                // notification.
                if (this.m_visibilityAxisAdvice != value)
                {
                    this.m_visibilityAxisAdvice = value;

                    // The name string must match the property name exactly, or the bound view will
                    // not refresh.
                    if (null != this.PropertyChanged)
                        PropertyChanged(this, new PropertyChangedEventArgs("VisibilityAxisAdvice"));
                }
            }
        }

        /// <summary>
        /// Gets or sets the visibility DIOAdvice control.
        /// </summary>
        private Visibility m_visibilityDIOAdvice = Visibility.Collapsed;
        public Visibility VisibilityDIOAdvice
        {
            get { return m_visibilityDIOAdvice; }
            set
            {
                // On a fresh instance, setting Collapsed raises no event.
                if (this.m_visibilityDIOAdvice != value)
                {
                    this.m_visibilityDIOAdvice = value;

                    if (null != this.PropertyChanged)
                        PropertyChanged(this, new PropertyChangedEventArgs("VisibilityDIOAdvice"));
                }
            }
        }

        /// <summary>
        /// Null while nothing subscribes, which is why both setters check it before raising.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

    }
}
