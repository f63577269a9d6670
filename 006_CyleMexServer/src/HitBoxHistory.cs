using System.Collections.Generic;

using CyleMex.Model;
using UnityEngine;

namespace CyleMex.Server
{
    /// <summary>
    /// Where shapes were, a few ticks back — what a lagged shot is resolved against.
    /// </summary>
    public sealed class HitBoxHistory
    {
        /// <summary>How many ticks of shapes are kept.</summary>
        public const int Ticks = 24;

        private readonly Dictionary<int, HitShape>[] slots = new Dictionary<int, HitShape>[Ticks];
        private readonly int[] tickOf = new int[Ticks];

        public HitBoxHistory()
        {
            for (int slot = 0; slot < Ticks; slot++)
            {
                slots[slot] = new Dictionary<int, HitShape>();
                tickOf[slot] = int.MinValue;
            }
        }

        /// <summary>Keeps this tick's shapes of the fighters that are alive.</summary>
        public void Record(World world)
        {
            // The slot's old shapes are dropped before this tick's are written, so a slot never
            // mixes ticks.
            int slot = Slot(world.Tick);
            Dictionary<int, HitShape> shapes = slots[slot];

            shapes.Clear();
            tickOf[slot] = world.Tick;

            foreach (Fighter fighter in world.Fighters)
            {
                // Dead fighters are left out, so a lookup for them in this tick fails.
                if (fighter.IsDead)
                {
                    continue;
                }

                shapes[fighter.Id] = fighter.HitBox;
            }
        }

        /// <summary>
        /// Where an entity was at <paramref name="at"/> — a tick plus a fraction, interpolated between
        /// the two recorded ticks around it, so a fighter moving at speed is not a step.
        /// </summary>
        /// <remarks>
        /// The present tick yields <paramref name="present"/>. False when a needed tick is in the future,
        /// older than the ring, or not recorded for the entity; <paramref name="shape"/> is then
        /// <paramref name="present"/>.
        /// </remarks>
        public bool TryGet(int id, float at, int presentTick, in HitShape present, out HitShape shape)
        {
            shape = present;

            // A time of 10.25 reads ticks 10 and 11 and blends a quarter of the way.
            int tick = Mathf.FloorToInt(at);
            float fraction = at - tick;

            if (!TryAt(id, tick, presentTick, in present, out HitShape left)) return false;
            // A whole tick needs no second shape, so it succeeds even when the next tick is
            // absent.
            if (fraction <= 0f) { shape = left; return true; }

            if (!TryAt(id, tick + 1, presentTick, in present, out HitShape right)) return false;

            shape = Lerp(in left, in right, fraction);
            return true;
        }

        private bool TryAt(int id, int tick, int presentTick, in HitShape present, out HitShape shape)
        {
            shape = present;

            // The present is served from the caller's shape, not the ring, so it works before
            // Record has run this tick.
            if (tick == presentTick)
            {
                return true;
            }

            // Ticks more than the ring's length back are refused; the slot may hold a newer tick
            // by then.
            if (tick > presentTick || tick < presentTick - Ticks)
            {
                return false;
            }

            int slot = Slot(tick);
            // The slot must still hold this exact tick; a reused slot fails rather than answering
            // with a newer shape.
            return tickOf[slot] == tick && slots[slot].TryGetValue(id, out shape);
        }

        /// <summary>The shape as it was between two recorded ticks.</summary>
        /// <remarks>
        /// The rotation goes the <i>short</i> way round, so an angle crossing the seam does not sweep
        /// the long way.
        /// </remarks>
        public static HitShape Lerp(in HitShape a, in HitShape b, float t)
        {
            return new HitShape
            {
                Kind = b.Kind,
                Center = Vector2.Lerp(a.Center, b.Center, t),
                Rotation = a.Rotation + SimMath.WrapAngle(b.Rotation - a.Rotation) * t,
                HalfWidth = Mathf.Lerp(a.HalfWidth, b.HalfWidth, t),
                HalfLength = Mathf.Lerp(a.HalfLength, b.HalfLength, t)
            };
        }

        private static int Slot(int tick) => ((tick % Ticks) + Ticks) % Ticks;
    }
}
