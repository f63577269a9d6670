using System.Collections.Generic;
using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>A player's (or an NPC's) fighter.</summary>
    public sealed class Fighter : Entity
    {
        public FighterDef Def;
        public int PlayerId;
        /// <summary>The player's seat order in the match.</summary>
        public int Index;
        public bool IsNpc;
        /// <summary>A script drives its input; nothing from outside does.</summary>
        public bool IsControlled;

        /// <summary>The team, as the side a fighter stands on.</summary>
        public Team Side => Team;
        /// <summary>The facing as a unit vector.</summary>
        public Vector2 Direction { get => SimMath.Direction(Rotation); set => Rotation = SimMath.Angle(value); }
        /// <summary>The facing the view draws from: last tick's, which the drawn frame eases from.</summary>
        public Vector2 VisualDirection { get => SimMath.Direction(LastRotation); set => LastRotation = SimMath.Angle(value); }

        public InputFrame RawInput;
        /// <summary>This tick's input, after statuses had their say.</summary>
        public InputFrame Input;
        public Vector2 Cursor;
        public int Action;
        public int LastAction;
        public uint InputSeq;
        public uint InputOrdinal;

        public float Health;
        public float MaxHealth;
        public float Energy;
        public float MaxEnergy;
        public float Charge;
        public float MaxCharge;
        public bool IsUlt;
        public float RunSpeed;
        /// <summary>This tick's distance at full input; statuses and scripts scale it.</summary>
        public float TickSpeed;
        public float DamageMultiplier = 1f;
        public float DamageBonus = 1f;

        public int Lives;
        public bool IsGhost;
        public int RespawnTimer;
        public int RespawnTotal;
        /// <summary>A mode's choice for the next respawn's wait (0: the usual).</summary>
        public int NextRespawnTicks;
        /// <summary>Died this tick; the match scores it.</summary>
        public bool PendingPoint;
        public Team LastHitBy;
        public int LastHitByPlayer;
        public int LastHitTick;
        public bool IsWinner;

        public bool Busy;
        public bool IdleBlocked;
        public bool WasIdle;
        public int HitPauseTicks;
        public bool HitPausedThisTick;
        /// <summary>Sub-steps run this tick.</summary>
        public int TickUpdates;

        public readonly List<Actor> OwnedActors = new List<Actor>();
        /// <summary>Actors asked for this tick rather than stood yet.</summary>
        public readonly List<Actor> PendingActors = new List<Actor>();

        public readonly HashSet<string> TickViewFlags = new HashSet<string>();
        public int AimOriginId;
        public int ViewTargetId;
        public float Flash;
        public bool ShowName = true;
        public bool ShowLives;

        public override bool IsFighter => true;

        public float HealthPercent => MaxHealth > 0f ? Mathf.Clamp01(Health / MaxHealth) : 0f;
        public bool UltReady => MaxEnergy > 0f && Energy >= MaxEnergy;

        public override bool IsVisible => base.IsVisible && !IsGhost;
        public override bool IsInvulnerable => base.IsInvulnerable || IsGhost;

        public bool IsPress(int action) => Action == action && LastAction != action;
        public bool IsRelease(int action) => LastAction == action && Action != action;

        /// <summary>
        /// Whether this fighter, hidden by stealth, still shows as a shadow to the viewer: a foe
        /// within the world's shadow radius of it.
        /// </summary>
        public bool StealthShadowShowsTo(Fighter viewer, Vector2 viewerAt, Vector2 at, float radius)
        {
            if (viewer == null || viewer == this || viewer.Team == Team || radius <= 0f) return false;
            return (at - viewerAt).sqrMagnitude <= radius * radius;
        }

        /// <summary>
        /// The light part of a tick: the input settles (statuses may change it), the action
        /// changes are noted and the cursor follows the aim.
        /// </summary>
        public void PreTick()
        {
            var input = RawInput;
            foreach (var s in Statuses.ToArray())
                if (!s.Expired) s.Def.Behaviour?.ModifyInput(s, ref input);
            if (!SimLimits.IsFinite(input.MoveX) || !SimLimits.IsFinite(input.MoveY)) { input.MoveX = 0f; input.MoveY = 0f; }
            if (!SimLimits.IsFinite(input.Facing)) input.Facing = Rotation;
            Input = input;
            LastAction = Action;
            Action = CanAct ? input.Action : 0;
            Cursor = input.Aim;
        }

        /// <summary>Takes damage from a team's source (an entity id, 0 for none); ghosts and
        /// non-combatants take none. Invulnerability keeps hits off (the World's contacts), not
        /// damage dealt directly.</summary>
        public void TakeDamage(float amount, Team fromTeam, Vector2 direction, int sourceId)
        {
            if (!(amount > 0f) || IsGhost || Def.NonCombatant) return;
            LastHitBy = fromTeam;
            if (sourceId != 0)
            {
                var source = World?.Find(sourceId);
                var by = source as Fighter ?? source?.Owner;
                LastHitByPlayer = by?.PlayerId ?? 0;
            }
            LastHitTick = World?.Tick ?? 0;
            Health -= amount;
            World?.Events.Push(new SimEvent
            {
                Type = SimEventType.CombatNumber, Position = Position, Direction = direction, A = amount,
                Team = fromTeam, EntityId = Id, TargetId = sourceId,
            });
            AddBlood(direction, amount);
        }

        public void AddBlood(Vector2 direction, float power)
        {
            World?.Events.Push(new SimEvent
            {
                Type = SimEventType.Blood, Position = Position, Direction = direction, A = power,
                B = FinalSizeMultiplier, Team = Team, EntityId = Id,
            });
        }

        /// <summary>Out of the fight until the timer runs out (or a mode's chosen wait).</summary>
        public void StartGhost(int ticks)
        {
            IsGhost = true;
            IsDead = false;
            RespawnTimer = System.Math.Max(0, NextRespawnTicks > 0 ? NextRespawnTicks : ticks);
            RespawnTotal = RespawnTimer;
            NextRespawnTicks = 0;
            Forces.Clear();
            Immunities.Clear();
        }

        public override void Interrupt() => Def.Behaviour?.OnInterrupt(this);

        public override void HardInterrupt() => Def.Behaviour?.OnHardInterrupt(this);

        public override void RecomputeSize()
        {
            float baseSize = World?.Config.BaseSizeMultiplier ?? 1f;
            FinalSizeMultiplier = CapSize(baseSize * SizeMultiplier);
        }

        internal override void BeginTick()
        {
            base.BeginTick();
            TickSpeed = RunSpeed;
            IdleBlocked = false;
            HitPausedThisTick = false;
            TickUpdates = 0;
            TickViewFlags.Clear();
        }

        /// <summary>Dies now: hooks, the event and the point the match will score.</summary>
        internal void Die(bool scored)
        {
            IsDead = true;
            Health = 0f;
            if (Lives > 0) Lives--;
            PendingPoint = scored;
            EndAllStatuses();
            Forces.Clear();
            Def.Behaviour?.OnDeath(this);
            World.Events.Push(new SimEvent
            {
                Type = SimEventType.FighterDied, Id = Def.DeathEffect, Position = Position, A = Rotation,
                B = FinalSizeMultiplier, Team = Team, EntityId = Id, TargetId = LastHitByPlayer,
            });
        }

        /// <summary>Back from a ghost: whole again, where it stands.</summary>
        internal void Respawn()
        {
            IsGhost = false;
            IsDead = false;
            Health = MaxHealth;
            RespawnTimer = 0;
            Busy = false;
            UpdateHitBox();
            Def.Behaviour?.OnRespawn(this);
        }

        internal void StepGhost()
        {
            if (RespawnTimer > 0) RespawnTimer--;
            if (RespawnTimer <= 0) Respawn();
        }

        internal void StepVitals()
        {
            if (MaxCharge > 0f && Charge < MaxCharge) Charge = Mathf.Min(MaxCharge, Charge + 1f);
            if (Energy > MaxEnergy) Energy = MaxEnergy;
            if (Flash > 0f) Flash = Mathf.Max(0f, Flash - 1f);
            DecayImmunities();
        }

        internal void Step()
        {
            RecomputeSize();
            TickSpeed = RunSpeed;
            PreTick();
            TickStatuses();
            var b = Def.Behaviour;
            b?.OnPreTick(this);
            b?.OnAct(this);
            b?.OnPostTick(this);
            // Movement, as the client's MovementModel predicts it: forces, turn, move.
            ApplyForces();
            if (CanRotate) Rotation = Input.Facing;
            if (CanMove)
                Position += SimMath.NormalizeOrZero(new Vector2(Input.MoveX, Input.MoveY)) * TickSpeed;
            UpdateHitBox();
            StepVitals();
            WasIdle = !Busy && !IdleBlocked && Input.MoveX == 0f && Input.MoveY == 0f && Action == 0;
            TickUpdates++;
        }
    }
}
