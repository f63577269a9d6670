using System;
using System.Diagnostics;

namespace CyleMex.Server
{
    /// <summary>
    /// A monotonic clock in seconds since process start, plus the wall clock
    /// in Unix seconds.
    /// </summary>
    public sealed class StopwatchClock : IServerClock
    {
        private readonly Stopwatch watch = Stopwatch.StartNew();
        /// <summary>
        /// Stopwatch time is monotonic, unlike the wall clock, so intervals such as page ages hold
        /// across clock changes.
        /// </summary>
        public double Now => watch.Elapsed.TotalSeconds;
        /// <summary>
        /// Cast to uint, which holds Unix seconds until 2106.
        /// </summary>
        public uint UnixTime => (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
}
