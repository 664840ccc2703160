using System;
using System.Threading;

namespace iPackAccessDemoClient.Models
{
    /// <summary>
    /// While enabled, a background thread raises MicroTimerElapsed every interval. Each tick is
    /// raised on a pool thread, so a slow handler does not hold the next tick back.
    /// </summary>
    public class MicroTimer
    {
        public delegate void MicroTimerElapsedEventHandler(object sender, EventArgs e);

        public event MicroTimerElapsedEventHandler MicroTimerElapsed;

        private readonly long _intervalMicroseconds;
        private bool _enabled;
        // Each enable starts a thread for a new generation; an older thread sees the change and ends.
        private int _generation;

        public MicroTimer(long intervalMicroseconds)
        {
            this._intervalMicroseconds = intervalMicroseconds;
        }

        public bool Enabled
        {
            get
            {
                return this._enabled;
            }
            set
            {
                if (value == this._enabled)
                {
                    return;
                }
                this._enabled = value;
                int generation = Interlocked.Increment(ref this._generation);
                if (value)
                {
                    new Thread(() => this.Run(generation)) { IsBackground = true }.Start();
                }
            }
        }

        private void Run(int generation)
        {
            MicroStopwatch watch = new MicroStopwatch();
            watch.Start();
            long nextTick = this._intervalMicroseconds;
            while (generation == this._generation)
            {
                long wait = nextTick - watch.ElapsedMicroseconds;
                if (wait > 0)
                {
                    Thread.Sleep((int)Math.Min(wait / 1000 + 1, 50));
                    continue;
                }
                nextTick += this._intervalMicroseconds;
                ThreadPool.QueueUserWorkItem(state =>
                {
                    MicroTimerElapsedEventHandler handler = this.MicroTimerElapsed;
                    if (handler != null && generation == this._generation)
                    {
                        handler(this, EventArgs.Empty);
                    }
                });
            }
        }
    }
}
