using System.Globalization;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor.Validation
{
    /// <summary>
    /// Check mathformular argument
    /// </summary>
    class MathOperand : ValidationRule
	{

		#region data fields
		/// <summary>
		/// Rule to check a program variable name
		/// </summary>
		private readonly VariableArgument Rule_VariableName = new VariableArgument();
		#endregion

		#region public overrides
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			if (value != null)
			{
				string val = value.ToString();
				if (val.Length == 0)
					return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
				// is it a distance value?
				if (!float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float distance))
					return Rule_VariableName.Validate(val, cultureInfo);
			}
			return new ValidationResult(true, "");
		}
		#endregion
	}

}
