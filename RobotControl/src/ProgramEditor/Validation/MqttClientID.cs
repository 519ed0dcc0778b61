using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor.Validation
{
    /// <summary>
    /// Check for valid MQTT clientID i.e. user can not accidentally cause an abort of MQTT connection
    /// </summary>
    class MqttClientID : ValidationRule
	{
		#region public overrides
		/// <summary>
		/// When overridden in a derived class, performs validation checks on a value.
		/// </summary>
		/// <param name="value">The value from the binding target to check.</param>
		/// <param name="cultureInfo">The culture to use in this rule.</param>
		/// <returns>
		/// A <see cref="T:System.Windows.Controls.ValidationResult"/> object.
		/// </returns>
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			if (value != null)
			{
				string str = value.ToString();
				if (str.Length == 0)
					return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
				if (str.Length > 23)
					return new ValidationResult(false, App.LoadString("ValidationRule_MqttClientIdTooLong"));

				// illegal character inside string?
				if (!str.All(ch => IsValidCharacter(ch)))
					return new ValidationResult(false, App.LoadString("ValidationRule_InvalidCharacter"));
			}
			return new ValidationResult(true, "");
		}

		private bool IsValidCharacter(char ch)
		{
			if (ch >= 128)
				return false;
			return char.IsLetterOrDigit(ch);
		}
		#endregion
	}

}
