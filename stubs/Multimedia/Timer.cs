// Stand-in for the Multimedia library's timer (namespace Multimedia): only the members RobotControl uses.
// It ticks on a background thread of its own rather than through the Windows multimedia timer.
using System;
using System.Diagnostics;
using System.Threading;

namespace Multimedia
{
    public enum TimerMode
    {
        OneShot,
        Periodic,
    }

    /// <summary>
    /// Raises Tick on a background thread once (OneShot) or every Period milliseconds (Periodic)
    /// after Start, until Stop. Start while running and Stop while stopped do nothing.
    /// </summary>
    public sealed class Timer
    {
        private readonly object sync = new object();
        private int period = 1;
        private int resolution = 1;
        private ManualResetEvent stopSignal;

        public event EventHandler Tick;

        public TimerMode Mode { get; set; } = TimerMode.Periodic;

        /// <summary>Milliseconds from Start to the first tick and between ticks.</summary>
        public int Period
        {
            get => this.period;
            set => this.period = value >= 1 ? value : throw new ArgumentOutOfRangeException(nameof(value), "The period is at least 1 ms.");
        }

        /// <summary>Milliseconds a tick may be late; kept for the callers, the thread waits as exactly as the system allows.</summary>
        public int Resolution
        {
            get => this.resolution;
            set => this.resolution = value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value), "The resolution is not negative.");
        }

        public void Start()
        {
            lock (this.sync)
            {
                if (this.stopSignal != null)
                {
                    return;
                }

                var signal = new ManualResetEvent(false);
                this.stopSignal = signal;
                var thread = new Thread(() => this.Run(signal)) { IsBackground = true, Name = "Multimedia.Timer" };
                thread.Start();
            }
        }

        public void Stop()
        {
            lock (this.sync)
            {
                if (this.stopSignal == null)
                {
                    return;
                }

                this.stopSignal.Set();
                this.stopSignal = null;
            }
        }

        private void Run(ManualResetEvent signal)
        {
            var clock = Stopwatch.StartNew();
            long due = this.period;
            while (!signal.WaitOne((int)Math.Max(0, due - clock.ElapsedMilliseconds)))
            {
                this.Tick?.Invoke(this, EventArgs.Empty);
                if (this.Mode == TimerMode.OneShot)
                {
                    lock (this.sync)
                    {
                        if (this.stopSignal == signal)
                        {
                            this.stopSignal = null;
                        }
                    }

                    break;
                }

                // Ticks missed while a handler ran long are skipped, not made up in a burst.
                do
                {
                    due += this.period;
                }
                while (due <= clock.ElapsedMilliseconds);
            }

            signal.Dispose();
        }
    }
}
