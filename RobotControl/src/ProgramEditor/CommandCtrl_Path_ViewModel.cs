/*
 * Holds the path file name and the six offset texts as plain strings for WPF binding. The panel
 * markup creates an instance as its data context and binds the file text box to FileName. That
 * binding carries a file-existence validation rule and updates on every keystroke. Each setter
 * stores the new value, then raises PropertyChanged with its own property name so bound controls
 * refresh.
 */
using System.ComponentModel;

namespace RobotControl.ProgramEditor
{
    public class CommandCtrl_Path_ViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by every setter below after the backing field changes. The null-conditional
        /// invoke means nothing happens while no binding has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private string _filename;
        public string FileName
        {
            get => _filename;
            set
            {
                // Compares by string value, so assigning the same text again, or null over null,
                // raises no event. A two-way binding that writes back an unchanged value therefore
                // causes no extra refresh.
                if (_filename != value)
                {
                    _filename = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileName)));
                }
            }
        }

        private string _offsetX;
        public string OffsetX
        {
            get => _offsetX;
            set
            {
                // The offset setters repeat the same compare, store, notify order. Because the
                // field is stored before notifying, a listener that reads the property gets the
                // new text.
                if (_offsetX != value)
                {
                    _offsetX = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OffsetX)));
                }
            }
        }

        private string _offsetY;
        public string OffsetY
        {
            get => _offsetY;
            set
            {
                if (_offsetY != value)
                {
                    _offsetY = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OffsetY)));
                }
            }
        }

        private string _offsetZ;
        public string OffsetZ
        {
            get => _offsetZ;
            set
            {
                if (_offsetZ != value)
                {
                    _offsetZ = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OffsetZ)));
                }
            }
        }

        private string _offsetAlpha;
        public string OffsetAlpha
        {
            get => _offsetAlpha;
            set
            {
                if (_offsetAlpha != value)
                {
                    _offsetAlpha = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OffsetAlpha)));
                }
            }
        }

        private string _offsetBeta;
        public string OffsetBeta
        {
            get => _offsetBeta;
            set
            {
                if (_offsetBeta != value)
                {
                    _offsetBeta = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OffsetBeta)));
                }
            }
        }

        private string _offsetGamma;
        public string OffsetGamma
        {
            get => _offsetGamma;
            set
            {
                if (_offsetGamma != value)
                {
                    _offsetGamma = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OffsetGamma)));
                }
            }
        }
    }
}
