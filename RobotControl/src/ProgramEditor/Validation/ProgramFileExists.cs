using RobotControl.DataTypes;
using System.Globalization;
using System.IO;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor.Validation
{
    /// <summary>
    /// Check for an existing program file
    /// </summary>
    class ProgramFileExists : ValidationRule
	{
        #region public properties
		/// <value>
		///		<c>true</c> if empty strings should be accepted, <c>false</c> otherwise.
		/// </value>
		public bool AllowEmpty { get; set; }
		/// <summary>
		/// Path to the parent directory where the program should be located.
		/// This path is used when a file name without a directory component is tested.
		/// The path may be relative or an absolute path.
		/// </summary>
		public string ParentDir
        {
            get { return m_parentDirNormalized; }
            set
            {
                if (m_parentDirNormalized != value)
                {
					if (string.IsNullOrEmpty(value))
					{
						m_parentDirNormalized = "";
						return;
					}
					value = value.Replace("/", "\\");
					if (!value.EndsWith("\\"))
						value += '\\';
					m_parentDirNormalized = value;
				}
            }
        }
		private string m_parentDirNormalized;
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
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			if (value != null)
			{
				string filename = value.ToString();
				string path;
				if (!string.IsNullOrEmpty(m_parentDirNormalized))
					path = m_parentDirNormalized;
				else
					path  = Path.Combine(PathSingleton.Instance.DataDirectory, "Programs");
				string fullName = Path.Combine(path, filename);
				if (filename.Length == 0)
				{
					if (AllowEmpty)
						return new ValidationResult(true, "");
					else
						return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
				}

				if (!File.Exists(fullName))
					return new ValidationResult(false, App.LoadString("ValidationRule_ProgramNotExistInDir", path));
        	}
			return new ValidationResult( true, "" );
        }

		#endregion
	}

}
