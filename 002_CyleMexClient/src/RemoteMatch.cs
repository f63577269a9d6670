/*
 * Keeps a client-side replica of a server-run match in step with the packets the server sends, and
 * optionally predicts the local player's fighter ahead of the server. TryCreate checks the match
 * start against local content before anything is built. Receive sorts incoming packets by type:
 * world snapshots go into the frame buffer and drive the playback clock, statics go to the replica
 * applier, and prediction blocks and own-state messages go to the two predictors. Update advances
 * the clock and applies each due tick to the world. SendInput then steps the predictors with each
 * input sample and writes their output over the local fighter and the actors it owns.
 */
using System;
using System.Collections.Generic;
using GameCommons.CustomContent;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Scripting;
using MonoVector2 = UnityEngine.Vector2;

namespace CyleMex.Client
{
    public sealed class RemoteMatch : IDisposable
    {
        /// <summary>
        /// Upper bound on ticks applied in one Update call; ticks older than the last 30 due are
        /// skipped rather than replayed.
        /// </summary>
        public const int MaxTicksPerUpdate = 30;
        /// <summary>
        /// TooManyInvalid becomes true once this many invalid packets fall inside the last
        /// InvalidWindowSeconds of match time.
        /// </summary>
        public const int InvalidLimit = 3;
        public const double InvalidWindowSeconds = 10;
        /// <summary>
        /// Decoded ticks above this value, or equal to zero, are treated as invalid, so each later
        /// cast of a tick to int stays in range.
        /// </summary>
        public const int MaxTick = 1073741823;
        /// <summary>
        /// Frame times longer than this are clamped by SaneFrameTime before they reach the clock.
        /// </summary>
        public const float MaxFrameSeconds = 60f;
        /// <summary>
        /// Time scales decoded from prediction blocks are capped at this value.
        /// </summary>
        public const float MaxPredictedTimeScale = 8f;

        /// <summary>
        /// Match time in seconds, summed from sanitized Update frame times. It timestamps invalid
        /// packets, frame arrivals for the clock, and the byte-rate window.
        /// </summary>
        double time;
        /// <summary>
        /// Tick of the newest full frame whose stats were applied, so older stats arriving late
        /// cannot overwrite newer ones.
        /// </summary>
        int statsTick;

        /// <summary>
        /// Collision scene used by the movement predictor. Fighters are placed in it before
        /// reconciling, and solids are refreshed after ticks are applied.
        /// </summary>
        readonly MovementScene scene;

        public MatchStart Start { get; }
        public ContentDatabase Content { get; }
        public MatchWire Wire { get; }

        /// <summary>
        /// Returns false with the first error message from Check and a null match, or true with a
        /// match built from the content index that Check produced.
        /// </summary>
        public static bool TryCreate(in MatchStart start, ContentDatabase content, Hash32 expectedContentKey, out RemoteMatch match, out string error)
        {
            match = null;
            error = Check(in start, content, expectedContentKey, out ContentIndex index);
            if (error != null) return false;
            match = new RemoteMatch(in start, content, index);
            return true;
        }

        /// <summary>
        /// Runs the checks in order and returns the first failing message, or null when all pass.
        /// The index is built only after the content key test, so index stays null on the first two
        /// failures.
        /// </summary>
        static string Check(in MatchStart start, ContentDatabase content, Hash32 expectedContentKey, out ContentIndex index)
        {
            index = null;
            if (content == null) return "content mismatch: no content for the room";
            // The content key is compared only when expectedContentKey is not IsZero.
            if (!expectedContentKey.IsZero && start.ContentKey != expectedContentKey) return "content mismatch: the server runs other content (contentKey)";
            index = ContentIndex.Build(content);
            if (index.SchemaHash != start.SchemaHash) return "content mismatch: the content indexes differ (schemaHash)";
            if (content.Arenas.Get(start.ArenaId) == null) return "content mismatch: no arena '" + start.ArenaId + "'";
            // A custom mode name is required only when the match type is Custom.
            if (start.MatchType == MatchTypeCode.Custom && content.GetMode(start.CustomMode) == null) return "content mismatch: no mode '" + start.CustomMode + "'";
            if (start.Quant == null) return "content mismatch: no quantization table";
            return null;
        }

        /// <summary>
        /// The order of construction matters: Wire needs the index, Match and ReplicaApplier need
        /// the World, and the scene reads the bounds back from the world's config.
        /// </summary>
        RemoteMatch(in MatchStart start, ContentDatabase content, ContentIndex index)
        {
            Start = start;
            Content = content;
            Wire = MatchWire.For(in start, index);
            Arena = content.Arenas.Get(start.ArenaId);
            World = content.CreateReplicaWorld(new WorldConfig { BaseSizeMultiplier = start.BaseSizeMultiplier, Bounds = start.Bounds });
            Match = new Match(World, RulesOf(in start, content));
            Frames = new FrameBuffer();
            Clock = new PlaybackClock(start.MinInterpTicks);
            // The composed set is handed to the applier as Keep, so the applier and this class
            // share the same set object.
            Replica = new ReplicaApplier(World, Match, content, index, start.Roster, start.EventWindow, Wire.ModeHud) { Keep = composed };
            Input = new InputSender(Wire);
            scene = new MovementScene(World.Config.Bounds);
        }

        /// <summary>
        /// Maps the start message onto match rules; the custom mode is looked up only for Custom
        /// matches, which Check has already verified exist.
        /// </summary>
        static MatchRules RulesOf(in MatchStart start, ContentDatabase content) => new MatchRules
        {
            Type = (MatchType)start.MatchType,
            Custom = start.MatchType == MatchTypeCode.Custom ? content.GetMode(start.CustomMode) : null,
            ScoreToWin = start.ScoreToWin,
            Lives = start.Lives,
            RespawnTicks = start.RespawnTicks,
            Competitive = start.Competitive,
            Mode = start.Mode,
        };

        public ArenaJson Arena { get; }
        public World World { get; }
        public Match Match { get; }
        public List<SimEvent> Events { get; } = new List<SimEvent>();

        public FrameBuffer Frames { get; }
        public PlaybackClock Clock { get; }
        public ReplicaApplier Replica { get; }
        public InputSender Input { get; }

        /// <summary>
        /// Fractional part of the playback clock after the last Update. For example, Playback 140.3
        /// gives 0.3; it is used to interpolate drawing between ticks.
        /// </summary>
        public float Alpha { get; private set; } = 1f;

        public ushort LocalPlayerId => Start.YourPlayerId;
        public int Tick => Replica.Tick;
        /// <summary>
        /// True once the applier has applied at least one full frame.
        /// </summary>
        public bool Rendering => Replica.AppliedFullTick >= 0;

        public Fighter LocalFighter => World.Find(Replica.OwnFighterId) as Fighter;

        /// <summary>
        /// The fighter that the local fighter is viewing, when its ViewTargetId names a fighter
        /// found in the world; otherwise the local fighter itself, which may be null.
        /// </summary>
        public Fighter WatchedFighter
        {
            get
            {
                Fighter own = LocalFighter;
                if (own == null || own.ViewTargetId == 0) return own;
                return World.Find(own.ViewTargetId) as Fighter ?? own;
            }
        }

        public RemoteHud Hud => Replica.Hud;
        public RemoteHud ModeHud => Replica.ModeHud;

        public MovementPredictor Prediction { get; private set; }
        public int PredictedFighterId { get; private set; }
        public OwnPredictor Full { get; private set; }

        /// <summary>
        /// Ids of entities drawn from prediction in the current frame. ComposeOwn refills it, and
        /// Update clears it after applying ticks.
        /// </summary>
        public IReadOnlyCollection<int> ExactIds => exact;

        /// <summary>
        /// Arrival times of invalid packets, pruned to the last InvalidWindowSeconds both in
        /// CountInvalid and in each Update.
        /// </summary>
        readonly Queue<double> invalidTimes = new Queue<double>();
        /// <summary>
        /// Reused decode targets, so receiving a prediction block or own state does not allocate a
        /// new message each time.
        /// </summary>
        readonly PredictionState blockStaging = new PredictionState();
        OwnStateMessage ownStaging = new OwnStateMessage();
        readonly HashSet<int> exact = new HashSet<int>();
        /// <summary>
        /// Ids of replica actors that this class added or rekeyed in the world for full prediction;
        /// only these are removed by ClearComposed.
        /// </summary>
        readonly HashSet<int> composed = new HashSet<int>();
        readonly List<int> scratchIds = new List<int>();
        bool predictShots = true;

        /// <summary>
        /// Turns prediction off when it is not wanted, not allowed by the match start, or the local
        /// player is not seated. Turning it off disposes the full predictor, removes every composed
        /// replica, and sets the input mode to Off. Turning it on keeps an existing movement
        /// predictor, and picks Full mode only if a full predictor is already present.
        /// </summary>
        public bool EnablePrediction(bool wanted)
        {
            if (!wanted || !Start.PredictAllowed || !IsSeated)
            {
                Prediction = null;
                PredictedFighterId = 0;
                Full?.Dispose();
                Full = null;
                ClearComposed(null);
                Input.Mode = PredMode.Off;
                return false;
            }
            if (Prediction == null) Prediction = new MovementPredictor();
            Input.Mode = Full != null ? PredMode.Full : PredMode.Block;
            return true;
        }

        /// <summary>
        /// Full prediction succeeds only when block prediction can be enabled first. Any previous
        /// full predictor is disposed, and the new one receives the player ids from the roster and
        /// the current PredictShots setting.
        /// </summary>
        public bool EnableFullPrediction(ContentDatabase luaContent)
        {
            if (luaContent == null || !EnablePrediction(true)) return false;
            Full?.Dispose();
            var humans = new List<int>();
            if (Start.Roster != null) foreach (RosterEntry e in Start.Roster) humans.Add(e.PlayerId);
            MatchStart start = Start;
            Full = new OwnPredictor(luaContent, in start, Wire, humans) { PredictShots = predictShots };
            Input.Mode = PredMode.Full;
            return true;
        }

        /// <summary>
        /// The setting is stored here, so it survives the full predictor being recreated, and is
        /// also passed to the live predictor.
        /// </summary>
        public bool PredictShots
        {
            get => predictShots;
            set
            {
                predictShots = value;
                if (Full != null) Full.PredictShots = value;
            }
        }

        /// <summary>
        /// Falls back to Block mode when a movement predictor exists. Composed replicas stay in the
        /// world until the next ComposeOwn, which clears them once Full is null.
        /// </summary>
        public void DisableFullPrediction()
        {
            if (Full == null) return;
            Full.Dispose();
            Full = null;
            if (Prediction != null) Input.Mode = PredMode.Block;
        }

        public void Dispose()
        {
            Full?.Dispose();
            Full = null;
        }

        /// <summary>
        /// Seated means the roster has an entry for the local player with a non-empty ClassId; a
        /// null roster or a missing entry counts as not seated.
        /// </summary>
        bool IsSeated
        {
            get
            {
                if (Start.Roster == null) return false;
                foreach (RosterEntry e in Start.Roster)
                    if (e.PlayerId == LocalPlayerId) return !string.IsNullOrEmpty(e.ClassId);
                return false;
            }
        }

        /// <summary>
        /// Tick position at which the local fighter is drawn. The full predictor takes precedence
        /// over block prediction, and both use the input alpha. Without prediction it is Tick - 1 +
        /// Alpha, for example 199.25 when Tick is 200 and Alpha is 0.25.
        /// </summary>
        public double DrawnOwnTick
        {
            get
            {
                if (Full != null && Full.HasState && PredictedFighterId != 0) return Full.PredictedTick - 1 + Input.Alpha;
                if (Prediction != null && Prediction.HasState && PredictedFighterId != 0) return Prediction.PredictedTick - 1 + Input.Alpha;
                return Tick - 1 + Alpha;
            }
        }

        public double RoundTripSeconds { get => Clock.RoundTripSeconds; set => Clock.RoundTripSeconds = value; }

        public long InvalidPackets { get; private set; }
        public long BytesReceived { get; private set; }
        public float KBytesPerSecond { get; private set; }

        long rateBytes;
        double rateSince;

        /// <summary>
        /// With a limit of 3 and a window of 10 seconds, three invalid packets within 10 seconds of
        /// match time trip this.
        /// </summary>
        public bool TooManyInvalid => invalidTimes.Count >= InvalidLimit;

        /// <summary>
        /// Bytes are counted for every packet, including ignored types. Packet types other than
        /// statics, prediction blocks, own state, full state or delta return Ignored.
        /// </summary>
        public MatchDecode Receive(in MatchPacket packet)
        {
            int bytes = packet.Data != null ? packet.Data.Length : 0;
            BytesReceived += bytes; rateBytes += bytes;
            if (packet.Type == MsgType.MatchStatics) return ReceiveStatics(in packet);
            if (packet.Type == MsgType.MatchPrediction) return ReceiveBlock(in packet);
            if (packet.Type == MsgType.OwnState) return ReceiveOwnState(in packet);
            if (packet.Type != MsgType.WorldFullState && packet.Type != MsgType.WorldDelta) return MatchDecode.Ignored;

            MatchDecode decode;
            string error;
            decode = SnapshotCodec.TryDecode(in packet, Wire, Frames.Staging, out error);
            // A decode that succeeds but carries tick 0 or a tick above MaxTick is downgraded to
            // Invalid and counted.
            if (decode == MatchDecode.Ok && (Frames.Staging.Tick == 0 || Frames.Staging.Tick > MaxTick)) decode = MatchDecode.Invalid;
            if (decode == MatchDecode.Invalid) CountInvalid();
            if (decode != MatchDecode.Ok) return decode;

            WorldFrame staged = Frames.Staging;
            int tick = (int)staged.Tick;
            bool full = staged.Kind == FrameKind.Full;
            // Only full frames carry stats that are applied, and only when their tick is newer
            // than the last stats applied.
            if (full && staged.HasStats && tick > statsTick)
            {
                statsTick = tick;
                staged.Stats.ApplyTo(Match.Stats, Wire.Index.Actors);
            }
            // The floor passed to the buffer is one tick behind the applied tick, but never below
            // 1. The clock hears about the frame only if the buffer accepts it, and a full frame
            // also starts the clock at its tick.
            if (Frames.InsertStaging(Math.Max(1, Replica.Tick - 1)))
            {
                Clock.OnFrame(tick, time);
                if (full) Clock.Start(tick);
            }
            return MatchDecode.Ok;
        }

        readonly MatchStatics staticsStaging = new MatchStatics();

        /// <summary>
        /// Statics that decode correctly but are rejected by the applier also count as invalid.
        /// </summary>
        MatchDecode ReceiveStatics(in MatchPacket packet)
        {
            MatchStatics staged = staticsStaging;
            MatchDecode decode;
            string error;
            decode = MessageCodec.TryDecodeMatch(in packet, Wire, ref staged, out error);
            if (decode == MatchDecode.Invalid) CountInvalid();
            if (decode != MatchDecode.Ok) return decode;
            if (!Replica.ApplyStatics(staged)) { CountInvalid(); return MatchDecode.Invalid; }
            return MatchDecode.Ok;
        }

        /// <summary>
        /// Blocks are ignored while block prediction is off. After tick validation, the time scales
        /// are clamped, the predictor's body shape is refreshed, and the scene is rebuilt from the
        /// newest full frame at or before the block's tick, so reconciliation checks collisions
        /// against the state the server used.
        /// </summary>
        MatchDecode ReceiveBlock(in MatchPacket packet)
        {
            if (Prediction == null) return MatchDecode.Ignored;
            MatchDecode decode;
            string error;
            decode = PredictionCodec.TryDecode(in packet, Wire, blockStaging, out error);
            if (decode == MatchDecode.Ok && (blockStaging.Tick == 0 || blockStaging.Tick > MaxTick)) decode = MatchDecode.Invalid;
            if (decode == MatchDecode.Invalid) CountInvalid();
            if (decode != MatchDecode.Ok) return decode;

            var p = blockStaging;
            p.PendingTimeScale = Math.Min(p.PendingTimeScale, MaxPredictedTimeScale);
            p.ExtTimeScale = Math.Min(p.ExtTimeScale, MaxPredictedTimeScale);
            TakeOwnShape();
            WorldFrame frame = Frames.LatestFullAtOrBefore((int)p.Tick);
            BlockContext context = BlockContext.From(frame, p.OwnFighterId);
            scene.PlaceFighters(World, p.OwnFighterId, frame);
            Prediction.Reconcile(p, in context, scene);
            Input.ObserveQueueDepth(p.QueueDepth);
            return MatchDecode.Ok;
        }

        /// <summary>
        /// Ignored unless full prediction is on. A valid message reconciles the full predictor
        /// against the world and against the newest full frame at or before the message's tick.
        /// </summary>
        MatchDecode ReceiveOwnState(in MatchPacket packet)
        {
            if (Full == null) return MatchDecode.Ignored;
            MatchDecode decode;
            string error;
            decode = MessageCodec.TryDecodeMatch(in packet, Wire, ref ownStaging, out error);
            if (decode == MatchDecode.Ok && (ownStaging.Tick == 0 || ownStaging.Tick > MaxTick)) decode = MatchDecode.Invalid;
            if (decode == MatchDecode.Invalid) CountInvalid();
            if (decode != MatchDecode.Ok) return decode;
            Full.Reconcile(ownStaging, World, Frames.LatestFullAtOrBefore((int)ownStaging.Tick));
            return MatchDecode.Ok;
        }

        /// <summary>
        /// Copies the local fighter's shape into the predictor's body only when the predictor has
        /// no state yet, or already predicts this same fighter, so a mismatched fighter id never
        /// reshapes it.
        /// </summary>
        void TakeOwnShape()
        {
            Fighter own = LocalFighter;
            if (own == null) return;
            if (!Prediction.HasState || own.Id == Prediction.OwnFighterId)
                Prediction.Body.TakeShape(own, Start.BaseSizeMultiplier);
        }

        /// <summary>
        /// Each invalid packet is counted in the lifetime total and timestamped, and timestamps
        /// older than the window are dropped.
        /// </summary>
        void CountInvalid()
        {
            InvalidPackets++;
            invalidTimes.Enqueue(time);
            while (invalidTimes.Count > 0 && time - invalidTimes.Peek() > InvalidWindowSeconds) invalidTimes.Dequeue();
        }

        /// <summary>
        /// Returns the number of ticks applied. It also updates the byte rate and prunes old
        /// invalid timestamps even before the clock starts. Once the clock has started, it applies
        /// every tick from just after the applied tick up to floor(Playback), keeping only the
        /// newest 30.
        /// </summary>
        public int Update(float dt, Action<World> beforeEachTick = null)
        {
            dt = SaneFrameTime(dt);
            time += dt;
            // The rate is recomputed once at least one second has passed. For example, 50000 bytes
            // over 1.25 seconds gives 40 KB/s; then the window restarts.
            if (time - rateSince >= 1)
            {
                KBytesPerSecond = (float)(rateBytes / (time - rateSince) / 1000d);
                rateBytes = 0; rateSince = time;
            }
            while (invalidTimes.Count > 0 && time - invalidTimes.Peek() > InvalidWindowSeconds) invalidTimes.Dequeue();
            if (!Clock.Started) return 0;
            Clock.Advance(dt);
            int last = (int)Math.Floor(Clock.Playback);
            // With Replica.Tick 100 and Playback 140.3, last is 140 and first is max(101, 111) =
            // 111, so ticks 111 to 140 are applied and 101 to 110 are skipped. Before any tick is
            // applied, only the last tick is applied.
            int first = Replica.Tick < 0 ? last : Math.Max(Replica.Tick + 1, last - MaxTicksPerUpdate + 1);
            int applied = 0;
            for (int tick = first; tick <= last && applied < MaxTicksPerUpdate; applied++, tick++)
            {
                if (beforeEachTick != null) beforeEachTick(World);
                Replica.ApplyTick(tick, Frames, Events);
            }
            Alpha = (float)(Clock.Playback - Math.Floor(Clock.Playback));
            // After ticks are applied, server events with a nonzero ContextId that the full
            // predictor claims are removed; SendInput adds the predictor's own live events
            // separately.
            if (Full != null && Full.HasState && applied > 0)
                Events.RemoveAll(e => e.ContextId != 0 && Full.ClaimPredicted(in e));
            if (Prediction != null && applied > 0) scene.RefreshSolids(World);
            // Applying ticks rewrites the world, so the prediction overlay flags are cleared here
            // and set again by ComposeOwn.
            PredictedFighterId = 0;
            exact.Clear();
            return applied;
        }

        /// <summary>
        /// Returns the count from InputSender.Advance. With prediction on, each sample is first
        /// given its facing and view lag, and each sent sample is stepped through the predictors.
        /// Live events from the full predictor are then moved into Events, and the predicted state
        /// is drawn.
        /// </summary>
        public int SendInput(float dt, Func<InputSample> sample, Action<byte[]> send)
        {
            if (Prediction == null) return Input.Advance(dt, sample, send);
            int ran = Input.Advance(dt, () => Predicting(sample()), send, Predict);
            if (Full != null && Full.LiveEvents.Count > 0)
            {
                Events.AddRange(Full.LiveEvents);
                Full.LiveEvents.Clear();
            }
            ComposeOwn(SaneFrameTime(dt));
            return ran;
        }

        InputSample Predicting(InputSample s)
        {
            MovementPredictor p = Prediction;
            var aim = new MonoVector2(s.AimX, s.AimY);
            s.Facing = (Full != null && Full.HasState) ? Full.FacingToward(aim) : p.FacingToward(aim);
            // View lag is in quarter ticks, from the predicted tick ahead of playback. For
            // example, (120 + 1 - 110.5) * 4 = 42. NaN becomes 0, and the result is clamped to 0
            // to 127.
            double lag = p.HasState ? (p.PredictedTick + 1 - Clock.Playback) * 4d : 0;
            s.ViewLag = double.IsNaN(lag) ? 0 : (int)Math.Max(0, Math.Min(127, Math.Round(lag)));
            return s;
        }

        /// <summary>
        /// Runs once per input sequence sent. Both predictors step with the same sample, and the
        /// full predictor's resulting position is written into the sample and recorded under that
        /// sequence number.
        /// </summary>
        InputSample Predict(uint seq, InputSample s)
        {
            TakeOwnShape();
            // Facing is rounded with Wire.RoundAngle and wrapped before stepping, and move axes
            // are reduced to their signs, -1, 0 or 1.
            float facing = SimMath.WrapAngle(CyleMex.Net.Wire.RoundAngle(s.Facing, 12));
            Prediction.Step(seq, new MoveInput(Math.Sign(s.MoveX), Math.Sign(s.MoveY), facing), scene);
            Full?.Step(seq, s, World, Frames.LatestFullAtOrBefore(Frames.Latest));
            s.HasPos = false;
            if (Full != null && Full.HasState)
            {
                MonoVector2 fp = Full.Own.Position;
                s.HasPos = true;
                s.PosX = fp.x; s.PosY = fp.y;
                Full.Reported(seq, fp);
            }
            return s;
        }

        /// <summary>
        /// Render clocks advance in 60-per-second units, so dt 1/60 advances by 1. Full composition
        /// is tried first. Otherwise every composed replica is removed, and the local fighter is
        /// moved to the block predictor's draw position, provided that predictor tracks the same
        /// fighter.
        /// </summary>
        void ComposeOwn(float dt)
        {
            MovementPredictor p = Prediction;
            p.AdvanceRender(dt * 60f);
            Full?.AdvanceRender(dt * 60f);
            PredictedFighterId = 0;
            exact.Clear();
            if (Full != null && Full.HasState && ComposeFull()) return;
            ClearComposed(null);
            Fighter own = LocalFighter;
            if (own == null || !p.HasState || p.OwnFighterId != own.Id) return;
            MonoVector2 at = p.DrawPosition(Input.Alpha);
            own.Position = at; own.LastPosition = at; own.Rotation = p.Rotation;
            own.UpdateHitBox();
            PredictedFighterId = own.Id;
            exact.Add(own.Id);
        }

        /// <summary>
        /// Count of composed replicas moved to a new id after the full predictor rekeyed them.
        /// </summary>
        public long DrawnRekeyed { get; private set; }

        /// <summary>
        /// Returns false, drawing nothing, when the server's fighter and the predictor's fighter
        /// are missing or have different ids.
        /// </summary>
        bool ComposeFull()
        {
            OwnPredictor pred = Full;
            Fighter serverOwn = LocalFighter;
            Fighter localOwn = pred.Own;
            if (serverOwn == null || localOwn == null || serverOwn.Id != localOwn.Id) return false;
            float alpha = Input.Alpha;
            Draw(localOwn, serverOwn, pred.DrawPosition(localOwn, alpha));
            PredictedFighterId = serverOwn.Id;
            exact.Add(serverOwn.Id);

            // Rekeys apply only to ids this class composed and that still exist as actors. If the
            // target id already exists in the world, the clone is removed instead of being
            // renamed.
            foreach (var move in pred.TakeRekeys())
            {
                int from = move.Item1, to = move.Item2;
                if (!composed.Contains(from)) continue;
                if (!(World.Find(from) is Actor clone)) continue;
                composed.Remove(from);
                if (World.Find(to) != null) { World.RemoveReplica(from); continue; }
                World.Rekey(clone, to);
                composed.Add(to);
                DrawnRekeyed++;
            }

            // Collects the ids drawn in this call; replicas outside this set are removed at the
            // end, and server actors outside it may be hidden.
            var drawn = new HashSet<int>();
            foreach (Actor a in pred.OwnActors)
            {
                if (!pred.Draws(a)) continue;
                drawn.Add(a.Id);
                // Missing actors get a new replica with the predictor's id when their definition
                // is known locally; unknown definitions are skipped.
                if (!(World.Find(a.Id) is Actor mine))
                {
                    ActorDef def = Content.GetActor(a.Def.Id);
                    if (def == null) continue;
                    mine = World.AddReplicaActor(def, a.Id);
                    composed.Add(a.Id);
                }
                mine.Owner = serverOwn;
                Draw(a, mine, pred.DrawPosition(a, alpha));
                exact.Add(mine.Id);
            }

            foreach (Actor a in pred.OtherActors)
            {
                drawn.Add(a.Id);
                if (!(World.Find(a.Id) is Actor mine))
                {
                    ActorDef def = Content.GetActor(a.Def.Id);
                    if (def == null) continue;
                    mine = World.AddReplicaActor(def, a.Id);
                    // Owner and team are set only when the replica is created, with the owner
                    // looked up in this world by id.
                    mine.Owner = a.Owner != null ? World.Find(a.Owner.Id) as Fighter : null;
                    mine.Team = a.Team;
                    composed.Add(a.Id);
                }
                Draw(a, mine, pred.DrawPosition(a, alpha));
                exact.Add(mine.Id);
            }

            foreach (Entity e in World.AllEntities())
            {
                if (!(e is Actor a) || drawn.Contains(a.Id)) continue;
                // Server copies left undrawn are hidden when they belong to the local fighter and
                // the predictor hides that copy, or when they belong to others and the predictor
                // has seen them.
                if (a.Owner == serverOwn ? pred.HidesServerCopy(a.Id) : pred.SawOther(a.Id)) a.Visible = false;
            }
            ClearComposed(drawn);
            return true;
        }

        /// <summary>
        /// Removes composed replicas whose ids are not in keep, or all of them when keep is null.
        /// The ids are first copied into scratchIds because composed cannot change while it is
        /// being enumerated.
        /// </summary>
        void ClearComposed(HashSet<int> keep)
        {
            if (composed.Count == 0) return;
            scratchIds.Clear();
            foreach (int id in composed)
                if (keep == null || !keep.Contains(id)) scratchIds.Add(id);
            foreach (int id in scratchIds)
            {
                composed.Remove(id);
                World.RemoveReplica(id);
            }
        }

        /// <summary>
        /// Copies pose, animation, look and size from one entity to another and places it at the
        /// given point. Last position and last rotation are set too, so the entity shows no
        /// interpolation from its previous state.
        /// </summary>
        static void Draw(Entity from, Entity to, MonoVector2 at)
        {
            to.Position = at; to.LastPosition = at;
            to.Rotation = from.Rotation; to.LastRotation = from.Rotation;
            to.FrameCol = from.FrameCol; to.FrameRow = from.FrameRow; to.FrameTimerMs = from.FrameTimerMs;
            to.SpriteSpin = from.SpriteSpin;
            to.VisualScale = from.VisualScale; to.VisualAlpha = from.VisualAlpha;
            to.Tint = from.Tint; to.TintRed = from.TintRed;
            to.Visible = from.Visible; to.TickHidden = from.TickHidden;
            to.SizeMultiplier = from.SizeMultiplier; to.OwnerSizeFactor = from.OwnerSizeFactor;
            to.RecomputeSize();
            to.UpdateHitBox();
        }

        static float SaneFrameTime(float dt)
        {
            // NaN, zero, negative and positive infinite times become 0, and anything else is
            // capped at 60 seconds, so a frame of 75 seconds counts as 60.
            if (!(dt > 0f) || Single.IsPositiveInfinity(dt)) return 0f;
            return Math.Min(dt, MaxFrameSeconds);
        }
    }
}
