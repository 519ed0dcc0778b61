/*
 * Lets the user rename the robot's digital inputs in a table. InitAsync clears all state, then on
 * the UI dispatcher loads one entry for each input the connected robot reports for its module
 * count, and keeps a copy of each as the baseline. The control stays disabled until that load sets
 * IsConfigInitialized. SetModuleCount rebuilds the list for a new module count, IsChanged compares
 * the list with the baseline, and Apply sends a full-length name array to the robot and makes the
 * current list the new baseline. ResetInitialized, InitAsync, IsChanged and Apply hold a
 * reader-writer lock around both lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace RobotControl.PkgUserInterface.Configuration.Project
{
	/// <summary>
	/// Interaction logic for DigitalInputsConfigControl.xaml
	/// Allows user to configure the digital inputs, i.e. determine the number of the digital inputs and how to name them
	/// </summary>
	public partial class DigitalInputsConfigControl : UserControl, IConfigurationSection
	{
		#region Fields

		private bool m_isConfigInitialized = false;

		#endregion

		#region Properties

		/// <summary>
		/// Setting the flag also enables or disables the whole control; from a non-UI thread this
		/// is queued with BeginInvoke and is not awaited.
		/// </summary>
		public bool IsConfigInitialized
		{
			get => m_isConfigInitialized;
			protected set
			{
				if (m_isConfigInitialized != value)
				{
					m_isConfigInitialized = value;
					if (!Dispatcher.CheckAccess())
					{
						Dispatcher.BeginInvoke(new Action(
							() =>
							{
								this.IsEnabled = m_isConfigInitialized;
							}));
					}
					else
					{
						this.IsEnabled = m_isConfigInitialized;
					}
				}
			}
		}

		/// <summary>
		/// From another thread this blocks until the UI thread has run it, so the collection bound
		/// to the table is only cleared on the UI thread.
		/// </summary>
		public void ResetInitialized()
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.Invoke(this.ResetInitialized);
				return;
			}

			m_dataLock.EnterWriteLock();
			try
			{
				IsConfigInitialized = false;
				m_data.Clear();
				m_originalData.Clear();
			}
			finally
			{
				m_dataLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Bound as the table's ItemsSource, so grid edits change these objects directly;
		/// m_originalData holds separate copies taken at load or at the last Apply.
		/// </summary>
		private readonly System.Collections.ObjectModel.ObservableCollection<DigitalInputConfig> m_data =
			new System.Collections.ObjectModel.ObservableCollection<DigitalInputConfig>();
		private readonly List<DigitalInputConfig> m_originalData = new List<DigitalInputConfig>();
		private readonly ReaderWriterLockSlim m_dataLock = new ReaderWriterLockSlim();

		#endregion

		public DigitalInputsConfigControl()
		{
			this.InitializeComponent();
			this.IsEnabled = false;
			Table.ItemsSource = m_data;
		}

		/// <summary>
		/// The reset runs synchronously before the load is queued, and the returned task completes
		/// once the queued load finishes; if the robot is missing or disconnected, the control
		/// stays uninitialized and disabled.
		/// </summary>
		public Task InitAsync()
		{
			ResetInitialized();

			return Dispatcher.BeginInvoke(new Action(() =>
			{
				var robot = Kinematic.KinematicsManager.Instance.Robot;
				if (robot?.IsConnected == true)
				{
					m_dataLock.EnterWriteLock();
					try
					{
						int moduleCnt = robot.CYVIREL.DigitalIOModules.Count;
						for (int i = 0; i < RobotControl.Kinematic.RobotMaster.DigitalInputCountMax; ++i)
						{
							if (robot.HasDigitalInput(i, moduleCnt))
							{
								// Numbers are 1-based, so index 0 becomes Number 1 and shows as
								// "DIn1".
								DigitalInputConfig inp = new
									(
										i + 1,
										robot.GetDigitalInputName(i, false)
									);
								m_data.Add(inp);
								// A copy, so that later grid edits don't also change the baseline.
								m_originalData.Add(new DigitalInputConfig(inp));
							}
						}
						IsConfigInitialized = true;
					}
					finally
					{
						m_dataLock.ExitWriteLock();
					}
				}
			})).Task;
		}

		/// <summary>
		/// Existing entries are keyed by index Number-1 and reused, so unsaved name edits survive a
		/// count change; inputs new under the count get the robot's current name, and inputs no
		/// longer present are dropped.
		/// </summary>
		public void SetModuleCount(int cnt)
		{
			var robot = Kinematic.KinematicsManager.Instance.Robot;
			if (robot == null)
				return;

			Dictionary<int, DigitalInputConfig> backup = new Dictionary<int, DigitalInputConfig>();
			foreach (var m in m_data)
			{
				backup.Add(m.Number - 1, m);
			}
			m_data.Clear();
			for (int i = 0; i < RobotControl.Kinematic.RobotMaster.DigitalInputCountMax; ++i)
			{
				if (robot.HasDigitalInput(i, cnt))
				{
					if (backup.ContainsKey(i))
					{
						m_data.Add(backup[i]);
					}
					else
					{
						DigitalInputConfig newConfig = new
							(
								i + 1,
								robot.GetDigitalInputName(i, false)
							);
						m_data.Add(newConfig);
					}
				}
			}
		}

		public bool IsChanged()
		{
			if (!IsConfigInitialized)
				return false;

			m_dataLock.EnterReadLock();
			try
			{
				// A count difference already signals a change; the loop then compares by position,
				// which works because both lists are built in ascending input order.
				if (m_data.Count != m_originalData.Count)
					return true;

				for (int i = 0; i < m_data.Count; ++i)
				{
					if (m_data[i].Number != m_originalData[i].Number)
						return true;

					if (!m_data[i].Equals(m_originalData[i]))
						return true;
				}
			}
			finally
			{
				m_dataLock.ExitReadLock();
			}
			return false;
		}

		public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
		{
			var robotMaster = Kinematic.KinematicsManager.Instance.Robot;
			if (!IsConfigInitialized || robotMaster?.IsConnected != true)
				return;

			List<string> names = new List<string>();
			m_dataLock.EnterWriteLock();
			try
			{
				// Produces exactly DigitalInputCountMax slots, one per possible input; a slot
				// whose input isn't in the list gets null, e.g. with only inputs 1 to 8 present,
				// slots 8 onward are null.
				for (int i = 0; i < RobotControl.Kinematic.RobotMaster.DigitalInputCountMax; ++i)
				{
					names.Add(m_data.Where(x => x.Number == i + 1).Select(x => x.Name).FirstOrDefault());
				}

				m_originalData.Clear();
				foreach (var entry in m_data)
				{
					m_originalData.Add(new DigitalInputConfig(entry));
				}
			}
			finally
			{
				m_dataLock.ExitWriteLock();
			}

			string[] namesConverted = names.ToArray();
			robotMaster.SetDigitalInputNames(namesConverted);
			robotMaster.CYVIREL.SetInputNames(namesConverted);
		}

		#region Classes

		/// <summary>
		/// IEditableObject lets the grid roll back a row's edits when the user cancels them.
		/// </summary>
		public class DigitalInputConfig : IEditableObject, IEquatable<DigitalInputConfig>
		{
			private int m_numberBackup;
			private string m_nameBackup;
			private bool m_editStarted;

			public int Number
			{
				get;
				set;
			}
			public string NumberStr
			{
				// The setter discards any value; the label always comes from Number.
				get => "DIn" + Number.ToString();
				set
				{
					// Read-Only-Property
				}
			}

			public string Name
			{
				get;
				set;
			}

			public DigitalInputConfig(int number, string name)
			{
				this.Number = number;
				this.Name = name;
			}

			public DigitalInputConfig(DigitalInputConfig other)
			{
				this.Number = other.Number;
				this.Name = other.Name;
			}

			public void BeginEdit()
			{
				m_numberBackup = this.Number;
				m_nameBackup = this.Name;

				m_editStarted = true;
			}

			public void EndEdit()
			{
				m_editStarted = false;
			}

			/// <summary>
			/// Restores the values saved by BeginEdit; if BeginEdit was never called, nothing
			/// changes.
			/// </summary>
			public void CancelEdit()
			{
				if (this.m_editStarted)
				{
					this.Number = this.m_numberBackup;
					this.Name = this.m_nameBackup;
				}
			}

			/// <summary>
			/// Value equality on both fields; other must not be null.
			/// </summary>
			public bool Equals(DigitalInputConfig other)
			{
				return Number == other.Number
					&& Name == other.Name;
			}
		}

		#endregion
	}
}
