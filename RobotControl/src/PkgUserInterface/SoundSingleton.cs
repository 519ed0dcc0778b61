/*
 * Plays the program's own warning sounds on this PC (the controller's audio is a different thing,
 * see AudioSettings). A motion error sounds once when it appears: KinematicErrorHandler requests
 * the sound on every change of an active kinematic error, so further requests stay silent until
 * the error is gone and ResetMotionErrorSound arms the sound again.
 */
using System.Media;
using System.Reflection;
using log4net;

namespace RobotControl.PkgUserInterface
{
	public class SoundSingleton
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public static SoundSingleton Instance { get; } = new SoundSingleton();

		/// <summary>
		/// True from the motion error sound until ResetMotionErrorSound; guarded by m_lock.
		/// </summary>
		private bool m_motionErrorSoundPlayed;
		private readonly object m_lock = new object();

		private SoundSingleton()
		{
		}

		/// <summary>
		/// Plays the error sound unless it has already sounded for the current motion error.
		/// </summary>
		public void RequestMotionErrorSound()
		{
			lock (m_lock)
			{
				if (m_motionErrorSoundPlayed)
				{
					return;
				}
				m_motionErrorSoundPlayed = true;
			}

			// Plays asynchronously, so the caller's thread does not wait for the sound.
			log.Debug("Motion error sound");
			SystemSounds.Hand.Play();
		}

		/// <summary>
		/// The motion error is gone: the next motion error sounds again.
		/// </summary>
		public void ResetMotionErrorSound()
		{
			lock (m_lock)
			{
				m_motionErrorSoundPlayed = false;
			}
		}
	}
}
