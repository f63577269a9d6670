using System.Collections.Generic;
using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>
    /// Anything in the world with a body: a fighter or an actor. Position and BaseSize are fields
    /// so scripts can write their parts in place.
    /// </summary>
    public abstract class Entity
    {
        public int Id;
        public World World;
        public EntityDef Definition;
        /// <summary>The definition; a fighter and an actor give theirs as their own def type.</summary>
        public EntityDef Def => Definition;
        public EntityRole Role;
        public Team Team;
        /// <summary>The team it spawned on; changing Team never changes this.</summary>
        public Team FirstTeam;
        /// <summary>The fighter it belongs to (an actor's owner); null for fighters and level objects.</summary>
        public Fighter Owner;
        public string Name;
        public CollisionProfile Collision;

        public Vector2 Position;
        public float Rotation;
        public Vector2 LastPosition;
        public float LastRotation;
        public float SpriteSpin;

        public Vector2 BaseSize;
        public float SizeMultiplier = 1f;
        public float FinalSizeMultiplier = 1f;
        public float HitBoxResize = 1f;
        /// <summary>The owner's size share in an actor's size (1 for fighters).</summary>
        public float OwnerSizeFactor = 1f;
        public ShapeKind Shape;
        public HitShape HitBox;

        public Color Tint = Color.white;
        public float TintRed;
        public float VisualScale = 1f;
        public float VisualAlpha = 1f;
        public int FrameCol;
        public int FrameRow;
        public float FrameTimerMs;
        public string TickLabel;
        public Color TickLabelColor = Color.white;
        public bool Visible = true;
        public bool TickHidden;
        /// <summary>Its team sees it even when hidden.</summary>
        public bool TeamSight;
        /// <summary>This player sees it even when hidden (0: nobody).</summary>
        public int SightPlayer;

        public bool IsDead;
        public bool Invulnerable;
        public bool TickInvulnerable;
        /// <summary>A script's own immunity length for what this entity hits.</summary>
        public int ImmunityTime;
        public float TimeScale = 1f;
        public float UpdateBudget;

        public LockFlags Locks;
        public LockFlags TickLocks;

        public readonly List<ForceState> Forces = new List<ForceState>();
        public readonly List<StatusInstance> Statuses = new List<StatusInstance>();
        public readonly List<Immunity> Immunities = new List<Immunity>();

        /// <summary>The script's wrapper and state; the Model never looks inside.</summary>
        public object ScriptHandle;
        public object ScriptState;
        /// <summary>Writes other entities' scripts made to this one, since last sent.</summary>
        public ExtCause ExtCause;

        private SimRandom random;

        public abstract bool IsFighter { get; }

        public bool HasTag(string tag) => Collision != null && Collision.HasTag(tag);

        public float Width => BaseSize.x * FinalSizeMultiplier;
        public float Length => BaseSize.y * FinalSizeMultiplier;

        public virtual bool IsVisible => Visible && !TickHidden;
        public virtual bool IsInvulnerable => Invulnerable || TickInvulnerable;

        private LockFlags AllLocks => Locks | TickLocks;
        public bool CanMove => !IsDead && (AllLocks & LockFlags.Move) == 0;
        public bool CanAct => !IsDead && (AllLocks & LockFlags.Act) == 0;
        public bool CanRotate => !IsDead && (AllLocks & LockFlags.Rotate) == 0;

        /// <summary>Whether the fighter may see it: shown, or shown to it in particular.</summary>
        public virtual bool SeenBy(Fighter viewer) =>
            viewer == null || IsVisible || viewer == this || Owner == viewer
            || (TeamSight && viewer.Team == Team) || (SightPlayer != 0 && viewer.PlayerId == SightPlayer);

        /// <summary>The size from the world's base size, its own multiplier and its owner's share,
        /// kept within 0..16.</summary>
        public virtual void RecomputeSize()
        {
            float baseSize = World?.Config.BaseSizeMultiplier ?? 1f;
            FinalSizeMultiplier = CapSize(baseSize * SizeMultiplier * OwnerSizeFactor);
        }

        /// <summary>A replica takes the size its host reported.</summary>
        public void ApplyReplicaSize(float finalSize)
        {
            FinalSizeMultiplier = CapSize(finalSize);
            UpdateHitBox();
        }

        protected static float CapSize(float size) =>
            size >= 0f && size <= 16f ? size : size > 16f ? 16f : size < 0f ? 0f : 1f;

        /// <summary>The hit region follows the body.</summary>
        public void UpdateHitBox()
        {
            HitBox = new HitShape
            {
                Kind = Shape,
                Center = Position,
                Rotation = Rotation,
                HalfWidth = Mathf.Floor(BaseSize.x * FinalSizeMultiplier * HitBoxResize) / 2f,
                HalfLength = Mathf.Floor(BaseSize.y * FinalSizeMultiplier * HitBoxResize) / 2f,
            };
        }

        public void AddForce(Vector2 direction, float speed, float decay)
        {
            if (speed == 0f || !SimLimits.IsFinite(speed) || Forces.Count >= ForceState.MaxForces) return;
            Forces.Add(new ForceState(direction, speed, decay));
        }

        /// <summary>Spends the forces as if steps ticks had gone by, without moving.</summary>
        public void DecayForces(int steps)
        {
            for (int i = 0; i < steps && Forces.Count > 0; i++)
            {
                Vector2 ignored = Vector2.zero;
                ForceReplay.ApplyForces(Forces, ref ignored);
            }
        }

        protected void ApplyForces() => ForceReplay.ApplyForces(Forces, ref Position);

        // ---- statuses ----

        public StatusInstance FindStatus(string id)
        {
            foreach (var s in Statuses)
                if (!s.Expired && s.Def.Id == id) return s;
            return null;
        }

        public bool HasStatus(string id) => FindStatus(id) != null;

        /// <summary>
        /// Puts a status on for ticks (below 0: until removed). A def already on combines by its
        /// stacking: stack adds the value and restarts the clock, longest keeps the later end,
        /// replace ends the old one. Returns null when refused: no def, no time, or a dead target.
        /// </summary>
        public StatusInstance AddStatus(StatusDef def, Entity source, int ticks, float value = 0f)
        {
            if (def == null || ticks == 0 || IsDead) return null;
            var old = FindStatus(def.Id);
            if (old != null)
            {
                switch (def.Stacking)
                {
                    case StatusStacking.Stack:
                        old.Value += value;
                        old.TicksLeft = ticks;
                        old.Source = source ?? old.Source;
                        return old;
                    case StatusStacking.Longest:
                        if (ticks < 0 || (old.TicksLeft >= 0 && ticks > old.TicksLeft))
                        {
                            old.TicksLeft = ticks;
                            old.Value = value;
                            old.Source = source ?? old.Source;
                        }
                        return old;
                    default:
                        End(old);
                        break;
                }
            }
            var s = new StatusInstance { Def = def, Target = this, Source = source, TicksLeft = ticks, Value = value };
            Statuses.Add(s);
            def.Behaviour?.OnApply(s);
            return s;
        }

        public void RemoveStatus(string id)
        {
            var s = FindStatus(id);
            if (s != null) End(s);
        }

        /// <summary>Counts every status down by ticks, ending those that run out.</summary>
        public void AgeStatuses(int ticks)
        {
            foreach (var s in Statuses.ToArray())
            {
                if (s.Expired) continue;
                if (s.TicksLeft > 0) s.TicksLeft = System.Math.Max(0, s.TicksLeft - ticks);
                if (s.TicksLeft == 0) End(s);
            }
        }

        /// <summary>A tick of every status: its hook, then its clock.</summary>
        protected void TickStatuses()
        {
            foreach (var s in Statuses.ToArray())
            {
                if (s.Expired) continue;
                s.Def.Behaviour?.OnTick(s);
                if (s.Expired || !Statuses.Contains(s)) continue;
                if (s.TicksLeft > 0) s.TicksLeft--;
                if (s.TicksLeft == 0) End(s);
            }
            Statuses.RemoveAll(s => s.Expired);
        }

        protected void EndAllStatuses()
        {
            foreach (var s in Statuses.ToArray()) if (!s.Expired) End(s);
            Statuses.Clear();
        }

        private void End(StatusInstance s)
        {
            s.Expired = true;
            Statuses.Remove(s);
            s.Def.Behaviour?.OnExpire(s);
        }

        // ---- immunity ----

        /// <summary>Ignores hits from source for ticks (below 0: while the source lives).</summary>
        public void AddImmunity(Entity source, int ticks)
        {
            if (source == null || ticks == 0) return;
            foreach (var i in Immunities)
            {
                if (i.Source != source) continue;
                if (ticks < 0 || (i.TicksLeft >= 0 && ticks > i.TicksLeft)) i.TicksLeft = ticks;
                return;
            }
            Immunities.Add(new Immunity { Source = source, TicksLeft = ticks });
        }

        public bool IsImmuneTo(Entity source)
        {
            foreach (var i in Immunities)
                if (i.Source == source) return true;
            return false;
        }

        /// <summary>Immunities run down; those held while a source lives end with it.</summary>
        protected void DecayImmunities()
        {
            Immunities.RemoveAll(i =>
            {
                if (i.TicksLeft > 0) return --i.TicksLeft == 0;
                return i.Source == null || (i.Source.IsDead && !(i.Source is Actor a && a.Def.PersistentImmunity));
            });
        }

        // ---- scripts ----

        public virtual void Interrupt() { }

        public virtual void HardInterrupt() { }

        /// <summary>The entity's own random stream: the same on every peer for the same id and seed.</summary>
        public ulong NextRandomBits()
        {
            if (random == null) random = new SimRandom(((ulong)(uint)(World?.Seed ?? 0) << 32) ^ (uint)Id);
            return random.NextULong();
        }

        /// <summary>The start-of-tick snapshot and the clearing of last tick's one-tick state.</summary>
        internal virtual void BeginTick()
        {
            LastPosition = Position;
            LastRotation = Rotation;
            TickLocks = LockFlags.None;
            TickHidden = false;
            TickInvulnerable = false;
            TickLabel = null;
        }

        public override string ToString() => (Definition?.Id ?? "entity") + "#" + Id;
    }
}
