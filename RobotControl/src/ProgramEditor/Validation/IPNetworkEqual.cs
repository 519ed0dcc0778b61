using System;
using System.Globalization;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor.Validation
{
    /// <summary>
    /// Check IP address has same subnet as another IP address and if it is a network address
    /// </summary>
    class IPNetworkEqual : ValidationRule
	{

		#region constructors

		/// <value>
		///		<c>true</c> if empty strings should be accepted, <c>false</c> otherwise.
		/// </value>
		public bool AllowEmpty { get; set; } = true;

		#endregion

		#region properties
		/// <summary>
		/// IP address and mask which should be in the same or not same network
		/// </summary>
		/// <remark>
		/// IP address may not be <c>null</c>.
		/// </remark>
		/// <value>
		/// 192.168.0.0/255; 192.168.0.0/24,...
		/// </value>
		public string NetworkAddress
		{
			get
			{
				return NetworkAddressString;
			}
			set
			{
				if (NetworkAddressString != value)
				{
					NetworkAddressString = value;
					NetworkAddressInt = ParseIpAddress(NetworkAddressString, out NetworkMaskLength);
				}
			}
		}

		/// <value>
		///		<c>true</c> if the network must not be equal
		/// </value>
		public bool NotEqual { get; set; } = false;

		#endregion

		#region private methods

		/// <summary>
		/// Converts a IP address string into its numeral representation
		/// </summary>
		/// <param name="ipAddressStr">4 numbers separated by dots,
		/// optionally followed by a slash and the network mask length</param>
		/// <param name="maskLength">network mask length, 24 if none or an invalid one is given</param>
		/// <returns>Returns the numeral representation of the IP or 0 if there is an error.</returns>
		private uint ParseIpAddress(string ipAddressStr, out int maskLength)
		{
			maskLength = 0;
			if (string.IsNullOrEmpty(ipAddressStr))
				return 0;
			string[] ipComponents = ipAddressStr.Split('.');
			if (ipComponents.Length != 4)
				return 0;
			string[] mask = ipComponents[3].Split('/');
			bool isAValidNumber1 = int.TryParse(ipComponents[0], System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out int ipPrefix1);
			bool isAValidNumber2 = int.TryParse(ipComponents[1], System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out int ipPrefix2);
			bool isAValidNumber3 = int.TryParse(ipComponents[2], System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out int ipPrefix3);
			bool isAValidNumber4 = int.TryParse(mask[0], System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out int ipPrefix4);
			if (!isAValidNumber1 || !isAValidNumber2 || !isAValidNumber3 || !isAValidNumber4)
				return 0;
			int intAddress = (ipPrefix1 << 24) | (ipPrefix2 << 16) | (ipPrefix3 << 8) | ipPrefix4;
			if (mask.Length > 1)
			{
				int.TryParse(mask[1], out maskLength);
				// unvalid network mask length? -> set it to zero and ignore it
				if (maskLength<0 || maskLength>30)
					maskLength = 0;
			}
			// set default network mask length to 24
			if (maskLength == 0)
				maskLength= 24;
			return (uint)intAddress;
		}

		/// <summary>
		/// Create a network mask based on the netmask length.
		/// All network bits are set
		/// </summary>
		/// <param name="maskLength">Length in bits</param>
		/// <returns>Bit pattern with ones on the left</returns>
		private uint CreateNetworkMask(int maskLength)
		{
			uint networkMask = 0;
			for (int i=0;i< maskLength; i++)
				networkMask |=(uint)1 << (31-i);
			return networkMask;
		}
		#endregion


		#region data fields
		/// <summary>
		/// Nummeral representation of the given IP address
		/// </summary>
		private uint NetworkAddressInt = 0;
		private int NetworkMaskLength = 0;
		private string NetworkAddressString = "";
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
				if (NetworkAddress.Length == 0)
					return new ValidationResult(true, "");
				string ip = (string)value;
				if (ip.Length == 0)
				{
					if (AllowEmpty)
						return new ValidationResult(true, "");
					else
						return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
				}

				uint intAddress = ParseIpAddress(ip, out int maskLength);
				if (intAddress==0)
					return new ValidationResult(false, App.LoadString("ValidationRule_InvalidIP"));
				uint bitpattern = CreateNetworkMask(ip.Contains("/") ? Math.Max(maskLength,NetworkMaskLength) : NetworkMaskLength);
				if (bitpattern == 0)
					return new ValidationResult(false, App.LoadString("ValidationRule_InvalidIPNetmask"));
				// get network IDs
				uint myNetId = intAddress & bitpattern;
				uint otherId = NetworkAddressInt & bitpattern;
				if (myNetId == 0 || otherId == 0)
					return new ValidationResult(false, App.LoadString("ValidationRule_InvalidNetwork"));
				if (NotEqual && myNetId==otherId)
					return new ValidationResult(false, App.LoadString("ValidationRule_DifferentNetwork", NetworkAddressString));
				if (!NotEqual && myNetId != otherId)
					return new ValidationResult(false, App.LoadString("ValidationRule_SameNetwork", NetworkAddressString));
			}
			return new ValidationResult(true, "");
		}
		#endregion
	}

}
