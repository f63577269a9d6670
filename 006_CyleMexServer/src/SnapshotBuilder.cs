/*
 * Turns one tick of the simulated world into per-recipient snapshot datagrams and records their
 * sizes. BeginTick must run first each tick. It fixes the frame kind, gathers the living in-range
 * entities in id order, and prepares one record or pose grid per entity, in lists that stay
 * index-aligned with that order. Build then runs once per recipient: it picks the visible entities
 * through Visibility and ViewPoint, fills the single shared WorldFrame and encodes it, and calls
 * Trim to refill it with less content when encoding fails. Each datagram produced is added to
 * SnapshotSizes, and warnings are logged once per message prefix.
 */
using System;
using System.Collections.Generic;
using CyleMex.Model;
using CyleMex.Net;
using UnityEngine;

namespace CyleMex.Server
{
    /// <summary>
    /// Builds each recipient's snapshot datagram.
    ///
    /// The records are built once per tick (full records or poses, by the
    /// tick's kind); visibility, the HUD values and the event selection are
    /// repeated per recipient.
    ///
    /// A document that does not fit is trimmed: actors lose their looks, and
    /// then the farthest non-fighter entities are left out. A trimmed snapshot
    /// is counted and reported.
    /// </summary>
    public sealed class SnapshotBuilder
    {
        private const int FragmentBytes = 1100;
        private const int MaxMessageBytes = 16384;
        private const int MaxEntities = 1023;
        private const int MaxWarnings = 100;
        private const int StatsIntervalPlay = 180;
        private const int StatsIntervalEnding = 30;
        private const int StatsMinGap = 30;

        private readonly MatchWire wire;
        private readonly EventLog events;
        private readonly HudSampler hud;
        private readonly ModeHudSampler modeHud;
        private readonly VisibilityOptions options;
        private readonly IServerLog log;

        private World world;
        private int tick;
        private bool statsDue;
        /// <summary>
        /// One frame object is reused: it is cleared and refilled for each recipient and each trim
        /// attempt, so it holds only the latest Fill.
        /// </summary>
        private readonly WorldFrame frame = new WorldFrame();
        private readonly List<Entity> sorted = new List<Entity>(256);
        /// <summary>
        /// records, grids and known are parallel to sorted, one entry per sorted entity even when
        /// the lookup failed; known marks the usable ones.
        /// </summary>
        private readonly List<EntityRecord> records = new List<EntityRecord>(256);
        private readonly List<FrameGrid> grids = new List<FrameGrid>(256);
        private readonly List<bool> known = new List<bool>(256);
        private readonly List<Entity> visible = new List<Entity>(256);
        /// <summary>
        /// visibleSlots[i] is the index in sorted, and so in records and grids, of visible[i].
        /// RemoveDropped keeps the two lists in step.
        /// </summary>
        private readonly List<int> visibleSlots = new List<int>(256);
        /// <summary>
        /// Ids to skip while filling. Build clears it per recipient, and Trim replaces it on each
        /// attempt.
        /// </summary>
        private readonly HashSet<int> dropped = new HashSet<int>();
        private readonly HashSet<string> warned = new HashSet<string>();
        private readonly Comparison<Entity> byId = (a, b) => a.Id.CompareTo(b.Id);
        private readonly StatsBlock stats = new StatsBlock();
        /// <summary>
        /// The tick whose stats decision is cached in statsDue, so the decision is made once per
        /// tick rather than once per recipient.
        /// </summary>
        private int statsTick = -1;
        // Far enough back that the first tick is always due.
        private int statsSentTick = -1073741824;
        private int statsSentVersion = -1;

        public SnapshotSizes Sizes { get; } = new SnapshotSizes();

        public SnapshotBuilder(MatchWire wire, EventLog events, HudSampler hud, VisibilityOptions options, IServerLog log,
            ModeHudSampler modeHud = null)
        {
            this.wire = wire ?? throw new ArgumentNullException("wire");
            this.events = events ?? throw new ArgumentNullException("events");
            this.hud = hud ?? throw new ArgumentNullException("hud");
            this.modeHud = modeHud ?? new ModeHudSampler(wire.ModeHud);
            this.options = options ?? new VisibilityOptions();
            this.log = log ?? NullServerLog.Instance;
        }

        public FrameKind Kind { get; private set; }

        /// <summary>The records and the shared extras for this tick's build of the given kind.</summary>
        public void BeginTick(World world, int tick, int fullEvery)
        {
            this.world = world;
            this.tick = tick;
            // Example: with fullEvery 3, ticks 0, 3 and 6 are Full and the rest Half. With
            // fullEvery 0 or below, Math.Max makes every tick Full.
            Kind = tick % Math.Max(1, fullEvery) == 0 ? FrameKind.Full : FrameKind.Half;
            sorted.Clear();
            foreach (Entity e in world.AllEntities())
            {
                // Dead entities and entities outside the quantizer's position range never reach
                // any recipient this tick.
                if (!e.IsDead && InsidePositionRange(e)) sorted.Add(e);
            }
            // Entity-id order: serialization order is identical for every recipient.
            sorted.Sort(byId);
            MakeRecords();
            // HUD and mode HUD samplers are reset only on full ticks, because only full frames
            // carry those blocks.
            if (Kind != FrameKind.Full) return;
            hud.Clear();
            modeHud.BeginTick(tick, fullEvery);
        }

        private void MakeRecords()
        {
            records.Clear();
            grids.Clear();
            known.Clear();
            foreach (Entity e in sorted)
            {
                bool ok;
                if (Kind == FrameKind.Full)
                {
                    ok = EntityRecords.TryFull(e, wire.Index, out EntityRecord record);
                    records.Add(record);
                }
                else
                {
                    ok = EntityRecords.TryGridOf(e, wire.Index, out FrameGrid grid);
                    grids.Add(grid);
                }
                // The record or grid is still added so indexes stay aligned; known=false makes
                // CollectVisible skip it.
                if (!ok) WarnOnce(e.Definition.Id + " is not in the content index: it is not sent");
                known.Add(ok);
            }
        }

        /// <summary>Whether `e`'s position lies inside the quantizer's position range.</summary>
        private bool InsidePositionRange(Entity e)
        {
            Quant qx = wire.Quant[QuantField.PosX];
            Quant qy = wire.Quant[QuantField.PosY];
            // Bounds are inclusive: a position exactly on Lo or Hi is kept.
            return e.Position.x >= qx.Lo && e.Position.x <= qx.Hi &&
                   e.Position.y >= qy.Lo && e.Position.y <= qy.Hi;
        }

        /// <summary>One recipient's datagram bytes, or null when it does not fit.</summary>
        public byte[] Build(Match match, in Recipient recipient, uint ackSeq)
        {
            ViewPoint view = ViewPoint.For(match, recipient, options);
            CollectVisible(view);
            dropped.Clear();
            // A null from Encode means the frame did not encode; Trim then retries with a smaller
            // frame.
            byte[] bytes = Encode(match, view, ackSeq);
            if (bytes == null) bytes = Trim(match, view, ackSeq);
            // Only datagrams actually returned are measured, so a recipient for whom even Trim
            // fails adds nothing to Sizes.
            if (bytes != null) Measure(bytes, view);
            return bytes;
        }

        private void Measure(byte[] bytes, ViewPoint view)
        {
            Sizes.Add(Kind, bytes.Length);
            if (Kind == FrameKind.Full && bytes.Length > FragmentBytes)
                WarnOnce(string.Format("full snapshots over {0} bytes fragment (first: {1} bytes for player {2} at tick {3})",
                    FragmentBytes, bytes.Length, view.PlayerId, tick));
            // wire.Stats holds clamp counts per quantizer field. Each field with any clamp warns
            // once, because WarnOnce keys on the text before the parenthesis.
            if (wire.Stats.Total == 0) return;
            for (int i = 0; i < QuantTable.FieldCount; i++)
            {
                if (wire.Stats[(QuantField)i] > 0) WarnOnce(string.Format(
                    "quantizer {0} clamped a value or a NaN (first by tick {1})", (QuantField)i, tick));
            }
        }

        private void CollectVisible(ViewPoint view)
        {
            visible.Clear();
            visibleSlots.Clear();
            for (int i = 0; i < sorted.Count; i++)
            {
                // known[i] is checked first so entities without a record never reach the
                // visibility rules.
                if (!known[i] || !Visibility.Allows(view, sorted[i])) continue;
                visible.Add(sorted[i]);
                visibleSlots.Add(i);
            }
            CapEntityCount(view);
        }

        private void CapEntityCount(ViewPoint view)
        {
            int excess = visible.Count - MaxEntities;
            if (excess <= 0) return;
            // Only non-fighters are candidates, so the count is reduced only as far as the
            // non-fighters allow.
            foreach (var e in FarthestActors(view, excess)) dropped.Add(e.Id);
            RemoveDropped();
            dropped.Clear();
        }

        private byte[] Encode(Match match, ViewPoint view, uint ackSeq)
        {
            Fill(match, view, ackSeq);
            return SnapshotCodec.TryEncode(frame, wire, out byte[] bytes) ? bytes : null;
        }

        private void Fill(Match match, ViewPoint view, uint ackSeq)
        {
            frame.Clear();
            frame.Kind = Kind;
            frame.Tick = (uint)tick;
            frame.AckInputSeq = ackSeq;
            if (Kind == FrameKind.Full)
            {
                FillHeader(match);
                FillOwn(view);
                FillEntities(view);
                FillWatched(view);
                FillModeHud(match, view);
            }
            else FillPoses();
            // Events are selected for both frame kinds and per recipient, using its view and
            // acknowledged input sequence.
            events.Select(tick, view, ackSeq, world, frame.Events);
        }

        private void FillHeader(Match match)
        {
            frame.State = match.State;
            // Timer is clamped to 0..1023, WinTeam to 0..6 and each team's sixtieths to 0..59; a
            // missing sixtieths entry counts as 0.
            frame.Timer = Mathf.Clamp(match.Timer, 0, 1023);
            frame.HasWinner = match.State == MatchState.Results || match.State == MatchState.Finished;
            frame.WinTeam = frame.HasWinner ? Mathf.Clamp((int)match.WinTeam, 0, 6) : 0;
            for (int i = 0; i < 7; i++)
            {
                // Teams 0 to 6 are tried in order, and a team with no entry in Scores is left out
                // of the frame.
                if (!match.Scores.TryGetValue((Team)i, out int score)) continue;
                frame.Scores.Add(new Net.TeamScore(i, score,
                    Mathf.Clamp(match.ScoreSixtieths.TryGetValue((Team)i, out int sixtieths) ? sixtieths : 0, 0, 59)));
            }
            DeathRing ring = match.World.Ring;
            frame.HasRing = ring.Active;
            if (ring.Active)
            {
                frame.RingX = ring.Center.x;
                frame.RingY = ring.Center.y;
                frame.RingRadius = ring.Radius;
            }
            FillStats(match);
        }

        /// <summary>
        /// The match stats block, when it is due this tick: every 180 ticks
        /// during play, every 30 ticks in the endings, and after a change of
        /// the stats version no sooner than 30 ticks after the last one. Filled
        /// once per tick and shared by every recipient that tick.
        /// </summary>
        private void FillStats(Match match)
        {
            if (statsTick != tick)
            {
                statsTick = tick;
                int elapsed = tick - statsSentTick;
                bool ending = match.State == MatchState.Results || match.State == MatchState.Finished;
                // elapsed < 0 also makes it due when the tick is earlier than the last send.
                // Example: sent at tick 100 during play, it is next due at 280. A version change
                // seen at tick 115 (elapsed 15) waits until tick 130 (elapsed 30).
                statsDue = elapsed < 0 || elapsed >= (ending ? StatsIntervalEnding : StatsIntervalPlay)
                    || (match.Stats.Version != statsSentVersion && elapsed >= StatsMinGap);
                if (statsDue)
                {
                    stats.Fill(match, wire.Index.Actors);
                    statsSentTick = tick;
                    statsSentVersion = match.Stats.Version;
                }
            }
            if (!statsDue) return;
            frame.HasStats = true;
            // The block built once this tick is copied into the frame for every recipient, because
            // the frame is cleared per recipient.
            frame.Stats.CopyFrom(stats);
        }

        private void FillOwn(ViewPoint view)
        {
            // Zero stands for no id when the recipient has no living fighter.
            frame.OwnFighterId = view.Own?.Id ?? 0;
            frame.ViewTargetId = view.Own?.ViewTargetId ?? 0;
            frame.AimOriginId = view.Own?.AimOriginId ?? 0;
        }

        private void FillEntities(ViewPoint view)
        {
            for (int i = 0; i < visible.Count; i++)
            {
                Entity e = visible[i];
                if (dropped.Contains(e.Id)) continue;
                // EntityRecord is taken from the per-tick list; the cursor is set on the copy
                // before it is added, with this recipient's cursor mode.
                EntityRecord record = records[visibleSlots[i]];
                if (e is Fighter f) SetCursor(view, f, ref record);
                frame.Entities.Add(record);
            }
        }

        /// <summary>The cursor presentation bits, from the same rule the client applies.</summary>
        private static void SetCursor(ViewPoint view, Fighter f, ref EntityRecord record)
        {
            record.Cursor = Visibility.CursorOf(view, f);
            record.CursorX = f.Cursor.x;
            record.CursorY = f.Cursor.y;
        }

        /// <summary>The watched fighter's instant values for the local HUD, when those are sent.</summary>
        private void FillWatched(ViewPoint view)
        {
            Fighter watched = view.Private ? view.Watched
                : view.Own != null && !view.Own.Def.NonCombatant ? view.Own : null;
            // Requires FillEntities to have run first: the watched values are sent only when the
            // watched fighter's record is already in this frame.
            if (watched == null || frame.IndexOfEntity(watched.Id) < 0) return;
            frame.HasWatched = true;
            frame.Watched = EntityRecords.Watched(watched);
            var samples = hud.Of(watched);
            // A null sample list from the sampler means no HUD block, while the watched values
            // above are still sent.
            if (samples == null) return;
            frame.HasHud = true;
            frame.Hud.AddRange(samples);
        }

        /// <summary>
        /// A mode's own HUD samples for this recipient: for the team of the
        /// fighter it views privately, otherwise of its own fighter.
        /// </summary>
        private void FillModeHud(Match match, ViewPoint view)
        {
            if (!modeHud.Active) return;
            Fighter watched = view.Private && view.Watched != null ? view.Watched : view.Own;
            // Team -1 when there is no watched fighter or it is a non-combatant.
            int team = watched != null && !watched.Def.NonCombatant ? (int)watched.Team : -1;
            var samples = modeHud.For(match, view.PlayerId, team);
            if (samples == null) return;
            frame.HasModeHud = true;
            frame.ModeHud.AddRange(samples);
        }

        private void FillPoses()
        {
            for (int i = 0; i < visible.Count; i++)
            {
                Entity e = visible[i];
                if (dropped.Contains(e.Id)) continue;
                // The pose is built from the entity's current state and the grid prepared in
                // BeginTick for the same sorted slot.
                frame.Poses.Add(EntityRecords.Pose(e, grids[visibleSlots[i]]));
            }
        }

        private byte[] Trim(Match match, ViewPoint view, uint ackSeq)
        {
            Sizes.Trimmed++;
            WarnOnce(string.Format("snapshots over {0} bytes (first: player {1}, tick {2}): actors' looks and the farthest actors are left out",
                MaxMessageBytes, view.PlayerId, tick));
            // First attempt on full frames: refill with nothing dropped and clear every actor's
            // look and overlays. Half frames carry no records to strip.
            if (Kind == FrameKind.Full)
            {
                StripActorLooks(match, view, ackSeq);
                if (SnapshotCodec.TryEncode(frame, wire, out byte[] bytes)) return bytes;
            }
            // Doubles the number of farthest non-fighters dropped on each attempt. Example: 100
            // visible tries 8, 16, 32, 64 and 128, stopping before 256 > 200. By the last attempt
            // the count exceeds the candidates, so all non-fighters are gone.
            for (int n = 8; n <= visible.Count * 2; n *= 2)
            {
                dropped.Clear();
                foreach (var e in FarthestActors(view, n)) dropped.Add(e.Id);
                Fill(match, view, ackSeq);
                // Fill rebuilds the entity list from records, so the looks must be stripped again
                // after every refill.
                if (Kind == FrameKind.Full) StripActorLooks();
                if (SnapshotCodec.TryEncode(frame, wire, out byte[] bytes)) return bytes;
            }
            log.Error(string.Format("[Match] a snapshot for player {0} at tick {1} does not fit even without actors", view.PlayerId, tick));
            return null;
        }

        private void StripActorLooks(Match match, ViewPoint view, uint ackSeq)
        {
            Fill(match, view, ackSeq);
            StripActorLooks();
        }

        private void StripActorLooks()
        {
            for (int i = 0; i < frame.Entities.Count; i++)
            {
                var r = frame.Entities[i];
                if (!r.IsActor) continue;
                // The record is changed on a local copy and then written back into the frame's
                // list at the same index.
                r.Look = 0;
                r.Overlays = null;
                frame.Entities[i] = r;
            }
        }

        private List<Entity> FarthestActors(ViewPoint view, int count)
        {
            // Distance is measured from the watched fighter, else the own fighter, else the centre
            // of the world bounds.
            Vector2 from = view.Watched?.Position ?? view.Own?.Position ?? world.Config.Bounds.center;
            var candidates = new List<Entity>();
            foreach (Entity e in visible) { if (!e.IsFighter) candidates.Add(e); }
            // Sorted by squared distance, descending, so the farthest come first and the first
            // count entries are kept.
            candidates.Sort((a, b) => (b.Position - from).sqrMagnitude.CompareTo((a.Position - from).sqrMagnitude));
            if (candidates.Count > count) candidates.RemoveRange(count, candidates.Count - count);
            return candidates;
        }

        private void RemoveDropped()
        {
            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            for (int i = visible.Count - 1; i >= 0; i--)
            {
                if (!dropped.Contains(visible[i].Id)) continue;
                visible.RemoveAt(i);
                visibleSlots.RemoveAt(i);
            }
        }

        private void WarnOnce(string message)
        {
            int paren = message.IndexOf('(');
            // Example: "quantizer PosX clamped a value or a NaN (first by tick 12)" becomes the
            // key "quantizer PosX clamped a value or a NaN ", so later ticks do not repeat it. A
            // message without '(' is its own key.
            string key = paren > 0 ? message.Substring(0, paren) : message;
            // After 100 distinct keys, nothing more is logged, whether new or repeated.
            if (warned.Count >= MaxWarnings || !warned.Add(key)) return;
            log.Warn("[Match] " + message);
        }
    }

    /// <summary>
    /// What reached the wire: a byte count per datagram, bucketed, for the match
    /// summary.
    /// </summary>
    public sealed class SnapshotSizes
    {
        private const int MaxBytes = 16384;
        private const int FragmentBytes = 1100;

        /// <summary>
        /// One histogram per frame kind, indexed by (int)kind, with one bucket per byte count from
        /// 0 to 16384.
        /// </summary>
        private readonly long[][] histogram = { new long[MaxBytes + 1], new long[MaxBytes + 1] };
        private readonly long[] count = new long[2];
        private readonly long[] total = new long[2];
        private readonly int[] max = new int[2];

        public long Fragmented { get; private set; }
        public long Trimmed { get; set; }

        public void Add(FrameKind kind, int bytes)
        {
            int k = (int)kind;
            // Sizes are clamped into 0..16384 before counting, so the histogram index always lies
            // within bounds.
            bytes = Math.Max(0, Math.Min(bytes, MaxBytes));
            histogram[k][bytes]++;
            count[k]++;
            total[k] += bytes;
            max[k] = Math.Max(max[k], bytes);
            if (kind == FrameKind.Full && bytes > FragmentBytes) Fragmented++;
        }

        public long Count(FrameKind kind) => count[(int)kind];
        public long TotalBytes(FrameKind kind) => total[(int)kind];
        public int Max(FrameKind kind) => max[(int)kind];
        public double Mean(FrameKind kind) => count[(int)kind] == 0 ? 0 : (double)total[(int)kind] / count[(int)kind];

        public int Percentile(FrameKind kind, double fraction)
        {
            long n = count[(int)kind];
            if (n == 0) return 0;
            // Nearest rank: with 10 datagrams, p50 wants the 5th smallest and p95 wants
            // ceil(9.5)=10, the largest. Math.Max makes the rank at least 1 for fraction 0.
            long wanted = Math.Max(1, (long)Math.Ceiling(fraction * n)), seen = 0;
            long[] hist = histogram[(int)kind];
            for (int bytes = 0; bytes < hist.Length; bytes++)
            {
                seen += hist[bytes];
                if (seen >= wanted) return bytes;
            }
            // Reached only when the wanted rank exceeds the count, as with a fraction above 1.
            return max[(int)kind];
        }

        public override string ToString() =>
            string.Format("full p50 {0} / p95 {1} / max {2} B, ", Percentile(FrameKind.Full, 0.50),
                Percentile(FrameKind.Full, 0.95), Max(FrameKind.Full)) +
            string.Format("pose p50 {0} / p95 {1} / max {2} B, ", Percentile(FrameKind.Half, 0.50),
                Percentile(FrameKind.Half, 0.95), Max(FrameKind.Half)) +
            string.Format("{0} fragmented, {1} trimmed", Fragmented, Trimmed);
    }
}
