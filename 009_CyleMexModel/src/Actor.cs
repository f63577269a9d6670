using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>A thing a fighter (or the arena) puts in the world: a shot, a blast, a wall.</summary>
    public sealed class Actor : Entity
    {
        public ActorDef Def;
        public float Damage;
        public float Energy;
        public float Force;
        public float ForceDecay;
        /// <summary>Ticks left to live (when TotalTime is above 0).</summary>
        public float Time;
        public float TotalTime;
        public float Speed;
        public float Acceleration;
        public float Deceleration;
        /// <summary>How fast (radians a tick) it turns towards its owner's cursor.</summary>
        public float FollowCursorRate;
        /// <summary>The way it flies; a field so scripts can write one part.</summary>
        public Vector2 Direction;
        public bool Moving = true;
        public bool Guardable;
        public bool Reflectable;
        public bool Reflected;
        /// <summary>Placed with no owner: the arena's or a mode's.</summary>
        public bool IsLevelObject;
        public bool FromArena;
        /// <summary>A prediction's shot hidden until the server says whether it hit.</summary>
        public bool TentativeDead;
        /// <summary>A replica the host's last frame no longer holds: it stays put and meets nothing.</summary>
        public bool StaleProxy;
        public bool SentOnce;
        internal bool DeathReported;
        /// <summary>Its size is its owner's, which already holds the world's base size.</summary>
        internal bool OwnerSized;

        public override bool IsFighter => false;

        public void SetDirection(Vector2 direction)
        {
            Direction = SimMath.NormalizeOrZero(direction);
            if (Direction != Vector2.zero) Rotation = SimMath.Angle(Direction);
        }

        public void SetRotation(float rotation)
        {
            Rotation = SimMath.WrapAngle(rotation);
            Direction = SimMath.Direction(Rotation);
        }

        public override bool SeenBy(Fighter viewer) =>
            base.SeenBy(viewer) || (Def.GhostVisible && viewer != null && viewer.IsGhost);

        public override void RecomputeSize()
        {
            if (OwnerSized && Owner != null && Def.OwnerSize == OwnerSizeMode.Live) OwnerSizeFactor = Owner.FinalSizeMultiplier;
            float baseSize = Def.AbsoluteSize || OwnerSized ? 1f : World?.Config.BaseSizeMultiplier ?? 1f;
            FinalSizeMultiplier = CapSize(baseSize * SizeMultiplier * OwnerSizeFactor);
        }

        /// <summary>One tick: hooks, flight, forces, lifetime.</summary>
        internal void Step()
        {
            var b = Def.Behaviour;
            TickStatuses();
            b?.OnPreTick(this);
            if (IsDead) return;
            b?.OnTick(this);
            if (IsDead) return;
            if (Def.Movement == MovementMode.Projectile && Moving)
            {
                Speed = Mathf.Max(0f, Speed + Acceleration - Deceleration);
                if (FollowCursorRate > 0f && Owner != null && Owner.Cursor != Position)
                {
                    float want = SimMath.Angle(Owner.Cursor - Position);
                    float turn = Mathf.Clamp(SimMath.AngleDelta(Rotation, want), -FollowCursorRate, FollowCursorRate);
                    SetRotation(Rotation + turn);
                }
                Position += Direction * Speed;
            }
            ApplyForces();
            if (TotalTime > 0f)
            {
                Time -= 1f;
                if (Time <= 0f) IsDead = true;
            }
            RecomputeSize();
            UpdateHitBox();
            DecayImmunities();
        }
    }
}
