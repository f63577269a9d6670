using System;
using System.Collections.Generic;
using CyleMex.Model;
using CyleMex.Net;
using UnityEngine;
using Force = CyleMex.Model.ForceState;

namespace CyleMex.Server
{
    /// <summary>
    /// Builds the prediction block of every snapshot:
    /// everything the owner's client needs to predict its own
    /// fighter, sampled when the snapshot is made.
    /// </summary>
    public sealed class PredictionBlockBuilder
    {
        // Per-seat queue watermark carried across builds, plus whether a
        // stream repeat has been seen since the last block.
        sealed class Window
        {
            public bool Repeated;
            public long TrimmedBefore;
        }

        readonly Dictionary<ushort, Window> windows = new();
        /// <summary>
        /// One shared instance is cleared and refilled by every build, so a returned block is only
        /// valid until the next BuildLite call.
        /// </summary>
        readonly PredictionState block = new();
        /// <summary>
        /// Holds indices into f.Forces rather than the forces themselves, so the original order can
        /// be restored after the sort.
        /// </summary>
        readonly List<int> fastest = new(64);

        public long Built { get; private set; }

        /// <summary>
        /// Lets a repeat seen between blocks set the cause flag even if the queue no longer reports
        /// it when the block is built.
        /// </summary>
        public void Observe(ushort playerId, in SeatQueueStats stats)
        {
            Window w = WindowOf(playerId);
            if (stats.Repeat != InputRepeat.Zero)
                w.Repeated = true;
        }

        public void Forget(ushort playerId) => windows.Remove(playerId);

        public PredictionState BuildLite(
            ushort playerId, Fighter f, uint tick, uint ackInputSeq, in SeatQueueStats stats)
        {
            if (f == null)
                throw new ArgumentNullException(nameof(f));

            Window w = WindowOf(playerId);
            PredictionState s = block;
            // Clears the previous recipient's data, including HasBox, the forces and
            // ForcesOverflow.
            s.Clear();
            s.Kind = PredKind.Lite;
            s.Tick = tick;
            s.AckInputSeq = ackInputSeq;
            s.OwnFighterId = f.Id;
            s.InputOrdinal = f.InputOrdinal;

            // Repeats and trims since the last block fold into the cause
            // word.
            long dropped = Math.Max(0, stats.Trimmed - w.TrimmedBefore);
            s.InputRepeat = (byte)stats.Repeat;
            // These caps fit small wire fields: dropped to 15, depth to 0..7, updates to 7 and hit
            // pause to 0..15.
            s.InputDropped = (int)Math.Min(dropped, 15L);
            s.QueueDepth = Math.Min(Math.Max(stats.Depth, 0), 7);
            s.ExtCause = (ushort)TakeExtCause(f, w.Repeated || stats.Repeat != InputRepeat.Zero, dropped > 0);
            w.Repeated = false;
            // The watermark and repeat flag are updated only here, so a block that is never built
            // keeps counting its drops into the next one.
            w.TrimmedBefore = stats.Trimmed;

            s.CanMove = f.CanMove;
            s.CanAct = f.CanAct;
            s.CanRotate = f.CanRotate;
            s.TickSpeed = Finite(f.TickSpeed, 0f);
            s.Updates = Math.Min(f.TickUpdates, 7);
            s.PendingTimeScale = Finite(f.TimeScale, 1f);
            s.UpdateBudget = Finite(f.UpdateBudget, 0f);
            s.HitPause = Math.Max(0, Math.Min(f.HitPauseTicks, 15));

            // Position and rotation always: the correction needs the
            // simulated coordinate and facing.
            s.X = Finite(f.Position.x, 0f);
            s.Y = Finite(f.Position.y, 0f);
            s.Rotation = Finite(f.Rotation, 0f);

            // The hit box centre, omitted when it sits on the position.
            Vector2 c = f.HitBox.Center;
            if (SimLimits.IsFinite(c.x) && SimLimits.IsFinite(c.y)
                && (c.x != s.X || c.y != s.Y))
            {
                s.HasBox = true;
                s.BoxX = c.x;
                s.BoxY = c.y;
            }

            AddForces(f, s);
            Built++;
            return s;
        }

        Window WindowOf(ushort playerId)
        {
            if (!windows.TryGetValue(playerId, out Window w))
                windows[playerId] = w = new Window();
            return w;
        }

        // The causes of the fighter and its owned actors since the last
        // block, taken and cleared, plus the input queue's own.
        static ExtCause TakeExtCause(Fighter f, bool repeated, bool dropped)
        {
            ExtCause cause = f.ExtCause;
            // Reading clears the causes, so each cause reaches exactly one block; building twice
            // for the same fighter loses them the second time.
            f.ExtCause = ExtCause.None;
            foreach (Actor a in f.OwnedActors)
            {
                cause |= a.ExtCause;
                a.ExtCause = ExtCause.None;
            }
            if (repeated)
                cause |= ExtCause.InputRepeat;
            if (dropped)
                cause |= ExtCause.InputDropped;
            return cause;
        }

        // Every finite force; past the wire cap of 16 only the fastest,
        // kept in their original order, with the overflow flagged.
        void AddForces(Fighter f, PredictionState s)
        {
            List<Force> forces = f.Forces;
            fastest.Clear();
            for (int i = 0; i < forces.Count; i++)
            {
                if (IsFinite(forces[i]))
                    fastest.Add(i);
            }
            if (fastest.Count > 16)
            {
                // Sorts fastest first with index as the tie-break, so the same forces always win;
                // the later plain Sort restores the original order.
                fastest.Sort((a, b) =>
                {
                    int c = forces[b].Speed.CompareTo(forces[a].Speed);
                    return c != 0 ? c : a.CompareTo(b);
                });
                fastest.RemoveRange(16, fastest.Count - 16);
                fastest.Sort();
                s.ForcesOverflow = true;
            }
            foreach (int index in fastest)
            {
                Force force = forces[index];
                s.Forces.Add(new ForceWire(
                    force.Direction.x, force.Direction.y, force.Speed, force.Decay));
            }
        }

        static bool IsFinite(Force f) =>
            SimLimits.IsFinite(f.Direction.x) && SimLimits.IsFinite(f.Direction.y)
                && SimLimits.IsFinite(f.Speed) && SimLimits.IsFinite(f.Decay);

        static float Finite(float value, float fallback) =>
            SimLimits.IsFinite(value) ? value : fallback;
    }
}
