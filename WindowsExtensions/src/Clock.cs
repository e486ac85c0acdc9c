/*
 * Drives a Tick event at a set rate from WPF's per-frame rendering callback while running, or one
 * tick at a time through Step while stopped. Each rendering callback fires at most one tick,
 * scheduled against the run's start time. It also measures the achieved rate over a recent window
 * and the share of run time spent in Tick handlers. Changing the rate resets these measurements.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using FrameworkExtensions;

namespace WindowsExtensions {
    /// <summary>
    /// Rendering is subscribed only while the clock runs, so a stopped clock receives no frames and
    /// is not kept alive by the dispatcher.
    /// </summary>
    public class Clock : INotifyPropertyChanged {
        public event Action Tick;
        public event PropertyChangedEventHandler PropertyChanged;

        public Clock () {
            TicksPerSecond               =  30;
        }

        public long TicksPerSecond {
            get {
                return clocksPerSecond;
            }

            set {
                if (value > 0 && value != clocksPerSecond) {
                    clocksPerSecond = value;
                    // ticksPerClock is the timestamp interval between ticks; if
                    // Stopwatch.TicksPerSecond were 3,000,000, a rate of 30 would give 100,000.
                    ticksPerClock   = Stopwatch.TicksPerSecond / clocksPerSecond;
                    Reset();
                    PropertyChanged.Fire(this);
                }
            }
        }

        public bool IsRunning {
            get {
                return isRunning;
            }

            set {
                if (isRunning != value) {
                    isRunning = value;
                    if (isRunning) {
                        Start();
                    } else {
                        Stop();
                    }
                    PropertyChanged.Fire(this);
                    // IsStopped has no setter of its own, so its change is raised here alongside
                    // IsRunning.
                    PropertyChanged.Fire(this, "IsStopped");
                }
            }
        }

        public bool IsStopped {
            get {
                return !IsRunning;
            }
        }

        public double ActualTicksPerSecond {
            get {
                return actualClocksPerSecond;
            }

            private set {
                if (actualClocksPerSecond != value) {
                    PropertyChanged.Fire(this, () => actualClocksPerSecond = value);
                    PropertyChanged.Fire(this, "Utilization");
                }
            }
        }

        public double Utilization {
            get {
                // Gives the fraction of run time spent inside Tick handlers, since elapsedEvents
                // only runs around OnTick.
                return (double)elapsedEvents.ElapsedTicks / elapsed.ElapsedTicks;
            }
        }

        private void Start () {
            elapsed.Restart();
            elapsedEvents.Reset();
            elapsedRecently.Start();
            CompositionTarget.Rendering += OnCompositionTargetRendering;
        }

        private void Stop () {
            elapsed.Stop();
            elapsedRecently.Stop();
            CompositionTarget.Rendering -= OnCompositionTargetRendering;
        }

        /// <summary>
        /// Single-steps a stopped clock; this tick is neither timed nor counted in the frame
        /// counts.
        /// </summary>
        public void Step () {
            if (IsStopped) {
                Tick.Fire();
            }
        }

        //+private
        private readonly Stopwatch elapsed       = new Stopwatch();
        private readonly Stopwatch elapsedRecently = new Stopwatch();
        private readonly Stopwatch elapsedEvents   = new Stopwatch();
        /// <summary>
        /// The achieved rate is recomputed at each 30th frame count of the recent window, and the
        /// window is restarted at each 60th.
        /// </summary>
        private readonly int clocksPerUpdate = 30;
        private readonly int clocksPerReset  = 60;

        private bool isRunning;
        private long clocksPerSecond;
        private long ticksPerClock;
        private long nextClockTime;
        private double actualClocksPerSecond;

        private void Reset () {
            if (isRunning) {
                elapsed.Restart();
            } else { 
                elapsed.Reset();
            }
            elapsedEvents.Reset();
            ResetRecent();
        }

        private void ResetRecent () {
            if (isRunning) {
                elapsedRecently.Restart();
            } else {
                elapsedRecently.Reset();
            }
        }

        private void UpdateActualClocksPerSecond () {
            // Gives the seconds in the recent window; the guard skips the division when none have
            // passed. For example, 30 frames over 1.02 s gives 29.41, which rounds to 29.4.
            double  elapsed = (double)elapsedRecently.ElapsedTicks/Stopwatch.TicksPerSecond;
            if (elapsed > 0) {
                ActualTicksPerSecond = Math.Round((double)elapsedRecently.FrameCount/elapsed, 1);
            }
        }

        private void OnCompositionTargetRendering (object sender, EventArgs e) {
            long  ticks = Stopwatch.GetTimestamp();
            // nextClockTime starts at 0, so the first callback after the first start ticks at
            // once.
            if (ticks >= nextClockTime) {
                elapsedEvents.Start();
                OnTick();
                elapsedEvents.Stop();
                // The next deadline counts from the run's start, not from this callback, so a late
                // frame does not shift later ticks. With 100,000 timestamp ticks per clock, after
                // 5 counted frames the next tick is due at start plus 500,000. If callbacks fall
                // behind, one tick fires per callback until the schedule is met.
                nextClockTime = elapsed.StartTime + ticksPerClock*elapsed.FrameCount;
            }
        }

        private void OnTick () {
            if (IsRunning) {
                Tick.Fire();
                ++elapsed.FrameCount;
                ++elapsedRecently.FrameCount;

                if (elapsedRecently.FrameCount%clocksPerUpdate == 0) {
                    UpdateActualClocksPerSecond();
                }

                if (elapsedRecently.FrameCount%clocksPerReset == 0) {
                    ResetRecent();
                }
            }
        }
    }
}
