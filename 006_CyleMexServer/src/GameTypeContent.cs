using System;
using System.Collections.Generic;
using System.Linq;
using GameCommons.CustomContent;
using GameCommons.Lua;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    // What a played (game type, arena) pair expands to: the game type ref, its description, which
    // classes are playable, and the ContentIndex built from the merged database. Built once per
    // selection; only the Quant table varies by arena and is memoised. The standard pair has no
    // package and uses the standard name, author and description.
    public class GameTypeContent
    {
        public const string StandardName = "Standard";
        public const string StandardAuthor = "CyleMex";
        public const string StandardDescription = "The standard CyleMex rules and classes.";

        /// <summary>
        /// Case-insensitive, so arena ids that differ only in case share one memoised table.
        /// </summary>
        readonly Dictionary<string, QuantTable> quantByArena =
            new Dictionary<string, QuantTable>(StringComparer.OrdinalIgnoreCase);

        // Over a database the caller has merged with exactly `package`'s sources (Load does; the standard
        // pair passes null). `summary` is that package's provenance summary — pass the one the load already
        // computed; it is computed here otherwise.
        public GameTypeContent(ContentDatabase database, PackageSnapshot package = null, GameTypeSummary summary = null)
        {
            Database = database ?? throw new ArgumentNullException("database");
            Package = package;
            Index = ContentIndex.Build(database, null);
            BaseHash = database.BaseHash;
            PackageHash = package != null ? package.Hash : Hash32.Zero;
            ContentKey = ContentHash.KeyOf(BaseHash, PackageHash);
            if(package == null)
            {
                GameType = new GameTypeRef { ContentHash = Hash32.Zero, Name = StandardName, Author = StandardAuthor, Version = "" };
                Description = StandardDescription;
            }
            else
            {
                // Without a caller-supplied summary, the package is summarised with a null base
                // source, unlike Load, which passes its base source.
                summary = summary ?? package.Summarize(null);
                GameType = GameTypeRefs.From(package, summary);
                Description = package.Manifest.Description ?? "";
            }
            PlayableClasses = Database.Fighters.All
                .Where(d => IsPlayable(d.Id)).Select(d => d.Id).OrderBy(id => id, StringComparer.Ordinal).ToArray();
        }

        // Loads the base sources merged with the package's own (strict mode); without a package this is
        // the standard content.
        public static GameTypeContent Load(IContentSource baseSource, PackageSnapshot package, ILuaLog log = null)
        {
            var database = ContentDatabase.Load(new ContentLoadOptions
            {
                Source = ContentSources.ForGameType(baseSource, package),
                Mode = ContentLoadMode.Strict,
                Log = log ?? new DebugLuaLog(),
            });
            return package != null
                ? new GameTypeContent(database, package, package.Summarize(baseSource))
                : (GameTypeContent)new StandardContent(database);
        }

        public ContentDatabase Database { get; }
        public ContentIndex Index { get; }
        public Hash32 BaseHash { get; }
        public Hash32 PackageHash { get; }
        public Hash32 ContentKey { get; }
        public PackageSnapshot Package { get; }     // null = the packageless standard game type
        public GameTypeRef GameType { get; }
        public string Description { get; }

        // The standard pair: no package.
        public bool IsStandard { get { return Package == null; } }

        // Whether the pair's package brings scripts of its own (the standard pair has none).
        public bool HasScripts { get { return Package != null && Package.HasScripts; } }

        public IReadOnlyList<string> PlayableClasses { get; }

        // The class a pick names — but only if the merged database offers it as playable; resolved to
        // the authored id.
        public string PlayableClassId(string id)
        {
            // IsPlayable has already shown the fighter exists, so GetFighter here returns
            // non-null. The authored Id is returned instead of the id as the pick wrote it.
            return IsPlayable(id) ? Database.GetFighter(id).Id : null;
        }

        // The arena a start names — but only if the merged database marks it selectable.
        public string SelectableArenaId(string id)
        {
            var arena = string.IsNullOrEmpty(id) ? null : Database.Arenas.Get(id);
            // An empty or null id never reaches the lookup.
            return (arena != null && arena.selectable) ? arena.id : null;
        }

        // "arena" when selectable, else the first selectable arena by menu order, then id — null when the
        // merged database offers no selectable arena at all.
        public string DefaultArenaId()
        {
            // The "arena" id wins whatever its menu order. Ties in menuOrder fall back to ordinal
            // id order, so the choice is the same on every host.
            return SelectableArenaId("arena")
                ?? Database.Arenas.All.Where(a => a.selectable).OrderBy(a => a.menuOrder).ThenBy(a => a.id, StringComparer.Ordinal)
                       .Select(a => a.id).FirstOrDefault();
        }

        public string ArenaName(string arenaId)
        {
            // An unknown arena shows its id, and a null id shows an empty string.
            return Database.Arenas.Get(arenaId)?.displayName ?? (arenaId ?? "");
        }

        // The authored DisplayName, or the id for a class this database does not name.
        public string ClassName(string classId)
        {
            return Database.GetFighter(classId)?.DisplayName ?? (classId ?? "");
        }

        // The arena's quant table, built once per arena over the merged database.
        public QuantTable QuantFor(string arenaId)
        {
            QuantTable quant;
            if(!quantByArena.TryGetValue(arenaId, out quant))
            {
                // An unknown id throws and is not cached, so each later call with it throws again.
                var arena = Database.Arenas.Get(arenaId) ?? throw new ArgumentException("unknown arena '" + arenaId + "'", "arenaId");
                quant = QuantTable.Build(arena, Database);
                // The entry is stored under the id exactly as the caller passed it.
                quantByArena[arenaId] = quant;
            }
            return quant;
        }

        // The pairing key of a base hash and a package hash.
        public static Hash32 KeyOf(Hash32 baseHash, Hash32 packageHash)
        {
            return ContentHash.KeyOf(baseHash, packageHash);
        }

        // A class is playable unless it is unknown, a non-combatant, or its class.json says playable=false.
        bool IsPlayable(string id)
        {
            var fighter = string.IsNullOrEmpty(id) ? null : Database.GetFighter(id);
            if(fighter == null || fighter.NonCombatant) return false;
            var json = Database.GetClassJson(fighter.Id);
            // A class with no class.json, or whose class.json leaves playable unset, counts as
            // playable.
            return json?.playable ?? true;
        }
    }

    // Match record loads handed to worker threads, bounded: no more than Cap run at once, extra loads
    // queue, and a load still running at `GiveUpSeconds` stops counting against the cap.
    //
    // All on the one host thread — no locking.
    public sealed class MatchLoads
    {
        // Half the cores, at least two.
        public static int DefaultCap
        {
            get { return System.Math.Max(2, System.Environment.ProcessorCount / 2); }
        }

        // A waiter that has not asked again for this long leaves the line.
        public const double StaleWaitSeconds = 1.0;

        readonly List<Load> loads = new List<Load>();
        readonly List<Waiter> line = new List<Waiter>();
        readonly ServerStats stats;
        readonly IServerLog log;
        public int Cap { get; set; } = DefaultCap;

        // A load running this long stops counting against the cap.
        public double GiveUpSeconds { get; set; } = 60;

        public MatchLoads(ServerStats stats, IServerLog log)
        {
            this.stats = stats ?? throw new ArgumentNullException("stats");
            this.log = log ?? NullServerLog.Instance;
        }

        public int Running { get { return loads.Count; } }
        public int Waiting { get { return line.Count; } }

        // Whether `match` may start its runner now. A match that may not waits in line, and asks again later.
        public bool TryStart(object match, double now)
        {
            // Refresh runs first so finished, given-up and stale entries free their slots and
            // places before this match's position is judged.
            Refresh(now);
            int position = PlaceInLine(match, now);
            // Only the waiters at the front of the line, up to the number of free slots, may
            // start. With Cap 4 and 3 loads running, only position 0 starts. When loads already
            // reach or exceed Cap, nobody starts.
            bool started = position < Cap - loads.Count;
            if(started) line.RemoveAt(position);
            Publish();
            return started;
        }

        // A runner that is still loading counts against the cap.
        public void Started(IMatchRunner runner, string label, double now)
        {
            stats.MatchLoadsStarted++;
            // A runner that has already left Loading is never tracked, so it never holds a slot.
            if(StateOf(runner) == RunnerState.Loading)
            {
                loads.Add(new Load { Runner = runner, Label = label, StartedAt = now });
            }
            Publish();
        }

        // A queued load whose match has gone away.
        public void Release(object match)
        {
            line.RemoveAll(w => w.Match == match);
            Publish();
        }

        // A match that gave up on its runner: one still loading stays counted and is disposed once its
        // load is done; one already finished is disposed now.
        public void Retire(IMatchRunner runner, string label, double now)
        {
            Load load = loads.Find(l => ReferenceEquals(l.Runner, runner));
            if(StateOf(runner) == RunnerState.Loading)
            {
                // A loading runner that was never tracked is added here so that Refresh disposes
                // it once it stops loading.
                if(load == null)
                {
                    load = new Load { Runner = runner, Label = label, StartedAt = now };
                    loads.Add(load);
                }
                // Abandoned marks the runner for disposal in Refresh instead of now, because it is
                // still loading.
                load.Abandoned = true;
                stats.MatchLoadsAbandoned++;
                Publish();
                return;
            }
            if(load != null) loads.Remove(load);
            Dispose(runner, label);
            Publish();
        }

        // Stop counting the loads whose runner finished and those running past GiveUpSeconds; abandoned
        // ones among them are disposed. Stale waiters leave the line.
        public void Refresh(double now)
        {
            // Walks backwards so RemoveAt does not shift entries that are not yet visited.
            for(int i = loads.Count - 1; i >= 0; i--)
            {
                Load load = loads[i];
                bool loading = StateOf(load.Runner) == RunnerState.Loading;
                // A faulted or finished runner is not loading, so it is dropped at once without
                // the timeout.
                bool givenUp = loading && now - load.StartedAt > GiveUpSeconds;
                if(loading && !givenUp) continue;
                loads.RemoveAt(i);
                if(givenUp)
                {
                    log.Warn(string.Format(
                        "{0}: its load still runs {1:0} s after it started; it no longer counts against the load cap",
                        load.Label, GiveUpSeconds));
                }
                // A given-up load that was abandoned is disposed here even though its state still
                // reads Loading.
                if(load.Abandoned) Dispose(load.Runner, load.Label);
            }
            // A waiter must ask again at least every StaleWaitSeconds, or it loses its place and
            // rejoins at the back.
            line.RemoveAll(w => now - w.AskedAt > StaleWaitSeconds);
            Publish();
        }

        // Free a runner's resources. A throwing Dispose is logged, not raised into the caller.
        public void Dispose(IMatchRunner runner, string label)
        {
            try
            {
                runner.Dispose();
            }
            catch(Exception err)
            {
                log.Error(label + ": the runner failed to dispose: " + LogText.Clean(err.Message, 400));
            }
        }

        // Where a match stands in the line, queueing it once if it is new to it.
        int PlaceInLine(object match, double now)
        {
            for(int i = 0; i < line.Count; i++)
            {
                // Asking again refreshes AskedAt, which keeps the waiter from counting as stale.
                // Its position is kept.
                if(line[i].Match == match) { line[i].AskedAt = now; return i; }
            }

            line.Add(new Waiter { Match = match, AskedAt = now });
            return line.Count - 1;
        }

        // A runner whose own state read throws counts as faulted.
        static RunnerState StateOf(IMatchRunner runner)
        {
            try
            {
                // A throwing Status read counts as Faulted, which takes the runner out of the
                // Loading count instead of pinning a slot.
                return runner.Status.State;
            }
            catch(Exception)
            {
                return RunnerState.Faulted;
            }
        }

        void Publish()
        {
            stats.MatchLoadsRunning = loads.Count;
            stats.MatchLoadsWaiting = line.Count;
            // The peak only ever grows over the life of this instance.
            stats.PeakMatchLoads = System.Math.Max(stats.PeakMatchLoads, loads.Count);
        }

        sealed class Load
        {
            public IMatchRunner Runner;
            public string Label;
            public double StartedAt;
            public bool Abandoned;
        }

        sealed class Waiter
        {
            public object Match;
            public double AskedAt;
        }
    }

    // Limits how often a match saves its restart point: a two-credit bucket, a save spends a credit,
    // and credits refill at one per CooldownSeconds (refilled lazily when asked).
    public sealed class RestartBudget
    {
        public const double CooldownSeconds = 3.0;
        public const int Burst = 2;

        double credits = Burst;
        double countedAt = double.NegativeInfinity;

        public void Spend(double now)
        {
            Refill(now);
            // Refilling before spending lets credits regained since the last call count. The floor
            // at zero keeps a save made with no credit from pushing the bucket negative, so
            // over-spending never adds extra wait.
            credits = System.Math.Max(0, credits - 1);
        }

        // 0 now; else the seconds until a whole credit is back
        public double WaitSeconds(double now)
        {
            Refill(now);
            // The small tolerance absorbs rounding from adding fractional refills, so a bucket
            // that is back to one credit is not reported as still waiting.
            if(credits >= 1 - 1e-9) return 0;
            // For example, two saves at t=0 leave 0 credits. At t=1.5 the bucket holds 0.5, so the
            // wait is (1 - 0.5) × 3 = 1.5 s.
            return (1 - credits) * CooldownSeconds;
        }

        void Refill(double now)
        {
            // countedAt starts at negative infinity, so the first call adds an infinite refill
            // that Min caps at Burst. A clock that goes backwards adds nothing but still moves
            // countedAt.
            if(now > countedAt) credits = System.Math.Min(Burst, credits + (now - countedAt) / CooldownSeconds);
            countedAt = now;
        }
    }
}
