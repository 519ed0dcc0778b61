namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// This is triggered by the CodeModel when the user modifies a value in the command attributes.
    /// For string type values old and new value differ. For delegate type values (such as visibility) not.
    /// </summary>
    public sealed class ValueChange : EditOperation
    {
		#region constructors

		public ValueChange(uint number, string before, string after)
		{
			Number = number;
			XmlBefore = before;
			XmlAfter = after;
		}

		#endregion

		#region properties
		public uint Number { get; }
		public string XmlBefore { get; }
		public string XmlAfter { get; }

		#endregion

		#region public methods
		public override string ToString()
		{
			return $"ValueChanged at {Number}";
		}

		#endregion
	}
}
