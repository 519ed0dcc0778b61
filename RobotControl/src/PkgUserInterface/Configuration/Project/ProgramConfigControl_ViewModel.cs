/*
 * Holds the program file settings as bindable properties: the motion program file, the logic
 * program file and a velocity override. Each setter stores the value and raises PropertyChanged
 * with the property's name only when the value differs, so bound views refresh only on real
 * changes.
 */
using System.ComponentModel;
using log4net;

namespace RobotControl.PkgUserInterface.Configuration.Project
{
    public class ProgramConfigControl_ViewModel : INotifyPropertyChanged
    {
        #region Properties - public

        public string ProgramFile
        {
            get { return m_motionProgramFile; }
            set
            {
                // Strings are compared by value, so setting the same text again raises no event.
                if (m_motionProgramFile != value)
                {
                    m_motionProgramFile = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgramFile)));
                }
            }
        }

        public string ProgramLogicFile
        {
            get { return m_logicProgramFile; }
            set
            {
                if (m_logicProgramFile != value)
                {
                    m_logicProgramFile = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgramLogicFile)));
                }
            }
        }

        public double VelocityOverride
        {
            get { return m_velocityOverride; }
            set
            {
                // Exact double comparison, so any different value, however small the difference,
                // raises the event.
                if (m_velocityOverride != value)
                {
                    m_velocityOverride = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VelocityOverride)));
                }
            }
        }

        #endregion Properties - public


        #region Constructor(s)

        public ProgramConfigControl_ViewModel()
        {
        }

        #endregion Constructor(s)


        #region Events

        /// <summary>
        /// Raised from the setters. The null-conditional invoke skips it when nothing has
        /// subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events


        #region Members

        private string m_motionProgramFile;
        private string m_logicProgramFile;
        /// <summary>
        /// Stays 0 until set.
        /// </summary>
        private double m_velocityOverride;

        #endregion Members
    }
}
