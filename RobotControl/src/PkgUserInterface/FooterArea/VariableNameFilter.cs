/*
 * Decides whether a variable name passes the display filter in the footer area and whether it may
 * be edited. Names are sorted by a leading "#", a user-frame pattern and a Modbus pattern; a name
 * that matches none of these counts as user-defined.
 */
using System.Text.RegularExpressions;

namespace RobotControl.PkgUserInterface.FooterArea
{
	public class VariableNameFilter
	{
		/// <summary>
		/// Matches names such as "mb_pos_r1" or "MB_NUM_W12", ignoring case; "mb_pos_r123" fails
		/// because only one or two digits are allowed.
		/// </summary>
		private static readonly Regex RegexModbusVariableName = new Regex(@"^mb_((pos)|(num))_[rw]\d{1,2}$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		private static readonly Regex RegexUserFrameVariableName = new Regex(@"^#userframe-[abc]$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		
		public bool ShowSystemVariables { get; set; } = true;
		public bool ShowModbusVariables { get; set; } = true;
		public bool ShowPersistentVariables { get; set; } = true;
		public bool ShowUserFrameVariables { get; set; } = false;
		public bool ShowUserDefinedVariables { get; set; } = true;

		public VariableNameFilter()
		{
		}

		public bool CheckName(string variableName)
		{
			// Null or empty names always pass the filter.
			if (string.IsNullOrEmpty(variableName))
				return true;

			// User-frame names also start with "#", so turning off system variables hides them
			// whatever ShowUserFrameVariables says.
			if (!ShowSystemVariables && variableName.StartsWith("#"))
				return false;
			
			if (!ShowUserFrameVariables && RegexUserFrameVariableName.IsMatch(variableName))
				return false;
			
			if (!ShowModbusVariables && RegexModbusVariableName.IsMatch(variableName))
				return false;

			if (!ShowUserDefinedVariables && IsUserVar(variableName))
				return false;
			
			return true;
		}

		public static bool CheckEditable(string variableName)
		{
			return IsUserVar(variableName);
		}

		/// <summary>
		/// Returns true only when all three system-style checks fail; for example "speed" is a user
		/// variable and "#userframe-b" is not.
		/// </summary>
		public static bool IsUserVar(string variableName)
		{
			if (variableName.StartsWith("#"))
				return false;

			if (RegexUserFrameVariableName.IsMatch(variableName))
				return false;

			if (RegexModbusVariableName.IsMatch(variableName))
				return false;

			return true;
		}

	}
}
