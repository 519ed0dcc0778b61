/*
 * Accepts a non-empty string that parses as a double once the millimetre and degree unit strings
 * from UnitsProvider are removed, so "12.5" followed by the millimetre unit passes. A null value
 * is rejected with the empty-field message.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using RobotControl.PkgUserInterface;

namespace RobotControl.ProgramEditor.Validation
{
    class ValueWithUnits : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value != null)
            {
                var text = value as string;

                if (text.Length == 0)
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
                }

                // The unit strings are used as regex patterns. TryParse uses the current thread
                // culture, not the cultureInfo argument.
                if (double.TryParse(Regex.Replace(Regex.Replace(text, UnitsProvider.Instance.UnitMM, ""), UnitsProvider.Instance.UnitDegree, ""), out double _))
                {
                    return new ValidationResult(true, "");
                }
                else
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_InvalidCharacter"));
                }
            }
            else
            {
                return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
            }
        }
    }
}
