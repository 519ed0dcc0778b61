/*
 * Holds the editable fields of a point-sequence command as raw strings and raises PropertyChanged
 * for each one, so bindings can push edits in and refresh displays. Every property follows one
 * pattern: compare the incoming text with the stored field, store it only if it differs, then
 * raise the event named after that property. Nothing is parsed or checked here, so text such as
 * "abc" or an empty string is stored as given, and any numeric conversion happens wherever these
 * values are read.
 */
namespace RobotControl.ProgramEditor
{
    public class CommandCtrl_PointSequence_ViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// All backing fields start null, so a getter returns null until its setter has run with a
        /// value.
        /// </summary>
        private string _filename;
        private string _offsetX;
        private string _offsetY;
        private string _offsetZ;
        private string _offsetAlpha;
        private string _offsetBeta;
        private string _offsetGamma;
        private string _StartX;
        private string _StartY;
        private string _StartZ;
        private string _EndX;
        private string _EndY;
        private string _EndZ;

        public string FileName
        {
            get { return _filename; }
            set
            {
                // String != compares content ordinally, so "1.0" and "1" count as different and
                // raise the event. Assigning identical text, or null over null, raises nothing,
                // which keeps a two-way binding from looping when the screen writes back what it
                // just read.
                if (_filename != value)
                {
                    // The field is stored before the event, so handlers that read FileName inside
                    // the callback see the new value.
                    _filename = value;
                    // The null-conditional call skips raising when no handler is attached. nameof
                    // keeps the event's property name in step with the property if it is renamed,
                    // and listeners match on that name.
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(FileName)));
                }
            }
        }

        /// <summary>
        /// The six offset properties repeat the FileName pattern exactly. A new property needs its
        /// own backing field and its own nameof in the event, or listeners to it will not refresh.
        /// </summary>
        public string OffsetX
        {
            get { return _offsetX; }
            set
            {
                if (_offsetX != value)
                {
                    _offsetX = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OffsetX)));
                }
            }
        }
        public string OffsetY
        {
            get { return _offsetY; }
            set
            {
                if (_offsetY != value)
                {
                    _offsetY = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OffsetY)));
                }
            }
        }
        public string OffsetZ
        {
            get { return _offsetZ; }
            set
            {
                if (_offsetZ != value)
                {
                    _offsetZ = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OffsetZ)));
                }
            }
        }
        public string OffsetAlpha
        {
            get { return _offsetAlpha; }
            set
            {
                if (_offsetAlpha != value)
                {
                    _offsetAlpha = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OffsetAlpha)));
                }
            }
        }
        public string OffsetBeta
        {
            get { return _offsetBeta; }
            set
            {
                if (_offsetBeta != value)
                {
                    _offsetBeta = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OffsetBeta)));
                }
            }
        }
        public string OffsetGamma
        {
            get { return _offsetGamma; }
            set
            {
                if (_offsetGamma != value)
                {
                    _offsetGamma = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OffsetGamma)));
                }
            }
        }

        /// <summary>
        /// Start and end coordinates are kept as one string per axis, so a listener watching StartX
        /// sees only StartX changes.
        /// </summary>
        public string StartX
        {
            get { return _StartX; }
            set
            {
                if (_StartX != value)
                {
                    _StartX = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StartX)));
                }
            }
        }
        public string StartY
        {
            get { return _StartY; }
            set
            {
                if (_StartY != value)
                {
                    _StartY = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StartY)));
                }
            }
        }

        public string StartZ
        {
            get { return _StartZ; }
            set
            {
                if (_StartZ != value)
                {
                    _StartZ = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StartZ)));
                }
            }
        }
        public string EndX
        {
            get { return _EndX; }
            set
            {
                if (_EndX != value)
                {
                    _EndX = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(EndX)));
                }
            }
        }
        public string EndY
        {
            get { return _EndY; }
            set
            {
                if (_EndY != value)
                {
                    _EndY = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(EndY)));
                }
            }
        }

        public string EndZ
        {
            get { return _EndZ; }
            set
            {
                if (_EndZ != value)
                {
                    _EndZ = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(EndZ)));
                }
            }
        }
        /// <summary>
        /// Raised synchronously on the thread that ran the setter, and null until at least one
        /// handler subscribes.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
