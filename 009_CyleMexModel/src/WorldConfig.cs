using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>The fixed settings of one world: its bounds and the tuning it plays by.</summary>
    public sealed class WorldConfig
    {
        public Rect Bounds = new Rect(0f, 0f, 1000f, 1000f);
        public float BaseSizeMultiplier = 1f;
        public DeathRingTuning DeathRing;
        /// <summary>How near a stealthed fighter's shadow still shows to foes (0: never).</summary>
        public float StealthShadowRadius;
        /// <summary>The broadphase cell's side.</summary>
        public float CellSize = 128f;
    }

    /// <summary>The closing ring at a tick: outside it fighters take damage.</summary>
    public struct DeathRing
    {
        public bool Active;
        public Vector2 Center;
        public float Radius;

        public bool Outside(Vector2 p) => Active && (p - Center).sqrMagnitude > Radius * Radius;
    }

    /// <summary>When the ring starts closing, how fast, how small, and what it costs to stand
    /// outside it.</summary>
    public sealed class DeathRingTuning
    {
        /// <summary>Ticks of fighting before the ring closes; below 0 it never does.</summary>
        public int StartTicks = -1;
        public int CloseTicks;
        public float MinRadius;
        public float DamagePerSecond;
        public int DamageEveryTicks = 30;

        public bool Enabled => StartTicks >= 0 && DamagePerSecond > 0f && DamageEveryTicks > 0;

        /// <summary>One hit's damage: the per-second rate over the ticks between hits.</summary>
        public float HitDamage => DamagePerSecond * DamageEveryTicks / SimConstants.TicksPerSecond;
    }
}
