using System.Collections.Generic;
using GameCommons.CustomContent;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Scripting;
using UnityEngine;

namespace CyleMex.Client
{
    /// <summary>
    /// Builds and updates the client's simulation mirror of the host's world ("the renderer reads
    /// simulation state, never messages"). Knows nothing about transports, screens, or scripts.
    ///
    /// Every entity in the mirror is a replica of the host's (same NetIds): full frames refresh
    /// everything and reconcile creations/removals, poses interpolate per tick between
    /// authoritative samples, and events are timestamped by absolute tick so a burst sent across
    /// several packets plays back with its original rhythm.
    /// </summary>
    public sealed class ReplicaApplier
    {
        public const int MaxLerpTicks = 6;               // ~167 ms span; longer means a dropped span
        public const float MaxLerpDistance = 150f;       // a teleport is a snap, not a glide

        private readonly World world;                    // the mirror
        private readonly Match match;
        private readonly ContentDatabase content;
        private readonly ContentIndex index;
        private readonly ReplicaEvents events;
        private readonly Dictionary<int, RosterEntry> roster = new Dictionary<int, RosterEntry>();
        private readonly List<int> gone = new List<int>();   // staging for RemoveMissing (reused)

        // The watched fighter's hud, fed from the full frames.
        public RemoteHud Hud { get; } = new RemoteHud();

        // The current mode's hud - kept apart from the watched definition's hud above so matching
        // ids cannot cross-contaminate.
        public RemoteHud ModeHud { get; } = new RemoteHud();

        // Ids the client keeps although a full frame lacks them (optimistic local entities).
        public System.Collections.Generic.HashSet<int> Keep;
        private readonly string modeKey;
        private readonly HudSchema modeSchema;

        // Ids of the entities placed by ApplyStatics; RemoveMissing leaves them in place.
        private readonly HashSet<int> statics = new HashSet<int>();

        public ReplicaApplier(World world, Match match, ContentDatabase content,
            ContentIndex index, IReadOnlyList<RosterEntry> roster, int eventWindow,
            HudSchema modeSchema = null)
        {
            this.world = world;
            this.match = match;
            this.content = content;
            this.index = index;
            this.modeSchema = modeSchema ?? HudSchema.Empty;
            this.modeKey = match.Rules.Custom != null ? RemoteHud.ModeKey(match.Rules.Custom.Id) : null;
            this.events = new ReplicaEvents(index, eventWindow);
            foreach (var entry in roster ?? new RosterEntry[0])
                this.roster[entry.PlayerId] = entry;
            AddRosterPlayers();
        }

        public int OwnFighterId { get; private set; }
        public int AimOriginId { get; private set; }
        public uint AckInputSeq { get; private set; }
        public int WatchedId { get; private set; }
        public int Tick { get; private set; } = -1;
        public int AppliedFullTick { get; private set; } = -1;
        public int InvalidFrames { get; private set; }   // diagnostics only
        public long DeliveredEvents => events.Delivered;

        /// <summary>
        /// Drives the mirror to tick <paramref name="p"/>: full frames set authoritative state
        /// (header, roster, lifecycle, own privates), pose samples interpolate
        /// geometry/facing/frame between ticks, and the tick's events stream in through the
        /// ReplicaEvents window.
        /// </summary>
        public void ApplyTick(int p, FrameBuffer buffer, List<SimEvent> into)
        {
            WorldFrame full = buffer.LatestFullAtOrBefore(p);
            // A full frame is applied only once per distinct tick. Later calls that resolve to the
            // same frame skip straight to poses and events.
            if (full != null && (int)full.Tick != AppliedFullTick)
                ApplyFull(full);
            ApplyPoses(p, buffer);
            events.Deliver(p, buffer, OwnFighterId, into);
            // Record the tick only after the full frame and poses are applied, so the mirror's
            // world tick always matches the tick whose state it now holds.
            this.world.SetTick(p);
            Tick = p;
        }

        void ApplyFull(WorldFrame frame)
        {
            // This is set before the consistency check, so a rejected frame is counted once and is
            // not retried on every later tick.
            AppliedFullTick = (int)frame.Tick;
            if (!Consistent(frame))
            {
                InvalidFrames++;   // wrong-version frame; the tick just reuses the prior header
                return;
            }
            // An entity that reappears in a full frame stops being a static. From then on
            // RemoveMissing may drop it when a later frame omits it.
            foreach (EntityRecord r in frame.Entities)
                statics.Remove(r.Id);
            // Removal runs before creation, so an id dropped and then reused in this frame is
            // looked up fresh rather than kept as a stale replica.
            RemoveMissing(frame);
            foreach (EntityRecord r in frame.Entities)
                Apply(in r, OrCreate(in r));
            ApplyHeader(frame);
            ApplyOwn(frame);
            ApplyWatched(frame);
            if (frame.HasModeHud && modeKey != null)
                ModeHud.Set(modeKey, modeSchema, frame.ModeHud);
            // Players are linked last, after every fighter of the frame exists and stale ones are
            // gone.
            LinkPlayers();
        }

        // A full frame describing a different simulation than the mirror holds (different protocol
        // or content version) cannot be applied - applying it would create wrong definitions or
        // crash.
        bool Consistent(WorldFrame frame)
        {
            foreach (EntityRecord r in frame.Entities)
            {
                Entity existing = world.Find(r.Id);
                if (existing == null) continue;
                // A fighter record that maps onto an actor replica, or the reverse, or a
                // definition id that differs, marks the whole frame as unusable.
                if (existing.IsFighter == r.IsActor || existing.Definition.Id != DefId(in r))
                    return false;   // same id, different kind: the id spaces disagree
            }
            return true;
        }

        string DefId(in EntityRecord r) => r.IsActor
            ? index.Actors.IdAt(r.Def) : index.Classes.IdAt(r.Def);

        void RemoveMissing(WorldFrame frame)
        {
            // The ids are staged first because removing replicas while iterating AllEntities would
            // change the collection being walked.
            gone.Clear();
            foreach (Entity e in world.AllEntities())
            {
                if (frame.IndexOfEntity(e.Id) >= 0) continue;            // in the frame
                if (Keep != null && Keep.Contains(e.Id)) continue;       // optimistic local only
                if (statics.Contains(e.Id)) continue;                    // removed only by statics
                gone.Add(e.Id);
            }
            foreach (int id in gone)
                world.RemoveReplica(id);
        }

        public int StaticCount => statics.Count;

        public bool IsStatic(int id) => statics.Contains(id);

        /// <summary>
        /// Folds a StaticsModule into the mirror. Spawn order is the walk order the host spawned
        /// in, so NetId allocation and late draw order stay aligned. False on an inconsistent
        /// definition id.
        /// </summary>
        public bool ApplyStatics(MatchStatics message)
        {
            // This first pass only validates, so a rejected message leaves the mirror untouched
            // rather than half-applied.
            foreach (StaticRecord s in message.Records)
            {
                Entity existing = world.Find(s.Record.Id);
                // Statics may only be actors. Any fighter with the same id fails the message.
                if (existing != null && (existing.IsFighter || existing.Definition.Id != DefId(in s.Record)))
                    return false;
            }
            foreach (StaticRecord s in message.Records)
            {
                Entity e = OrCreate(in s.Record);
                Apply(in s.Record, e);
                // Placement comes from the static record itself, overriding the entity record.
                e.Position = new Vector2(s.X, s.Y);
                // The Last* values equal the new placement, so nothing interpolates from an
                // earlier spot into a static.
                e.LastPosition = e.Position;
                e.Rotation = s.Rotation;
                e.LastRotation = s.Rotation;
                e.ApplyReplicaSize(s.FinalSize);
                e.BaseSize = new Vector2(s.BaseW, s.BaseL);
                e.HitBoxResize = s.HitBoxResize;
                e.UpdateHitBox();
                statics.Add(e.Id);
            }
            return true;
        }

        // Returns the existing replica for the id, or creates one of the record's kind
        // (Apply refreshes the rest).
        Entity OrCreate(in EntityRecord r)
        {
            Entity existing = world.Find(r.Id);
            if (existing != null) return existing;
            if (r.IsActor)
                return world.AddReplicaActor(content.GetActor(DefId(in r)), r.Id, r.LevelObject);
            var def = content.GetFighter(DefId(in r));
            return world.AddReplicaFighter(def, r.Id, r.PlayerId,
                NameOf(r.PlayerId, def));
        }

        // Player numbers are not stable across matches, so NameOf reads the roster of the
        // sender's own match, never a table kept across them, or an old and a new player sharing
        // one number would render each other. Local 0 is the class name.
        string NameOf(int playerId, FighterDef def)
        {
            // For player 0 this falls back from the display name to the definition id, then to an
            // empty string when the definition is null.
            if (playerId == 0) return def?.DisplayName ?? def?.Id ?? "";
            return roster.TryGetValue(playerId, out RosterEntry entry) && !string.IsNullOrEmpty(entry.Name)
                ? entry.Name : "Player " + playerId;
        }

        void Apply(in EntityRecord r, Entity e)
        {
            e.Position = new Vector2(r.X, r.Y);
            e.Rotation = r.Rotation;
            e.Team = (Team)r.Team;
            e.FrameCol = r.FrameCol;
            e.FrameRow = r.FrameRow;
            e.ApplyReplicaSize(r.FinalSize);
            e.Visible = r.Visible;
            // Tick-scoped flags reset on every full frame. Only ApplyWatched, which runs
            // afterwards, re-adds a movement lock.
            e.TickHidden = false;
            e.Invulnerable = r.Invulnerable;
            e.TickInvulnerable = false;
            e.TickLocks = LockFlags.None;
            ApplyLook(in r, e);
            ApplyOverlays(in r, e);
            ApplyShape(in r, e);
            if (e is Fighter f) ApplyFighter(in r, f);
            e.UpdateHitBox();
        }

        // A field missing from the frame falls back to its neutral value.
        static void ApplyLook(in EntityRecord r, Entity e)
        {
            LookMask mask = r.Look;
            e.SpriteSpin = (mask & LookMask.Spin) != 0 ? r.Spin : 0f;
            e.VisualScale = (mask & LookMask.VisualScale) != 0 ? r.VisualScale : 1f;
            e.VisualAlpha = (mask & LookMask.VisualAlpha) != 0 ? r.VisualAlpha : 1f;
            e.TintRed = (mask & LookMask.TintRed) != 0 ? r.TintRed : 0f;
            e.Tint = (mask & LookMask.Tint) != 0
                ? new Color(r.TintR, r.TintG, r.TintB, r.TintA) : Color.white;
            bool labeling = (mask & LookMask.Label) != 0;
            e.TickLabel = labeling ? r.Label : null;
            // Label channels arrive as 0-255 bytes and are scaled to 0-1, so 255 becomes 1.0.
            e.TickLabelColor = labeling ? new Color(r.LabelR / 255f, r.LabelG / 255f, r.LabelB / 255f) : Color.white;
        }

        // Replaces the set.
        void ApplyOverlays(in EntityRecord r, Entity e)
        {
            // Every overlay lasts one tick. The next full frame rebuilds the set, and ids unknown
            // to content are skipped.
            e.Statuses.Clear();
            if (r.Overlays == null) return;
            foreach (int index in r.Overlays)
            {
                StatusDef def = content.GetStatus(this.index.Statuses.IdAt(index));
                if (def != null)
                    e.Statuses.Add(new StatusInstance { Def = def, Target = e, TicksLeft = 1 });
            }
        }

        static void ApplyShape(in EntityRecord r, Entity e)
        {
            EntityDef def = e.Definition;
            e.BaseSize = r.HasShape ? new Vector2(r.BaseW, r.BaseL) : def.BaseSize;
            e.Shape = r.HasShape ? (r.ShapeCircle ? ShapeKind.Circle : ShapeKind.Rectangle) : def.Shape;
            // Without a shape block, BaseSize and Shape come from the definition and the resize
            // factor is neutral.
            e.HitBoxResize = r.HasShape ? r.HitBoxResize : 1f;
        }

        void ApplyFighter(in EntityRecord r, Fighter f)
        {
            f.Health = r.Health;
            // The MaxHealth the host sends overrides the definition's. Without it, the value
            // reverts to the definition's.
            f.MaxHealth = r.HasMaxHealth ? r.MaxHealth : f.Def.MaxHealth;
            f.IsGhost = r.Ghost;
            f.ShowName = r.ShowName;
            f.ShowLives = r.ShowLives;
            f.Lives = r.Lives;
            f.Name = NameOf(f.PlayerId, f.Def);
            f.TickViewFlags.Clear();
            if ((r.Cursor & CursorMode.Line) != 0) f.TickViewFlags.Add("cursor_line");
            if ((r.Cursor & CursorMode.Show) != 0) f.TickViewFlags.Add("show_cursor");
            // Without a cursor mode the previous cursor position stays.
            if (r.Cursor != CursorMode.None) f.Cursor = new Vector2(r.CursorX, r.CursorY);
        }

        void ApplyHeader(WorldFrame frame)
        {
            // The winner is ridden along with the state rather than re-derived.
            this.match.ApplyReplica(frame.State, frame.Timer,
                frame.HasWinner ? (Team)frame.WinTeam : this.match.WinTeam);
            // Both score tables are rebuilt from scratch, so a team missing from the frame loses
            // its score. Sixtieths are stored only when they are positive.
            this.match.Scores.Clear();
            this.match.ScoreSixtieths.Clear();
            foreach (TeamScore ts in frame.Scores)
            {
                this.match.Scores[(Team)ts.Team] = ts.Score;
                if (ts.Sixtieths > 0) this.match.ScoreSixtieths[(Team)ts.Team] = ts.Sixtieths;
            }
            this.match.World.Ring = frame.HasRing
                ? new DeathRing { Active = true, Center = new Vector2(frame.RingX, frame.RingY), Radius = frame.RingRadius }
                : new DeathRing();
        }

        void ApplyOwn(WorldFrame frame)
        {
            OwnFighterId = frame.OwnFighterId;
            AimOriginId = frame.AimOriginId;
            AckInputSeq = frame.AckInputSeq;
            // The own fighter mirrors the host's targets.
            if (world.Find(OwnFighterId) is Fighter own)
            {
                own.ViewTargetId = frame.ViewTargetId;
                own.AimOriginId = frame.AimOriginId;
            }
        }

        void ApplyWatched(WorldFrame frame)
        {
            // WatchedId stays 0 when the frame has no watched block or its id is not a fighter in
            // the mirror.
            WatchedId = 0;
            // Always cleared - a held hud from the previous watched fighter must never render over
            // a new subject's report, or over an empty seat. Empty means blank, not stale.
            Hud.Clear();
            if (!frame.HasWatched || world.Find(frame.Watched.WatchedId) is not Fighter watched)
                return;
            WatchedBlock w = frame.Watched;
            WatchedId = watched.Id;
            watched.Energy = w.Energy;
            watched.Charge = w.Charge;
            watched.MaxEnergy = w.HasMaxEnergy ? w.MaxEnergy : watched.Def.MaxEnergy;
            watched.MaxCharge = w.HasMaxCharge ? w.MaxCharge : watched.Def.MaxCharge;
            watched.RespawnTimer = w.RespawnTimer;
            watched.Flash = w.Flash;
            watched.IsControlled = (w.Flags & PrivateFlags.Controlled) != 0;
            // A watched fighter that is not driven holds a movement lock.
            if ((w.Flags & PrivateFlags.Driven) == 0)
                watched.TickLocks |= LockFlags.Movement;
            AddViewFlags(watched, w.Flags);
            if (frame.HasHud)
                Hud.Set(watched.Def.Id, index.HudOf(index.Classes.IndexOf(watched.Def.Id)), frame.Hud);
        }

        static void AddViewFlags(Fighter f, PrivateFlags flags)
        {
            if ((flags & PrivateFlags.Blind) != 0) f.TickViewFlags.Add("blind");
            if ((flags & PrivateFlags.BlindCursor) != 0) f.TickViewFlags.Add("blind_cursor");
            if ((flags & PrivateFlags.Drunk) != 0) f.TickViewFlags.Add("drunk_camera");
            if ((flags & PrivateFlags.DumbCw) != 0) f.TickViewFlags.Add("dumb_spin_cw");
            if ((flags & PrivateFlags.DumbCcw) != 0) f.TickViewFlags.Add("dumb_spin_ccw");
            if ((flags & PrivateFlags.HoldCamera) != 0) f.TickViewFlags.Add("hold_camera");
        }

        void AddRosterPlayers()
        {
            foreach (RosterEntry e in roster.Values)
                match.Players.Add(new MatchPlayer
                {
                    PlayerId = e.PlayerId,
                    Name = e.Name,
                    ClassId = e.ClassId,
                    Team = RoomSlot.IsTeam(e.Slot) ? (Team)(int)RoomSlot.TeamOf(e.Slot) : Team.None,
                    IsBot = e.IsBot,
                });
        }

        void LinkPlayers()
        {
            // Clear first, so a player whose fighter left the mirror ends with no fighter rather
            // than a removed one.
            foreach (MatchPlayer p in match.Players)
                p.Fighter = null;
            foreach (Fighter f in world.Fighters)
            {
                MatchPlayer owner = match.FindPlayer(f.PlayerId);
                if (owner != null) owner.Fighter = f;
            }
        }

        // ---------------------------------------------------------------------
        // Poses
        // ---------------------------------------------------------------------

        void ApplyPoses(int p, FrameBuffer buffer)
        {
            foreach (Entity e in world.AllEntities())
            {
                // An exact sample for tick p wins. Otherwise the pose is interpolated, and if
                // neither works the full frame's placement stands.
                if (buffer.TryPose(p, e.Id, out PoseSample pose) || TryLerp(p, e.Id, buffer, out pose))
                    SetPose(e, in pose);
            }
        }

        // Between the latest pose at or below p and the next pose above it. A bridge longer than
        // MaxLerpTicks or a gap too large to be movement leaves the last pose in place.
        static bool TryLerp(int p, int id, FrameBuffer buffer, out PoseSample pose)
        {
            pose = default;
            // Search back at most MaxLerpTicks-1 ticks, so a is at least p-5. If no sample is
            // found, the final check still tries a = p-6 once.
            int a = p - 1;
            while (a > p - MaxLerpTicks && !buffer.TryPose(a, id, out _)) a--;
            if (!buffer.TryPose(a, id, out PoseSample x)) return false;
            int b = p + 1;
            while (b < a + MaxLerpTicks && !buffer.TryPose(b, id, out _)) b++;
            if (!buffer.TryPose(b, id, out PoseSample y)) return false;
            // The check compares squared lengths to avoid a square root. A jump over 150 units
            // counts as a teleport, and no glide is made.
            if ((new Vector2(y.X - x.X, y.Y - x.Y)).sqrMagnitude > MaxLerpDistance * MaxLerpDistance)
                return false;
            // b > p >= a+1, so the divisor is never zero. For a = p-1 and b = p+2, t = 1/3.
            float t = (float)(p - a) / (b - a);
            pose = new PoseSample
            {
                X = Mathf.Lerp(x.X, y.X, t),
                Y = Mathf.Lerp(x.Y, y.Y, t),
                Rotation = SimMath.WrapAngle(x.Rotation + SimMath.WrapAngle(y.Rotation - x.Rotation) * t),
                FrameCol = t < 0.5f ? x.FrameCol : y.FrameCol,
                FrameRow = t < 0.5f ? x.FrameRow : y.FrameRow,
            };
            return true;
        }

        static void SetPose(Entity e, in PoseSample pose)
        {
            e.Position = new Vector2(pose.X, pose.Y);
            e.Rotation = pose.Rotation;
            e.FrameCol = ClampFrame(pose.FrameCol, e.Definition.Sprite?.Columns ?? 1);
            e.FrameRow = ClampFrame(pose.FrameRow, e.Definition.Sprite?.Rows ?? 1);
            e.UpdateHitBox();
        }

        /// <summary>
        /// A definition with no sprite or an empty sheet clamps to frame 0.
        /// </summary>
        static int ClampFrame(int frame, int count) =>
            Mathf.Clamp(frame, 0, Mathf.Max(0, count - 1));
    }

    /// <summary>
    /// Delivers the host's event records at their original ticks (never each packet's bundle
    /// time), each exactly once: a record resent in later packets is dropped by its global
    /// (tick, seq) identity.
    ///
    /// Frames up to the window ahead of the replica are read as well, since a later frame can
    /// still carry records for ticks the replica has reached; a record is delivered only once
    /// the replica has reached its tick.
    /// </summary>
    public sealed class ReplicaEvents
    {
        public const int MaxLateTicks = 30;              // records this late are dead, not replayed

        private readonly ContentIndex index;
        private readonly int window;
        private readonly HashSet<long> delivered = new HashSet<long>();
        private readonly Queue<long> deliveredOrder = new Queue<long>();
        private readonly List<(int tick, EventRecord record)> due = new List<(int, EventRecord)>();

        public ReplicaEvents(ContentIndex index, int window)
        {
            this.index = index;
            this.window = window;
        }

        public long Delivered { get; private set; }

        public void Deliver(int p, FrameBuffer buffer, int ownFighterId, List<SimEvent> events)
        {
            due.Clear();
            // The scan runs from MaxLateTicks-1 ticks back up to window-1 ticks ahead. Later
            // frames may resend older records with a larger Age.
            for (int t = p - MaxLateTicks + 1; t < p + window; t++)
                Collect(buffer.At(t), p);
            // Records play in tick order, then by seq within a tick, so a burst split across
            // packets keeps its original order.
            due.Sort((a, b) => a.tick != b.tick ? a.tick.CompareTo(b.tick) : a.record.Seq.CompareTo(b.record.Seq));
            foreach ((int tick, EventRecord record) in due)
                events.Add(ToSim(in record, tick, ownFighterId));
            Delivered += due.Count;
            Forget(p);
        }

        void Collect(WorldFrame frame, int p)
        {
            if (frame == null) return;
            foreach (EventRecord r in frame.Events)
            {
                // Age is counted back from the carrying frame's tick. A record 3 ticks old in
                // frame 100 belongs to tick 97.
                int tick = (int)frame.Tick - r.Age;
                // A future record is skipped but not marked delivered, so it is picked up on a
                // later tick once the replica reaches it.
                if (tick > p || tick <= p - MaxLateTicks) continue;
                long key = Key(tick, r.Seq);
                if (!delivered.Add(key)) continue;
                deliveredOrder.Enqueue(key);
                due.Add((tick, r));
            }
        }

        void Forget(int p)
        {
            // Keys go in roughly in tick order, so popping stops at the first key still inside the
            // live range. Removing a key earlier would let a resent record play twice.
            while (deliveredOrder.Count > 0 && (int)(deliveredOrder.Peek() >> 32) <= p - MaxLateTicks - window)
                delivered.Remove(deliveredOrder.Dequeue());
        }

        /// <summary>
        /// The tick fills the high 32 bits and seq fills the low 32 bits, read as unsigned so a
        /// negative seq cannot sign-extend over the tick. Forget's &gt;&gt; 32 recovers the tick.
        /// </summary>
        static long Key(int tick, int seq) => ((long)tick << 32) | (uint)seq;

        /// <summary>Wire record -> the SimEvent the simulation's client poller would have drained.</summary>
        public SimEvent ToSim(in EventRecord e, int tick, int ownFighterId)
        {
            var ev = new SimEvent
            {
                Type = WireEvents.ToSim(e.Type),
                Position = new Vector2(e.X, e.Y),
                Team = (Team)e.Team,
                Tick = tick,
                ContextId = e.HasContext ? e.ContextId : 0,
                TargetId = e.OnOwn ? ownFighterId : 0,
            };
            switch (e.Type)
            {
                case WireEvent.GameSound:
                    ev.Id = index.Sounds.IdAt(e.Id); ev.A = e.Pitch; ev.B = e.Volume; break;
                case WireEvent.HealAt:
                    ev.A = e.Amount; ev.EntityId = e.SourceId; break;
                case WireEvent.ForcePush:
                    ev.Direction = SimMath.Direction(e.Dir); ev.A = e.Power; ev.B = e.Size; break;
                case WireEvent.Thrust:
                    ev.Direction = SimMath.Direction(e.Dir); ev.A = e.Speed; break;
                case WireEvent.WorldEffect:
                    ev.Id = index.Effects.IdAt(e.Id); ev.A = e.Rotation; ev.B = e.Scale; break;
                case WireEvent.SpriteEffect:
                    // A negative id means the effect carries no definition, and Id is left null.
                    ev.Id = e.Id >= 0 ? index.Effects.IdAt(e.Id) : null;
                    ev.A = e.Rotation; ev.B = e.Size; break;
                case WireEvent.MatchState:
                    ev.Id = ((MatchState)e.State).ToString(); break;
                case WireEvent.MeleeHit:
                    ev.Direction = SimMath.Direction(e.Dir);
                    ev.A = e.Amount; ev.B = e.Melee ? 1f : 0f;
                    // For MeleeHit, TargetId is overwritten with the source, replacing the
                    // own-fighter target set above.
                    ev.EntityId = e.SourceId; ev.TargetId = e.SourceId; break;
                case WireEvent.RangedHit:
                    ev.A = e.Amount; ev.EntityId = e.SourceId; break;
            }
            return ev;
        }
    }
}
