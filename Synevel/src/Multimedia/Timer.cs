using System;
using System.Diagnostics;
using System.Threading;

namespace Multimedia
{
    public enum TimerMode
    {
        Periodic
    }

    /// <summary>
    /// Periodic timer on a managed thread of its own. Ticks run one at a time on that thread and
    /// are due every Period milliseconds from Start, so a slow handler does not shift later ticks.
    /// </summary>
    public class Timer : IDisposable
    {
        private ManualResetEvent stopEvent;
        private volatile bool running;

        public event EventHandler Tick;

        public TimerMode Mode { get; set; }

        public int Period { get; set; } = 1;

        public int Resolution { get; set; }

        public bool IsRunning
        {
            get { return running; }
        }

        public void Start()
        {
            if (running)
            {
                return;
            }
            running = true;
            ManualResetEvent stop = stopEvent = new ManualResetEvent(false);
            Thread thread = new Thread(() => Run(stop));
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            running = false;
            if (stopEvent != null)
            {
                stopEvent.Set();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Run(ManualResetEvent stop)
        {
            Stopwatch clock = Stopwatch.StartNew();
            long due = Period;

            while (!stop.WaitOne((int)Math.Max(0, due - clock.ElapsedMilliseconds)))
            {
                EventHandler tick = Tick;
                if (tick != null)
                {
                    tick(this, EventArgs.Empty);
                }
                due = Math.Max(due + Period, clock.ElapsedMilliseconds);
            }
        }
    }
}
