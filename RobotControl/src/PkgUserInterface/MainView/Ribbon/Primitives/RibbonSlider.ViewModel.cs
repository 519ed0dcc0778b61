/*
 * Holds a slider's value and range for data binding, keeping Value within MinValue and MaxValue
 * and raising PropertyChanged only when a stored value actually changes.
 */
using System.ComponentModel;

namespace RobotControl.PkgUserInterface.MainView.Ribbon.Primitives
{
    public class RibbonSlider_ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts halfway through the default range of 0 to 1.
        /// </summary>
        private double m_value = 0.5;
        public double Value
        {
            get
            {
                return m_value;
            }

            set
            {
                // Clamps before comparing: with the default range, 1.3 is stored as 1.0 and -0.2
                // as 0. If MinValue exceeds MaxValue, a low value becomes MinValue.
                if (value < this.MinValue)
                {
                    value = this.MinValue;
                }
                else if (value > this.MaxValue)
                {
                    value = this.MaxValue;
                }

                // Clamped values equal to the stored one raise no events.
                if (m_value != value)
                {
                    m_value = value;

                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Value)));
                    // The name SliderPosition is also raised so that anything bound to it
                    // refreshes whenever the value or the range changes.
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SliderPosition"));
                }
            }
        }

        private double m_minValue;
        public double MinValue
        {
            get
            {
                return m_minValue;
            }

            // Changing the range does not re-clamp the stored Value. Only the next Value
            // assignment is clamped.
            set
            {
                if (m_minValue != value)
                {
                    m_minValue = value;

                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.MinValue)));
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SliderPosition"));
                }
            }
        }

        private double m_maxValue = 1.0;
        public double MaxValue
        {
            get
            {
                return m_maxValue;
            }

            set
            {
                if (m_maxValue != value)
                {
                    m_maxValue = value;

                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.MaxValue)));
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SliderPosition"));
                }
            }
        }

        /// <summary>
        /// Step size for the slider. Changing it does not move the value or the position, so only
        /// its own name is raised.
        /// </summary>
        private double m_increment = 0.1;
        public double Increment
        {
            get
            {
                return m_increment;
            }

            set
            {
                if (m_increment != value)
                {
                    m_increment = value;

                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Increment)));
                }
            }
        }
    }
}
