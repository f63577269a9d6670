using System;
using System.Collections.Generic;
using System.Net;

namespace CyleMex.Net
{
    /// <summary>
    /// A hole punch toward a host: up to <see cref="MaxCandidates"/> endpoints are punched
    /// in rounds until the host is heard from one of their addresses or the attempt
    /// times out.
    /// </summary>
    public sealed class PunchAttempt
    {
        public const double DefaultTimeoutSeconds = 3;
        public const double DefaultIntervalSeconds = 0.2;
        public const int MaxCandidates = 5;

        private readonly double startedAt;
        private readonly List<IPEndPoint> candidates = new List<IPEndPoint>();
        private double nextRoundAt;

        public PunchAttempt(uint introId, IEnumerable<IPEndPoint> endPoints, double now,
            double timeoutSeconds = DefaultTimeoutSeconds, double intervalSeconds = DefaultIntervalSeconds)
        {
            // An id of 0 is refused, so a non-zero id is always in force.
            if (introId == 0) throw new ArgumentOutOfRangeException(nameof(introId), "introduction ids are never 0");
            IntroId = introId;
            TimeoutSeconds = timeoutSeconds;
            // Intervals under 20 ms are raised to it, so a zero interval cannot make every call a
            // new round.
            IntervalSeconds = Math.Max(0.02, intervalSeconds);
            startedAt = now;
            nextRoundAt = now;
            if (endPoints != null)
            {
                foreach (var endPoint in endPoints)
                {
                    if (endPoint == null || endPoint.Port == 0 || NatWire.IsVirtual(endPoint)
                        || IPv4.Key(endPoint.Address) == 0)
                    {
                        continue;
                    }

                    // The cap applies to distinct endpoints added so far; anything after the fifth
                    // is ignored.
                    if (candidates.Count >= MaxCandidates)
                    {
                        break;
                    }

                    if (!Contains(endPoint))
                    {
                        // A copy, so later changes to the caller's IPEndPoint do not reach the
                        // candidates.
                        candidates.Add(new IPEndPoint(endPoint.Address, endPoint.Port));
                    }
                }
            }

            if (candidates.Count == 0)
            {
                State = PunchState.TimedOut; // nothing to ask: let the caller limp on
            }
        }

        public uint IntroId { get; }
        public double TimeoutSeconds { get; }
        public double IntervalSeconds { get; }
        public PunchState State { get; private set; }

        /// <summary>The address the host answered from, once Found.</summary>
        public IPEndPoint Found { get; private set; }

        public IReadOnlyList<IPEndPoint> Candidates => candidates;
        public int PunchesAsked { get; private set; }

        /// <summary>
        /// The endpoints to punch now - empty between rounds. Call this from the
        /// sender's loop; a timeout is observable here and only here.
        /// </summary>
        public IReadOnlyList<IPEndPoint> Due(double now)
        {
            if (State != PunchState.Trying)
            {
                return None;
            }

            // The timeout runs from construction, not from the first round, and is checked before
            // round timing.
            if (now - startedAt >= TimeoutSeconds)
            {
                State = PunchState.TimedOut;
                return None;
            }

            if (now < nextRoundAt)
            {
                return None;
            }

            // The next round is timed from now, so a late call does not send rounds to catch up.
            nextRoundAt = now + IntervalSeconds;
            // Counts endpoints, not rounds. For example, 3 candidates with 0.2 s rounds until 3 s
            // make 15 rounds and 45 punches.
            PunchesAsked += candidates.Count;
            return candidates;
        }

        /// <summary>
        /// The proof is hearing this attempt's introduction id back from a candidate's
        /// address; the port may differ from the one the candidate named, and the port
        /// heard is the one kept.
        /// </summary>
        public bool Heard(IPEndPoint from, uint introId)
        {
            // After Found or a timeout nothing more is accepted, so Found never changes.
            if (State != PunchState.Trying || introId != IntroId || from == null)
            {
                return false;
            }

            foreach (var candidate in candidates)
            {
                // Matched on the address only, because NAT may map the host to another port.
                if (candidate.Address.Equals(from.Address))
                {
                    Found = new IPEndPoint(from.Address, from.Port);
                    State = PunchState.Found;
                    return true;
                }
            }

            return false;
        }

        private bool Contains(IPEndPoint ep)
        {
            foreach (var other in candidates)
            {
                if (other.Equals(ep))
                {
                    return true;
                }
            }

            return false;
        }

        private static readonly IReadOnlyList<IPEndPoint> None = Array.Empty<IPEndPoint>();
    }
}
