/*
 * Validates a variable reference, either a bare name or a name followed by one dot and a
 * component. Text must be non-empty and whitespace-free, and may use only ASCII letters, digits,
 * '_', '-', '#' and '.'. The first failing check returns its localized message, and a null value
 * is accepted.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor.Validation
{
    class VariableArgument : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value != null)
            {
                string text = value.ToString();

                int dotCounter = 0;
                foreach (Char c in text)
                {
                    if (c == '.')
                    {
                        dotCounter++;
                    }
                }

                if (text.Length == 0)
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
                }

                if (text.Any(ch => Char.IsWhiteSpace(ch)))
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_SpaceNotAllowed"));
                }

                if (text.Any(ch => !IsValidCharacter(ch)))
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_InvalidCharacter"));
                }
                // At most one dot, and not at either end, so the Split below always yields exactly
                // two non-empty parts. "P1.", ".x" and "P1.x.y" all fail here.
                if (text[0] == '.' || text[text.Length - 1] == '.' || dotCounter > 1)
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_InvalidComponent"));
                }

                if (text.Contains('.'))
                {
                    string[] variableRef = text.Split('.');
                    // Lowercasing makes the component match case-insensitive, so "P1.X" and "P1.x"
                    // both pass.
                    variableRef[1] = variableRef[1].ToLower();

                    // Allowed components are x, y, z, a, b, c, a1 to a6 and e1 to e3, so "P1.a7"
                    // is rejected. Only the part after the dot is checked against this list.
                    if (!(variableRef[1] == "x" || variableRef[1] == "y" || variableRef[1] == "z" || variableRef[1] == "a" || variableRef[1] == "b" || variableRef[1] == "c"
                        || variableRef[1] == "a1" || variableRef[1] == "a2" || variableRef[1] == "a3" || variableRef[1] == "a4" || variableRef[1] == "a5" || variableRef[1] == "a6"
                        || variableRef[1] == "e1" || variableRef[1] == "e2" || variableRef[1] == "e3"))
                    {
                        return new ValidationResult(false, App.LoadString("ValidationRule_InvalidComponent"));
                    }
                }
            }

            return new ValidationResult(true, "");
        }

        private bool IsValidCharacter(char ch)
        {
            return ch < 128 && (Char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '#' || ch == '.');
        }
    }
}
