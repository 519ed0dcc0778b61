/*
 * Holds a joint's error condition as a bitmask of JointErrorCode flags, built either from a raw
 * number or from an underscore-separated token string. States of the same type are combined with
 * Merge, which ORs their bits together. Callers then query the mask: IsEnabled tests all bits,
 * IsError ignores the two not-enabled and not-ready flags, and the dead checks test one bit each.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace RobotControl.PkgHardware.HardwareState
{
	/// <summary>Hardware state for systems with more than one CAN-bus</summary>
	/// <remarks>Operators are flags. Zero means joint has no error.</remarks>
	[SuppressMessage("ReSharper", "IdentifierTypo")]
	public class HardwareStateCANV2 : IHardwareState
	{
		/// <summary>
		/// Zero means no flag is set; each set bit is one JointErrorCode value.
		/// </summary>
		public uint State { get; set; }

		public HardwareStateCANV2(uint state)
		{
			State = state;
		}

		public HardwareStateCANV2(string status)
		{
			State = 0;

			char[] split = { '_' };
			// Uppercasing lets "temp" match "TEMP", and RemoveEmptyEntries drops blanks from
			// doubled or trailing underscores, so "TEMP__COM_" yields two tokens.
			string[] errorList = status.ToUpperInvariant().Split( split, StringSplitOptions.RemoveEmptyEntries );
			foreach (string e in errorList)
			{
				// Tokens with no matching case are ignored, and a repeated token sets the same bit
				// again with no effect; for example "temp_com" gives 1 | 8 = 9.
				switch (e)
				{
					case "TEMP"		: State |= (uint) JointErrorCode.Err_Overtemp;			break;
					case "ESTOP"	: State |= (uint) JointErrorCode.Err_EStop;				break;
					case "MNE"		: State |= (uint) JointErrorCode.Err_MotorNotEnabled;	break;
					case "COM"		: State |= (uint) JointErrorCode.Err_ComWatchdog;		break;
					case "LAG"		: State |= (uint) JointErrorCode.Err_PositionLag;		break;
					case "ENC"		: State |= (uint) JointErrorCode.Err_Encoder;			break;
					case "OC"		: State |= (uint) JointErrorCode.Err_Overcurrent;		break;
					case "DRV"		: State |= (uint) JointErrorCode.Err_DriverError;		break;
					case "BUS"		: State |= (uint) JointErrorCode.Err_BusDead;			break;
					case "DEAD"		: State |= (uint) JointErrorCode.Err_ModuleDead;		break;
					case "NOTREADY"	: State |= (uint) JointErrorCode.Err_NotReady;			break;
				}
			}
		}

		/// <summary>
		/// A flag set in either state stays set, because the bits are ORed; a state of any other
		/// type is rejected with an exception.
		/// </summary>
		public void Merge(IHardwareState other)
		{
			if (other is HardwareStateCANV2 v2)
				State |= v2.State;
			else
				throw new ArgumentException("wrong hardware state type");
		}

		public bool IsEnabled()
		{
			// Any set bit makes this false, including the MotorNotEnabled and NotReady flags that
			// IsError ignores.
			return State == 0;
		}

		public bool IsError()
		{
			// The MotorNotEnabled (4) and NotReady (4096) bits are masked out, so a State of 4100
			// returns false while 4101, which adds Overtemp, returns true.
			return (State & ~((uint)JointErrorCode.Err_MotorNotEnabled | (uint)JointErrorCode.Err_NotReady)) != 0;
		}

		public bool IsModuleDead()
		{
			// True whenever bit 9 is set, whatever other flags are set.
			return (State & (uint) JointErrorCode.Err_ModuleDead) != 0;
		}

		public bool IsBusDead()
		{
			return (State & (uint) JointErrorCode.Err_BusDead) != 0;
		}

		/// <summary>Flags denoting error states, may be logically OR'ed together</summary>
		[SuppressMessage( "ReSharper", "IdentifierTypo" )]
		[SuppressMessage( "ReSharper", "InconsistentNaming" )]
		public enum JointErrorCode: int
		{
			/// <summary>No error</summary>
			Err_None				= 0b00000000000,

			/// <summary>Operational error</summary>
			Err_Overtemp			= (1 <<  0),

			/// <summary>Operational error</summary>
			Err_LowV				= (1 <<  1),
			/// <summary>Operational error</summary>
			Err_EStop				= (1 <<  1),

			/// <summary>Operational warning</summary>
			Err_MotorNotEnabled		= (1 <<  2),
			/// <summary>Operational warning</summary>
			Err_ComWatchdog			= (1 <<  3),

			/// <summary>Operational warning</summary>
			Err_PositionLag			= (1 <<  4),
			/// <summary>Operational warning</summary>
			Err_Encoder				= (1 <<  5),

			/// <summary>Operational warning</summary>
			Err_Overcurrent			= (1 <<  6),
			/// <summary>Operational warning</summary>
			Err_DriverError			= (1 <<  7),

			/// <summary>Operational error</summary>
			Err_BusDead				= (1 <<  8),
			/// <summary>Operational error</summary>
			Err_ModuleDead			= (1 <<  9),

			/// <summary>Hardware error</summary>
			Err_NotReady			= (1 << 12)
		}
	};
}
