using System.Collections.Generic;
using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>The events a tick raises, held until the presentation side drains them.</summary>
    public sealed class SimEventQueue
    {
        private readonly List<SimEvent> events = new List<SimEvent>();

        /// <summary>The tick events are stamped with.</summary>
        public int Tick;

        /// <summary>The entity whose script is running (0: none); events carry it.</summary>
        public int ContextId;

        public int Count => events.Count;

        public void Push(SimEvent e)
        {
            e.Tick = Tick;
            if (e.ContextId == 0) e.ContextId = ContextId;
            events.Add(e);
        }

        public void Sound(string id, float pitchDelta = 0f, float volumeScale = 1f, Vector2 position = default)
        {
            Push(new SimEvent { Type = SimEventType.Sound, Id = id, A = pitchDelta, B = volumeScale, Position = position });
        }

        public void Effect(string id, Vector2 position, float rotation, float scale, Team team, int entityId = 0)
        {
            Push(new SimEvent
            {
                Type = SimEventType.Effect, Id = id, Position = position, A = rotation, B = scale,
                Team = team, EntityId = entityId,
            });
        }

        public void Drain(List<SimEvent> into)
        {
            into.AddRange(events);
            events.Clear();
        }

        public void Clear() => events.Clear();
    }

    /// <summary>Angles are radians, 0 along +x.</summary>
    public static class SimMath
    {
        public static float Angle(Vector2 v) => Mathf.Atan2(v.y, v.x);

        public static Vector2 Direction(float angle) => new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

        /// <summary>The angle into (-PI, PI].</summary>
        public static float WrapAngle(float a)
        {
            if (!SimLimits.IsFinite(a)) return 0f;
            a %= 2f * Mathf.PI;
            if (a > Mathf.PI) a -= 2f * Mathf.PI;
            else if (a <= -Mathf.PI) a += 2f * Mathf.PI;
            return a;
        }

        /// <summary>The signed turn from a to b, the short way round.</summary>
        public static float AngleDelta(float a, float b) => WrapAngle(b - a);

        public static Vector2 NormalizeOrZero(Vector2 v)
        {
            float m = v.magnitude;
            return m > 1e-6f && SimLimits.IsFinite(m) ? v / m : Vector2.zero;
        }

        /// <summary>The direction bounced off a surface with the given normal.</summary>
        public static Vector2 Reflect(Vector2 direction, Vector2 normal)
        {
            Vector2 n = NormalizeOrZero(normal);
            return direction - 2f * Vector2.Dot(direction, n) * n;
        }

        /// <summary>Whether a body at position facing rotation has its back to the point: the
        /// point lies within arc of straight behind it.</summary>
        public static bool IsBackTurnedTo(Vector2 position, float rotation, Vector2 point, float arc)
        {
            Vector2 to = point - position;
            if (to == Vector2.zero) return false;
            return Mathf.Abs(AngleDelta(rotation + Mathf.PI, Angle(to))) <= arc;
        }
    }

    public static class SimLimits
    {
        public const float MaxTimeScale = 8f;

        public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);

        /// <summary>A time scale in 0..MaxTimeScale; one that is not a number runs at 1.</summary>
        public static float ClampTimeScale(float scale) =>
            !IsFinite(scale) ? 1f : scale < 0f ? 0f : scale > MaxTimeScale ? MaxTimeScale : scale;
    }

    /// <summary>A small deterministic generator (xorshift64*), the same on every peer.</summary>
    public sealed class SimRandom
    {
        private ulong state;

        public SimRandom(int seed) => Reseed((ulong)(uint)seed);

        public SimRandom(ulong seed) => Reseed(seed);

        public void Reseed(ulong seed)
        {
            // SplitMix64 spreads small seeds over the state; zero would stick.
            ulong z = seed + 0x9E3779B97F4A7C15ul;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ul;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBul;
            state = (z ^ (z >> 31)) | 1ul;
        }

        public ulong NextULong()
        {
            state ^= state >> 12;
            state ^= state << 25;
            state ^= state >> 27;
            return state * 0x2545F4914F6CDD1Dul;
        }

        public uint NextUInt() => (uint)(NextULong() >> 32);

        /// <summary>An int in [min, max); max at or below min gives min.</summary>
        public int Range(int min, int max) => max <= min ? min : min + (int)(NextUInt() % (uint)(max - min));

        public float Range(float min, float max) => min + (max - min) * Value();

        /// <summary>A float in [0, 1).</summary>
        public float Value() => (NextUInt() >> 8) / 16777216f;
    }
}
