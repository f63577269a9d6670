using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Scripting;
using UnityEngine;

namespace CyleMex.Client
{
    /// <summary>The local simulation of one client's own fighter, ahead of the server.</summary>
    public sealed class OwnPredictor : IDisposable
    {
        public World World { get; }
        readonly ContentDatabase content;
        readonly MatchWire wire;
        readonly Rect aimBounds;

        /// <summary>The most recent inputs, each stored under its sequence number.</summary>
        readonly InputSample[] samples = new InputSample[HistorySize];
        /// <summary>
        /// Each slot records the sequence it holds, because slot seq % 128 is reused every 128
        /// inputs. A slot whose stored sequence differs from the one asked for belongs to another
        /// input.
        /// </summary>
        readonly uint[] sampleSeqs = new uint[HistorySize];
        readonly Dictionary<int, Vector2> previous = new Dictionary<int, Vector2>();
        readonly List<int> keep = new List<int>();
        readonly List<SimEvent> events;
        readonly List<(int, SimEventType, string)> played;
        readonly HashSet<int> seen;
        /// <summary>Events the predictor ticks produced, awaiting their turn to play.</summary>
        public readonly List<SimEvent> LiveEvents = new List<SimEvent>();
        public const int HistorySize = 128;
        /// <summary>
        /// Actors with ids at or above this are treated as minted in this world rather than
        /// received from the server. DropProxySpawns, NoteOwnActors and OtherActors all split on
        /// it.
        /// </summary>
        const int ProxyActorIdBase = 1 << 30;

        public IOwnPredictionTrace Trace;

        public Fighter Own { get; private set; }
        public RenderSmoother Smoother { get; }
        /// <summary>
        /// Ticking, replay and Lead all require a fighter, no pause and a healthy script host.
        /// </summary>
        public bool HasState => Own != null && Paused == null && !Faulted;
        /// <summary>Why the simulation is paused, when a mode script won't run locally.</summary>
        public string Paused { get; private set; }
        public bool Faulted => content.Lua.Health.Faulted;
        public uint LastSeq { get; private set; }
        public uint LastReconciledSeq { get; private set; }
        /// <summary>How far ahead of the server state the prediction currently is.</summary>
        public int Lead => HasState ? (int)Math.Max(0L, (long)LastSeq - (long)LastReconciledSeq) : 0;
        public long PredictedTick { get; private set; }
        /// <summary>Predicted events played to the player and confirmed as they arrived.</summary>
        public long ClaimedEvents { get; private set; }
        public long States { get; private set; }
        /// <summary>States at or behind what was already applied.</summary>
        public long StaleStates { get; private set; }
        /// <summary>States whose inputs were replayed.</summary>
        public long Replayed { get; private set; }
        /// <summary>States that pause the simulation, a script the client will not run.</summary>
        public long PausedStates { get; private set; }
        /// <summary>How far the last reconciliation moved the fighter.</summary>
        public float LastCorrection { get; private set; }
        public float MaxCorrection { get; private set; }

        // Smoother snaps, counted by what caused them.
        public long SnapsReplayLost { get; private set; }
        public long SnapsLifecycle { get; private set; }
        public long SnapsFar { get; private set; }
        public long Corrections { get; private set; }
        public long PositionsTaken { get; private set; }
        /// <summary>Correction taken against the server's own position, by how far it sat away.</summary>
        public readonly long[] PositionsKeptBySize = new long[4];
        /// <summary>The fighter's position exactly as the server CALCULATED it, per sequence.</summary>
        readonly Vector2[] reported = new Vector2[HistorySize];
        readonly uint[] reportedSeqs = new uint[HistorySize];
        /// <summary>The same correction where the server named no cause.</summary>
        public readonly long[] UnexplainedBySize = new long[5];
        /// <summary>Whether a replayed tick takes the position the server reported for it.</summary>
        public bool ReplaysTakeReportedPositions = true;
        /// <summary>
        /// The position is stored in the same ring layout as the samples. TakeReported and
        /// Reconcile only trust a slot whose stored sequence matches.
        /// </summary>
        public void Reported(uint seq, Vector2 at) { reported[seq % HistorySize] = at; reportedSeqs[seq % HistorySize] = seq; }

        readonly List<ProxyHit> proxyHits = new List<ProxyHit>();
        readonly List<Actor> scratch = new List<Actor>();
        readonly List<(int from, int to)> rekeys = new List<(int, int)>();
        readonly List<(int id, ActorDef def, Vector2 at)> ownBefore
            = new List<(int, ActorDef, Vector2)>();
        readonly HashSet<int> idsBefore = new HashSet<int>();
        readonly HashSet<int> othersSeen = new HashSet<int>();
        /// <summary>Whether the predicted world's own shots behave as they will.</summary>
        bool predictShots = true;
        /// <summary>Actors already drawn while shots were not predicted.</summary>
        readonly HashSet<int> everDrawn = new HashSet<int>();
        /// <summary>The own actors not drawn when the live tick began.</summary>
        readonly HashSet<int> undrawnBefore = new HashSet<int>();

        public OwnPredictor(ContentDatabase content, in MatchStart start, MatchWire wire,
                            IReadOnlyList<int> playerOrder)
        {
            this.content = content ?? throw new ArgumentNullException(nameof(content));
            this.wire = wire;
            events = new List<SimEvent>();
            played = new List<(int, SimEventType, string)>();
            seen = new HashSet<int>();
            Smoother = new RenderSmoother();
            var arena = start.Bounds;
            // Loose bounds for the aim vector: only a cursor gone astray should be clamped,
            // never one the player can reach, or a prediction and the server would diverge.
            aimBounds = Rect.MinMaxRect(arena.xMin - 1600f, arena.yMin - 1600f,
                                        arena.xMax + 1600f, arena.yMax + 1600f);

            World = new World(content, new WorldConfig
            {
                Bounds = arena,
                BaseSizeMultiplier = start.BaseSizeMultiplier
            }, 1, WorldMode.Predict);
            // This world predicts the fighter it serves, so the contact its shots would make is
            // the fighter it stands for being hit: allowed, where the server's would not be.
            World.ContactPolicy = new OwnContactPolicy();
            World.PredictDeaths = false;
            if (playerOrder != null) World.PlayerOrder.AddRange(playerOrder);
            var custom = start.MatchType == (sbyte)MatchType.Custom
                ? content.GetMode(start.CustomMode)
                : null;
            World.ApplyMode(new MatchRules { Type = (MatchType)start.MatchType, Custom = custom,
                                             RespawnTicks = start.RespawnTicks, Mode = start.Mode });
            content.ApplyModeTuning(in start.Mode, custom);

            // The arena's level objects by id, so a proxy of one is spawned with its arguments.
            arenaObjects = ArenaObjects.ById(content.Arenas.Get(start.ArenaId), content, start.LevelObjects);

            // The Lua host is bound to this world here and unbound in Dispose.
            content.Lua.BindWorld(World);
        }

        readonly Dictionary<int, ArenaObjectJson> arenaObjects;

        public float FacingToward(Vector2 aim)
        {
            // A non-finite aim, or one on the fighter itself, keeps the facing as it was.
            if (!HasState || !SimLimits.IsFinite(aim.x) || !SimLimits.IsFinite(aim.y)
                || aim == Own.Position) return Own?.Rotation ?? 0f;
            return SimMath.Angle(aim - Own.Position);
        }

        /// <summary>Apply a sample, then simulate its tick so the fighter is here ahead of time.</summary>
        public void Step(uint seq, in InputSample sample, World replica, WorldFrame newest = null)
        {
            // The wire round trip happens before storing, so a later replay re-applies exactly the
            // values the server read, not the raw ones.
            var counted = AsServerReads(sample);
            samples[seq % HistorySize] = counted;
            sampleSeqs[seq % HistorySize] = seq;
            LastSeq = seq;
            // The input is still recorded while there is no state, so a replay after the next
            // reconciliation can use it.
            if (!HasState) return;

            // The proxies are brought up to the newest replica state before the tick, so
            // anyone the replica has seen by now takes part in it.
            SyncProxies(replica, newest);
            // Proxies are synced before the tick so that the tick can hit them.
            Tick(seq, counted, live: true);
            PredictedTick++;
        }

        /// <summary>
        /// What the server will make of the same input.
        ///
        /// The sample is written to the wire format and read back, so the prediction uses
        /// the same rounded values the server reads.
        /// </summary>
        InputSample AsServerReads(in InputSample sample)
        {
            var writer = new BitWriter(32);
            var echoed = sample;
            echoed.Write(writer, wire, withAim: true, withFacing: true);
            var read = default(InputSample);
            read.Read(new BitReader(writer.ToArray(), 0, -1), wire, withAim: true);
            return read;
        }

        /// <param name="live">The playing-out tick, not a repaired one.</param>
        void Tick(uint seq, in InputSample sample, bool live)
        {
            var own = Own;
            if (live) RememberPoses();
            // Own actors that are not drawn, recorded before the tick, so events they cause
            // are not played.
            if (live && !predictShots)
            {
                undrawnBefore.Clear();
                foreach (var a in own.OwnedActors)
                    if (!Draws(a)) undrawnBefore.Add(a.Id);
                foreach (var a in own.PendingActors)
                    if (!Draws(a)) undrawnBefore.Add(a.Id);
            }

            // Stamped as the server's ordinal, not the tick under way: InputOrdinal drives
            // movement patterns, so a repair that skipped ticks would otherwise desynchronise
            // every actor already in the air.
            if (seq != 0 && seq != own.InputSeq) { own.InputSeq = seq; own.InputOrdinal++; }
            if (!own.IsControlled)
                own.RawInput = InputFrame.FromWire(sample.MoveX, sample.MoveY, sample.Action,
                    0b00001011,
                    new Vector2(sample.AimX, sample.AimY), sample.Facing, own, aimBounds);

            // Immunities are rebuilt for the tick about to run, which is World.Tick + 1 at this
            // point.
            ApplyProxyHits(World.Tick + 1);
            World.TickOwn(own);
            // A replayed tick takes the position the server reported for it.
            if (!live && ReplaysTakeReportedPositions) TakeReported(seq, own);

            RecordProxyHits();
            DropProxySpawns(own);
            HideHits(own);
            Trace?.Ticked(this, seq, live);

            // Events are drained on replayed ticks too, so a repaired tick's events never leak
            // into the next live tick.
            events.Clear();
            World.Events.Drain(events);
            if (!live) return;
            foreach (var e in events)
            {
                // With shots not predicted, events of own actors that are not drawn are not played.
                if (!predictShots && e.ContextId != 0)
                {
                    if (undrawnBefore.Contains(e.ContextId)) continue;
                    var owner = World.Find(e.ContextId) as Actor;
                    if (owner != null && owner.Owner == own && !Draws(owner)) continue;
                }
                LiveEvents.Add(e);
                // The played list is what ClaimPredicted later searches, so only events actually
                // shown can be claimed.
                played.Add((e.Tick, e.Type, e.Id));
            }
            // Predictions that never came true fall away, so the list cannot grow for ever.
            if (played.Count > 256) played.RemoveRange(0, played.Count - 256);
        }

        /// <summary>Moves the fighter onto the server's reported position for this tick, when it is close.</summary>
        void TakeReported(uint seq, Fighter own)
        {
            // The slot must hold this very sequence. A dead, ghosted or hit-paused fighter keeps
            // its simulated position.
            if (reportedSeqs[seq % HistorySize] != seq || own.IsDead || own.IsGhost || own.HitPausedThisTick) return;
            var at = reported[seq % HistorySize];
            // The reported position is only taken within 4 units, because 16 is the squared
            // distance. A larger gap is left to the normal correction.
            if ((at - own.Position).sqrMagnitude > 16f) return;
            own.Position = at;
            // The hit box follows the position, so contacts later in the replay use the moved
            // fighter.
            own.UpdateHitBox();
        }

        /// <summary>Gives each proxy fighter the immunities its recorded hits still hold.</summary>
        void ApplyProxyHits(int tick)
        {
            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (int i = proxyHits.Count - 1; i >= 0; i--)
            {
                var hit = proxyHits[i];
                // A timed hit expires once Tick + Ticks reaches the tick. For example, a hit at
                // tick 10 lasting 5 is dropped at tick 15. A persistent hit lasts until its source
                // dies or the proxy leaves.
                if (hit.Source == null || hit.Source.IsDead || World.Find(hit.ProxyId) == null
                    || !hit.Persistent && hit.Tick + hit.Ticks <= tick)
                    proxyHits.RemoveAt(i);
            }
            foreach (var fighter in World.Fighters)
            {
                if (fighter.Role != EntityRole.Ghost) continue;
                // Immunities from this world's non-proxy sources are cleared and rebuilt from the
                // record, so they survive the proxy state being overwritten by the sync.
                fighter.Immunities.RemoveAll(i => i.Source != null && i.Source.Role != EntityRole.Ghost);
                foreach (var hit in proxyHits)
                    if (hit.ProxyId == fighter.Id && hit.Tick < tick)
                        fighter.Immunities.Add(new Immunity
                        {
                            Source = hit.Source,
                            TicksLeft = hit.Persistent ? hit.Ticks : hit.Ticks - (tick - hit.Tick) + 1
                        });
            }
        }

        /// <summary>Records the hits on proxy fighters by this world's own entities.</summary>
        void RecordProxyHits()
        {
            int tick = World.Tick;
            foreach (var fighter in World.Fighters)
            {
                if (fighter.Role != EntityRole.Ghost) continue;
                foreach (var immunity in fighter.Immunities)
                {
                    if (immunity.Source == null || immunity.Source.Role == EntityRole.Ghost) continue;
                    bool known = false;
                    foreach (var hit in proxyHits)
                        if (hit.ProxyId == fighter.Id && hit.Source == immunity.Source && hit.Tick <= tick)
                        { known = true; break; }
                    if (!known)
                        proxyHits.Add(new ProxyHit { ProxyId = fighter.Id, Source = immunity.Source,
                                                     Tick = tick, Ticks = immunity.TicksLeft });
                }
            }
        }

        /// <summary>Projectiles hidden because they overlap an enemy fighter, until the server decides.</summary>
        public long TentativeHits { get; private set; }

        void HideHits(Fighter own)
        {
            foreach (var target in World.Fighters)
            {
                // Only projectiles belonging to the own fighter or to proxies are considered here.
                if (target != own && target.Role != EntityRole.Ghost) continue;
                foreach (var actor in target.OwnedActors)
                {
                    if (actor.IsDead || actor.TentativeDead || actor.Role != EntityRole.Player) continue;
                    if (actor.Def.Movement != MovementMode.Projectile) continue;
                    foreach (var fighter in World.Fighters)
                    {
                        if (fighter.Role != EntityRole.Ghost || fighter.IsGhost || fighter.IsDead
                            || fighter.Def.NonCombatant || World.Friendly(fighter, actor)) continue;
                        if (!CollisionProfile.CanCollide(actor.Collision, fighter.Collision, false)) continue;
                        if (!Collision.Overlaps(ref actor.HitBox, ref fighter.HitBox)) continue;
                        // The projectile is only marked, not killed, so the server's outcome still
                        // decides. The OwnActors and OtherActors lists skip it meanwhile.
                        actor.TentativeDead = true;
                        TentativeHits++;
                        // One overlapping target is enough to hide the projectile.
                        break;
                    }
                }
            }
        }

        /// <summary>Mark a predicted event as played, so the local one is not played twice.</summary>
        public bool ClaimPredicted(in SimEvent e)
        {
            for (int i = 0; i < played.Count; i++)
            {
                var p = played[i];
                // A prediction of the same kind, on the same actor, within two ticks: the
                // server's copy of the moment arrives with its own id and its own exact tick.
                if (p.Item2 != e.Type || p.Item3 != e.Id || Math.Abs(p.Item1 - e.Tick) > 2) continue;
                // The entry is removed, so one prediction absorbs at most one server event.
                played.RemoveAt(i);
                ClaimedEvents++;
                return true;
            }
            return false;
        }

        void RememberPoses()
        {
            // Poses are taken fresh each time, so entities that have gone leave no stale entry
            // behind.
            previous.Clear();
            previous[Own.Id] = Own.Position;
            foreach (var fighter in World.Fighters)
            {
                if (fighter != Own && fighter.Role != EntityRole.Ghost) continue;
                foreach (var actor in fighter.OwnedActors) previous[actor.Id] = actor.Position;
                foreach (var actor in fighter.PendingActors) previous[actor.Id] = actor.Position;
            }
        }

        /// <summary>Apply a server state and replay the inputs sent after its tick.</summary>
        public bool Reconcile(OwnStateMessage message, World replica, WorldFrame atTick = null)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            if (Faulted) return false;
            uint ack = message.AckInputSeq;

            // The same fighter arriving a second time, or one reporting where the player was some
            // while ago, would rewind a prediction that is composed of those very inputs.
            // Older than what was already applied is thrown out at the gate.
            bool samePrediction = Own != null && message.State.FighterId == Own.Id;
            if (samePrediction && ack <= LastReconciledSeq && Paused == null) { StaleStates++; return false; }

            States++;

            // A script whose rules the client does not have has no story on this side, so there is
            // nothing to replay and nothing to check against: the last frame stays.
            if (message.State.Unpredictable != null)
            {
                Paused = message.State.Unpredictable;
                PausedStates++;
                // The acknowledgement still advances while paused, so the stale gate above keeps
                // working once the pause ends.
                LastReconciledSeq = ack;
                return true;
            }

            Trace?.Reconciling(this, message);

            bool continuing = HasState && samePrediction;
            // This is captured before Restore overwrites the fighter, so the correction measures
            // the jump this state caused.
            var previousPosition = continuing ? Own.Position : default;

            // Where the server's reported motion put the fighter, against the position this
            // client reported for the same sequence.
            if (reportedSeqs[ack % HistorySize] == ack && ack != 0)
            {
                var moved = message.State.Fighter.Entity.Position - reported[ack % HistorySize];
                var mag = moved.magnitude;
                if (mag == 0) PositionsTaken++;
                else PositionsKeptBySize[mag < 1f ? 0 : mag < 4f ? 1 : mag < 16f ? 2 : 3]++;
            }
            // This must run before Restore replaces the actor lists, so predicted ids can be
            // paired with server ids afterwards.
            NoteOwnActors();
            SyncProxies(replica, atTick);
            Own = OwnStates.Restore(World, message.State);
            // Hits recorded after the server's tick are re-derived by the replay below.
            for (int i = proxyHits.Count - 1; i >= 0; i--)
                if (proxyHits[i].Tick > (long)message.Tick) proxyHits.RemoveAt(i);
            foreach (var o in message.State.Others) othersSeen.Add(o.Id);
            Paused = null;
            LastReconciledSeq = ack;
            // Server tick plus the inputs still ahead. For example, tick 100 with ack 40 and
            // LastSeq 43 gives 103.
            PredictedTick = message.Tick + Math.Max(0L, (long)LastSeq - (long)ack);

            bool replayed = Replay(ack);
            if (replayed) Replayed++;
            MatchOwnActors();
            // A fresh or different fighter has no previous position, so its correction counts as
            // 0.
            LastCorrection = continuing ? (Own.Position - previousPosition).magnitude : 0f;
            if (LastCorrection > .01f) Corrections++;
            if (LastCorrection > .01f && message.ExtCause == 0)
                UnexplainedBySize[LastCorrection < .1f ? 0 : LastCorrection < 1f ? 1
                                  : LastCorrection < 4f ? 2 : LastCorrection < 16f ? 3 : 4]++;
            if (LastCorrection > MaxCorrection) MaxCorrection = LastCorrection;

            // A snap is counted by its cause: a replay that could not be done, a lifecycle
            // change such as a respawn, or a correction too large for the smoother to spread.
            var cause = (ExtCause)message.ExtCause;
            if (continuing)
            {
                // The snap count is compared before and after Correct, because Correct decides
                // whether to snap.
                long snaps = Smoother.Snaps;
                bool lifecycle = (cause & ExtCause.Lifecycle) != 0;
                bool external = (cause & ExtCause.NoMuzzle) != 0;
                Smoother.Correct(Own.Position - previousPosition, external, lifecycle || !replayed, Lead);
                if (Smoother.Snaps > snaps)
                {
                    if (!replayed) SnapsReplayLost++;
                    else if (lifecycle) SnapsLifecycle++;
                    else SnapsFar++;
                }
            }
            else Smoother.Reset();
            Trace?.Reconciled(this, message);
            return true;
        }

        bool Replay(uint ack)
        {
            if (LastSeq <= ack)
            {
                // Nothing behind the snapshot to re-apply: the remembered poses stay, so a
                // scripted actor is not left where the discarded branch had carried it.
                RememberPoses();
                return true;
            }
            // Beyond 128 inputs the slots have been overwritten, so no replay is possible and the
            // caller counts a lost replay.
            if (LastSeq - ack >= HistorySize) return false;
            // A tick cannot be repaired from an input that was never sent: a drop in the
            // middle would re-apply the inputs either side of it and call the result correct.
            for (uint seq = ack + 1; seq <= LastSeq; seq++)
                if (sampleSeqs[seq % HistorySize] != seq) return false;

            for (uint seq = ack + 1; seq <= LastSeq; seq++)
            {
                // The remembered poses are the second-to-last tick's, so drawing interpolates
                // into the last one.
                if (seq == LastSeq) RememberPoses();
                Tick(seq, samples[seq % HistorySize], live: false);
            }
            return true;
        }

        /// <summary>
        /// Everyone else's entities, taken from the replica the UI already holds.
        ///
        /// Without them the client could not land its own shots on anything. When a droplet
        /// frame is given, proxy fighters and contact-predicting actors take its positions.
        /// </summary>
        void SyncProxies(World replica, WorldFrame frame)
        {
            if (replica == null) return;
            int ownId = Own?.Id ?? 0;
            seen.Clear();

            foreach (var entity in replica.AllEntities())
            {
                if (entity.Id == ownId) continue;
                if (entity.Owner != null && entity.Owner.Id == ownId) continue;
                int replicaId = entity.Id;
                var local = World.Find(replicaId);
                // An entity this world simulates as a player is never overwritten by its replica
                // copy.
                if (local != null && local.Role == EntityRole.Player) continue;

                if (entity is Fighter replicaFighter)
                {
                    var def = content.GetFighter(replicaFighter.Def.Id);
                    if (def == null) continue;
                    // A proxy whose kind or definition changed is rebuilt, not restored into.
                    if (local != null && (!(local is Fighter same) || same.Def != def))
                    {
                        RemoveProxy(local);
                        local = null;
                    }
                    var proxy = (local as Fighter) ?? World.AddReplicaFighter(
                        def, replicaFighter.Id, replicaFighter.PlayerId, replicaFighter.Name);
                    var state = FighterState.Capture(replicaFighter);
                    // Proxy fighters are restored without an owner.
                    state.Entity.Owner = null;
                    state.Restore(proxy);
                    // Transient effects are cleared after the restore, so effects predicted
                    // locally do not pile up across syncs. Proxy immunities come back through
                    // ApplyProxyHits.
                    proxy.Statuses.Clear();
                    proxy.Immunities.Clear();
                    proxy.Forces.Clear();
                    seen.Add(replicaFighter.Id);
                }
                else if (entity is Actor replicaActor)
                {
                    var def = content.GetActor(replicaActor.Def.Id);
                    if (def == null) continue;
                    if (local != null && (!(local is Actor same) || same.Def != def))
                    {
                        World.RemoveReplica(local.Id);
                        local = null;
                    }
                    var proxy = (local as Actor) ?? AddProxyActor(def, replicaActor);
                    var state = ActorState.Capture(replicaActor);
                    // The owner is mapped to this world's entity with the same id, so a null is
                    // stored when that fighter is not present here.
                    state.Entity.Owner = replicaActor.Owner != null
                        ? World.Find(replicaActor.Owner.Id) as Fighter : null;
                    state.Restore(proxy);
                    seen.Add(replicaActor.Id);
                }
            }

            // Ids are gathered first and removed afterwards, so the entity enumeration is not
            // changed while it runs.
            keep.Clear();
            foreach (var entity in World.AllEntities())
                if (entity.Role == EntityRole.Ghost && !seen.Contains(entity.Id)) keep.Add(entity.Id);
            foreach (int id in keep)
            {
                var e = World.Find(id);
                if (e != null) RemoveProxy(e);
            }

            // Only a droplet frame carries the late positions used below.
            if (frame == null || frame.Kind != FrameKind.Droplet) return;
            foreach (var fighter in World.Fighters)
            {
                if (fighter.Role != EntityRole.Ghost) continue;
                int at = frame.IndexOfEntity(fighter.Id);
                if (at < 0) continue;
                var record = frame.Entities[at];
                if (!record.IsFighter) continue;
                fighter.Position = new Vector2(record.X, record.Y);
                // Setting LastPosition equal to the position stops the move from reading as motion
                // within the tick.
                fighter.LastPosition = fighter.Position;
                fighter.Rotation = record.Rotation;
                fighter.IsGhost = record.Ghost;
                fighter.Invulnerable = record.Invulnerable;
                fighter.UpdateHitBox();
            }
            foreach (var proxyActor in World.ReplicaActors)
            {
                if (proxyActor.Role != EntityRole.Ghost || proxyActor.IsLevelObject) continue;
                if (!proxyActor.Def.PredictContact) continue;
                int at = frame.IndexOfEntity(proxyActor.Id);
                // A contact-predicting actor missing from the frame is flagged stale instead of
                // moved.
                proxyActor.StaleProxy = at < 0 || !frame.Entities[at].IsActor;
                if (proxyActor.StaleProxy) continue;
                var late = frame.Entities[at];
                proxyActor.Position = new Vector2(late.X, late.Y);
                proxyActor.LastPosition = proxyActor.Position;
                proxyActor.SetRotation(late.Rotation);
                proxyActor.UpdateHitBox();
            }
        }

        /// <summary>
        /// Another fighter's actor, brought into the predicted world.
        ///
        /// A level object is spawned with the arguments of the arena's own entry for it.
        /// </summary>
        Actor AddProxyActor(ActorDef def, Actor replica)
        {
            var proxy = World.AddReplicaActor(def, replica.Id, replica.IsLevelObject);
            // Spawn arguments are used only when the arena entry names the same definition as the
            // replica.
            if (replica.IsLevelObject && arenaObjects.TryGetValue(replica.Id, out var placed) &&
                placed.actor == def.Id)
                def.Behaviour?.OnSpawn(proxy, placed.args == null ? null : content.Lua.ToLua((JToken)placed.args));
            return proxy;
        }

        /// <summary>
        /// Drops the actors a proxy fighter spawned in this world; the server's copies of them
        /// arrive through the replica.
        /// </summary>
        void DropProxySpawns(Fighter own)
        {
            foreach (var fighter in World.Fighters)
            {
                if (fighter == own || fighter.Role != EntityRole.Ghost) continue;
                scratch.Clear();
                foreach (var actor in fighter.OwnedActors)
                    if (actor.Id >= ProxyActorIdBase) scratch.Add(actor);
                foreach (var actor in fighter.PendingActors)
                    if (actor.Id >= ProxyActorIdBase) scratch.Add(actor);
                foreach (var actor in scratch) World.DropActor(actor);
            }
        }

        void RemoveProxy(Entity e)
        {
            // A fighter brings its own actors: they go with it.
            if (e is Fighter fighter)
            {
                // The actors are copied out first, so dropping them does not run over the lists
                // being enumerated.
                scratch.Clear();
                scratch.AddRange(fighter.OwnedActors);
                scratch.AddRange(fighter.PendingActors);
                foreach (var actor in scratch) World.DropActor(actor);
            }
            World.RemoveReplica(e.Id);
        }

        /// <summary>How many own actors were re-keyed to the number the server gave them.</summary>
        public long Rekeyed { get; private set; }

        void NoteOwnActors()
        {
            ownBefore.Clear();
            idsBefore.Clear();
            if (Own == null) return;
            foreach (var actor in Own.OwnedActors.Concat<Actor>(Own.PendingActors))
            {
                idsBefore.Add(actor.Id);
                // Only live actors minted in this world are candidates for re-keying.
                if (!actor.IsDead && actor.Id >= ProxyActorIdBase)
                    ownBefore.Add((actor.Id, actor.Def, actor.Position));
            }
        }

        /// <summary>
        /// Actors this client made that the server minted a different number for.
        ///
        /// Each new actor in the restored state is paired with the nearest predicted one of the
        /// same definition that is gone, and the re-key is recorded.
        /// </summary>
        void MatchOwnActors()
        {
            if (ownBefore.Count == 0) return;
            foreach (var actor in Own.OwnedActors.Concat<Actor>(Own.PendingActors))
            {
                if (actor.IsDead || idsBefore.Contains(actor.Id)) continue;
                // FingerprintMatch is a squared distance, so pairing reaches up to 32 units, the
                // same as SameActorDistance.
                int found = -1; float best = FingerprintMatch;
                for (int i = 0; i < ownBefore.Count; i++)
                {
                    var p = ownBefore[i];
                    // The predicted actor must share the definition and be gone from the world, or
                    // it is still its own entity.
                    if (p.def != actor.Def || World.Find(p.id) != null) continue;
                    float d = (p.at - actor.Position).sqrMagnitude;
                    if (d > best) continue;
                    best = d; found = i;
                }
                if (found < 0) continue;
                rekeys.Add((ownBefore[found].id, actor.Id));
                // Removing the entry lets a predicted actor pair with at most one server actor.
                ownBefore.RemoveAt(found);
                Rekeyed++;
            }
        }

        /// <summary>The re-keys the last reconciliation made, handed to the replica's books.</summary>
        public List<(int from, int to)> TakeRekeys()
        {
            // A copy is returned so that clearing the pending list does not empty what the caller
            // holds.
            var done = new List<(int from, int to)>(rekeys);
            rekeys.Clear();
            return done;
        }

        /// <summary>True if a server state named this other entity among its actors.</summary>
        public bool SawOther(int id) => othersSeen.Contains(id);

        public IEnumerable<Actor> OwnActors
        {
            get
            {
                if (Own == null) yield break;
                foreach (var actor in Own.OwnedActors)
                    if (!actor.IsDead && !actor.TentativeDead)
                    {
                        // everDrawn is filled only while this sequence is enumerated. An actor
                        // never iterated here is never recorded.
                        if (!predictShots && Draws(actor)) everDrawn.Add(actor.Id);
                        yield return actor;
                    }
                foreach (var actor in Own.PendingActors)
                    if (!actor.IsDead && !actor.TentativeDead)
                    {
                        if (!predictShots && Draws(actor)) everDrawn.Add(actor.Id);
                        yield return actor;
                    }
            }
        }

        /// <summary>Other fighters' actors that came out of the proxy sync.</summary>
        public IEnumerable<Actor> OtherActors
        {
            get
            {
                if (Own == null) yield break;
                foreach (var fighter in World.Fighters)
                {
                    if (fighter == Own || fighter.Role != EntityRole.Ghost) continue;
                    foreach (var actor in fighter.OwnedActors)
                        if (!actor.IsDead && !actor.TentativeDead && actor.Id < ProxyActorIdBase)
                            yield return actor;
                    foreach (var actor in fighter.PendingActors)
                        if (!actor.IsDead && !actor.TentativeDead && actor.Id < ProxyActorIdBase)
                            yield return actor;
                }
            }
        }
        /// <summary>
        /// Whether the prediction's own shots are predicted and hit in the predicted world.
        ///
        /// Off, the client draws only its own actors near the fighter that are not shots,
        /// and leaves the rest to the server's copies.
        /// </summary>
        public bool PredictShots
        {
            get => predictShots;
            set
            {
                predictShots = value;
                // The contact policy is kept in step, so own shots only hit in the predicted world
                // while shots are predicted.
                if (World.ContactPolicy is OwnContactPolicy policy) policy.OwnShotsHit = value;
            }
        }

        /// <summary>Whether an actor is in the air, and so able to hit or be hit.</summary>
        public static bool IsShot(Actor a) => a.Def.Movement == MovementMode.Projectile && a.Moving && a.Speed > 0;

        /// <summary>
        /// Whether an actor belongs on this client's screen.
        ///
        /// With shots predicted, every actor is drawn. Otherwise a shot is not drawn, and
        /// anything else only within a radius of the fighter.
        /// </summary>
        public bool Draws(Actor a)
        {
            if (!predictShots && Own != null)
            {
                // The radius is compared squared, so anything within 200 units of the fighter is
                // drawn.
                if (!IsShot(a)) return (a.Position - Own.Position).sqrMagnitude <= DrawRadius * DrawRadius;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whether the server's copy of an actor must be left out of the rendered frame because
        /// the prediction is drawing it.
        /// </summary>
        public bool HidesServerCopy(int id)
        {
            // With shots predicted the prediction draws every actor, so every server copy is
            // hidden.
            if (predictShots) return true;
            var actor = World.Find(id) as Actor;
            // An actor not owned here, or no longer present, stays hidden only if it was drawn at
            // some point while shots were off.
            if (actor == null || actor.Owner != Own) return everDrawn.Contains(id);
            return Draws(actor);
        }

        /// <summary>Push the replayed body out to where the player actually feels it.</summary>
        public void AdvanceRender(float ticks) => Smoother.Advance(ticks);

        /// <summary>Where an entity should be drawn, given how far along the current tick is.</summary>
        public Vector2 DrawPosition(Entity e, float alpha)
        {
            // Alpha is clamped, so the unclamped lerp below never extrapolates.
            alpha = Mathf.Clamp01(alpha);
            var before = previous.TryGetValue(e.Id, out var stored) ? stored : e.Position;
            // A move that large cannot have been simulated: a fighter crosses it in a fraction
            // of a second at most.
            if ((e.Position - before).sqrMagnitude > TeleportDistance * TeleportDistance)
                before = e.Position;
            var pose = Vector2.LerpUnclamped(before, e.Position, alpha);
            if (e == Own) return pose + Smoother.Offset;
            if (Own != null && e.Owner == Own && Smoother.Offset != Vector2.zero)
            {
                var radius = (e.Position - Own.Position).magnitude;
                // The smoothing share fades with distance from the fighter. At 100 units or less
                // it is 1, at 150 it is 0.5, and at 200 or more it is 0.
                float keep = 1f - Mathf.Clamp01((radius - AttachedRadius) / AttachedRadius);
                return pose + Smoother.Offset * keep;
            }
            return pose;
        }

        bool disposed;

        public const float SameActorDistance = 32f;
        const float TeleportDistance = 150f;
        public const float AttachedRadius = 100f;
        const float DrawRadius = 200f;
        const float FingerprintMatch = 1024f;

        struct ProxyHit
        {
            public int ProxyId;
            public Entity Source;
            public int Tick;
            public int Ticks;
            /// <summary>A hit held for as long as its source lasts.</summary>
            public bool Persistent
            {
                get { var a = Source as Actor; return a != null && a.Def.PersistentImmunity; }
            }
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so the world is unbound only once.
            if (disposed) return;
            disposed = true;
            content.Lua.Unbind(World);
        }
    }
}
