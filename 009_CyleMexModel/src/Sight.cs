using System.Collections.Generic;
using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>One fighter's look: a cone from Origin along Facing, and a small circle all round.</summary>
    public struct SightCone
    {
        public Vector2 Origin;
        public float Facing;
        public float HalfAngle;
        public float Length;
        public float Near;
    }

    /// <summary>What blocks sight (solid level objects), and what a cone sees past it.</summary>
    public sealed class SightLines
    {
        public const int FanRays = 48;

        private readonly List<HitShape> blockers = new List<HitShape>();

        public int Count => blockers.Count;

        /// <summary>A live solid level object blocks sight.</summary>
        public static bool Blocks(Actor a) => a != null && a.IsLevelObject && a.Def.Solid && !a.IsDead;

        public void Refresh(World world)
        {
            blockers.Clear();
            foreach (var a in world.LevelObjects)
                if (Blocks(a)) blockers.Add(a.HitBox);
        }

        /// <summary>Whether nothing blocks the straight line from a to b.</summary>
        public bool Clear(Vector2 a, Vector2 b) => Reach(a, b) >= 1f;

        /// <summary>Whether the cone sees a body of radius r at p.</summary>
        public bool Sees(ref SightCone cone, Vector2 p, float radius)
        {
            Vector2 to = p - cone.Origin;
            float dist = to.magnitude;
            if (dist > cone.Near + radius)
            {
                if (dist - radius > cone.Length) return false;
                if (cone.HalfAngle < Mathf.PI && dist > 0f)
                {
                    float off = Mathf.Abs(SimMath.AngleDelta(cone.Facing, SimMath.Angle(to)));
                    float slack = Mathf.Asin(Mathf.Clamp01(radius / dist));
                    if (off > cone.HalfAngle + slack) return false;
                }
            }
            return Clear(cone.Origin, p) || (radius > 0f && Clear(cone.Origin, p - SimMath.NormalizeOrZero(to) * radius));
        }

        /// <summary>The cone's outline cut short by blockers: the ray ends, in order.</summary>
        public void Fan(ref SightCone cone, List<Vector2> into)
        {
            into.Clear();
            float half = Mathf.Min(cone.HalfAngle, Mathf.PI);
            for (int i = 0; i <= FanRays; i++)
            {
                float angle = cone.Facing - half + 2f * half * i / FanRays;
                Vector2 end = cone.Origin + SimMath.Direction(angle) * cone.Length;
                into.Add(Vector2.Lerp(cone.Origin, end, Reach(cone.Origin, end)));
            }
        }

        // How far along a..b (0..1) the line gets before a blocker.
        private float Reach(Vector2 a, Vector2 b)
        {
            float best = 1f;
            foreach (var box in blockers)
            {
                float t = Entry(box, a, b);
                if (t < best) best = t;
            }
            return best;
        }

        // Where the segment enters the shape (0..1), or 1 when it misses; a start inside does not block.
        private static float Entry(HitShape s, Vector2 a, Vector2 b)
        {
            if (s.Kind != ShapeKind.Box)
            {
                Vector2 d = b - a, f = a - s.Center;
                float r = s.HalfWidth;
                float qa = Vector2.Dot(d, d), qb = 2f * Vector2.Dot(f, d), qc = Vector2.Dot(f, f) - r * r;
                if (qc <= 0f || qa <= 0f) return 1f;
                float disc = qb * qb - 4f * qa * qc;
                if (disc < 0f) return 1f;
                float t = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                return t >= 0f && t <= 1f ? t : 1f;
            }
            // The segment in the box's own axes, clipped against the slab on each axis.
            Vector2 ax = s.AxisX, ay = s.AxisY;
            Vector2 la = new Vector2(Vector2.Dot(a - s.Center, ax), Vector2.Dot(a - s.Center, ay));
            Vector2 lb = new Vector2(Vector2.Dot(b - s.Center, ax), Vector2.Dot(b - s.Center, ay));
            if (Mathf.Abs(la.x) <= s.HalfLength && Mathf.Abs(la.y) <= s.HalfWidth) return 1f;
            float t0 = 0f, t1 = 1f;
            if (!Slab(la.x, lb.x, s.HalfLength, ref t0, ref t1) || !Slab(la.y, lb.y, s.HalfWidth, ref t0, ref t1)) return 1f;
            return t0;
        }

        private static bool Slab(float from, float to, float half, ref float t0, ref float t1)
        {
            float d = to - from;
            if (Mathf.Abs(d) < 1e-6f) return from >= -half && from <= half;
            float ta = (-half - from) / d, tb = (half - from) / d;
            if (ta > tb) (ta, tb) = (tb, ta);
            t0 = Mathf.Max(t0, ta);
            t1 = Mathf.Min(t1, tb);
            return t0 <= t1;
        }
    }
}
