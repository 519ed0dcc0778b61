/*
 * Wraps one position variable for data binding. It holds a name that tracks renames, and eighteen
 * numbers: X, Y, Z, A, B, C, joints A1–A6 and external axes E1–E3. All the numbers are read from
 * and written into a single Hardware.PositionVariable held in m_variableValues. Every numeric
 * setter writes into that object and then raises PropertyChanged for both the number and its
 * matching ...Str text, because the text getters format the same field on every read. Replacing
 * the whole object through VariableValues raises events only for the fields whose values differ.
 * The text getters fetch their format strings from UnitsProvider.Instance on every read, so
 * UpdateUnits must be called after a units change to make bound views re-read the joint and
 * external-axis strings.
 */
using System.ComponentModel;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Bound views listen to PropertyChanged and match the string names passed in each event, so
    /// every name raised here must spell a public property exactly, or the view will not refresh.
    /// </summary>
    public class PositionVariableControl_ViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as empty, which OldName's setter reads as "no previous name recorded yet", so the
        /// first write through that setter is accepted.
        /// </summary>
        private string m_oldName = "";

        /// <summary>
        /// Raised directly from each setter with the property name as a literal string. Every raise
        /// is guarded by a null check, so nothing is sent while no view has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Created at construction, so the numeric getters and setters can dereference it before
        /// VariableValues is ever assigned. All eighteen numeric properties and their text forms
        /// read this one object.
        /// </summary>
        private Hardware.PositionVariable m_variableValues = new Hardware.PositionVariable();

        /// <summary>
        /// Starts as null, because no initializer is given. The first rename therefore records
        /// null, not a name, as the previous value.
        /// </summary>
        private string m_variableName;
        public string VariableName
        {
            get { return m_variableName; }
            set
            {
                // An equal name leaves the rename tracking untouched and raises no event.
                if (m_variableName != value)
                {
                    // The OldName setter records a name only while the stored old name is null or
                    // empty, so it keeps the name from before the first change in a run of renames.
                    // Trace: set "P1" while the name is null, and null is stored. Set "P2", and
                    // "P1" is stored because null counts as empty. Set "P3", and "P1" is kept. Set
                    // "P1" again, and the old name is cleared to "" because the rename was undone.
                    if (string.IsNullOrEmpty(OldName)) OldName = m_variableName;
                    else if (OldName == value) m_oldName = "";
                    m_variableName = value;
                    // Raised only after both the old-name bookkeeping and the new value are in
                    // place, so a handler that reads OldName here sees the updated state.
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("VariableName"));
                    
                }
            }
        }

        /// <summary>
        /// Holds the name that was current before the first pending rename. It is "" when nothing
        /// is pending, and null after the first rename away from an unset name.
        /// </summary>
        public string OldName
        {
            get { return m_oldName; }
            set
            {
                // Write-once guard: a name already recorded is never overwritten here, even by an
                // explicit assignment from outside. It is only reset by writing an empty name, or
                // through the VariableName setter, which writes the field directly.
                if (string.IsNullOrEmpty(m_oldName) || string.IsNullOrEmpty(value))
                {
                    m_oldName = value;
                }
            }
        }

        /// <summary>
        /// Swaps in a whole position at once. The getter returns the held object itself, so numeric
        /// setters on this view model change what a caller obtained from here.
        /// </summary>
        public Hardware.PositionVariable VariableValues
        {
            get
            {
                return m_variableValues;
            }
            set
            {
                // Equals on PositionVariable decides whether anything happens at all. When it
                // reports the two as equal, no field comparison runs and no event is raised.
                if (!m_variableValues.Equals(value))
                {
                    // Used for tracking changed 
                    Hardware.PositionVariable oldVar = m_variableValues;
                    // Stored before any event is raised, so handlers that read X, XStr and the
                    // others during the events below already see the new values.
                    m_variableValues = value;

                    // Each field is compared on its own and raises its own pair of events.
                    // Replacing a position that differs only in Z, for example, notifies only Z
                    // and ZStr.
                    if (oldVar.X != value.X)
                    {
                        if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("X"));
                        if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("XStr"));
                    }
                    if (oldVar.Y != value.Y)
                    {
                        if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("Y"));
                        if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("YStr"));
                    }
                    if (oldVar.Z != value.Z)
                    {
                        if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("Z"));
                        if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("ZStr"));
                    }
                    if (oldVar.A != value.A)
                    {
                        if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("A"));
                        if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("AStr"));
                    }
                    if (oldVar.B != value.B)
                    {
                        if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("B"));
                        if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("BStr"));
                    }
                    if (oldVar.C != value.C)
                    {
                        if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("C"));
                        if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("CStr"));
                    }
                    // Joint values A1–A6 follow the same pattern as the Cartesian ones. Their text
                    // forms use per-joint formats instead of millimetre or degree formats.
                    if (oldVar.A1 != value.A1)
                    {
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A1"));
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A1Str"));
                    }
                    if (oldVar.A2 != value.A2)
                    {
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A2"));
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A2Str"));
                    }
                    if (oldVar.A3 != value.A3)
                    {
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A3"));
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A3Str"));
                    }
                    if (oldVar.A4 != value.A4)
                    {
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A4"));
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A4Str"));
                    }
                    if (oldVar.A5 != value.A5)
                    {
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A5"));
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A5Str"));
                    }
                    if (oldVar.A6 != value.A6)
                    {
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A6"));
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A6Str"));
                    }
                    // External axes E1–E3 use joint format slots 6 to 8 for their text.
                    if (oldVar.E1 != value.E1)
                    {
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("E1"));
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("E1Str"));
                    }
                    if (oldVar.E2 != value.E2)
                    {
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("E2"));
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("E2Str"));
                    }
                    if (oldVar.E3 != value.E3)
                    {
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("E3"));
                        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("E3Str"));
                    }
                }
            }
        }
        /// <summary>
        /// Reads and writes straight through to the held PositionVariable. No copy is kept here, so
        /// the field and this property can never disagree.
        /// </summary>
        public double X
        {
            get { return m_variableValues.X; }
            set
            {
                // The inequality test skips the write and the events when the value is unchanged.
                // NaN compares unequal to itself, so assigning NaN again still raises both events
                // each time.
                if (m_variableValues.X != value)
                {
                    m_variableValues.X = value;
                    if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("X"));
                    // XStr is computed from the same field, so it must be announced too, or a
                    // bound text view would keep showing the previous number.
                    if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("XStr"));

                }
            }
        }
        public double Y
        {
            get { return m_variableValues.Y; }
            set
            {
                if (m_variableValues.Y != value)
                {
                    m_variableValues.Y = value;
                    if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("Y"));
                    if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("YStr"));
                }
            }
        }
        public double Z
        {
            get { return m_variableValues.Z; }
            set
            {
                if (m_variableValues.Z != value)
                {
                    m_variableValues.Z = value;
                    if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("Z"));
                    if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("ZStr"));
                }
            }
        }
        /// <summary>
        /// A, B and C are the orientation values. Their text forms use the degree format, while X,
        /// Y and Z use millimetres.
        /// </summary>
        public double A
        {
            get { return m_variableValues.A; }
            set
            {
                if (m_variableValues.A != value)
                {
                    m_variableValues.A = value;
                    if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("A"));
                    if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("AStr"));
                }
            }
        }
        public double B
        {
            get { return m_variableValues.B; }
            set
            {
                if (m_variableValues.B != value)
                {
                    m_variableValues.B = value;
                    if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("B"));
                    if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("BStr"));
                }
            }
        }
        public double C
        {
            get { return m_variableValues.C; }
            set
            {
                if (m_variableValues.C != value)
                {
                    m_variableValues.C = value;
                    if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("C"));
                    if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("CStr"));
                }
            }
        }
        /// <summary>
        /// The joint setters keep the same order: write the field, then raise the number's event,
        /// then the text's event.
        /// </summary>
        public double A1
        {
            get { return m_variableValues.A1; }
            set
            {
                if (m_variableValues.A1 != value)
                {
                    m_variableValues.A1 = value;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A1"));
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A1Str"));
                }
            }
        }
        public double A2
        {
            get { return m_variableValues.A2; }
            set
            {
                if (m_variableValues.A2 != value)
                {
                    m_variableValues.A2 = value;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A2"));
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A2Str"));
                }
            }
        }
        public double A3
        {

            get { return m_variableValues.A3; }
            set
            {
                if (m_variableValues.A3 != value)
                {
                    m_variableValues.A3 = value;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A3"));
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A3Str"));
                }
            }
        }
        public double A4
        {
            get { return m_variableValues.A4; }
            set
            {
                if (m_variableValues.A4 != value)
                {
                    m_variableValues.A4 = value;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A4"));
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A4Str"));
                }
            }
        }
        public double A5
        {
            get { return m_variableValues.A5; }
            set
            {
                if (m_variableValues.A5 != value)
                {
                    m_variableValues.A5 = value;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A5"));
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A5Str"));
                }
            }
        }
        public double A6
        {

            get { return m_variableValues.A6; }
            set
            {
                if (m_variableValues.A6 != value)
                {
                    m_variableValues.A6 = value;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A6"));
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("A6Str"));
                }
            }
        }
        /// <summary>
        /// External-axis setters mirror the joint ones. Their text properties are among those
        /// refreshed by UpdateUnits.
        /// </summary>
        public double E1
        {
            get { return m_variableValues.E1; }
            set
            {
                if (m_variableValues.E1 != value)
                {
                    m_variableValues.E1 = value;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("E1"));
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("E1Str"));
                }
            }
        }
        public double E2
        {
            get { return m_variableValues.E2; }
            set
            {
                if (m_variableValues.E2 != value)
                {
                    m_variableValues.E2 = value;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("E2"));
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("E2Str"));
                }
            }
        }
        public double E3
        {
            get { return m_variableValues.E3; }
            set
            {
                if (m_variableValues.E3 != value)
                {
                    m_variableValues.E3 = value;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("E3"));
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("E3Str"));
                }
            }
        }

        /// <summary>
        /// A read-only text in practice: the setter discards its input. This lets two-way bindings
        /// assign to it without throwing, while the shown value always comes from X.
        /// </summary>
        public string XStr
        {
            get
            {
                // The format string is fetched from UnitsProvider.Instance on every read and
                // applied to X as argument {0}. The text therefore follows the current units as
                // soon as a view re-reads it.
                return string.Format(UnitsProvider.Instance.FormatMM, m_variableValues.X);
            }
            set
            {
            }
        }

        public string YStr
        {
            get
            {
                return string.Format(UnitsProvider.Instance.FormatMM, m_variableValues.Y);
            }
            set
            {
            }
        }

        public string ZStr
        {
            get
            {
                return string.Format(UnitsProvider.Instance.FormatMM, m_variableValues.Z);
            }
            set
            {
            }
        }

        /// <summary>
        /// Uses the degree format, like BStr and CStr.
        /// </summary>
        public string AStr
        {
            get
            {
                return string.Format(UnitsProvider.Instance.FormatDegree, m_variableValues.A);
            }
            set
            {
            }
        }

        public string BStr
        {
            get
            {
                return string.Format(UnitsProvider.Instance.FormatDegree, m_variableValues.B);
            }
            set
            {
            }
        }

        public string CStr
        {
            get
            {
                return string.Format(UnitsProvider.Instance.FormatDegree, m_variableValues.C);
            }
            set
            {
            }
        }

        /// <summary>
        /// Joint formats are picked by a zero-based index. A1–A6 map to 0–5 and E1–E3 to 6–8, so
        /// axis A1 uses JointFormat(0).
        /// </summary>
        public string A1Str
        {
            get
            {
                // JointFormat is called on every read, so each joint can carry its own units and
                // precision, chosen at the moment of display.
                return string.Format(UnitsProvider.Instance.JointFormat(0), m_variableValues.A1);
            }
            set
            {
            }
        }

        public string A2Str
        {
            get
            {
                return string.Format(UnitsProvider.Instance.JointFormat(1), m_variableValues.A2);
            }
            set
            {
            }
        }

        public string A3Str
        {
            get
            {
                return string.Format(UnitsProvider.Instance.JointFormat(2), m_variableValues.A3
                );
            }
            set
            {
            }
        }

        public string A4Str
        {
            get
            {
                return string.Format(UnitsProvider.Instance.JointFormat(3), m_variableValues.A4);
            }
            set
            {
            }
        }

        public string A5Str
        {
            get
            {
                return string.Format(UnitsProvider.Instance.JointFormat(4), m_variableValues.A5);
            }
            set
            {
            }
        }

        public string A6Str
        {
            get
            {
                return string.Format(UnitsProvider.Instance.JointFormat(5), m_variableValues.A6);
            }
            set
            {
            }
        }

        public string E1Str
        {
            get
            {
                // E1 takes slot 6, which follows directly after the six robot joints.
                return string.Format(UnitsProvider.Instance.JointFormat(6), m_variableValues.E1);
            }
            set
            {
            }
        }

        public string E2Str
        {
            get
            {
                return string.Format(UnitsProvider.Instance.JointFormat(7), m_variableValues.E2);
            }
            set
            {
            }
        }

        /// <summary>
        /// E3 takes slot 8, the last of the nine joint format slots read here.
        /// </summary>
        public string E3Str
        {
            get
            {
                return string.Format(UnitsProvider.Instance.JointFormat(8), m_variableValues.E3);
            }
            set
            {
            }
        }

        /// <summary>
        /// Call after the display units change. The numbers themselves do not change, so no setter
        /// would raise these events. The method only re-announces the texts so bound views fetch
        /// freshly formatted strings.
        /// </summary>
        public void UpdateUnits()
        {
            // Raises the nine joint and external-axis text names in axis order. XStr through CStr
            // are not raised here, so they refresh only when their own values change.
            if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("A1Str"));
            if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("A2Str"));
            if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("A3Str"));
            if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("A4Str"));
            if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("A5Str"));
            if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("A6Str"));
            if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("E1Str"));
            if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("E2Str"));
            if (PropertyChanged != null)  PropertyChanged(this, new PropertyChangedEventArgs("E3Str"));
        }
    }
}
