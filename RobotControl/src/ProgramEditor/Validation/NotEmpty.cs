/*
 * Fails for null and for any value whose ToString result is empty, both with the same localized
 * message; any other value, even whitespace only, passes.
 */
using System.Globalization;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor.Validation
{
    class NotEmpty : ValidationRule
	{
		#region public overrides
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			if (value != null)
			{
				if (value.ToString().Length == 0)
					return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
			}
			else
				return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
			return new ValidationResult(true, "");
		}
		#endregion
	}
}
