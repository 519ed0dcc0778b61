/*
 * Rejects empty text, and any text the MailAddress constructor refuses, with a localized message;
 * a null value passes unchecked.
 */
using System.Globalization;
using System.Net.Mail;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor.Validation
{
    class EmailAddress : ValidationRule
	{
		#region public overrides
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			if (value != null)
			{
				string addr = value.ToString();
				if (addr is null || addr.Length == 0)
					return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
				try
				{
					// Constructed only so that its exception can mark the address invalid; the
					// object itself is discarded.
					new MailAddress(addr);
				}
				catch
				{
					return new ValidationResult(false, App.LoadString("ValidationRule_InvalidEmail"));
				}
			}
			return new ValidationResult(true, "");
		}
		#endregion
	}
}
