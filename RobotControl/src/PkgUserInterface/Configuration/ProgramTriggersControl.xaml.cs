/*
 * Edits the controller's PLC program triggers: each trigger starts a program or a platform mission
 * when a digital input or global signal rises. The PLC interface page embeds this control and
 * passes reset, loading, change checks and apply on to it. InitAsync reads the triggers from the
 * controller on a worker thread (falling back to the client's last received list when the request
 * fails) and shows one editable row per trigger; the loaded list is the baseline for IsChanged.
 * Apply sends the whole edited list, which replaces the controller's triggers. Channels are shown
 * 1-based and sent 0-based, as on the PLC interface page.
 */
using log4net;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration
{
    /// <summary>
    /// One trigger row as the user edits it.
    /// </summary>
    public class ProgramTriggerEntry
    {
        public bool IsActive { get; set; }

        /// <summary>0 = digital input, 1 = global signal (the combo box order).</summary>
        public int SignalIndex { get; set; }

        /// <summary>Number of the input or signal, 1-based; empty counts as 1.</summary>
        public int? Channel { get; set; } = 1;

        /// <summary>0 = program, 1 = mission (the combo box order).</summary>
        public int TargetIndex { get; set; }

        /// <summary>Target file relative to the controller's data folder.</summary>
        public string TargetFile { get; set; } = "";

        public static ProgramTriggerEntry FromTrigger(PLCInterfaceTrigger trigger)
        {
            return new ProgramTriggerEntry
            {
                IsActive = trigger.flagActive,
                SignalIndex = trigger.signalType == PLCInterfaceTrigger.SignalType.GSignal ? 1 : 0,
                Channel = trigger.channel + 1,
                TargetIndex = trigger.targetType == PLCInterfaceTrigger.TargetType.Command ? 1 : 0,
                TargetFile = trigger.targetFileRelative,
            };
        }

        public PLCInterfaceTrigger ToTrigger()
        {
            return new PLCInterfaceTrigger(IsActive,
                SignalIndex == 1 ? PLCInterfaceTrigger.SignalType.GSignal : PLCInterfaceTrigger.SignalType.DigitalIn,
                Math.Max(Channel ?? 1, 1) - 1,
                TargetIndex == 1 ? PLCInterfaceTrigger.TargetType.Command : PLCInterfaceTrigger.TargetType.Program,
                (TargetFile ?? "").Trim().Replace('\\', '/'));
        }

        /// <summary>
        /// True when both lists hold the same triggers in the same order.
        /// </summary>
        public static bool AreEqual(IList<PLCInterfaceTrigger> a, IList<PLCInterfaceTrigger> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].flagActive != b[i].flagActive || a[i].signalType != b[i].signalType || a[i].channel != b[i].channel
                    || a[i].targetType != b[i].targetType || a[i].targetFileRelative != b[i].targetFileRelative)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Interaction logic for ProgramTriggersControl.xaml
    /// </summary>
    public partial class ProgramTriggersControl : UserControl, IConfigurationSection
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The rows shown; changed only on the UI thread.
        /// </summary>
        private readonly ObservableCollection<ProgramTriggerEntry> m_entries = new ObservableCollection<ProgramTriggerEntry>();

        /// <summary>
        /// The triggers as loaded or last applied; IsChanged compares the rows with it.
        /// </summary>
        private List<PLCInterfaceTrigger> m_currentTriggers = new List<PLCInterfaceTrigger>();

        private bool m_isConfigInitialized = false;

        /// <summary>
        /// Mirrored into IsEnabled, so the rows can be edited only after a load.
        /// </summary>
        public bool IsConfigInitialized
        {
            get => m_isConfigInitialized;
            protected set
            {
                if (m_isConfigInitialized != value)
                {
                    m_isConfigInitialized = value;
                    if (Dispatcher.CheckAccess())
                    {
                        IsEnabled = m_isConfigInitialized;
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(new Action(() => IsEnabled = m_isConfigInitialized));
                    }
                }
            }
        }

        public ProgramTriggersControl()
        {
            InitializeComponent();
            IsEnabled = false;
            icTriggers.ItemsSource = m_entries;
        }

        public void ResetInitialized()
        {
            IsConfigInitialized = false;
        }

        /// <summary>
        /// Loads the triggers when a robot is connected; otherwise the control stays disabled.
        /// </summary>
        public Task InitAsync()
        {
            ResetInitialized();
            return Task.Factory.StartNew(() =>
            {
                RobotMaster robot = KinematicsManager.Instance.Robot;
                if (robot?.IsConnected == true)
                {
                    List<PLCInterfaceTrigger> triggers;
                    try
                    {
                        var task = robot.CYVIREL.GetPLCTriggersAsync(TimeSpan.FromSeconds(5));
                        task.Wait();
                        triggers = task.Result;
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("Failed to get PLC program triggers: {0}", ex.InnerException?.Message ?? ex.Message);
                        triggers = robot.CYVIREL.PLCProgramTriggers;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        m_currentTriggers = triggers;
                        m_entries.Clear();
                        foreach (PLCInterfaceTrigger trigger in triggers)
                        {
                            m_entries.Add(ProgramTriggerEntry.FromTrigger(trigger));
                        }
                        IsConfigInitialized = true;
                    });
                }
            });
        }

        private List<PLCInterfaceTrigger> GetTriggers()
        {
            return m_entries.Select(e => e.ToTrigger()).ToList();
        }

        public bool IsChanged()
        {
            return IsConfigInitialized && !ProgramTriggerEntry.AreEqual(m_currentTriggers, GetTriggers());
        }

        /// <summary>
        /// Sends the edited list, which replaces all triggers on the controller, and makes it the
        /// new baseline.
        /// </summary>
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (IsConfigInitialized && robot?.IsConnected == true)
            {
                List<PLCInterfaceTrigger> triggers = GetTriggers();
                robot.CYVIREL.SetPLCTriggers(triggers);
                m_currentTriggers = triggers;
            }
        }

        private void bAddTrigger_Click(object sender, RoutedEventArgs e)
        {
            m_entries.Add(new ProgramTriggerEntry());
        }

        private void bRemoveTrigger_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is ProgramTriggerEntry entry)
            {
                m_entries.Remove(entry);
            }
        }
    }
}
