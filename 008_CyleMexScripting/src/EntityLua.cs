/*
 * Presents a world Entity to Lua scripts as userdata, keeping one cached wrapper and one cached
 * boxed value per entity so a script always receives the same object for the same entity. Wrap
 * picks FighterLua or ActorLua and stores it on ScriptHandle; Box returns that wrapper's DynValue,
 * or nil. Most members forward to the Entity. Writes that move, re-team, push, retime, restatus or
 * interrupt it also call External, which sets bits in Entity.ExtCause when the current event
 * context belongs to an unrelated entity. Bad lock names, shapes and status ids raise
 * ScriptRuntimeException, which scripts see as a Lua error.
 */
using MoonSharp.Interpreter;
using CyleMex.Model;
using UnityEngine;

namespace CyleMex.Scripting
{
	/// <summary>
	/// Lua view of any world entity. One wrapper per entity, cached on
	/// <see cref="Entity.ScriptHandle"/>.
	/// </summary>
	public abstract class EntityLua
	{
		protected readonly Entity entity;

		/// <summary>
		/// Created on first use of Boxed and reused afterwards, so repeated boxing of one entity
		/// yields one userdata value.
		/// </summary>
		private DynValue boxed;

		protected EntityLua(Entity entity)
		{
			this.entity = entity;
		}

		[MoonSharpHidden]
		public Entity Entity => entity;

		[MoonSharpHidden]
		public DynValue Boxed => boxed ?? (boxed = UserData.Create(this));

		[MoonSharpHidden]
		public static EntityLua Wrap(Entity e)
		{
			if (e == null)
				return null;
			// A handle that is not an EntityLua is not reused; it is overwritten with a new
			// wrapper below.
			if (e.ScriptHandle is EntityLua cached)
				return cached;
			// Anything that is not a Fighter is cast to Actor, so an entity of a third kind throws
			// InvalidCastException here.
			EntityLua wrapper = e is Fighter f ? (EntityLua)new FighterLua(f) : new ActorLua((Actor)e);
			e.ScriptHandle = wrapper;
			return wrapper;
		}

		[MoonSharpHidden]
		public static DynValue Box(Entity e)
		{
			return e != null ? Wrap(e).Boxed : DynValue.Nil;
		}

		protected World World => entity.World;

		/// <summary>
		/// Flag a script write made from another entity's context on this entity. Writes by the
		/// owning fighter, by its own entities and by level objects are not flagged.
		/// </summary>
		[MoonSharpHidden]
		protected void External(ExtCause cause)
		{
			// Flags only in Game mode with ReportsExternalCauses on. A ContextId of 0 counts as no
			// writer, and an entity writing to itself is never flagged.
			World world = entity.World;
			if (world == null || world.Mode != WorldMode.Game || !world.ReportsExternalCauses)
				return;
			int writerId = world.Events.ContextId;
			if (writerId == 0 || writerId == entity.Id)
				return;
			// A fighter owns itself; an actor answers to its Owner, and an ownerless actor is
			// never flagged.
			Fighter own = entity as Fighter ?? entity.Owner;
			if (own == null)
				return;
			Entity writer = world.Find(writerId);
			// Example: actor 12 owned by fighter 5. A write from fighter 5, or from another actor
			// owned by 5, returns here; a write from fighter 9 or its bullet falls through. An id
			// that no longer resolves is also ignored.
			if (writer == null || writer == own || writer.Owner == own ||
			    (writer is Actor wa && wa.IsLevelObject))
				return;
			// Bits accumulate with OR; nothing in this class clears them.
			entity.ExtCause |= cause;
		}

		public int id => entity.Id;
		public string defId => entity.Definition.Id;
		public string kind => entity.IsFighter ? "fighter" : "actor";
		public bool isFighter => entity.IsFighter;
		public bool isActor => !entity.IsFighter;
		public bool hasTag(string tag) => entity.HasTag(tag);

		/// <summary>
		/// Team is an enum, so scripts see and pass plain integers; setTeam casts back without
		/// range checking.
		/// </summary>
		public int team => (int)entity.Team;

		/// <summary>Alliance the entity spawned with; setTeam never changes this.</summary>
		public int firstTeam => (int)entity.FirstTeam;

		/// <summary>
		/// Flagging happens before the write, matching setOwner in ActorLua.
		/// </summary>
		public void setTeam(int t)
		{
			External(ExtCause.Team);
			entity.Team = (Team)t;
		}

		public bool sameTeam(EntityLua other) => other != null && other.entity.Team == entity.Team;

		/// <summary>
		/// Alliance comes from World.Friendly rather than a direct Team comparison as in sameTeam.
		/// </summary>
		public bool isFoe(EntityLua other) => other != null && !World.Friendly(entity, other.entity);

		/// <summary>Owning fighter, or nil. NOT alliance; use sameTeam/isFoe for that.</summary>
		public DynValue owner => Box(entity.Owner);

		public bool isOwnedBy(EntityLua f) => f != null && entity.Owner == f.entity;

		// ---- script-owned state ----

		public Table vars
		{
			get
			{
				// Created lazily on first access and stored on ScriptState, so later reads return
				// the same table. Any non-Table value already there is replaced.
				if (entity.ScriptState is Table t)
					return t;
				t = LuaHost.Of(World).NewTable();
				entity.ScriptState = t;
				return t;
			}
		}

		// ---- geometry ----

		public float x
		{
			get => entity.Position.x;
			set
			{
				// Each axis setter flags separately, so writing x then y calls External twice,
				// which has no extra effect because the flags are ORed.
				entity.Position.x = value;
				External(ExtCause.Moved);
			}
		}

		public float y
		{
			get => entity.Position.y;
			set
			{
				entity.Position.y = value;
				External(ExtCause.Moved);
			}
		}

		public float lastX => entity.LastPosition.x;
		public float lastY => entity.LastPosition.y;

		public float rotation
		{
			get => entity.Rotation;
			set => entity.Rotation = value;
		}

		public float lastRotation => entity.LastRotation;

		public float spriteSpin
		{
			get => entity.SpriteSpin;
			set => entity.SpriteSpin = value;
		}

		// ---- cosmetics ----

		public float visualScale
		{
			get => entity.VisualScale;
			set => entity.VisualScale = value;
		}

		public float visualAlpha
		{
			get => entity.VisualAlpha;
			set => entity.VisualAlpha = value;
		}

		public float tintRed
		{
			get => entity.TintRed;
			set => entity.TintRed = value;
		}

		public void setTint(float r, float g, float b, float a = 1f)
		{
			entity.Tint = new Color(r, g, b, a);
		}

		/// <summary>Reset the tint to white.</summary>
		public void clearTint()
		{
			entity.Tint = Color.white;
		}

		public void label(string text, float r = 1f, float g = 1f, float b = 1f)
		{
			entity.TickLabel = text;
			entity.TickLabelColor = new Color(r, g, b, 1f);
		}

		public float facingX => Mathf.Cos(entity.Rotation);
		public float facingY => Mathf.Sin(entity.Rotation);

		/// <summary>Move to an absolute point.</summary>
		public void setPosition(float px, float py)
		{
			entity.Position = new Vector2(px, py);
			External(ExtCause.Moved);
		}

		/// <summary>Offset by a vector.</summary>
		public void move(float dx, float dy)
		{
			entity.Position += new Vector2(dx, dy);
			External(ExtCause.Moved);
		}

		public void face(float px, float py)
		{
			// A target exactly on the entity's position gives a zero vector with no defined angle,
			// so rotation is left unchanged.
			Vector2 d = new Vector2(px, py) - entity.Position;
			if (d != Vector2.zero)
				entity.Rotation = SimMath.Angle(d);
		}

		/// <summary>
		/// Unlike sameTeam and overlaps, these geometry queries dereference other directly, so
		/// other must be non-nil.
		/// </summary>
		public float distanceTo(EntityLua other) => Vector2.Distance(entity.Position, other.entity.Position);
		public float distanceToPoint(float px, float py) => Vector2.Distance(entity.Position, new Vector2(px, py));
		public float angleTo(EntityLua other) => SimMath.Angle(other.entity.Position - entity.Position);

		public float angleToPoint(float px, float py) => SimMath.Angle(new Vector2(px, py) - entity.Position);

		public bool isBackTurnedTo(EntityLua other, float arc)
		{
			// Uses LastRotation, not the current Rotation, so a turn made earlier this tick does
			// not yet count.
			return SimMath.IsBackTurnedTo(entity.Position, entity.LastRotation, other.entity.Position, arc);
		}

		public bool overlaps(EntityLua other) => other != null && World.Overlaps(entity, other.entity);

		// ---- image frames ----

		public int frameCol
		{
			get => entity.FrameCol;
			set => entity.FrameCol = value;
		}

		public int frameRow
		{
			get => entity.FrameRow;
			set => entity.FrameRow = value;
		}

		/// <summary>Animation clock (ms).</summary>
		public float frameTimer
		{
			get => entity.FrameTimerMs;
			set => entity.FrameTimerMs = value;
		}

		public void setFrame(int col, int row)
		{
			entity.FrameCol = col;
			entity.FrameRow = row;
		}

		/// <summary>
		/// A definition without a Sprite reports a single 1x1 cell.
		/// </summary>
		public int sheetCols => entity.Definition.Sprite?.Columns ?? 1;
		public int sheetRows => entity.Definition.Sprite?.Rows ?? 1;

		// ---- size ----

		public float sizeMultiplier
		{
			get => entity.SizeMultiplier;
			set => entity.SizeMultiplier = value;
		}

		public float finalSize => entity.FinalSizeMultiplier;

		public float hitBoxResize
		{
			get => entity.HitBoxResize;
			set => entity.HitBoxResize = value;
		}

		public float width => entity.Width;
		public float length => entity.Length;

		/// <summary>Base size, for relative shrinks.</summary>
		public float baseWidth
		{
			get => entity.BaseSize.x;
			set => entity.BaseSize.x = value;
		}

		public float baseLength
		{
			get => entity.BaseSize.y;
			set => entity.BaseSize.y = value;
		}

		public void refreshHitBox()
		{
			// Size is recomputed first so that UpdateHitBox works from the new Width and Length.
			entity.RecomputeSize();
			entity.UpdateHitBox();
		}

		// ---- life / visibility ----

		public bool dead => entity.IsDead;

		public void kill()
		{
			entity.IsDead = true;
		}

		public bool visible
		{
			get => entity.Visible;
			set => entity.Visible = value;
		}

		public bool isVisible => entity.IsVisible;

		public bool teamSight
		{
			get => entity.TeamSight;
			set => entity.TeamSight = value;
		}

		public int sightPlayer
		{
			get => entity.SightPlayer;
			// Negative values clamp to 0: setting -3 stores 0.
			set => entity.SightPlayer = value < 0 ? 0 : value;
		}

		public bool invulnerable
		{
			get => entity.Invulnerable;
			set => entity.Invulnerable = value;
		}

		public bool isInvulnerable => entity.IsInvulnerable;

		public int immunityTime
		{
			get => entity.ImmunityTime;
			set => entity.ImmunityTime = value;
		}

		// ---- time ----

		public float timeScale
		{
			get => entity.TimeScale;
			set
			{
				entity.TimeScale = value;
				External(ExtCause.TimeScale);
			}
		}

		public void scaleTime(float k)
		{
			// Multiplies, so calls compound: 1.0 scaled by 0.5 twice gives 0.25.
			entity.TimeScale *= k;
			External(ExtCause.TimeScale);
		}

		// ---- locks ----

		public bool canMove => entity.CanMove;
		public bool canAct => entity.CanAct;
		public bool canRotate => entity.CanRotate;

		public void lockThisTick(string what)
		{
			// TickLocks is a separate set from the persistent Locks changed by setLocked.
			entity.TickLocks |= ParseLock(what);
		}

		public void setLocked(string what, bool locked)
		{
			LockFlags lf = ParseLock(what);
			if (locked)
				entity.Locks |= lf;
			else
				entity.Locks &= ~lf;
		}

		public void hideThisTick()
		{
			entity.TickHidden = true;
		}

		public void invulnerableThisTick()
		{
			entity.TickInvulnerable = true;
		}

		private static LockFlags ParseLock(string what)
		{
			// Matching is exact and case-sensitive; "Move" throws.
			switch (what)
			{
				case "move": return LockFlags.Move;
				case "act": return LockFlags.Act;
				case "rotate": return LockFlags.Rotate;
				case "all": return LockFlags.All;
				default:
					throw new ScriptRuntimeException("unknown lock '" + what + "' (use move/act/rotate/all)");
			}
		}

		// ---- movement forces ----

		public void addForce(float dx, float dy, float speed, float decay)
		{
			// Only the direction of (dx, dy) counts, magnitude comes from speed; a zero vector
			// gives a zero direction rather than NaN.
			entity.AddForce(SimMath.NormalizeOrZero(new Vector2(dx, dy)), speed, decay);
			External(ExtCause.Forces);
		}

		public void clearForces()
		{
			entity.Forces.Clear();
			External(ExtCause.Forces);
		}

		public int forceCount => entity.Forces.Count;

		public void decayForces(int steps)
		{
			entity.DecayForces(steps);
			External(ExtCause.Forces);
		}

		/// <summary>Tick down every status.</summary>
		public void ageStatuses(int ticks)
		{
			entity.AgeStatuses(ticks);
			External(ExtCause.Statuses);
		}

		public string shape
		{
			// Any value other than Circle reads back as "box".
			get => entity.Shape == ShapeKind.Circle ? "circle" : "box";
			set
			{
				if (value == "circle")
					entity.Shape = ShapeKind.Circle;
				else if (value == "box")
					entity.Shape = ShapeKind.Box;
				else
					throw new ScriptRuntimeException("shape must be \"box\" or \"circle\", got '" + value + "'");
			}
		}

		// ---- statuses ----

		public DynValue applyStatus(string statusId, int ticks, float value = 0f, EntityLua source = null)
		{
			StatusDef def = World.Content.GetStatus(statusId);
			// An unknown id throws before anything changes.
			if (def == null)
				throw new ScriptRuntimeException("unknown status '" + statusId + "'");
			StatusInstance si = entity.AddStatus(def, source?.entity, ticks, value);
			// External is flagged even when AddStatus returns null, in which case the script gets
			// nil.
			External(ExtCause.Statuses);
			return si != null ? StatusLua.Box(si) : DynValue.Nil;
		}

		public bool hasStatus(string statusId) => entity.HasStatus(statusId);

		public void removeStatus(string statusId)
		{
			entity.RemoveStatus(statusId);
			External(ExtCause.Statuses);
		}

		/// <summary>
		/// Returns 0 when the status is absent, the same as a status with no ticks left.
		/// </summary>
		public int statusTime(string statusId) => entity.FindStatus(statusId)?.TicksLeft ?? 0;

		// ---- immunity list ----

		public void addImmunity(EntityLua other, int ticks)
		{
			// A nil other is silently ignored.
			if (other != null)
				entity.AddImmunity(other.entity, ticks);
		}

		public bool isImmuneTo(EntityLua other) => other != null && entity.IsImmuneTo(other.entity);

		// ---- suspended actions ----

		public void interrupt()
		{
			// Both interrupts flag before acting, so the cause is recorded even if the interrupt
			// changes the entity's context.
			External(ExtCause.Interrupt);
			entity.Interrupt();
		}

		public void hardInterrupt()
		{
			External(ExtCause.HardInterrupt);
			entity.HardInterrupt();
		}

		// ---- call a named hook inside this entity's own behaviour module ----

		public DynValue call(string fnName, DynValue a = null, DynValue b = null, DynValue c = null)
		{
			// Fighters look in their LuaFighterBehaviour and actors in their LuaActorBehaviour;
			// any other behaviour type leaves module null.
			Table module = entity is Fighter f ? (f.Def.Behaviour as LuaFighterBehaviour)?.Module :
				(entity as Actor)?.Def.Behaviour is LuaActorBehaviour la ? la.Module : null;
			DynValue fn = LuaHost.Hook(module, fnName);
			// A missing hook or missing module gives nil instead of an error, so scripts can call
			// optional hooks; responds checks the same lookup beforehand.
			if (fn == null)
				return DynValue.Nil;
			// The entity itself is passed as the first argument, and omitted arguments become nil.
			// The label is defId.fnName, for example "bolt.onHit".
			return LuaHost.Of(World).Call(fn, entity.Definition.Id + "." + fnName, Boxed,
				a ?? DynValue.Nil, b ?? DynValue.Nil, c ?? DynValue.Nil);
		}

		/// <summary>True if this entity's own behaviour module exports fnName.</summary>
		public bool responds(string fnName)
		{
			Table module = entity is Fighter f ? (f.Def.Behaviour as LuaFighterBehaviour)?.Module :
				(entity as Actor)?.Def.Behaviour is LuaActorBehaviour la ? la.Module : null;
			return LuaHost.Hook(module, fnName) != null;
		}

		public void sound(string soundId, float pitchDelta = 0f, float volumeScale = 1f)
		{
			// The sound plays at the entity's current position, not a given point.
			World.Events.Sound(soundId, pitchDelta, volumeScale, entity.Position);
		}

		public void effect(string effectId, float ex, float ey, float rot = 0f, float scale = 1f)
		{
			// Unlike sound, the effect uses the given point, and it is tagged with this entity's
			// team and id.
			World.Events.Effect(effectId, new Vector2(ex, ey), rot, scale, entity.Team, entity.Id);
		}

		public override string ToString() => entity.ToString();
	}
}
