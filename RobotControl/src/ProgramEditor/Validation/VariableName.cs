/*
 * Validates a variable name: non-null text must be non-empty, contain no whitespace and use only
 * ASCII letters, digits, '_', '-' and '#'. Each failure returns its own localized message, and a
 * null value counts as valid.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor.Validation
{
    class VariableName : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value != null)
            {
                string text = value.ToString();

                if (text.Length == 0)
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
                }

                // Whitespace is tested before the general character check so that a space gets the
                // more specific message, even though the character check would also reject it.
                if (text.Any(ch => Char.IsWhiteSpace(ch)))
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_SpaceNotAllowed"));
                }

                if (text.Any(ch => !IsValidCharacter(ch)))
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_InvalidCharacter"));
                }
            }

            return new ValidationResult(true, "");
        }

        private bool IsValidCharacter(char ch)
        {
            return ch < 128 && (Char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '#');
        }
    }
}
