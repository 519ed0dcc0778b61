/*
 * Holds the source and destination frame names as bindable strings. Each setter stores the new
 * value and raises PropertyChanged with that property's name only when the value differs, so
 * assigning the same name twice notifies once.
 */
using System.ComponentModel;

namespace RobotControl.ProgramEditor
{
    public class CommandCtrl_CopyUserFrame_ViewModel : INotifyPropertyChanged
    {
        private string _source;
        public string Source
        {
            get { return _source; }
            set
            {
                // String inequality here is ordinal, and null and empty count as different values,
                // so switching between them still raises the event.
                if (_source != value)
                {
                    _source = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Source)));
                }
            }
        }

        private string _destination;
        public string Destination
        {
            get { return _destination; }
            set
            {
                if (_destination != value)
                {
                    _destination = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Destination)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
