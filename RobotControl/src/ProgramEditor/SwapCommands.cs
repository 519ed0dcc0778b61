using RobotControl.DataTypes;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Swaps the positions of two commands in the code tree
    /// </summary>
    public sealed class SwapCommands : EditOperation
	{
		/// <summary>
		/// swaps the to commands
		/// </summary>
		/// <param name="index1">COmmand with the smaller number or the upper command</param>
		/// <param name="index2">Command with the higher number or lower command</param>
		public SwapCommands(int index1, int index2)
		{
			Index1 = index1;
			Index2 = index2;
		}

		public int Index1 { get; }
		public int Index2 { get; }

		public override string ToString()
		{
			return $"SwapCommands {Index1} <-> {Index2}";
		}
	}
}
