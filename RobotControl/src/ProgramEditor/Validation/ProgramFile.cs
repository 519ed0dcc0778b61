using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using RobotControl.DataTypes;

namespace RobotControl.ProgramEditor.Validation
{
    /// <summary>
    /// Check file name for validity.
    /// Relative path names and sub-directories are allowed
    /// </summary>
    class ProgramFile : ValidationRule
	{
		#region public properties

		/// <value>
		///		<c>true</c> if empty strings should be accepted, <c>false</c> otherwise.
		/// </value>
		public bool AllowEmpty { get; set; } 
		/// <value>
		///		<c>true</c> if "../program.export" should be accepted, <c>false</c> otherwise.
		/// </value>
		public bool AllowRelativePath { get; set; } = true;
		#endregion

		#region private methods

		private bool IsValidCharacter(char ch)
		{
			if (ch >= 128)
				return false;
			if (ch==':' || ch=='*' || ch=='?' || ch=='"' || ch=='<' || ch=='>' || ch=='|')
				return false;
			return true;
		}
		#endregion

		#region public overrides
		/// <summary>
		/// When overridden in a derived class, performs validation checks on a value.
		/// </summary>
		/// <param name="value">The value from the binding target to check.</param>
		/// <param name="cultureInfo">The culture to use in this rule.</param>
		/// <returns>
		/// A <see cref="T:System.Windows.Controls.ValidationResult"/> object.
		/// </returns>
		public override ValidationResult Validate( object value, CultureInfo cultureInfo )
		{
			if (value != null)
			{
				string str = value.ToString();
				if (str.Length == 0)
				{
					if (AllowEmpty)
						return new ValidationResult( true, "" );
					else
						return new ValidationResult( false, App.LoadString("ValidationRule_MustNotBeEmpty"));
				}

				// path name must not contain spaces
				if (str.Any(x => char.IsWhiteSpace(x)))
					return new ValidationResult(false, App.LoadString("ValidationRule_SpaceNotAllowed"));
				// illegal character inside string?
				if (str.Any(ch => !IsValidCharacter(ch)))
					return new ValidationResult(false, App.LoadString("ValidationRule_InvalidCharacter"));
				// name with a heading slash or backslash is not allowed
				if (str.Length >= 1 )
				{
					if (str[0] == '/' || str[0] == '\\')
						return new ValidationResult(false, App.LoadString("ValidationRule_SlashAtStartOfPath"));
				}
				if (!AllowRelativePath)
				{
					if (str.StartsWith("../") || str.StartsWith("..\\"))
						return new ValidationResult(false, App.LoadString("ValidationRule_RelativePath"));
                }
			}
			return new ValidationResult( true, "" );
		}

		#endregion
	}
}
