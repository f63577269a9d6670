using System.Collections.Generic;
using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>
    /// An entity's hit region: a box (or circle, or capsule) around Center, turned by Rotation.
    /// Length runs along the facing (AxisX), width across it (AxisY).
    /// </summary>
    public struct HitShape
    {
        public ShapeKind Kind;
        public Vector2 Center;
        public float Rotation;
        public float HalfWidth;
        public float HalfLength;

        /// <summary>A circle's or capsule's radius; a box's reach from its centre to a corner.</summary>
        public float Radius => Kind == ShapeKind.Box
            ? Mathf.Sqrt(HalfWidth * HalfWidth + HalfLength * HalfLength) : HalfWidth;

        public Vector2 AxisX => SimMath.Direction(Rotation);
        public Vector2 AxisY => SimMath.Direction(Rotation + Mathf.PI / 2f);

        /// <summary>The axis-aligned bounds.</summary>
        public void GetBounds(ref Vector2 min, ref Vector2 max)
        {
            Vector2 ext;
            if (Kind == ShapeKind.Circle) ext = new Vector2(HalfWidth, HalfWidth);
            else
            {
                Vector2 ax = AxisX, ay = AxisY;
                float hl = Kind == ShapeKind.Capsule ? Mathf.Max(HalfLength, HalfWidth) : HalfLength;
                ext = new Vector2(Mathf.Abs(ax.x) * hl + Mathf.Abs(ay.x) * HalfWidth,
                    Mathf.Abs(ax.y) * hl + Mathf.Abs(ay.y) * HalfWidth);
            }
            min = Center - ext;
            max = Center + ext;
        }

        /// <summary>The four corners of the box, into points[0..3].</summary>
        public void GetCorners(Vector2[] points)
        {
            Vector2 x = AxisX * HalfLength, y = AxisY * HalfWidth;
            points[0] = Center - x - y;
            points[1] = Center + x - y;
            points[2] = Center + x + y;
            points[3] = Center - x + y;
        }

        // A capsule's spine runs along AxisX, ending a radius short of each end.
        internal void Spine(out Vector2 a, out Vector2 b)
        {
            Vector2 half = AxisX * Mathf.Max(0f, HalfLength - HalfWidth);
            a = Center - half;
            b = Center + half;
        }
    }

    /// <summary>
    /// One side's view of a contact. Normal points from the other entity towards this one: the way
    /// this one would be pushed out, and the surface it bounces off.
    /// </summary>
    public sealed class Contact
    {
        public Vector2 Normal;
        public float Depth;
        /// <summary>The other is on another team.</summary>
        public bool IsFoe;
        /// <summary>The other is on this one's team, and not its own.</summary>
        public bool IsFriend;
        /// <summary>Both belong to the same fighter (one owns the other, or one owns both).</summary>
        public bool IsOwn;
    }

    /// <summary>A solid (or a fighter) as movement sees it; Moved holds a push not yet applied.</summary>
    public struct SolidShape
    {
        public int Id;
        public HitShape Box;
        public CollisionProfile Collision;
        public Team Team;
        public bool Invulnerable;
        public Vector2 Moved;
    }

    /// <summary>A pair the broadphase handed the narrow phase, and what came of it.</summary>
    public struct CollisionCheck
    {
        public Entity A;
        public Entity B;
        public CheckOutcome Outcome;
    }

    /// <summary>A broadphase cell (in cells, not world units) and how many bodies it holds.</summary>
    public struct BroadphaseCell
    {
        public int X;
        public int Y;
        public int Count;

        public BroadphaseCell(int x, int y, int count)
        {
            X = x;
            Y = y;
            Count = count;
        }
    }

    /// <summary>The narrow phase: overlap and penetration between hit shapes.</summary>
    public static class Collision
    {
        public static bool Overlaps(ref HitShape a, ref HitShape b) => Intersect(in a, in b, out _, out _);

        /// <summary>
        /// Whether a and b overlap; normal is the unit direction that moves a out of b, depth how
        /// far it must go.
        /// </summary>
        public static bool Intersect(in HitShape a, in HitShape b, out Vector2 normal, out float depth)
        {
            normal = Vector2.zero;
            depth = 0f;
            bool aRound = a.Kind != ShapeKind.Box, bRound = b.Kind != ShapeKind.Box;
            if (aRound && bRound)
            {
                Closest(in a, b.Center, out Vector2 pa);
                Closest(in b, pa, out Vector2 pb);
                Closest(in a, pb, out pa);
                return Circles(pa, a.HalfWidth, pb, b.HalfWidth, a.Center - b.Center, out normal, out depth);
            }
            if (aRound)
            {
                Closest(in a, b.Center, out Vector2 pa);
                return CircleBox(pa, a.HalfWidth, in b, out normal, out depth);
            }
            if (bRound)
            {
                Closest(in b, a.Center, out Vector2 pb);
                bool hit = CircleBox(pb, b.HalfWidth, in a, out normal, out depth);
                normal = -normal;
                return hit;
            }
            return Boxes(in a, in b, out normal, out depth);
        }

        // The point of a round shape's spine nearest p (a circle's centre).
        private static void Closest(in HitShape s, Vector2 p, out Vector2 point)
        {
            if (s.Kind != ShapeKind.Capsule) { point = s.Center; return; }
            s.Spine(out Vector2 a, out Vector2 b);
            Vector2 ab = b - a;
            float len2 = ab.sqrMagnitude;
            float t = len2 > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2) : 0f;
            point = a + ab * t;
        }

        private static bool Circles(Vector2 pa, float ra, Vector2 pb, float rb, Vector2 fallback,
            out Vector2 normal, out float depth)
        {
            Vector2 d = pa - pb;
            float dist = d.magnitude;
            depth = ra + rb - dist;
            if (depth <= 0f) { normal = Vector2.zero; depth = 0f; return false; }
            normal = dist > 1e-5f ? d / dist : SimMath.NormalizeOrZero(fallback);
            if (normal == Vector2.zero) normal = Vector2.right;
            return true;
        }

        // A circle at p against a box: the normal moves the circle out of the box.
        private static bool CircleBox(Vector2 p, float r, in HitShape box, out Vector2 normal, out float depth)
        {
            Vector2 ax = box.AxisX, ay = box.AxisY;
            Vector2 rel = p - box.Center;
            float lx = Vector2.Dot(rel, ax), ly = Vector2.Dot(rel, ay);
            float cx = Mathf.Clamp(lx, -box.HalfLength, box.HalfLength);
            float cy = Mathf.Clamp(ly, -box.HalfWidth, box.HalfWidth);
            if (cx != lx || cy != ly)
            {
                Vector2 d = new Vector2(lx - cx, ly - cy);
                float dist = d.magnitude;
                depth = r - dist;
                if (depth <= 0f) { normal = Vector2.zero; depth = 0f; return false; }
                Vector2 local = d / dist;
                normal = ax * local.x + ay * local.y;
                return true;
            }
            // The centre is inside: out through the nearest face.
            float px = box.HalfLength - Mathf.Abs(lx), py = box.HalfWidth - Mathf.Abs(ly);
            if (px < py)
            {
                normal = ax * (lx < 0f ? -1f : 1f);
                depth = px + r;
            }
            else
            {
                normal = ay * (ly < 0f ? -1f : 1f);
                depth = py + r;
            }
            return true;
        }

        // Separating axes of two boxes; the least overlap gives the push.
        private static bool Boxes(in HitShape a, in HitShape b, out Vector2 normal, out float depth)
        {
            normal = Vector2.zero;
            depth = float.MaxValue;
            Vector2 d = a.Center - b.Center;
            Vector2 aX = a.AxisX, aY = a.AxisY, bX = b.AxisX, bY = b.AxisY;
            Vector2[] axes = { aX, aY, bX, bY };
            foreach (var axis in axes)
            {
                float ra = a.HalfLength * Mathf.Abs(Vector2.Dot(aX, axis)) + a.HalfWidth * Mathf.Abs(Vector2.Dot(aY, axis));
                float rb = b.HalfLength * Mathf.Abs(Vector2.Dot(bX, axis)) + b.HalfWidth * Mathf.Abs(Vector2.Dot(bY, axis));
                float dist = Vector2.Dot(d, axis);
                float overlap = ra + rb - Mathf.Abs(dist);
                if (overlap <= 0f) { normal = Vector2.zero; depth = 0f; return false; }
                if (overlap < depth)
                {
                    depth = overlap;
                    normal = dist < 0f ? -axis : axis;
                }
            }
            return true;
        }
    }

    /// <summary>A push: it moves its entity Speed along Direction each tick, Speed falling by
    /// Decay each tick until it is spent.</summary>
    public sealed class ForceState
    {
        public const int MaxForces = 64;

        public Vector2 Direction;
        public float Speed;
        public float Decay;
        /// <summary>Ticks applied so far.</summary>
        public int N;

        public ForceState(Vector2 direction, float speed, float decay)
        {
            Direction = direction;
            Speed = speed;
            Decay = decay;
        }

        public static void CaptureAll(Entity e, List<ForceState> into)
        {
            foreach (var f in e.Forces) into.Add(new ForceState(f.Direction, f.Speed, f.Decay) { N = f.N });
        }

        public static void RestoreAll(Entity e, List<ForceState> from)
        {
            e.Forces.Clear();
            foreach (var f in from) e.Forces.Add(new ForceState(f.Direction, f.Speed, f.Decay) { N = f.N });
        }
    }

    /// <summary>Forces applied to a position, the one way the sim and the client's prediction move by them.</summary>
    public static class ForceReplay
    {
        public static void ApplyForces(List<ForceState> forces, ref Vector2 position)
        {
            for (int i = 0; i < forces.Count; i++)
            {
                var f = forces[i];
                position += f.Direction * f.Speed;
                f.N++;
                f.Speed = f.Decay > 0f ? Mathf.Max(0f, f.Speed - f.Decay) : f.Speed;
            }
            forces.RemoveAll(f => f.Speed <= 0f || !SimLimits.IsFinite(f.Speed));
        }
    }

    /// <summary>A target's guard against being hit again by the same source.</summary>
    public sealed class Immunity
    {
        public Entity Source;
        /// <summary>Ticks left; below 0, for as long as the source lives.</summary>
        public int TicksLeft;
    }

    /// <summary>A status on an entity.</summary>
    public sealed class StatusInstance
    {
        public StatusDef Def;
        public Entity Target;
        public Entity Source;
        public int TicksLeft;
        public float Value;
        public bool Expired;
        public object ScriptHandle;
        public object ScriptState;
    }
}
