using System;
using CyleMex.Net;

namespace CyleMex.Client
{
    /// <summary>
    /// Ticks behind the newest received tick at which the client reads the world history,
    /// tracking arrival jitter instead of being pinned to a fixed lag.
    /// </summary>
    public sealed class PlaybackClock
    {
        /// <summary>At this distance behind the target the read position is simply moved.</summary>
        public const double SnapTicks = 20;

        /// <summary>Phase-error corrections saturate at this rate.</summary>
        public const double MaxRateChange = 0.08;

        /// <summary>Fixed tick rate (60 per second).</summary>
        private const double TicksPerSecond = 60.0;

        /// <summary>
        /// Hard ceiling on the lag, so a long-delayed datagram cannot walk the read position
        /// arbitrarily far behind the newest tick.
        /// </summary>
        public const int MaxDelay = 12;
        private readonly int minInterpTicks;

        private double lastArrival;
        private bool anyArrival;

        /// <summary>
        /// The configured value is clamped to between 1 and MaxDelay.
        /// </summary>
        public PlaybackClock(int minInterpTicks) { this.minInterpTicks = Math.Max(1, Math.Min(MaxDelay, minInterpTicks)); }

        /// <summary>Newest tick received; -1 until the first arrival.</summary>
        public int Latest { get; private set; } = -1;

        /// <summary>Round-trip time estimate set by the caller (0.1 s until then).</summary>
        public double RoundTripSeconds { get; set; } = 0.1;

        /// <summary>Read position in ticks; never moves backwards.</summary>
        public double Playback { get; private set; }

        /// <summary>True once the first read committed.</summary>
        public bool Started { get; private set; }

        /// <summary>Exponentially smoothed deviation of arrival times from the tick cadence, in
        /// ticks, always non-negative.</summary>
        public double Jitter { get; private set; }

        /// <summary>Floor of the delay: the configured interpolation, and at least 2 ticks
        /// (3 once the round trip reaches 15 ms).</summary>
        public int MinDelay => Math.Max(minInterpTicks, RoundTripSeconds < 0.015 ? 2 : 3);

        /// <summary>Current delay in ticks.</summary>
        public int Delay => Math.Max(MinDelay, Math.Min(MaxDelay, (int)Math.Ceiling(MinDelay + 2 * Jitter - 1e-9)));

        /// <summary>Ticks the read position has waited for an unseen tick; watched by callers.</summary>
        public double StarvedTicks { get; private set; }

        public bool Starved => StarvedTicks > 0;

        /// <summary>Snap recoveries only.</summary>
        public int Snaps { get; private set; }

        /// <summary>Note an arrival at its own embedded tick. Ticks not newer than
        /// <see cref="Latest"/> are ignored.</summary>
        public void OnFrame(int tick, double now)
        {
            // Late or duplicate ticks change neither Latest nor Jitter.
            if (tick <= Latest) return;
            if (anyArrival)
            {
                double expected = (tick - Latest) / TicksPerSecond;
                // For example, a gap of two ticks arriving after 50 ms instead of 33.3 ms deviates
                // by about 1 tick.
                double deviation = Math.Abs(now - lastArrival - expected) * TicksPerSecond;
                // One deviation counts for at most 60 ticks, so a single long stall cannot inflate
                // the jitter without limit.
                Jitter = 0.9 * Jitter + 0.1 * Math.Min(deviation, TicksPerSecond);
            }
            anyArrival = true;
            lastArrival = now;
            Latest = tick;
        }

        /// <summary>First committed read: as far behind the newest tick as the delay, never before the first Full.</summary>
        public void Start(int firstFullTick)
        {
            if (Started) return;
            Started = true;
            // Starting no earlier than the first Full tick ensures the first read has a complete
            // frame behind it.
            Playback = Math.Max(firstFullTick, Latest - Delay);
        }

        /// <summary>
        /// Advance by the wall-clock delta at a rate bounded proportionally to the phase error,
        /// snapping when the read position has fallen too far behind.
        /// </summary>
        public void Advance(double dt)
        {
            if (!Started || dt <= 0) return;
            double target = Latest - Delay;
            double phase = target - Playback;
            if (phase > SnapTicks)
            {
                Playback = target;
                Snaps++;
                return;
            }
            // The phase gain is 0.02 per tick, so the rate reaches its ±8% limit at a phase error
            // of 4 ticks.
            double rate = 1.0 + Math.Max(-MaxRateChange, Math.Min(MaxRateChange, 0.02 * phase));
            double next = Playback + dt * TicksPerSecond * rate;
            if (next > Latest)
            {
                // Time past the newest tick is counted as starvation and never read.
                StarvedTicks += next - Latest;
                next = Latest;
            }
            Playback = Math.Max(Playback, next); // monotonic drawing
        }
    }
}
