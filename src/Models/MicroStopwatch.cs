/*
 * Adds microsecond elapsed time to Stopwatch, computed from raw ticks and the tick frequency.
 */
using System.Diagnostics;

namespace iPackAccessDemoClient.Models
{
    public class MicroStopwatch : Stopwatch
    {
        public long ElapsedMicroseconds
        {
            get { return this.ElapsedTicks * 1000000 / Stopwatch.Frequency; }
        }
    }
}
