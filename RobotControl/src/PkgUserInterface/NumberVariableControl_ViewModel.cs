/*
 * Binds numeric values to text and tracks renames of a variable. StringDoubleConverter shows a
 * double with one decimal in invariant culture and parses text back, accepting a comma as decimal
 * mark. The view model raises PropertyChanged for name and value changes, and OldName keeps the
 * name from before the first rename until the variable is renamed back to it or OldName is
 * cleared.
 */
using System;
using System.CodeDom;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Text.RegularExpressions;

using log4net;

using RobotControl.DataTypes;
using RobotControl.Hardware;

namespace RobotControl.PkgUserInterface
{
    [ValueConversion(typeof(double), typeof(string))]
    public class StringDoubleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Rounds to one decimal, e.g. 2.46 becomes "2.5"; the cast throws for anything that is
            // not a boxed double.
            return ((double)value).ToString("0.0", CultureInfo.InvariantCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double doubleValue;
            // Every comma becomes a dot, so "1,5" parses as 1.5, while "1,000.5" becomes "1.000.5"
            // and fails.
            if (double.TryParse(Regex.Replace((string)value, ",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
            {
                return doubleValue;
            }
            else
            {
                // On a parse failure WPF leaves the bound Value unchanged.
                return DependencyProperty.UnsetValue;
            }
        }
    }

    public class NumberVariableControl_ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private string m_oldName = "";
        string m_Variable;
        double m_Value;

        public string VariableName
        {
            get
            {
                return m_Variable;
            }
            set
            {
                // E.g. "A", then "B", then "C": OldName becomes "A" at the second set and stays
                // there; setting "A" again clears it.
                if (m_Variable != value)
                {
                    if (string.IsNullOrEmpty(this.OldName))
                    {
                        this.OldName = m_Variable;
                    }
                    else if (this.OldName == value)
                    {
                        m_oldName = "";
                    }

                    m_Variable = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VariableName"));
                }
            }
        }

        public string OldName
        {
            get
            {
                return m_oldName;
            }
            set
            {
                // Write-once: later names are ignored until OldName is cleared, by writing an
                // empty name or by renaming the variable back to it.
                if (string.IsNullOrEmpty(m_oldName) || string.IsNullOrEmpty(value))
                {
                    m_oldName = value;
                }
            }
        }

        public double Value
        {
            get
            {
                return m_Value;
            }
            set
            {
                if (m_Value != value)
                {
                    m_Value = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Value"));
                }
            }
        }
    }
}
