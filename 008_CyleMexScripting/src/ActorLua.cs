/*
 * Exposes an Actor's combat and motion values to Lua as read-write properties, each forwarding
 * directly to the wrapped Actor, on top of the shared EntityLua surface. Of the members here, only
 * setOwner reports an outside write through External; the other setters and direction helpers
 * change the actor silently.
 */
using MoonSharp.Interpreter;
using CyleMex.Model;
using UnityEngine;

namespace CyleMex.Scripting
{
	/// <summary>
	/// Lua view of a fire-and-forget actor.
	/// </summary>
	public sealed class ActorLua : EntityLua
	{
		private readonly Actor actor;

		public ActorLua(Actor actor) : base(actor)
		{
			this.actor = actor;
		}

		[MoonSharpHidden]
		public Actor Actor => actor;

		// ---- combat surface ----

		public float damage
		{
			get { return actor.Damage; }
			set { actor.Damage = value; }
		}

		public float energy
		{
			get { return actor.Energy; }
			set { actor.Energy = value; }
		}

		public float force
		{
			get { return actor.Force; }
			set { actor.Force = value; }
		}

		public float forceDecay
		{
			get { return actor.ForceDecay; }
			set { actor.ForceDecay = value; }
		}

		public float time
		{
			get { return actor.Time; }
			set { actor.Time = value; }
		}

		/// <summary>
		/// Read-only from Lua, unlike time, which scripts may rewind or extend.
		/// </summary>
		public float totalTime => actor.TotalTime;

		public float speed
		{
			get { return actor.Speed; }
			set { actor.Speed = value; }
		}

		public float acceleration
		{
			get { return actor.Acceleration; }
			set { actor.Acceleration = value; }
		}

		public float deceleration
		{
			get { return actor.Deceleration; }
			set { actor.Deceleration = value; }
		}

		public float followRate
		{
			get { return actor.FollowCursorRate; }
			set { actor.FollowCursorRate = value; }
		}

		public float dirX
		{
			get { return actor.Direction.x; }
			// Writes one component of Direction in place, skipping SetDirection, whereas
			// setDirection and reflect both go through it.
			set { actor.Direction.x = value; }
		}

		public float dirY
		{
			get { return actor.Direction.y; }
			set { actor.Direction.y = value; }
		}

		/// <summary>Set the travel direction.</summary>
		public void setDirection(float x, float y)
		{
			actor.SetDirection(new Vector2(x, y));
		}

		/// <summary>Face world angle r.</summary>
		public void setRotation(float r)
		{
			actor.SetRotation(r);
		}

		/// <summary>Reflect the travel direction across the surface normal.</summary>
		public void reflect(float nx, float ny)
		{
			// The current Direction and the given normal go to SimMath.Reflect, and the result is
			// stored through SetDirection like any other direction change.
			actor.SetDirection(SimMath.Reflect(actor.Direction, new Vector2(nx, ny)));
		}

		public bool guardable
		{
			get { return actor.Guardable; }
			set { actor.Guardable = value; }
		}

		public bool reflectable
		{
			get { return actor.Reflectable; }
			set { actor.Reflectable = value; }
		}

		public bool reflected
		{
			get { return actor.Reflected; }
			set { actor.Reflected = value; }
		}

		public bool moving
		{
			get { return actor.Moving; }
			set { actor.Moving = value; }
		}

		/// <summary>
		/// Read-only, and it matters to External: writes made from a level object's context are
		/// never flagged.
		/// </summary>
		public bool levelObject => actor.IsLevelObject;

		/// <summary>Adopt a fighter as owner and take its team.</summary>
		public void setOwner(FighterLua f)
		{
			// External runs before Owner changes, so the ownership test uses the previous owner; a
			// write from the old owner's context is therefore not flagged. Passing nil clears
			// Owner but leaves Team as it was.
			External(ExtCause.Team);
			actor.Owner = f?.Fighter;
			if (f != null)
				actor.Team = f.Fighter.Team;
		}
	}
}
