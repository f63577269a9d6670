/*
 * Snapshots of simulation objects, used to predict from or replay into. Each Capture copies an
 * entity's, fighter's or actor's fields into a new state object, and Restore writes them back onto
 * a given object. FighterState and ActorState each wrap an EntityState for the fields every entity
 * shares, and pass to it in both directions, so one Capture call fills both layers. Restore only
 * reads from the state, so the same snapshot can be written back more than once.
 */
using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>An entity's own fields at one moment (its lists are kept apart, by the caller).</summary>
    public sealed class EntityState
    {
        public Team Team, FirstTeam;
        /// <summary>
        /// Only the link to the owning fighter is kept; that fighter's own fields are not captured
        /// here, so a restore points back to it in whatever state it holds then.
        /// </summary>
        public Fighter Owner;
        public Vector2 Position, LastPosition, BaseSize;
        public float Rotation, LastRotation, SpriteSpin;
        public float SizeMultiplier, FinalSizeMultiplier, HitBoxResize, OwnerSizeFactor;
        public ShapeKind Shape;
        /// <summary>
        /// Restore assigns the hit box as captured rather than rebuilding it from Position, Shape
        /// and the size fields, so those values come back as they stood together at capture.
        /// </summary>
        public HitShape HitBox;
        public Color Tint, TickLabelColor;
        public float TintRed, VisualScale, VisualAlpha, FrameTimerMs;
        public int FrameCol, FrameRow, SightPlayer, ImmunityTime;
        public string TickLabel;
        /// <summary>
        /// The per-tick variants (TickHidden, TickInvulnerable, and TickLocks and TickLabel nearby)
        /// are captured beside their lasting counterparts, so a restore brings back both.
        /// </summary>
        public bool Visible, TickHidden, TeamSight, IsDead, Invulnerable, TickInvulnerable;
        public float TimeScale, UpdateBudget;
        public LockFlags Locks, TickLocks;

        /// <summary>
        /// Every field declared above is read here; a field added to the class needs a line both
        /// here and in Restore, or a restore leaves that field with whatever the entity held before
        /// it.
        /// </summary>
        public static EntityState Capture(Entity e) => new EntityState
        {
            Team = e.Team, FirstTeam = e.FirstTeam, Owner = e.Owner, Position = e.Position,
            LastPosition = e.LastPosition, BaseSize = e.BaseSize, Rotation = e.Rotation,
            LastRotation = e.LastRotation, SpriteSpin = e.SpriteSpin, SizeMultiplier = e.SizeMultiplier,
            FinalSizeMultiplier = e.FinalSizeMultiplier, HitBoxResize = e.HitBoxResize,
            OwnerSizeFactor = e.OwnerSizeFactor, Shape = e.Shape, HitBox = e.HitBox, Tint = e.Tint,
            TickLabelColor = e.TickLabelColor, TintRed = e.TintRed, VisualScale = e.VisualScale,
            VisualAlpha = e.VisualAlpha, FrameTimerMs = e.FrameTimerMs, FrameCol = e.FrameCol,
            FrameRow = e.FrameRow, SightPlayer = e.SightPlayer, ImmunityTime = e.ImmunityTime,
            TickLabel = e.TickLabel, Visible = e.Visible, TickHidden = e.TickHidden, TeamSight = e.TeamSight,
            IsDead = e.IsDead, Invulnerable = e.Invulnerable, TickInvulnerable = e.TickInvulnerable,
            TimeScale = e.TimeScale, UpdateBudget = e.UpdateBudget, Locks = e.Locks, TickLocks = e.TickLocks,
        };

        /// <summary>
        /// Overwrites the entity's current values with the captured ones; nothing in the state
        /// changes, so one snapshot can be restored any number of times.
        /// </summary>
        public void Restore(Entity e)
        {
            e.Team = Team; e.FirstTeam = FirstTeam; e.Owner = Owner; e.Position = Position;
            e.LastPosition = LastPosition; e.BaseSize = BaseSize; e.Rotation = Rotation;
            e.LastRotation = LastRotation; e.SpriteSpin = SpriteSpin; e.SizeMultiplier = SizeMultiplier;
            e.FinalSizeMultiplier = FinalSizeMultiplier; e.HitBoxResize = HitBoxResize;
            e.OwnerSizeFactor = OwnerSizeFactor; e.Shape = Shape; e.HitBox = HitBox; e.Tint = Tint;
            e.TickLabelColor = TickLabelColor; e.TintRed = TintRed; e.VisualScale = VisualScale;
            e.VisualAlpha = VisualAlpha; e.FrameTimerMs = FrameTimerMs; e.FrameCol = FrameCol;
            e.FrameRow = FrameRow; e.SightPlayer = SightPlayer; e.ImmunityTime = ImmunityTime;
            e.TickLabel = TickLabel; e.Visible = Visible; e.TickHidden = TickHidden; e.TeamSight = TeamSight;
            e.IsDead = IsDead; e.Invulnerable = Invulnerable; e.TickInvulnerable = TickInvulnerable;
            e.TimeScale = TimeScale; e.UpdateBudget = UpdateBudget; e.Locks = Locks; e.TickLocks = TickLocks;
        }
    }

    /// <summary>A fighter's state at one moment, to predict from or replay into.</summary>
    public sealed class FighterState
    {
        /// <summary>
        /// Set by Capture; a FighterState built with new leaves it null, and Restore then throws at
        /// its first line.
        /// </summary>
        public EntityState Entity;
        public float Health, MaxHealth, Energy, MaxEnergy, Charge, MaxCharge, RunSpeed, TickSpeed;
        public float DamageMultiplier, DamageBonus, Flash;
        public bool IsUlt, IsGhost, IsWinner, Busy, IdleBlocked, WasIdle, IsControlled, ShowName, ShowLives;
        public int Lives, RespawnTimer, RespawnTotal, NextRespawnTicks, LastHitByPlayer, LastHitTick;
        public int HitPauseTicks, Action, LastAction, AimOriginId, ViewTargetId;
        public uint InputSeq, InputOrdinal;
        public Team LastHitBy;
        /// <summary>
        /// Both the raw and the processed input frames are kept, together with InputSeq and
        /// InputOrdinal, so a restore rewinds input handling along with movement and health.
        /// </summary>
        public InputFrame RawInput, Input;
        public Vector2 Cursor;

        /// <summary>
        /// The shared entity part goes through EntityState.Capture, so those fields are listed once
        /// there and not repeated here.
        /// </summary>
        public static FighterState Capture(Fighter f) => new FighterState
        {
            Entity = EntityState.Capture(f), Health = f.Health, MaxHealth = f.MaxHealth, Energy = f.Energy,
            MaxEnergy = f.MaxEnergy, Charge = f.Charge, MaxCharge = f.MaxCharge, RunSpeed = f.RunSpeed,
            TickSpeed = f.TickSpeed, DamageMultiplier = f.DamageMultiplier, DamageBonus = f.DamageBonus,
            Flash = f.Flash, IsUlt = f.IsUlt, IsGhost = f.IsGhost, IsWinner = f.IsWinner, Busy = f.Busy,
            IdleBlocked = f.IdleBlocked, WasIdle = f.WasIdle, IsControlled = f.IsControlled,
            ShowName = f.ShowName, ShowLives = f.ShowLives, Lives = f.Lives, RespawnTimer = f.RespawnTimer,
            RespawnTotal = f.RespawnTotal, NextRespawnTicks = f.NextRespawnTicks,
            LastHitByPlayer = f.LastHitByPlayer, LastHitTick = f.LastHitTick, HitPauseTicks = f.HitPauseTicks,
            Action = f.Action, LastAction = f.LastAction, AimOriginId = f.AimOriginId,
            ViewTargetId = f.ViewTargetId, InputSeq = f.InputSeq, InputOrdinal = f.InputOrdinal,
            LastHitBy = f.LastHitBy, RawInput = f.RawInput, Input = f.Input, Cursor = f.Cursor,
        };

        public void Restore(Fighter f)
        {
            // The shared entity fields go back first, then the fighter's own; the two sets name
            // different fields, so neither overwrites the other.
            Entity.Restore(f);
            f.Health = Health; f.MaxHealth = MaxHealth; f.Energy = Energy; f.MaxEnergy = MaxEnergy;
            f.Charge = Charge; f.MaxCharge = MaxCharge; f.RunSpeed = RunSpeed; f.TickSpeed = TickSpeed;
            f.DamageMultiplier = DamageMultiplier; f.DamageBonus = DamageBonus; f.Flash = Flash;
            f.IsUlt = IsUlt; f.IsGhost = IsGhost; f.IsWinner = IsWinner; f.Busy = Busy;
            f.IdleBlocked = IdleBlocked; f.WasIdle = WasIdle; f.IsControlled = IsControlled;
            f.ShowName = ShowName; f.ShowLives = ShowLives; f.Lives = Lives; f.RespawnTimer = RespawnTimer;
            f.RespawnTotal = RespawnTotal; f.NextRespawnTicks = NextRespawnTicks;
            f.LastHitByPlayer = LastHitByPlayer; f.LastHitTick = LastHitTick; f.HitPauseTicks = HitPauseTicks;
            f.Action = Action; f.LastAction = LastAction; f.AimOriginId = AimOriginId;
            f.ViewTargetId = ViewTargetId; f.InputSeq = InputSeq; f.InputOrdinal = InputOrdinal;
            f.LastHitBy = LastHitBy; f.RawInput = RawInput; f.Input = Input; f.Cursor = Cursor;
        }
    }

    /// <summary>An actor's state at one moment.</summary>
    public sealed class ActorState
    {
        /// <summary>
        /// Set by ActorState.Capture; an ActorState built with new leaves it null, and Restore then
        /// throws.
        /// </summary>
        public EntityState Entity;
        public float Damage, Energy, Force, ForceDecay, Time, TotalTime, Speed, Acceleration, Deceleration;
        public float FollowCursorRate;
        public Vector2 Direction;
        /// <summary>
        /// SightLines.Blocks reads IsLevelObject and IsDead, so restoring them can change which
        /// actors block sight; the blocker list only reflects that after the next
        /// SightLines.Refresh.
        /// </summary>
        public bool Moving, Guardable, Reflectable, Reflected, IsLevelObject, FromArena, TentativeDead;
        public bool OwnerSized, DeathReported;

        /// <summary>
        /// The entity part comes from EntityState.Capture, as in FighterState.
        /// </summary>
        public static ActorState Capture(Actor a) => new ActorState
        {
            Entity = EntityState.Capture(a), Damage = a.Damage, Energy = a.Energy, Force = a.Force,
            ForceDecay = a.ForceDecay, Time = a.Time, TotalTime = a.TotalTime, Speed = a.Speed,
            Acceleration = a.Acceleration, Deceleration = a.Deceleration, FollowCursorRate = a.FollowCursorRate,
            Direction = a.Direction, Moving = a.Moving, Guardable = a.Guardable, Reflectable = a.Reflectable,
            Reflected = a.Reflected, IsLevelObject = a.IsLevelObject, FromArena = a.FromArena,
            TentativeDead = a.TentativeDead, OwnerSized = a.OwnerSized, DeathReported = a.DeathReported,
        };

        /// <summary>
        /// Same order as FighterState.Restore: the shared entity fields first, then the actor's
        /// own.
        /// </summary>
        public void Restore(Actor a)
        {
            Entity.Restore(a);
            a.Damage = Damage; a.Energy = Energy; a.Force = Force; a.ForceDecay = ForceDecay; a.Time = Time;
            a.TotalTime = TotalTime; a.Speed = Speed; a.Acceleration = Acceleration; a.Deceleration = Deceleration;
            a.FollowCursorRate = FollowCursorRate; a.Direction = Direction; a.Moving = Moving;
            a.Guardable = Guardable; a.Reflectable = Reflectable; a.Reflected = Reflected;
            a.IsLevelObject = IsLevelObject; a.FromArena = FromArena; a.TentativeDead = TentativeDead;
            a.OwnerSized = OwnerSized; a.DeathReported = DeathReported;
        }
    }
}
