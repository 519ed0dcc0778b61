using System.Globalization;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor.Validation
{
    /// <summary>
    /// Check IP address for validity
    /// </summary>
    class IPAddress : ValidationRule
	{
		#region constructors

		/// <summary>
		/// Create a rule to check if a IP is valid
		/// </summary>
		public IPAddress() 
		{

		}
		#endregion

		#region properties
		/// <value>
		///		<c>true</c> if empty strings should be accepted, <c>false</c> otherwise.
		/// </value>
		public bool AllowEmpty { get; set; } = true;
		/// <value>
		///		<c>true</c> if IPs with network masks are legal, <c>false</c> otherwise.
		/// </value>
		public bool AllowNetmask { get; set; } 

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
			if (value!=null)
			{
				string ip= value.ToString();
				if (ip.Length==0)
				{
					if (AllowEmpty)
						return new ValidationResult(true, "");
					else
						return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
				}

				string[] ipComponents = ip.Split('.');
				// wrong amount of IP-part separators ('.')?
				if (ipComponents.Length != 4)
					return new ValidationResult(false, App.LoadString("ValidationRule_InvalidIP"));

				string[] mask = ipComponents[3].Split('/');
				bool isAValidNumber1 = int.TryParse(ipComponents[0],System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out int ipPrefix1);
				bool isAValidNumber2 = int.TryParse(ipComponents[1],System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out int ipPrefix2);
				bool isAValidNumber3 = int.TryParse(ipComponents[2],System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out int ipPrefix3);
				bool isAValidNumber4 = int.TryParse(mask[0],System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out int ipPrefix4);

				// 12.34.56.bc?
				if (!isAValidNumber1 || !isAValidNumber2 || !isAValidNumber3 || !isAValidNumber4)
					return new ValidationResult(false, App.LoadString("ValidationRule_InvalidIP"));

				// 256.34.56.78?
				if (ipPrefix1 < 0 || ipPrefix1 > 255 ||
					ipPrefix2 < 0 || ipPrefix2 > 255 ||
					ipPrefix3 < 0 || ipPrefix3 > 255 ||
					ipPrefix4 < 0 || ipPrefix4 > 255)
					return new ValidationResult(false, App.LoadString("ValidationRule_InvalidIP"));

				// 12.34.56.178/123?
				if (mask.Length > 2 || (!AllowNetmask && mask.Length > 1))
					return new ValidationResult(false, App.LoadString("ValidationRule_InvalidIP"));

				// 12.34.56.178/ab or net mask > 31?
				if (mask.Length > 1 &&
					(!int.TryParse(mask[1],System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out int maskSize) ||
					maskSize < 0 || maskSize > 31))
					return new ValidationResult(false, App.LoadString("ValidationRule_InvalidIPNetmask"));

			}
			else if (!AllowEmpty)
				return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));

			return new ValidationResult(true, "");
		}
		#endregion
	}

}
