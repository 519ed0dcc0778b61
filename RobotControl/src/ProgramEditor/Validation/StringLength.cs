using System.Globalization;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor.Validation
{
    /// <summary>
    /// Check length of a string
    /// </summary>
    class StringLength : ValidationRule
	{

		#region data fields
		/// <value>
		///		Minimum required length of the string. <c>0</c> if the string may be empty.
		/// </value>
		public int Min { get; set; } = 0;
		/// <summary>
		///	Maximum allowed lenmgth of the string.
		/// </summary>
		public int Max { get; set; } = int.MaxValue;

		#endregion
		#region public overrides
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			if (value != null)
			{
				string str = value.ToString();
				if (str.Length < Min)
					return new ValidationResult(false, App.LoadString("ValidationRule_StringTooShort", Min));
				if (str.Length > Max)
					return new ValidationResult(false, App.LoadString("ValidationRule_StringTooLong", Max));
			}
			else if (Min>0)
				return new ValidationResult(false, App.LoadString("ValidationRule_StringTooShort", Min));
			return new ValidationResult(true, "");
		}
		#endregion
	}
}
