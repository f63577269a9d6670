using System;
using System.Collections.Generic;
using CyleMex.Model;

using UnityEngine;

namespace CyleMex.Server
{
    /// <summary>
    /// Rewinds the hit boxes of fighters struck by a player's actors to the ticks that player was seeing,
    /// as recorded in a <see cref="HitBoxHistory"/>.
    /// </summary>
    public sealed class LagCompensation : IHitBoxSource
    {
        /// <summary>The furthest, in ticks, any victim is ever rewound.</summary>
        public const int MaxRewindTicks = 20;

        /// <summary>Ticks of margin on top of a viewer's own lead that a rewind may reach.</summary>
        public const int LeadSlackTicks = 14;

        private readonly HitBoxHistory history;
        private readonly Dictionary<int, int> rewindOf = new Dictionary<int, int>();
        private readonly HashSet<int> distinctRewinds = new HashSet<int>();
        private World world;

        private float reach;
        private int reachTick = int.MinValue;

        public LagCompensation(HitBoxHistory history)
        {
            this.history = history ?? throw new ArgumentNullException(nameof(history));
        }

        /// <summary>Rewinds actually applied.</summary>
        public long Rewinds { get; private set; }

        /// <summary>Points the rewind at <paramref name="world"/> and clears the last tick's rewinds.</summary>
        public void BeginTick(World world)
        {
            this.world = world;
            rewindOf.Clear();
            distinctRewinds.Clear();
            reachTick = int.MinValue;
        }

        /// <summary>Arms the rewind for one player, clamped by <see cref="ClampViewLag"/>.</summary>
        public void SetRewind(int playerId, int viewLag, int leadTicks)
        {
            // Lag is in quarter-tick steps (four per tick); zero or less leaves the player
            // unrewound.
            int lag = ClampViewLag(viewLag, leadTicks);
            if (lag <= 0)
            {
                return;
            }

            rewindOf[playerId] = lag;
            distinctRewinds.Add(lag);
        }

        /// <summary>How far a player's targets are rewound, or zero.</summary>
        public int RewindOf(int playerId) => rewindOf.TryGetValue(playerId, out var lag) ? lag : 0;

        /// <summary>
        /// Clamps a viewer's measured lag to what is allowed: non-negative, and at most their lead plus
        /// <see cref="LeadSlackTicks"/>, capped at <see cref="MaxRewindTicks"/>, in history steps.
        /// </summary>
        public static int ClampViewLag(int viewLag, int leadTicks)
        {
            int cappedLead = Math.Min(Math.Max(0, leadTicks), MaxRewindTicks);
            // For example lead 3 gives min(20, 17)*4 = 68 steps, or 17 ticks; any lead of 6 or
            // more hits the cap of 80 steps.
            int ceiling = Math.Min(MaxRewindTicks, cappedLead + LeadSlackTicks) * 4;
            return Mathf.Clamp(viewLag, 0, ceiling);
        }

        /// <summary>
        /// How many ticks of lead a viewer's measured round trip and queue depth amount to.
        /// </summary>
        public static int MeasuredLeadTicks(double roundTripSeconds, int queueDepth)
        {
            // A zero, negative or NaN round trip counts as no time, and anything over a minute is
            // capped at a minute.
            double truncated = roundTripSeconds > 0.0 ? Math.Min(roundTripSeconds, 60.0) : 0.0;
            // For example an RTT of 0.1 s is ceil(6 - 1e-9) = 6 ticks, and depth 2 gives 8, then
            // plus one makes 9. The epsilon keeps an exact tick from rounding up by one.
            int fromRtt = (int)Math.Ceiling(truncated * 60.0 - 1e-09) + Math.Max(0, Math.Min(queueDepth, InputQueue.Capacity));

            return fromRtt + 1;
        }

        /// <summary>
        /// The farthest any living fighter's rewound hit box lies from its live one this tick, computed once
        /// per tick.
        /// </summary>
        public float Reach
        {
            get
            {
                if (world == null || distinctRewinds.Count == 0)
                {
                    return 0.0f;
                }

                // Cached by world tick; BeginTick clears the cache so a new tick or world
                // recomputes it.
                if (reachTick != world.Tick)
                {
                    reach = ComputeReach();
                    reachTick = world.Tick;
                }

                return reach;
            }
        }

        /// <summary>
        /// The hit box of a fighter rewound to the tick the owner of the striking actor was seeing.
        /// </summary>
        public bool TryGetHitBox(Entity target, Entity other, out HitShape hitBox)
        {
            hitBox = target.HitBox;

            // Only fighters struck by actors are rewound; every false return leaves hitBox set to
            // the live box.
            if (rewindOf.Count == 0 || !(target is Fighter victim) || !(other is Actor))
            {
                return false;
            }

            var owner = other.Owner;
            // A player's own actors never hit a rewound copy of that same player.
            if (owner == null || ReferenceEquals(owner, victim) || !rewindOf.TryGetValue(owner.PlayerId, out int viewLag))
            {
                return false;
            }

            // viewLag / 4f turns steps into a fractional tick, so the history can interpolate
            // between ticks.
            if (!history.TryGet(victim.Id, world.Tick - viewLag / 4f, world.Tick,
                    in victim.HitBox, out hitBox))
            {
                return false;
            }

            Rewinds++;
            return true;
        }

        private float ComputeReach()
        {
            float widest = 0.0f;
            foreach (var lag in distinctRewinds)
            {
                foreach (var fighter in world.Fighters)
                {
                    // Dead fighters are skipped, and so is anything with no history for the
                    // rewind.
                    if (fighter.IsDead || !history.TryGet(fighter.Id, world.Tick - lag / 4f,
                            world.Tick, in fighter.HitBox, out var rewound))
                    {
                        continue;
                    }

                    // The live shape's own extent is taken off so a rewound shape that stayed put measures nothing.
                    var live = fighter.HitBox;
                    float measured = (rewound.Center - live.Center).magnitude +
                                     Mathf.Max(0.0f, Extent(in rewound) - Extent(in live));
                    // A non-finite distance would poison the max, so it is left out.
                    if (SimLimits.IsFinite(measured))
                    {
                        widest = Mathf.Max(widest, measured);
                    }
                }
            }

            return widest;
        }

        private static float Extent(in HitShape box) =>
            Mathf.Sqrt((box.HalfWidth * box.HalfWidth) + (box.HalfLength * box.HalfLength));
    }
}
