using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>
    /// What a simulation side reports for its presentation side to act on. Id is the
    /// sound or effect alias; A and B carry the event's numeric arguments. LocalOnly marks events
    /// meant only for the local sink.
    /// </summary>
    public struct SimEvent
    {
        /// <summary>
        /// Which fields matter depends on Type; A and B are unlabelled numeric arguments.
        /// </summary>
        public SimEventType Type;
        public string Id;
        public Vector2 Position;
        public Vector2 Direction;
        public float A;
        public float B;
        public Team Team;
        public int EntityId;
        public int Tick;
        public int ContextId;
        public int TargetId;
        public bool LocalOnly;
    }

    /// <summary>The types of the presentation-side calls Model code makes.</summary>
    public enum SimEventType
    {
        /// <summary>
        /// CombatNumber and Hit are separate types.
        /// </summary>
        Sound,
        CombatNumber,
        Blood,
        Smoke,
        Effect,
        FighterDied,
        Scored,
        MatchState,
        Hit,
        CleanSweep,
        Cowardice,
        Carried,

        // Names the callers use.
        PlaySound = Sound,
        Death = FighterDied,
        HitBlood = Blood,
        Cavitation = Blood,
        SmokeTrail = Smoke,
        Spawn = Smoke,
        TickDamage = CombatNumber,
        ProjectileHit = Hit,
        Narration = MatchState
    }
}
