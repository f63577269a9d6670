using System;
using System.Collections.Generic;
using CyleMex.Model;
using CyleMex.Net;
using UnityEngine;

namespace CyleMex.Client
{
	/// <summary>
	/// The movement half of the client's prediction: own position,
	/// rotation and budgets advanced locally from the same <see cref="MovementModel"/> the authority
	/// runs, plus the render smoother that turns a correction into an offset. Deliberately one object, not
	/// three.
	///
	/// ── Exact input alignment ─────────────────────────────────────────────────────────────────────────
	/// The serializer takes a block only once its input exists, so every block's observations are at
	/// inputs seq−ADVANCE_AHEAD … seq−1, and the server's "ack input s" step runs with the input it sent
	/// as step N for that reception batch. Our predicted step N is at input N+1
	/// (the client sends inputs starting at 1 and step 0 never happens locally), so alignment after
	/// seeding on block B is:
	///
	///	seed(B): serverTick = B.AckInputSeq, our history = B's few memory inputs, entity = B (that instant)
	///	advance(seq): serverTick = seq + (B.Tick − B.AckInputSeq) while seeded
	///
	/// i.e. the tick offset is the server's lead over us (≈ 4), not 0/1 as in the original plan. A
	/// correction compares OLD entity state against NEW inputs, so the seed must pair them that way round.
	/// Until the first block there is no own state at all, so nothing is
	/// predicted (the request itself is acked by a block).
	///
	/// History is kept from the instant B's own input; the block's own inputs (seq−ADVANCE_AHEAD …
	/// seq−1) are kept as memory — their observations would have produced the same step from the same
	/// seed (the client knows them).
	/// </summary>
	public sealed class MovementPredictor
	{
		public const int HistorySize = 64;

		/// <summary>The render smoother; exposed so hosts reset it on a new life.</summary>
		public RenderSmoother Smoother { get; } = new RenderSmoother();

		MovementRegime regime;
		MatchClock clock;
		long blockTick;           // the seed block's match tick (pairs with its state)
		long tickOffset;          // serverTick = seq + tickOffset while seeded
		uint lastSeq;             // highest input step with a recorded step (and a pose once seeded)
		uint lastReconciled;
		Vector2 previousPosition;
		readonly Frame[] history = new Frame[HistorySize];
		readonly MovementBody body = new MovementBody();
		readonly List<ForceState> extForces = new List<ForceState>();
		float pendingScale = 1f;   // the block's own Tick-time beyond tickOffset (held if repeated)
		float heldScale = 1f;      // what the latest seeding implies for every other step
		public readonly int[] AttributedTo = new int[16]; // telemetry: per-kind attributed corrections

		/// <summary>True from the first seeding block until the seated fighter changes.</summary>
		public bool HasState { get; private set; }
		public int OwnFighterId { get; private set; }
		public uint LastSeq { get { return lastSeq; } }
		public uint LastReconciledSeq { get { return lastReconciled; } }
		/// <summary>
		/// Server tick of the newest predicted input. It is only meaningful once HasState is true,
		/// because tickOffset is 0 until the first seed.
		/// </summary>
		public long PredictedTick { get { return (long)lastSeq + tickOffset; } }
		/// <summary>Inputs predicted beyond the last reconciled step (diagnostic).</summary>
		public int Lead { get { return HasState ? (int)Math.Max(0, (long)lastSeq - (long)lastReconciled) : 0; } }

		public Vector2 Position { get { return body.Position; } }
		public float Rotation { get { return body.Rotation; } }
		public MovementBody Body { get { return body; } }

		// Telemetry: corrections, their magnitude, how many
		// came from the world (weapon pushes, ring-outs) rather than a missed prediction.
		public long Blocks { get; private set; }
		public long StaleBlocks { get; private set; } // blocks whose ack is not ahead of the seed (delivery reordering)
		public long NewLives { get; private set; }
		public long Adopted { get; private set; }
		public float LastError { get; private set; }
		public float MaxError { get; private set; }
		public long Mispredictions { get; private set; }
		public long Attributed { get; private set; }  // the subset explained by a non-input cause bit

		/// <summary>The draw point for render frame alpha (the shared interpolation alpha, so it lines up
		/// with remote entities in the same frame), including the smoother's offset.</summary>
		public Vector2 DrawPosition(float alpha)
		{
			// Alpha outside 0..1 would extrapolate with LerpUnclamped.
			alpha = Mathf.Clamp01(alpha);
			return Vector2.LerpUnclamped(previousPosition, body.Position, alpha) + Smoother.Offset;
		}

		public MovementPredictor()
		{
			// Slots are filled up front, so Step and Replay never see a null slot.
			for (int i = 0; i < HistorySize; i++) history[i] = new Frame();
		}

		/// <summary>Bearing for a facing aim point starting from our own simulated body (the same "toward
		/// a point" the target tracker uses, sim turns). Falls back to the last rotation when the aim is
		/// un-simmable or on top of us.</summary>
		public float FacingToward(Vector2 aim)
		{
			if (!HasState || !SimLimits.IsFinite(aim.x) || !SimLimits.IsFinite(aim.y) || aim == body.Position)
				return body.Rotation;
			return SimMath.Angle(aim - body.Position);
		}

		/// <summary>One predicted step for input sequence <paramref name="seq"/>. Records history either
		/// way (so the seeding block's own inputs replay correctly) but only simulates once seeded. The
		/// caller must pass the same input value it serializes as step seq.</summary>
		public void Step(uint seq, in MoveInput input, MovementScene scene)
		{
			// Slot for seq is seq % 64, so a step 64 inputs later reuses this slot. Seq is stored
			// so readers can tell whether the slot still belongs to the step they ask for. HasPose
			// is cleared because a pose left from an earlier step must never count for this one.
			Frame h = history[seq % HistorySize];
			h.Seq = seq; h.Input = input; h.HasPose = false;
			lastSeq = seq;
			if (!HasState) return;
			// Kept so DrawPosition can blend from the pose before this step.
			previousPosition = body.Position;
			Advance(seq, input, scene);
			h.HasPose = true; h.Position = body.Position; h.Rotation = body.Rotation;
		}

		/// <summary>Per render frame (once per new logic tick), on all render clients — NOT gated on CMD:
		/// a visible effect must fade for everyone. Held/paused frames pass 0.</summary>
		public void AdvanceRender(float ticks) => Smoother.Advance(ticks);

		/// <summary>The authoritative fold of a prediction block: seed, replay, measure, smooth.
		/// Blocks with a stale ack (delivery reordering) never regress the seed.</summary>
		public bool Reconcile(PredictionState block, in BlockContext context, MovementScene scene)
		{
			if (block == null) throw new ArgumentNullException("block");
			uint ack = block.AckInputSeq;
			bool newLife = !HasState || block.OwnFighterId != OwnFighterId;
			// A new life (first block, or a different seated fighter) is always adopted, even with
			// a lower ack. Within one life, an ack at or below the last reconciled one would move
			// the seed backwards, so the block is counted and dropped.
			if (!newLife && ack <= lastReconciled) { StaleBlocks++; return false; }

			Blocks++;
			// Counts only a change of fighter after state existed. The very first seeding block is
			// not a new life here.
			if (newLife && HasState) NewLives++;

			// The seed's own observations feed the smoother; the instant right after seeding is not
			// measured (it is what the server saw, not a prediction error).
			Vector2 before = body.Position; bool hadPose = HasState;
			// The slot holds the pose predicted for the acked input only if its Seq still equals
			// ack. Otherwise it was overwritten or never recorded.
			Frame old = history[ack % HistorySize];
			// The error is only measured against our own earlier prediction of the same input in
			// the same life. A first seed, a new fighter or a lost slot gives no comparison.
			bool comparable = hadPose && !newLife && old.Seq == ack && old.HasPose;
			Vector2 authority = new Vector2(block.X, block.Y);
			// A step that cannot be compared reports 0, so it never counts as a misprediction and
			// never raises MaxError.
			LastError = comparable ? (authority - old.Position).magnitude : 0f;
			if (LastError > MaxError) MaxError = LastError;
			// Differences of 0.01 units or less are not counted as mispredictions.
			if (LastError > 0.01f)
			{
				Mispredictions++;
				if (block.ExtCause != 0)
				{
					Attributed++;
					// Each of the low 16 cause bits has one counter in AttributedTo. For example,
					// ExtCause 0b101 increments AttributedTo[0] and AttributedTo[2].
					for (int k = 0; k < 16; k++) if ((block.ExtCause & 1 << k) != 0) AttributedTo[k]++;
				}
			}

			// Adopt must come before Replay: the replay starts from the authoritative state at the
			// acked input and re-runs only the newer inputs.
			Adopt(block, context);
			// If the replay refuses, the body stays at the adopted authoritative state without the
			// unconfirmed inputs.
			bool replayed = Replay(ack, scene);
			if (!replayed) Adopted++; // a deeper gap than the history covers

			ExtCause cause = (ExtCause)block.ExtCause;
			// A new life, an unreplayable gap or a ring-out snaps at once instead of being
			// smoothed.
			bool pop = newLife || !replayed || (cause & ExtCause.RingOut) != 0; // instant snap
			// The correction is the jump of the current predicted position: the pose before the
			// block against the pose after adopt plus replay.
			if (hadPose) Smoother.Correct(body.Position - before, (cause & ExtCause.Solid) != 0, pop, Lead);
			else Smoother.Reset();
			return true;
		}

		// ── internals ──────────────────────────────────────────────────────────────────────────────────

		void Adopt(PredictionState block, in BlockContext context)
		{
			HasState = true;
			OwnFighterId = block.OwnFighterId;
			lastReconciled = block.AckInputSeq;
			blockTick = block.Tick;
			// The server's lead over our input numbering. For example, Tick 104 with AckInputSeq
			// 100 gives offset 4, so input 101 maps to server tick 105.
			tickOffset = (long)block.Tick - (long)block.AckInputSeq;

			body.Position = new Vector2(block.X, block.Y);
			body.Rotation = block.Rotation;
			body.UpdateBudget = block.UpdateBudget;
			body.HitPauseTicks = block.HitPause;
			body.UpdateHitBox();
			// The block's box centre, when present, replaces the one UpdateHitBox derived.
			if (block.HasBox) body.BoxCenter = new Vector2(block.BoxX, block.BoxY);

			body.Forces.Clear();
			foreach (ForceWire w in block.Forces) body.Forces.Add(new ForceState(new Vector2(w.DirX, w.DirY), w.Speed, w.Decay));
			extForces.Clear();
			foreach (ForceWire w in block.ExtForces) extForces.Add(new ForceState(new Vector2(w.DirX, w.DirY), w.Speed, w.Decay));

			regime = new MovementRegime
			{
				CanMove = block.CanMove, CanRotate = block.CanRotate, TickSpeed = block.TickSpeed,
				Ghost = context.Ghost, Invulnerable = context.Invulnerable
			};
			pendingScale = block.PendingTimeScale;
			// Every step other than the one right after the block uses ExtTimeScale when it
			// differs from 1. Otherwise it keeps the pending scale.
			heldScale = block.ExtTimeScale != 1f ? block.ExtTimeScale : block.PendingTimeScale;
			// Without a known clock, the fighting rule applies, so every step is scaled.
			clock = context.Clock.Known ? context.Clock : MatchClock.Fighting(block.Tick);
			// The interpolation start is reset, so the next draw does not blend from the
			// pre-correction pose.
			previousPosition = body.Position;
		}

		bool Replay(uint ack, MovementScene scene)
		{
			// Nothing predicted beyond the acked input (after a lag spike or a delivery gap at the tip) is
			// a legitimate empty replay, not a refusal; only missing pose frames
			// inside the window are.
			if (lastSeq <= ack) return true;
			// The replay needs every input from ack+1 to lastSeq in the ring. For example, ack 10
			// and lastSeq 74 spans 64 steps, which exceeds the 63 the ring can still hold.
			if (lastSeq - ack >= HistorySize) return false;
			// This loop only checks the slots; nothing is simulated until all of them are present.
			// A refusal therefore leaves the state exactly as adopted.
			for (uint seq = ack + 1; seq <= lastSeq; seq++)
				if (history[seq % HistorySize].Seq != seq) return false; // never recorded (or overwritten)

			for (uint seq = ack + 1; seq <= lastSeq; seq++)
			{
				Frame h = history[seq % HistorySize];
				// Each replayed step updates the interpolation start, so after the replay
				// DrawPosition blends the last step only.
				previousPosition = body.Position;
				Advance(seq, h.Input, scene);
				// Replayed poses overwrite the stored predictions, so the next block compares
				// against the corrected ones.
				h.HasPose = true; h.Position = body.Position; h.Rotation = body.Rotation;
			}
			return true;
		}

		/// <summary>One predicted step, shaped by the clock rule. Scaled steps carry the factor paired
		/// with their block (Tick-time's predicted last block).</summary>
		void Advance(uint seq, in MoveInput input, MovementScene scene)
		{
			long serverTick = (long)seq + tickOffset;
			switch (clock.RuleAt(serverTick))
			{
				case FighterTick.Scaled:
				{
					// Only the tick directly after the block's tick uses the block's own pending
					// scale. For example, with blockTick 104, server tick 105 uses pendingScale
					// and 106 onward use heldScale.
					float scale = serverTick == blockTick + 1 ? pendingScale : heldScale;
					MovementModel.Step(body, input, regime, scale, extForces, scene);
					return;
				}
				case FighterTick.Once: // Countdown (3-edge clamp) | Win|Draw (bounds clamp)
					// Non-scaled rules discard any hit pause before updating.
					body.HitPauseTicks = 0;
					MovementModel.Update(body, input, regime);
					MovementModel.Clamp(body, scene.Bounds);
					break;
				// This rule does not clamp to bounds.
				case FighterTick.OnceUnclamped: // Freeze: the edge snap cancels the step
					body.HitPauseTicks = 0;
					MovementModel.Update(body, input, regime);
					break;
				// No Update runs, so the input is ignored and only the bounds clamp applies.
				case FighterTick.PreTickOnly: // Hold steps: no spin, edge snap only
					MovementModel.Clamp(body, scene.Bounds);
					break;
			}
			// Every once-rule prediction step closes the server's tick-time batch after its update: the
			// per-tick window timers (ghost/invulnerable countdown) and the deferred actions —
			// regimes and clocks still apply to the action's own tick later.
			MovementModel.EndTick(body, regime, extForces, scene);
		}

		/// <summary>A 64-bit ring: slots are overwritten once the seq is 64 ahead, and a pose marks its
		/// step as predicted for the current life (a post-seed step that had no input yet can never be
		/// mistaken for a completed replayed step).</summary>
		sealed class Frame
		{
			public uint Seq;
			public MoveInput Input;
			public bool HasPose;
			public Vector2 Position;
			public float Rotation;
		}
	}

	/// <summary>Everything about the clock and the local regime the prediction needs for one block.
	/// Computed once per reconciliation by the host that reads the world snapshots.</summary>
	public struct BlockContext
	{
		public MatchClock Clock;
		public bool Ghost;
		public bool Invulnerable;

		/// <summary>Context for the fold handling this frame: the clock is the frame's own (every block
		/// pairs with its tick's state—timer—time scale); the window flags rebase what
		/// the new frame says the block's tick was (so the replay window timers again, and Tick-time's
		/// verbatim Tick reading is not folded twice). Not added for FULL — those start an own-state
		/// epoch.</summary>
		public static BlockContext From(WorldFrame frame, int ownFighterId)
		{
			BlockContext context = default(BlockContext);
			if (frame == null) return context;
			context.Clock = MatchClock.At(frame.Tick, frame.State, frame.Timer);
			// Ghost and invulnerable flags come only from Delta frames that contain our fighter.
			// Otherwise both stay false and only the clock is set.
			int row = frame.Kind == FrameKind.Delta ? frame.IndexOfEntity(ownFighterId) : -1;
			if (row < 0) return context;
			EntityRecord self = frame.Entities[row];
			context.Ghost = self.Ghost;
			context.Invulnerable = self.Invulnerable;
			return context;
		}
	}

	/// <summary>The parts of the server clock that affect movement.</summary>
	public struct MatchClock
	{
		public bool Known;
		public MatchState State;
		public int Timer;       // countdown ticks / draw timeout remaining
		public long Tick;       // the server tick that (State,Timer) refer to

		public static MatchClock At(long tick, MatchState state, int timer)
			=> new MatchClock { Known = true, Tick = tick, State = state, Timer = timer };
		public static MatchClock Fighting(long tick) => new MatchClock { Known = false, Tick = tick, State = MatchState.Fighting };

		/// <summary>The movement rule this tick runs under.</summary>
		public FighterTick RuleAt(long serverTick)
		{
			switch (State)
			{
				case MatchState.Countdown: return FighterTick.Once; // 3-edge rule: impossible mid-turn
				case MatchState.Freeze:    return FighterTick.OnceUnclamped;
				case MatchState.HoldSteps:
					// Counts ticks since the clock's own Tick. For example, Timer 5 at Tick 100
					// gives server tick 101 → 6 % 3 = 0 → Once, and 102 → 7 → PreTickOnly.
					return ((long)Timer + (serverTick - Tick)) % MatchClock.HoldStep == 0 ? FighterTick.Once : FighterTick.PreTickOnly;
				case MatchState.Win:
				case MatchState.Draw:      return FighterTick.Once; // bounds clamp, no spin
				default:                   return FighterTick.Scaled;
			}
		}

		const int HoldStep = 3; // steps proceed every third tick, bounds apply
	}

	/// <summary>
	/// The prediction's view of the level's solid set and the fighter bodies to keep out, each freshly
	/// rebuilt (never stale) before every block. Both are sorted by entity id — the authority's solid set
	/// is sorted today (level object ids are ascending) and shape order decides violation order at a
	/// corner (CyleMex.Model.SolidEscape) and move-away push order with several subjects, so the two
	/// sides must iterate shapes identically.
	/// </summary>
	public sealed class MovementScene
	{
		readonly SortedDictionary<int, SolidShape> byId = new SortedDictionary<int, SolidShape>();
		readonly List<SolidShape> list = new List<SolidShape>();
		readonly List<SolidShape> fighters = new List<SolidShape>();
		readonly HashSet<int> seenSolids = new HashSet<int>();
		readonly List<int> goneSolids = new List<int>();
		bool dirty;

		// Escape scratch: the same body's own shapes the end-of-tick escape resolves
		// (invisible — the render smoother and replay expectations see only the final position).
		internal readonly SolidEscape Escape = new SolidEscape();
		internal readonly List<HitShape> EscapeShapes = new List<HitShape>();

		public MovementScene(Rect bounds) { Bounds = bounds; }

		public Rect Bounds { get; }
		public IReadOnlyList<SolidShape> Solids
		{
			get
			{
				if (dirty)
				{
					// The sorted dictionary yields shapes in ascending id, so the list order
					// matches the authority's. It is rebuilt only after a change.
					list.Clear(); list.AddRange(byId.Values); dirty = false;
				}
				return list;
			}
		}
		public int SolidCount => byId.Count;
		public List<SolidShape> Fighters => fighters;

		/// <summary>Pick up solidity changes for every replica level object (an object that became
		/// solid mid-level — a door — must be tracked every frame; replica.LevelObjects holds only the
		/// spawn-time objects, which excludes weapon-spawned dynamic blockades and walls broken in play).</summary>
		public void RefreshSolids(World replica)
		{
			seenSolids.Clear();
			foreach (Actor actor in replica.ReplicaActors)
			{
				// Dead or non-solid objects are skipped; an entry added earlier for them is removed
				// after the loop.
				if (!actor.IsLevelObject || !actor.Def.Solid || actor.IsDead) continue;
				seenSolids.Add(actor.Id);
				var shape = new SolidShape
				{
					Id = actor.Id, Box = actor.HitBox, Collision = actor.Collision, Team = actor.Team,
					Invulnerable = actor.IsInvulnerable
				};
				// The scene is marked dirty only on a real difference, so unchanged frames skip
				// rebuilding the list. Floats are compared by bits, so a value that differs only
				// in sign or NaN payload still counts as a change.
				if (!byId.TryGetValue(actor.Id, out SolidShape existing) || !Same(existing, shape))
				{
					byId[actor.Id] = shape;
					dirty = true;
				}
			}
			goneSolids.Clear();
			foreach (int id in byId.Keys) if (!seenSolids.Contains(id)) goneSolids.Add(id);
			foreach (int id in goneSolids) byId.Remove(id);
			if (goneSolids.Count > 0) dirty = true;
		}

		/// <summary>Rebuild the fighter bodies from the <b>frame</b> (its records are at the block's tick;
		/// the replica's entity positions may already be carried forward past it, mostly under coast).
		/// Dead and replica-ghost fighters produce no body; the
		/// frame is authoritative for them too (the replica pose-updates and carries forward its own copies).</summary>
		public void PlaceFighters(World replica, int ownFighterId, WorldFrame frame)
		{
			fighters.Clear();
			// Only Delta frames carry positions at the block's tick. Any other frame leaves no
			// fighter bodies.
			if (frame == null || frame.Kind != FrameKind.Delta) return;
			foreach (Fighter fighter in replica.Fighters)
			{
				if (fighter.Id == ownFighterId || fighter.IsDead) continue;
				int row = frame.IndexOfEntity(fighter.Id);
				if (row < 0) continue;
				EntityRecord record = frame.Entities[row];
				if (!record.IsFighter || record.Ghost) continue;
				HitShape box = fighter.HitBox;
				// The position and rotation come from the frame record; only the shape's size and
				// kind come from the replica.
				box.Center = new Vector2(record.X, record.Y);
				box.Rotation = record.Rotation;
				fighters.Add(new SolidShape
				{
					Id = fighter.Id, Box = box, Collision = fighter.Collision,
					Team = (Team)record.Team, Invulnerable = record.Invulnerable
				});
			}
			// Sorted by id so push and violation order match the authority's iteration.
			fighters.Sort(delegate(SolidShape a, SolidShape b) { return a.Id.CompareTo(b.Id); });
		}

		/// <summary>Rebuild the fighter bodies from the replica at the render-settled poses (the pose
		/// lists carry the CLIENT's replica; ghosts produce no body).
		/// Retained for the unit tests; the host uses <see cref="PlaceFighters"/>.</summary>
		public void SetFighters(IEnumerable<Fighter> others, int ownFighterId)
		{
			fighters.Clear();
			foreach (Fighter fighter in others)
			{
				if (fighter.Id == ownFighterId || fighter.IsDead || fighter.IsGhost) continue;
				fighters.Add(new SolidShape
				{
					Id = fighter.Id, Box = fighter.HitBox, Collision = fighter.Collision,
					Team = fighter.Team, Invulnerable = fighter.IsInvulnerable
				});
			}
			fighters.Sort(delegate(SolidShape a, SolidShape b) { return a.Id.CompareTo(b.Id); });
		}

		/// <summary>
		/// Drops all solids and fighters. RefreshSolids must run again before the next block.
		/// </summary>
		public void Clear() { byId.Clear(); list.Clear(); fighters.Clear(); dirty = false; }

		static bool Same(in SolidShape a, in SolidShape b)
			=> a.Team == b.Team && a.Invulnerable == b.Invulnerable && ReferenceEquals(a.Collision, b.Collision)
				&& a.Box.Kind == b.Box.Kind && a.Box.Center == b.Box.Center
				&& Wire.SameBits(a.Box.Rotation, b.Box.Rotation) && Wire.SameBits(a.Box.HalfWidth, b.Box.HalfWidth)
				&& Wire.SameBits(a.Box.HalfLength, b.Box.HalfLength);
	}
}
