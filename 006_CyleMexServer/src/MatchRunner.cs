/*
 * Runs a single match from load to disposal. Start loads the setup either inline or on a
 * background loader thread. CollectLoad, reached from Status, Tick, RemovePlayer and AddSpectator,
 * turns a finished load into Ready by building the event log, HUD samplers, snapshot builder and
 * lag compensation. Each stepped tick applies human and bot inputs, runs mode commands and steps
 * the simulation, then builds per-recipient snapshot, prediction and own-state frames into a
 * queued TickOutput that the caller drains with TryTakeOutput. Joins and leaves that arrive before
 * the match exists are buffered and applied at ready-up. The first exception in loading, ticking
 * or roster changes leaves the runner in a sticky Faulted status.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GameCommons.CustomContent;
using GameCommons.Lua;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Scripting;
using UnityEngine;

namespace CyleMex.Server
{
    /// <summary>
    /// Runs one CYLEMEX match. Loading binds every script and indexes every entity, by
    /// default on its own loader thread; ticks stay on the caller's loop thread.
    /// </summary>
    public sealed class MatchRunner : IMatchRunner, IDisposable
    {
        /// <summary>
        /// Stack size handed to the loader Thread constructor (16 MiB), so MatchLoader.Load runs on
        /// a thread with this much stack.
        /// </summary>
        private const int LoaderStackBytes = 16 * 1024 * 1024;
        private readonly IContentSource baseSource;
        private readonly MatchRunnerOptions options;
        private MatchSetup setup;
        /// <summary>
        /// Set by StartLoaderThread and cleared by CollectLoad once a result is collected; while
        /// null, CollectLoad returns at its first check.
        /// </summary>
        private Thread loader;
        /// <summary>
        /// Deferred while a threaded load runs and switched live by CollectLoad on the tick thread;
        /// inline loads create it live.
        /// </summary>
        private ServerLuaLog luaLog;
        // Thread handoffs: the loader publishes the finished match (or its failure) through
        // these; CollectLoad on the tick thread picks it up. Volatile beats a lock for a
        // single-writer single-reader handoff that happens once per match.
        private LoadedMatch loadedByThread;
        /// <summary>
        /// Any load failure sets this. CollectLoad checks it before loadedByThread, so a failure
        /// wins over a published match.
        /// </summary>
        private string loadError;
        /// <summary>
        /// Set only for LuaLoadFaultException, and written before loadError. A reader that sees
        /// loadError through Volatile.Read therefore also sees this, and can pick RunnerFault.Lua
        /// over EngineError.
        /// </summary>
        private string loadFault;

        /// <summary>
        /// Null until ready-up, and also set when ready-up throws. The roster methods use null to
        /// decide between applying a change now and buffering it.
        /// </summary>
        private LoadedMatch match;
        private EventLog eventLog;
        private HudSampler hud;
        private ModeHudSampler modeHud;
        private SnapshotBuilder snapshots;
        private HitBoxHistory history;
        private LagCompensation lagComp;
        /// <summary>
        /// Flipped on the first stepped tick, which also moves status from Ready to Running.
        /// </summary>
        private bool started;
        private bool disposed;

        // In-level, non-dynamic static objects go to each client once (as MatchStatics right
        // after MatchStart) and leave the per-tick snapshot; each one's motion state is checked
        // per tick and a mutation puts it back into the snapshots. At most three warnings per match.
        private int staticWarnings;
        /// <summary>
        /// Each entry keeps the actor, the record sent in MatchStatics, and the actor's frame
        /// column, frame row and visibility at encode time. CheckStatics compares the actor against
        /// this baseline.
        /// </summary>
        private readonly List<(Actor actor, StaticRecord record, int frameCol, int frameRow, bool visible)> statics =
            new List<(Actor actor, StaticRecord record, int frameCol, int frameRow, bool visible)>();

        /// <summary>
        /// One entry per step that completed without a fault, dequeued in tick order by
        /// TryTakeOutput.
        /// </summary>
        private readonly Queue<TickOutput> outputs = new Queue<TickOutput>();
        /// <summary>
        /// Reused every tick. LastTickEvents exposes this same list, so its contents are replaced
        /// by the next step.
        /// </summary>
        private readonly List<SimEvent> tickEvents = new List<SimEvent>(256);
        private readonly List<RunnerInput> converted = new List<RunnerInput>(16);
        /// <summary>
        /// Holds only the current tick's sequence numbers, because ApplyHumanInputs clears it
        /// first; these go to eventLog.Add.
        /// </summary>
        private readonly Dictionary<int, uint> seqOfPlayer = new Dictionary<int, uint>();
        /// <summary>
        /// Keeps the last sequence number per player across ticks until RemovePlayer. AckOf reads
        /// it as the ack in snapshots and prediction blocks.
        /// </summary>
        private readonly Dictionary<int, uint> ackOfPlayer = new Dictionary<int, uint>();
        private readonly Dictionary<ushort, PredMode> modeOfPlayer = new Dictionary<ushort, PredMode>();
        // The seat queue's [lower,upper] window, latest tick's, for the prediction blocks.
        private readonly Dictionary<ushort, SeatQueueStats> queueOfPlayer = new Dictionary<ushort, SeatQueueStats>();
        private readonly PredictionBlockBuilder blocks = new PredictionBlockBuilder();
        /// <summary>
        /// Leaves seen before the match existed, replayed by BecomeReady.
        /// </summary>
        private readonly HashSet<ushort> leftWhileLoading = new HashSet<ushort>();
        /// <summary>
        /// Joins seen before the match existed, mapped to the name to add, replayed after the
        /// leaves.
        /// </summary>
        private readonly Dictionary<ushort, string> joinedWhileLoading = new Dictionary<ushort, string>();
        /// <summary>
        /// Replaced on every Tick(in TickInput) call, then read and cleared by RunCommands in the
        /// next step that actually runs.
        /// </summary>
        private IReadOnlyList<RunnerCommand> pendingCommands;

        public MatchRunner(IContentSource baseSource, MatchRunnerOptions options = null)
        {
            this.baseSource = baseSource ?? throw new ArgumentNullException(nameof(baseSource));
            this.options = options ?? new MatchRunnerOptions();
        }

        private RunnerStatus status = RunnerStatus.Loading;
        /// <summary>
        /// Reading Status first collects a finished background load, so polling it alone shows
        /// Loading turning into Ready or Faulted.
        /// </summary>
        public RunnerStatus Status { get { CollectLoad(); return status; } }

        public MatchInfo Info { get; private set; }

        public MatchWire Wire { get { return match?.Wire; } }

        public int[] LevelObjects { get { return match?.LevelObjects; } }

        /// <summary>The rewind switch, for the rooms' competitive gate.</summary>
        public bool LagCompEnabled { get { return options.LagComp; } }

        /// <summary>The predictor switch, for the cl_predict gate.</summary>
        public bool PredictionAllowed { get { return options.AllowPrediction; } }

        public Simulation Simulation { get { return match?.Sim; } }
        public ContentDatabase Content { get { return match?.Content; } }
        public MatchSetup Setup { get { return setup; } }
        public SnapshotSizes Sizes { get { return snapshots?.Sizes; } }

        /// <summary>Prediction blocks built.</summary>
        public long PredictionBlocks { get { return blocks.Built; } }

        public LagCompensation LagCompensation { get { return lagComp; } }

        public EventLog Events { get { return eventLog; } }

        public IReadOnlyList<SimEvent> LastTickEvents { get { return tickEvents; } }

        /// <summary>
        /// A runner accepts one setup. A second call throws even after a failed load. With
        /// LoadOnThread the call returns while loading continues.
        /// </summary>
        public void Start(MatchSetup setup)
        {
            if (this.setup != null)
            {
                throw new InvalidOperationException("a runner plays one match; make a new one for the next");
            }
            this.setup = setup ?? throw new ArgumentNullException(nameof(setup));
            if (options.LoadOnThread)
            {
                StartLoaderThread();
            }
            else
            {
                LoadInline();
            }
        }

        /// <summary>
        /// Ends in Ready or Faulted before Start returns. Lua load faults map to RunnerFault.Lua,
        /// and any other exception maps to EngineError.
        /// </summary>
        private void LoadInline()
        {
            try
            {
                luaLog = new ServerLuaLog(options.Log, deferred: false);
                BecomeReady(MatchLoader.Load(baseSource, setup, luaLog));
            }
            catch (LuaLoadFaultException fault) { Fault(RunnerFault.Lua, fault.Message); }
            catch (Exception ex) { Fault(RunnerFault.EngineError, "loading the match: " + ex.Message); }
        }

        // Starting a match means the parse and bind of its scripts: on the tick thread
        // that would freeze every other room on the server.
        private void StartLoaderThread()
        {
            luaLog = new ServerLuaLog(options.Log, deferred: true);
            // The lambda captures this local, so the thread logs to the object created here.
            ServerLuaLog log = luaLog;
            loader = new Thread(() =>
            {
                try
                {
                    // Publishes the match for CollectLoad and Dispose. The disposed check that
                    // follows catches a Dispose that ran while loading.
                    Interlocked.Exchange(ref loadedByThread, MatchLoader.Load(baseSource, setup, log));
                    // A runner disposed during the load has its match ended here, unless Dispose took it first.
                    if (Volatile.Read(ref disposed)) EndLoadedIfUnclaimed();
                }
                catch (LuaLoadFaultException fault)
                {
                    Volatile.Write(ref loadFault, fault.Message);
                    Volatile.Write(ref loadError, fault.Message);
                }
                catch (Exception ex)
                {
                    Volatile.Write(ref loadError, "loading the match: " + ex.Message);
                }
            }, LoaderStackBytes) { IsBackground = true, Name = "NQ match loader" };
            loader.Start();
        }

        private void CollectLoad()
        {
            // Only a threaded load still marked Loading has anything to collect. Inline loads and
            // any call after collection return here.
            if (status.State != RunnerState.Loading || loader == null) return;
            string failure = Volatile.Read(ref loadError);
            LoadedMatch loaded = Volatile.Read(ref loadedByThread);
            // Neither field set means the loader is still working.
            if (failure == null && loaded == null) return;
            loader = null;
            luaLog.GoLive();
            if (failure != null)
            {
                // A load failure faults the runner without a match, so Dispose has nothing of this
                // load to end.
                Fault(Volatile.Read(ref loadFault) != null ? RunnerFault.Lua : RunnerFault.EngineError, failure);
                return;
            }
            if (disposed)
            {
                // The runner was disposed while loading: the match never ticked.
                EndLoadedIfUnclaimed();
                return;
            }
            // Ready-up runs here on the tick thread, not on the loader.
            TryBecomeReady(loaded);
        }

        private void EndLoadedIfUnclaimed()
        {
            // Whichever caller's exchange receives the match ends it, and the other gets null, so
            // EndSimulation runs once for it.
            LoadedMatch loaded = Interlocked.Exchange(ref loadedByThread, null);
            if (loaded != null) loaded.Content.EndSimulation(loaded.Sim);
        }

        private void TryBecomeReady(LoadedMatch loaded)
        {
            try
            {
                BecomeReady(loaded);
            }
            catch (Exception ex)
            {
                // MatchInfo building can throw: the loaded match must still end up
                // in match or Dispose strands it.
                if (match == null) match = loaded;
                Fault(RunnerFault.EngineError, "starting the match: " + ex.Message);
            }
        }

        private void BecomeReady(LoadedMatch loaded)
        {
            // Assigned first, so Dispose can still end the simulation if anything below throws.
            match = loaded;
            eventLog = new EventLog(match.Wire.Index, match.Wire.EventWindow, options.Log);
            hud = new HudSampler(match.Wire.Index);
            modeHud = new ModeHudSampler(match.Wire.ModeHud);
            snapshots = new SnapshotBuilder(match.Wire, eventLog, hud, options.Visibility, options.Log, modeHud);
            history = new HitBoxHistory();
            lagComp = new LagCompensation(history);
            // With LagComp on, the world's hit-box lookups go through lagComp, which reads the
            // boxes HitBoxHistory records each tick.
            if (options.LagComp) match.Sim.World.HitBoxSource = lagComp;

            // Players who came and went while loading convert now
            // (RemovePlayer/AddSpectator ran while there was no engine state yet).
            foreach (ushort left in leftWhileLoading) RemoveFromMatch(left);
            leftWhileLoading.Clear();
            foreach (var join in joinedWhileLoading) AddSpectatorToMatch(join.Key, join.Value);
            joinedWhileLoading.Clear();

            // Built last because EncodeStatics fills statics. Status becomes Ready only after Info
            // exists, and MatchStarts.For relies on Info being set.
            Info = new MatchInfo
            {
                SchemaHash = match.Wire.Index.SchemaHash,
                Bounds = match.Arena.Bounds,
                StartTick = 1u,
                Statics = EncodeStatics()
            };
            status = RunnerStatus.Ready;
        }

        /// <summary>The level's non-dynamic statics, encoded once for every joiner; those
        /// that do not fit the message stay in the snapshots.</summary>
        private byte[] EncodeStatics()
        {
            World world = match.Sim.World;
            var body = new MatchStatics();
            // Bit budget for the records: a fixed total minus the bits Wire.RangeBits reports for
            // the range 0 to 256.
            int capacity = 127976 - CyleMex.Net.Wire.RangeBits(0, 256);
            foreach (int id in match.LevelObjects)
            {
                var actor = world.Find(id) as Actor;
                // Skips actors that are missing, not placed by the arena, not defined static or
                // dead, and every actor once 256 records are packed.
                if (actor == null || !actor.FromArena || !actor.Def.Static || actor.IsDead || body.Records.Count >= 256) continue;
                // An actor whose full record cannot be built is left in the snapshots.
                if (!EntityRecords.TryFull(actor, match.Wire.Index, out EntityRecord rec)) continue;
                var sr = new StaticRecord { Record = rec, X = actor.Position.x, Y = actor.Position.y, Rotation = actor.Rotation,
                    FinalSize = actor.FinalSizeMultiplier, BaseW = actor.BaseSize.x, BaseL = actor.BaseSize.y, HitBoxResize = actor.HitBoxResize };
                // The record is written to a scratch writer only to measure it. Each static then
                // costs its record bits plus a fixed 224 and 40 bits.
                var probe = new BitWriter(128);
                rec.Write(probe, match.Wire);
                capacity -= probe.BitLength + 224 + 40;
                // The first record that overdraws the budget ends the loop, so it and every later
                // level object stay in the snapshots.
                if (capacity < 0) break;
                body.Records.Add(sr);
                statics.Add((actor, sr, actor.FrameCol, actor.FrameRow, actor.IsVisible));
            }
            // A null Statics means no MatchStatics message is sent for this match.
            if (statics.Count == 0) return null;
            // Marked after the loop, once the packed set is final. Only packed actors leave the
            // snapshots.
            foreach (var s in statics) s.actor.SentOnce = true;
            return MessageCodec.Encode(ref body, match.Wire);
        }

        private void CheckStatics()
        {
            // Position, rotation, the size fields, frame and visibility are compared with exact
            // equality, so any change at all counts.
            foreach (var (actor, sr, col, row, vis) in statics)
            {
                if (!actor.SentOnce) continue;
                bool changed = actor.IsDead || actor.Position.x != sr.X || actor.Position.y != sr.Y || actor.Rotation != sr.Rotation
                    || actor.FrameCol != col || actor.FrameRow != row || actor.IsVisible != vis || actor.FinalSizeMultiplier != sr.FinalSize
                    || actor.BaseSize.x != sr.BaseW || actor.BaseSize.y != sr.BaseL;
                if (!changed) continue;
                // Nothing here sets SentOnce again, so a static that changed stays in the
                // snapshots for the rest of the match.
                actor.SentOnce = false;
                // The counter grows with every change, but only the first three changes are
                // logged.
                if (staticWarnings++ < 3)
                {
                    options.Log.Warn($"[Match {setup.MatchSerial}] static {actor} changed at tick {match.Sim.Tick}: it is in the snapshots now (drop \"static\" from its definition)");
                }
            }
        }

        /// <summary>
        /// Copies seat inputs into the reused converted list and hands the commands to the next
        /// step.
        /// </summary>
        public void Tick(in TickInput input)
        {
            pendingCommands = input.Commands;
            converted.Clear();
            if (input.Inputs != null)
            {
                foreach (SeatInput s in input.Inputs)
                    converted.Add(new RunnerInput(s.PlayerId, s.Frame, s.Prediction, s.Queue));
            }
            Tick(converted, input.Recipients);
        }

        public void Tick(IReadOnlyList<RunnerInput> inputs, IReadOnlyList<Recipient> recipients)
        {
            CollectLoad();  // a match that finished loading becomes Ready before this tick steps
            // A disposed, still-loading or faulted runner ignores the tick and queues no output.
            if (disposed || (status.State != RunnerState.Ready && status.State != RunnerState.Running)) return;
            try
            {
                StepMatch(inputs, recipients);
            }
            catch (Exception ex)
            {
                // Any exception in the step faults the runner. match stays set, so Dispose still
                // ends the simulation.
                Fault(RunnerFault.EngineError, $"tick {match.Sim.Tick}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private void StepMatch(IReadOnlyList<RunnerInput> inputs, IReadOnlyList<Recipient> recipients)
        {
            Simulation sim = match.Sim;
            LuaHost lua = match.Content.Lua;

            // The order matters. Lag compensation begins before inputs can set rewinds, and inputs
            // and bot frames are set before the Lua tick and mode commands. Reported positions are
            // taken after the step so they override the server's move, and hit boxes are recorded
            // after that.
            if (!started) StartRounds();
            lagComp.BeginTick(sim.World);
            ApplyHumanInputs(inputs);
            ApplyBotInputs();

            lua.BeginTick();
            RunCommands(sim.Match);

            sim.Step();
            TakeReportedPositions(inputs);
            if (statics.Count > 0) CheckStatics();
            history.Record(sim.World);

            tickEvents.Clear();
            sim.DrainEvents(tickEvents);
            eventLog.Add(sim.Tick, tickEvents, sim.World, seqOfPlayer);

            // Frames are built before lua.EndTick. A Lua fault found at EndTick discards these
            // frames and queues no output for the tick.
            List<RecipientFrame> frames = BuildFrames(recipients);
            lua.EndTick();
            if (lua.Health.Faulted)
            {
                Fault(RunnerFault.Lua, lua.Health.Fault.ToString());
                return;
            }
            // The tick number is cast to uint for the wire, and saves and UI updates are drained
            // every tick.
            outputs.Enqueue(new TickOutput((uint)sim.Tick, Summary(sim.Match), frames,
                TakeSaves(sim.Match, sim.Tick), TakeUi(sim.Match, sim.Tick)));
        }

        private void RunCommands(Match m)
        {
            IReadOnlyList<RunnerCommand> batch = pendingCommands;
            pendingCommands = null;
            // Only the first stepped tick after a Tick(in TickInput) call runs its batch, because
            // the field is cleared above.
            if (batch == null) return;
            foreach (RunnerCommand c in batch)
                m.RunModeCommand(c.PlayerId, c.Command, c.Arg);
        }

        private static List<UiUpdate> TakeUi(Match m, int tick)
        {
            if (!m.Ui.HasPending) return null;
            var updates = new List<UiUpdate>();
            // The final flag is true once the match is won or complete.
            m.Ui.TakeUpdates(tick, m.State == MatchState.MatchWon || m.State == MatchState.Complete, updates);
            return updates.Count > 0 ? updates : null;
        }

        private static List<SaveWrite> TakeSaves(Match m, int tick)
        {
            MatchSaves saves = m.Saves;
            // A match without saves, or with nothing pending, yields null rather than an empty
            // list.
            if (saves == null || !saves.HasPending) return null;
            var writes = new List<SaveWrite>();
            saves.TakeWrites(tick, m.State == MatchState.MatchWon || m.State == MatchState.Complete, writes);
            return writes.Count > 0 ? writes : null;
        }

        /// <summary>
        /// Runs once, on the first stepped tick. Only competitive rules begin rounds here.
        /// </summary>
        private void StartRounds()
        {
            started = true;
            status = RunnerStatus.Running;
            if (match.Sim.Match.Rules.Competitive) match.Sim.Match.BeginRounds();
        }

        /// <summary>
        /// Each seat's InputFrame goes into the simulated tick, and a new sequence stamp
        /// bumps the fighter's input ordinal.
        /// </summary>
        private void ApplyHumanInputs(IReadOnlyList<RunnerInput> inputs)
        {
            // Cleared even when there are no inputs, so the event log never sees last tick's
            // numbers.
            seqOfPlayer.Clear();
            if (inputs == null) return;
            Simulation sim = match.Sim;
            foreach (RunnerInput r in inputs)
            {
                // With prediction disallowed, each input's prediction part becomes
                // PredictedInput.None, so it carries no rewind, no position report and no mode
                // other than that default.
                RunnerInput input = options.AllowPrediction
                    ? r : new RunnerInput(r.PlayerId, r.Frame, PredictedInput.None, r.Queue);
                // Acked before the skips: the block builder fills a gap from this
                // number, so a player whose fighter is recycling still gets blocks.
                ackOfPlayer[input.PlayerId] = input.Frame.Seq;
                seqOfPlayer[input.PlayerId] = input.Frame.Seq;
                modeOfPlayer[input.PlayerId] = input.Prediction.Mode;
                queueOfPlayer[input.PlayerId] = input.Queue;
                blocks.Observe(input.PlayerId, in input.Queue);
                Fighter f = sim.Match.FindPlayer(input.PlayerId)?.Fighter;
                // Seats without a fighter, and seats a bot drives, stop here after their ack, mode
                // and queue were recorded.
                if (f == null || match.Bots.ContainsKey(input.PlayerId)) continue;
                Stamp(f, input.Frame.Seq);
                sim.SetInput(input.PlayerId, input.ToInputFrame(f, match.AimBounds));
                // Only inputs that ask for it set a rewind, from their view lag and lead ticks.
                if (input.Prediction.WantsRewind)
                    lagComp.SetRewind(input.PlayerId, input.Prediction.ViewLag, input.Prediction.LeadTicks);
            }
        }

        public long PositionsTaken { get; private set; }
        public long PositionsKept { get; private set; }

        private void TakeReportedPositions(IReadOnlyList<RunnerInput> inputs)
        {
            float tolerance = options.PositionTolerance;
            // No report is taken when prediction is off or the tolerance is zero or negative.
            if (inputs == null || !options.AllowPrediction || tolerance <= 0f) return;
            Simulation sim = match.Sim;
            foreach (RunnerInput input in inputs)
            {
                PredictedInput p = input.Prediction;
                // A queued catch-up tick's position report is older than one the
                // server itself reached
                if (!p.HasPos || p.Mode != PredMode.Full || input.Queue.Repeat != 0) continue;
                Fighter f = sim.Match.FindPlayer(input.PlayerId)?.Fighter;
                // Dead, ghost and bot fighters keep the server's position.
                if (f == null || f.IsDead || f.IsGhost || match.Bots.ContainsKey(input.PlayerId)) continue;
                // The server position is kept when the fighter hit-paused this tick or the report
                // lies beyond the tolerance. With the default 4, a report 3 units away (9 ≤ 16) is
                // taken and one 5 units away (25 > 16) is kept.
                if (f.HitPausedThisTick || (p.Pos - f.Position).sqrMagnitude > tolerance * tolerance)
                {
                    PositionsKept++;
                }
                else
                {
                    f.Position = p.Pos;
                    // The hit box is refreshed so history.Record, later in the step, stores the
                    // box at the taken position.
                    f.UpdateHitBox();
                    PositionsTaken++;
                }
            }
        }

        /// <summary>
        /// A zero or repeated sequence leaves the ordinal alone. From InputSeq 4, the sequences 5,
        /// 5, 0, 6 raise InputOrdinal by two.
        /// </summary>
        private static void Stamp(Fighter f, uint seq)
        {
            if (seq == f.InputSeq || seq == 0u) return;
            f.InputSeq = seq;
            f.InputOrdinal++;
        }

        /// <summary>
        /// Bots bump the ordinal on every tick without a sequence check. Their aim is clamped axis
        /// by axis into AimBounds, so with xMax 100 an aim x of 130 becomes 100.
        /// </summary>
        private void ApplyBotInputs()
        {
            Simulation sim = match.Sim;
            foreach (KeyValuePair<ushort, BotBrain> bot in match.Bots)
            {
                Fighter f = sim.Match.FindPlayer(bot.Key)?.Fighter;
                if (f == null) continue;
                f.InputOrdinal++;   // the server's connect stamp, once per tick
                InputFrame frame = bot.Value.Think(f, sim.World);
                Rect b = match.AimBounds;
                frame.Aim = new Vector2(Mathf.Clamp(frame.Aim.x, b.xMin, b.xMax), Mathf.Clamp(frame.Aim.y, b.yMin, b.yMax));
                sim.SetInput(bot.Key, frame);
            }
        }

        private List<RecipientFrame> BuildFrames(IReadOnlyList<Recipient> recipients)
        {
            var result = new List<RecipientFrame>(recipients?.Count ?? 0);
            // With no recipients the snapshot builder is not begun for this tick.
            if (recipients == null || recipients.Count == 0) return result;
            Simulation sim = match.Sim;
            snapshots.BeginTick(sim.World, sim.Tick, setup.FullEvery);
            foreach (Recipient r in recipients)
            {
                // Build can return null. No snapshot frame is then added for that recipient,
                // though a prediction block still can be.
                byte[] full = snapshots.Build(sim.Match, r, AckOf(r.PlayerId));
                if (full != null) result.Add(new RecipientFrame(r.PlayerId, full));
                // Kind is read after this recipient's Build. Prediction blocks go out only on
                // ticks the builder marks Full.
                if (snapshots.Kind == FrameKind.Full) AddPredictionBlock(r, result);
            }
            return result;
        }

        private void AddPredictionBlock(Recipient r, List<RecipientFrame> frames)
        {
            // Spectator slots, unknown or Off modes, missing fighters, non-combatants and bot
            // seats get no block.
            if (!options.AllowPrediction || r.InSpectatorSlot) return;
            if (!modeOfPlayer.TryGetValue(r.PlayerId, out PredMode mode) || mode == PredMode.Off) return;
            Fighter f = match.Sim.Match.FindPlayer(r.PlayerId)?.Fighter;
            if (f == null || f.Def.NonCombatant || match.Bots.ContainsKey(r.PlayerId)) return;
            // Zero stats when no queued frame ever ran
            queueOfPlayer.TryGetValue(r.PlayerId, out SeatQueueStats qstats);
            // The lite block goes to every eligible player. Full mode adds an own-state message
            // that carries the block's ExtCause.
            PredictionState state = blocks.BuildLite(r.PlayerId, f, (uint)match.Sim.Tick, AckOf(r.PlayerId), qstats);
            frames.Add(new RecipientFrame(r.PlayerId, PredictionCodec.Encode(state, match.Wire)));
            if (mode == PredMode.Full)
                frames.Add(new RecipientFrame(r.PlayerId, EncodeOwnState(f, qstats, r.PlayerId, state.ExtCause)));
        }

        private byte[] EncodeOwnState(Fighter f, in SeatQueueStats queue, ushort playerId, ushort extCause)
        {
            var msg = new OwnStateMessage
            {
                Tick = (uint)match.Sim.Tick,
                AckInputSeq = AckOf(playerId),
                QueueDepth = queue.Depth,
                InputRepeat = (byte)queue.Repeat,
                ExtCause = extCause,
                State = OwnStates.Capture(f),
            };
            return MessageCodec.Encode(ref msg, match.Wire);
        }

        /// <summary>
        /// Zero for a player with no input yet, or one already removed.
        /// </summary>
        private uint AckOf(ushort playerId) => ackOfPlayer.TryGetValue(playerId, out uint ack) ? ack : 0u;

        /// <summary>
        /// Scores are gathered for team values 0 to 6 in order, skipping teams with no entry. The
        /// timer is clamped to 0..1023, so 1500 reports 1023 and -3 reports 0.
        /// </summary>
        private static MatchSummary Summary(Match m)
        {
            var scores = new List<TeamScore>(m.Scores.Count);
            for (int t = 0; t < 7; t++)  // teams in enum order
            {
                if (m.Scores.TryGetValue((Team)t, out int count)) scores.Add(new TeamScore((Team)t, count));
            }
            bool ended = m.State == MatchState.MatchWon || m.State == MatchState.Complete;
            return new MatchSummary(m.State, Mathf.Clamp(m.Timer, 0, 1023), ended, m.WinTeam, scores);
        }

        public void RemovePlayer(ushort playerId)
        {
            // Prediction state is dropped even on a disposed runner, before the disposed check.
            ackOfPlayer.Remove(playerId);
            modeOfPlayer.Remove(playerId);
            queueOfPlayer.Remove(playerId);
            blocks.Forget(playerId);
            if (disposed) return;
            // Collecting first means a load that has just finished receives the removal directly.
            CollectLoad();
            if (match != null) RemoveFromMatch(playerId);
            else if (!joinedWhileLoading.Remove(playerId)) leftWhileLoading.Add(playerId);
        }

        private void RemoveFromMatch(ushort playerId)
        {
            try
            {
                // The player is removed first, then their saves are flushed, UI state is forgotten
                // and any bot brain is dropped; a throw at any step faults the runner.
                match.Sim.Match.RemovePlayer(playerId);
                match.Sim.Match.Saves?.Flush(playerId);
                match.Sim.Match.Ui.Forget(playerId);
                match.Bots.Remove(playerId);
            }
            catch (Exception ex) { Fault(RunnerFault.EngineError, $"removing player {playerId}: {ex.Message}"); }
        }

        public void AddSpectator(ushort playerId, string name)
        {
            if (disposed) return;
            CollectLoad();
            // A second join during loading replaces the stored name.
            if (match != null) AddSpectatorToMatch(playerId, name);
            else joinedWhileLoading[playerId] = name;
        }

        private void AddSpectatorToMatch(ushort playerId, string name)
        {
            try
            {
                // A player already in the match is left as is, so repeated joins never add them
                // twice.
                if (match.Sim.Match.FindPlayer(playerId) != null) return;
                MatchLoader.AddPlayer(match, new RosterPlayer { PlayerId = playerId, Name = name, ClassId = "" });
            }
            catch (Exception ex) { Fault(RunnerFault.EngineError, $"adding spectator {playerId}: {ex.Message}"); }
        }

        public bool TryTakeOutput(out TickOutput output)
        {
            // Returns false with a default output when nothing is queued.
            if (outputs.Count > 0) { output = outputs.Dequeue(); return true; }
            output = default;
            return false;
        }

        /// <summary>Ends the loaded match's simulation. Called once, after the last tick.</summary>
        public void Dispose()
        {
            // Later calls return at once. Queued outputs are discarded, and a ready match's
            // simulation is ended here.
            if (disposed) return;
            disposed = true;
            outputs.Clear();
            // A match still loading when disposed is ended by whichever of Dispose and the loader finds it first.
            if (match != null) match.Content.EndSimulation(match.Sim);
            else EndLoadedIfUnclaimed();
        }

        private void Fault(RunnerFault fault, string text)
        {
            // The first fault wins. Later faults are neither recorded nor logged.
            if (status.IsFaulted) return;
            status = RunnerStatus.Faulted(fault, text);
            options.Log.Warn($"[Match {setup?.MatchSerial}] {status}");
        }

        void IMatchRunner.Tick(in TickInput input) => Tick(in input);
    }

    /// <summary>Per-match knobs.</summary>
    public sealed class MatchRunnerOptions
    {
        /// <summary>
        /// Off by default. When on, BecomeReady routes the world's hit-box lookups through lag
        /// compensation.
        /// </summary>
        public bool LagComp;

        /// <summary>
        /// Off by default. When off, inputs lose their prediction part, no position reports are
        /// taken and no prediction blocks are sent.
        /// </summary>
        public bool AllowPrediction;

        /// <summary>The operator's on/off reading, for the server files' switch lines.</summary>
        public static bool ParseSwitch(string option, string value)
        {
            // Trimmed and case-insensitive, so " ON " gives true. A null value is treated as empty
            // and throws.
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                case "on": return true;
                case "off": return false;
                default: throw new ArgumentException(option + " takes on or off, not '" + value + "'");
            }
        }

        /// <summary>cl_predictionRange in arena units; non-positive takes no report.</summary>
        public float PositionTolerance = 4f;

        /// <summary>
        /// True by default: loading runs on the background loader thread, and Start returns while
        /// it is still Loading.
        /// </summary>
        public bool LoadOnThread = true;
        public VisibilityOptions Visibility = new VisibilityOptions();
        /// <summary>
        /// Warnings from faults and changed statics go to this log.
        /// </summary>
        public IServerLog Log = NullServerLog.Instance;
    }
}
