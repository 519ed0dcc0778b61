/*
 * Validates a user-entered variable name in a WPF binding. Non-null text must be non-empty,
 * contain no whitespace, use only ASCII letters, digits, '_' and '-', and must not match a
 * reserved Modbus or user-frame name. Checks run in a fixed order, and the first failure returns
 * its own localized message. A null value counts as valid.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor.Validation
{
    class UserVariableName : ValidationRule
    {
        /// <summary>
        /// Matches reserved Modbus names regardless of case, e.g. "MB_pos_r7" or "mb_num_w12";
        /// "mb_num_w123" does not match because only one or two digits are allowed.
        /// </summary>
        private static readonly Regex RegexModbusVariableName = new Regex("^mb_((pos)|(num))_[rw]\\d{1,2}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        
        private static readonly Regex RegexUserFrameVariableName = new Regex("^#userframe-[abc]$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value != null)
            {
                string text = value.ToString();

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

                if (RegexModbusVariableName.IsMatch(text))
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_ModbusNotAllowed"));
                }

                if (RegexUserFrameVariableName.IsMatch(text))
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_UserFrameNotAllowed"));
                }
            }

            return new ValidationResult(true, "");
        }


        private bool IsValidCharacter(char ch)
        {
            // The ch < 128 test excludes non-ASCII letters and digits such as 'é', which
            // Char.IsLetterOrDigit alone would accept.
            return ch < 128 && (Char.IsLetterOrDigit(ch) || ch == '_' || ch == '-');
        }
    }
}
