using log4net;
using RobotControl.Kinematic;
using RobotControl.Kinematic.Error;
using System;
using System.Reflection;
using System.Threading;

namespace RobotControl.PkgUserInterface
{
	public class KinematicErrorHandler
	{
		public delegate void KinematicStateChanged(KinematicState state);

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private static readonly KinematicState KinematicErrorDefaultState = KinematicState.Normal;
		private static readonly KinematicState VirtualBoxErrorDefaultState = KinematicState.Normal;
		private static readonly string KinematicErrorDefaultMessage = "OK";

		/// <summary>
		/// Minimum duration for which a kinematic error will be displayed (if it stays longer, it remains active)
		/// </summary>
		private readonly TimeSpan KinematicErrorDisplayDuration = TimeSpan.FromSeconds(1);

		/// <summary>
		/// Minimum duration for which a virtual box error will be displayed (if it stays longer, it remains active)
		/// </summary>
		private readonly TimeSpan VirtualBoxErrorDisplayDuration = TimeSpan.FromSeconds(1);

		/// <summary>
		/// Interval with which to update/remove the state of errors
		/// </summary>
		private readonly TimeSpan UpdateInterval = TimeSpan.FromMilliseconds(100);

		/// <summary>
		/// Kinematic error state (possibly inactive)
		/// </summary>
		public KinematicState KinematicErrorState { get; private set; } = KinematicErrorDefaultState;
		/// <summary>
		/// Virtual box error state (possibly inactive)
		/// </summary>
		public KinematicState VirtualBoxErrorState { get; private set; } = VirtualBoxErrorDefaultState;
		/// <summary>
		/// UI compatible string of virtual box error
		/// </summary>
		public string VirtualBoxStatus => TranslateKinematicError(VirtualBoxErrorState);
		/// <summary>
		/// Kinematic error message details
		/// </summary>
		public string KinematicErrorMessage { get; private set; } = KinematicErrorDefaultMessage;
		/// <summary>
		/// Whether or not any kinematic error state is active
		/// </summary>
		public bool HasKinematicError => KinematicErrorState != KinematicErrorDefaultState ||
									KinematicErrorMessage != KinematicErrorDefaultMessage;
		/// <summary>
		/// Whether or not any virtual box error is
		/// active
		/// </summary>
		public bool HasVirtualBoxError => VirtualBoxErrorState != KinematicState.Normal;
		/// <summary>
		/// Last time any of the kinematic errors has changed
		/// </summary>
		private DateTime LastKinematicErrorChange = DateTime.Now;
		/// <summary>
		/// Last time the virtual box error has changed
		/// </summary>
		private DateTime LastVirtualBoxErrorChange = DateTime.Now;
		/// <summary>
		/// Event occurs when the kinematic status has changed
		/// </summary>
		public event KinematicStateChanged KinematicStatusChanged;
		/// <summary>
		/// Event occurs when the virtual box (pallet) status has changed
		/// </summary>
		public event KinematicStateChanged VirtualBoxStatusChanged;

		/// <summary>
		/// Start the error handler thread
		/// </summary>
		public void Start()
		{
			lock (threadLock)
			{
				StopThread = false;
				if (!ThreadRunning)
				{
					log.Info("Starting kinematic error handler thread");
					ThreadRunning = true;
					Thread t = new Thread(ErrorHandlerThread)
					{
						Name = "KinematicErrorHandler",
						Priority = ThreadPriority.BelowNormal,
						IsBackground = true
					};
					t.Start();
				}
			}
		}

		/// <summary>
		/// Stop our error handler thread
		/// </summary>
		public void Stop()
		{
			lock (threadLock)
			{
				if (ThreadRunning)
				{
					log.Info("Stopping kinematic error handler thread");
					StopThread = true;
				}
			}
		}

		/// <summary>
		/// Used to start/stop our error handler thread
		/// </summary>
		private bool StopThread;
		/// <summary>
		/// Whether or not the error handler thread is running
		/// </summary>
		private bool ThreadRunning;
		private readonly object threadLock = new object();
		private readonly object stateLock = new object();

		/// <summary>
		/// Error Handler thread executed while our thread should be running
		/// </summary>
		private void ErrorHandlerThread()
		{
			ThreadRunning = true;
			DateTime currDetailedKinChange = LastKinematicErrorChange;
			DateTime currDetailedVirtualBoxChange = LastVirtualBoxErrorChange;
			while (true)
			{
				lock (threadLock)
				{
					if (StopThread)
					{
						ThreadRunning = false;
						break;
					}
				}
				DateTime Now = DateTime.Now;
				if (currDetailedKinChange != LastKinematicErrorChange)
				{
					OnKinematicErrorChange();
					currDetailedKinChange = LastKinematicErrorChange;
				}
				else
				{
					bool kinReset = false;
					lock (stateLock)
					{
						if (HasKinematicError && (Now - LastKinematicErrorChange > KinematicErrorDisplayDuration))
						{
							ResetKinematicError();
							currDetailedKinChange = LastKinematicErrorChange;
							kinReset = true;
						}
					}
					if (kinReset)
						OnKinematicErrorChange();
				}

				try
				{
					if (currDetailedVirtualBoxChange != LastVirtualBoxErrorChange)
					{
						OnVirtualBoxErrorChange();
						currDetailedVirtualBoxChange = LastVirtualBoxErrorChange;
					}
					else
					{
						bool boxReset = false;
						lock (stateLock)
						{
							if (HasVirtualBoxError && (Now - LastVirtualBoxErrorChange > VirtualBoxErrorDisplayDuration))
							{
								SetVirtualBoxState(VirtualBoxErrorDefaultState);
								currDetailedVirtualBoxChange = LastVirtualBoxErrorChange;
								boxReset = true;
							}
						}
						if (boxReset)
							OnVirtualBoxErrorChange();
					}
				}
				catch (Exception ex)
				{
					log.Error("Could not set virtual box error: " + ex.Message);
					VirtualBoxErrorState = KinematicState.Normal;
				}
				Thread.Sleep(UpdateInterval);
			}
		}

		private void OnKinematicErrorChange()
		{
			bool wasKinError = HasKinematicError &&
				KinematicErrorState != KinematicState.ErrMotionNotAllowed &&
				KinematicErrorState != KinematicState.ErrBrakeActive;
			KinematicStatusChanged?.Invoke(KinematicErrorState);

			if (wasKinError)
			{
				SoundSingleton.Instance.RequestMotionErrorSound();
			}
			else
			{
				SoundSingleton.Instance.ResetMotionErrorSound();
			}
		}

		private void OnVirtualBoxErrorChange()
		{
			VirtualBoxStatusChanged?.Invoke(VirtualBoxErrorState);
		}

		private static string TranslateKinematicError(KinematicState state, int jointNum = -1)
		{
			switch (state)
			{
				case KinematicState.Normal:
					return KinematicErrorHelper.NormalUIString;
				case KinematicState.ErrGeneral:
					return KinematicErrorHelper.GeneralUIString;
				case KinematicState.ErrLinkageLimited:
					return KinematicErrorHelper.GetDeltaLinkageLimitUIString(jointNum);
				case KinematicState.ErrJointLimitMin:
					return KinematicErrorHelper.JointLimitMinUIString;
				case KinematicState.ErrJointLimitMax:
					return KinematicErrorHelper.JointLimitMaxUIString;
				case KinematicState.ErrJointDiffMin:
					return KinematicErrorHelper.PalletizerJointDiffMinUIString;
				case KinematicState.ErrJointDiffMax:
					return KinematicErrorHelper.PalletizerJointDiffMaxUIString;
				case KinematicState.ErrJointRollover:
					if (jointNum < 0)
						return KinematicErrorHelper.RolloverUIString;
					return KinematicErrorHelper.GetRolloverUIString(jointNum, 0.0, "");
				case KinematicState.ErrCenterSingularity:
					return KinematicErrorHelper.CenterSingularityUIString;
				case KinematicState.ErrOutOfReach:
					{
						if (jointNum < 0)
							return KinematicErrorHelper.OutOfReachUIString;
						return KinematicErrorHelper.GetOutOfReachUIString(jointNum);
					}
				case KinematicState.ErrWristSingularity:
					return KinematicErrorHelper.WristSingularityUIString;
				case KinematicState.ErrOutOfWorkingSpace:
					return KinematicErrorHelper.OutOfWorkingSpaceUIString;
				case KinematicState.ErrGenericSingularity:
					return KinematicErrorHelper.GenericSingularityString;
				case KinematicState.ErrNoConvergence:
					return KinematicErrorHelper.NoConvergenceUIString;
				case KinematicState.ErrTrilateration:
					return KinematicErrorHelper.TrilaterationErrorUIString;
				case KinematicState.ErrVirtualBoxXPos:
					return KinematicErrorHelper.VirtualBoxXPosUIString;
				case KinematicState.ErrVirtualBoxXNeg:
					return KinematicErrorHelper.VirtualBoxXNegUIString;
				case KinematicState.ErrVirtualBoxYPos:
					return KinematicErrorHelper.VirtualBoxYPosUIString;
				case KinematicState.ErrVirtualBoxYNeg:
					return KinematicErrorHelper.VirtualBoxYNegUIString;
				case KinematicState.ErrVirtualBoxZPos:
					return KinematicErrorHelper.VirtualBoxZPosUIString;
				case KinematicState.ErrVirtualBoxZNeg:
					return KinematicErrorHelper.VirtualBoxZNegUIString;
				case KinematicState.ErrJointNAN:
					return KinematicErrorHelper.JointNANUIString;
				case KinematicState.ErrVelocityLimitExceeded:
					return KinematicErrorHelper.VelocityLimitExceededUIString;
				case KinematicState.ErrVariableNotFound:
					return KinematicErrorHelper.VariableNotFoundUIString;
				case KinematicState.ErrBrakeActive:
					return KinematicErrorHelper.BrakeActiveUIString;
				case KinematicState.ErrMotionNotAllowed:
					return KinematicErrorHelper.MotionNotAllowedUIString;
				default:
					return string.Format(KinematicErrorHelper.UnknownUIString, (int)state);
			}
		}

		public void SetKinematicState(KinematicState state, int jointNum = -1)
		{
			string err = TranslateKinematicError(state, jointNum);
			SetKinematicState(err, state);
		}

		public void SetKinematicState(string err, KinematicState state)
		{
			lock (stateLock)
			{
				KinematicErrorMessage = err;
				KinematicErrorState = state;
				LastKinematicErrorChange = DateTime.Now;
			}
		}

		public void ResetKinematicError()
		{
			SetKinematicState(KinematicErrorDefaultMessage, KinematicErrorDefaultState);
		}

		public void SetVirtualBoxState(KinematicState state)
		{
			lock (stateLock)
			{
				VirtualBoxErrorState = state;
				LastVirtualBoxErrorChange = DateTime.Now;
			}
		}

		public void ResetErrors()
		{
			ResetKinematicError();
			SetVirtualBoxState(VirtualBoxErrorDefaultState);
		}
	}
}
