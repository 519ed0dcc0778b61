/*
 * Two WPF value converters turn a double into display text using degree and millimetre format
 * strings from the shared UnitsProvider instance, and turn edited text back into a double. On the
 * way back, every character except digits, dots, commas and minus signs is stripped, commas become
 * dots, and the rest is parsed with the invariant culture.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;

namespace RobotControl.PkgUserInterface
{
    [ValueConversion(typeof(double), typeof(string))]
    public class StringDoubleDegreeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast throws if the bound value is null or not a boxed double.
            double doubleValue = (double)value;

            var ret = string.Format(UnitsProvider.Instance.FormatDegree, doubleValue);
            return ret;
        }

        /// <summary>
        /// For example, "12,5 °" is cleaned to "12.5" and returns 12.5, while "1,234.5" becomes
        /// "1.234.5", fails parsing and returns DependencyProperty.UnsetValue, so the binding does
        /// not update its source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double ret;

            // Clean the string, keep numbers, commas, dots, and minus signs for negative values
            string cleanedValue = Regex.Replace(Regex.Replace((string)value, @"[^0-9.,-]", ""), ",", ".");

            // Parse the cleaned string. The NumberStyles.Float includes AllowLeadingSign
            if (!double.TryParse(cleanedValue, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out ret))
            {
                // Invalid parsing, return a no-value object
                return DependencyProperty.UnsetValue;
            }
            return ret;
        }
    }


    [ValueConversion(typeof(double), typeof(string))]
    public class StringDoubleMMConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double doubleValue = (double)value;

            var ret = string.Format(UnitsProvider.Instance.FormatMM, doubleValue);
            return ret;
        }

        /// <summary>
        /// Cleans and parses text the same way as the degree converter, returning UnsetValue when
        /// parsing fails.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string valueStr = Regex.Replace(Regex.Replace((string)value, @"[^0-9.,-]", ""), ",", ".");

            if (!double.TryParse(valueStr, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var ret))
            {
                // Invalid parsing, return a no-value object
                return DependencyProperty.UnsetValue;
            }
            return double.Parse(valueStr, CultureInfo.InvariantCulture);
        }
    }
}
