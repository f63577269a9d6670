/*
 * Loads the shipped base content from StreamingAssets/Data the three ways the game loads it
 * (presentation, menu shell, full play), runs its smoke test, and lets two bots play a deathmatch
 * to a winner with each simulation step inside a Lua tick. Other tests build small game-type
 * packages, pass them through an archive, and check that the validator accepts a tuning patch but
 * rejects broken Lua or an unknown tuning key. The last tests check that a zoom lock and a Lua
 * table with a gap read back as written, and that a script looping at load is stopped by an
 * instruction budget. DataRoot is also used by the other test classes to find the same content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GameCommons.Lua;
using MoonSharp.Interpreter;
using Newtonsoft.Json.Linq;
using CyleMex.Model;
using CyleMex.Scripting;
using MatchType = CyleMex.Model.MatchType;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>The shipped base content, loaded and played the way the game loads and plays it.</summary>
    public class ScriptingTests
    {
        /// <summary>StreamingAssets/Data beside the test build, else in the repository above it.</summary>
        internal static string DataRoot()
        {
            // Walks up from the test build's directory towards the filesystem root. The first
            // directory whose StreamingAssets/Data holds System/tuning.json wins, so a copy beside
            // the build is found before the repository's.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string data = Path.Combine(dir.FullName, "StreamingAssets", "Data");
                if (File.Exists(Path.Combine(data, "System", "tuning.json"))) return data;
            }
            // Reached only when no ancestor has the data, so the tests fail here instead of
            // loading from a wrong place.
            throw new DirectoryNotFoundException("no StreamingAssets/Data above " + AppContext.BaseDirectory);
        }

        /// <summary>
        /// With menus true the load both includes menus and is limited to them, which is how the
        /// shell database is built. A fresh CollectingLuaLog is used when no log is passed.
        /// </summary>
        private static ContentDatabase Load(IContentSource source, ContentLoadMode mode = ContentLoadMode.Full,
            bool menus = false, ILuaLog log = null) =>
            ContentDatabase.Load(new ContentLoadOptions
            {
                Source = source, Mode = mode, IncludeMenus = menus, MenusOnly = menus, Log = log ?? new CollectingLuaLog(),
            });

        /// <summary>
        /// Joins only Error-severity messages, used as the assertion message so a failed load says
        /// why.
        /// </summary>
        private static string Errors(ContentDatabase db) =>
            string.Join("\n", db.Report.Issues.Where(i => i.Severity == IssueSeverity.Error).Select(i => i.Message));

        [Fact]
        public void ShippedContentLoadsAsThePreloadLoadsIt()
        {
            // One source feeds all three loads, so they read the same files.
            var source = ContentSources.LoadBase(DataRoot());
            var presentation = Load(source, ContentLoadMode.Presentation);
            var shell = Load(source, menus: true);
            var play = Load(source);
            foreach (var db in new[] { presentation, shell, play })
                Assert.True(db.Report.IsUsable, Errors(db));
            // Sorted before comparing, so the order in which menus are registered doesn't matter.
            Assert.Equal(new[] { "confirm_leave", "esc_menu", "win_menu" }, shell.Menus.All.Select(m => m.Id).OrderBy(i => i));
            Assert.Contains(play.Fighters.AllJson, c => c.playable && !c.nonCombatant && c.id == "wizard");
            Assert.Equal("spectator", play.SpectatorClassId);
            Assert.True(play.Arenas.Get("arena").selectable);
            // Only the full play load must also be free of warnings, not just usable.
            Assert.DoesNotContain(play.Report.Issues, i => i.Severity == IssueSeverity.Warning);
            Assert.False(play.BaseHash.IsZero);
        }

        [Fact]
        public void SmokeTestPassesOnShippedContent()
        {
            var db = Load(ContentSources.LoadBase(DataRoot()));
            var result = ContentSmokeTest.Run(db);
            Assert.True(result.Passed, string.Join("\n", result.Problems));
            Assert.True(result.Ticks > 0);
        }

        [Fact]
        public void BotsPlayAShippedMatchToAWinner()
        {
            var db = Load(ContentSources.LoadBase(DataRoot()));
            ArenaJson arena = db.Arenas.Get("arena");
            // ScoreToWin 3 is the number the final score assertion checks against.
            var sim = db.CreateSimulation(new WorldConfig { Bounds = arena.Bounds, BaseSizeMultiplier = db.BaseSizeMultiplier },
                new MatchRules { Type = MatchType.Deathmatch, ScoreToWin = 3, RespawnTicks = 60 }, 7);
            try
            {
                sim.Match.SpawnPoints.AddRange(arena.BuildSpawnPoints());
                var brains = new Dictionary<int, BotBrain>();
                string[] classes = { "wizard", "bully" };
                for (int i = 0; i < classes.Length; i++)
                {
                    // Player ids start at 1: the wizard is id 1 on Red and the bully id 2 on
                    // Green, each driven by a Medium bot seeded 11 and 12.
                    sim.Match.AddPlayer(i + 1, classes[i], classes[i], i == 0 ? Team.Red : Team.Green, true);
                    brains[i + 1] = db.Bots.Create(BotSkill.Medium, i + 11);
                }
                // Capped at 60 * 60 * 5 = 18000 ticks, and stops as soon as the match ends.
                for (int tick = 0; tick < 60 * 60 * 5 && sim.Match.State != MatchState.Ended; tick++)
                {
                    // BeginTick and EndTick bracket both the bots' input and Step, in that order.
                    db.Lua.BeginTick();
                    foreach (var brain in brains)
                    {
                        // A player whose Fighter is null gets no input that tick.
                        Fighter f = sim.Match.FindPlayer(brain.Key).Fighter;
                        if (f != null) sim.SetInput(brain.Key, brain.Value.Think(f, sim.World));
                    }
                    sim.Step();
                    db.Lua.EndTick();
                    // Events are drained into a list that is dropped at once; this test doesn't
                    // look at them.
                    sim.DrainEvents(new List<SimEvent>());
                }
                // Lua faults and errors are checked before the outcome, so a script failure shows
                // as the message rather than as a missing winner.
                Assert.False(db.Lua.Health.Faulted, db.Lua.Health.Fault?.ToString());
                Assert.Equal(0, db.Lua.Health.ErrorCount);
                Assert.Equal(MatchState.Ended, sim.Match.State);
                Assert.Contains(sim.Match.WinTeam, new[] { Team.Red, Team.Green });
                // The winning team's score must equal ScoreToWin exactly.
                Assert.Equal(3, sim.Match.Scores[sim.Match.WinTeam]);
            }
            finally { db.EndSimulation(sim); }
        }

        /// <summary>
        /// Every package gets the same gametype.json manifest appended, so callers pass only their
        /// content files.
        /// </summary>
        private static PackageSnapshot Package(params (string Path, string Text)[] files)
        {
            var all = files.Select(f => new KeyValuePair<string, byte[]>(f.Path, Encoding.UTF8.GetBytes(f.Text))).Append(
                new KeyValuePair<string, byte[]>("gametype.json", Encoding.UTF8.GetBytes(
                    "{\"format\":1,\"id\":\"test-type\",\"name\":\"Test type\",\"version\":\"1\"}")));
            var problems = new List<string>();
            // Through an archive, as a game type travels.
            var snapshot = PackageSnapshot.FromArchive(PackageSnapshot.TryCreate(all, null, problems)?.ToArchive(), null, problems);
            Assert.True(snapshot != null, string.Join("\n", problems));
            return snapshot;
        }

        [Fact]
        public void ValidatorAcceptsATuningChangeAndRejectsBrokenLua()
        {
            var source = ContentSources.LoadBase(DataRoot());
            var tuned = GameTypeValidator.Validate(Package(("system/tuning.patch.json", "{\"wizard\":{\"basic\":{\"run_speed\":6}}}")),
                source, ValidationLevel.Simulation);
            Assert.True(tuned.Accepted, string.Join("\n", tuned.Errors));
            // Loading the same patch through ForGameType must set the wizard's run speed to the
            // patched 6.
            Assert.Equal(6f, Load(ContentSources.ForGameType(source, Package(("system/tuning.patch.json",
                "{\"wizard\":{\"basic\":{\"run_speed\":6}}}")))).GetFighter("wizard").RunSpeed);

            // The table is never closed, a Lua syntax error; the error must name wizard.lua.
            var broken = GameTypeValidator.Validate(Package(("classes/wizard.lua", "local wizard = {\nreturn wizard")),
                source, ValidationLevel.Simulation);
            Assert.False(broken.Accepted);
            Assert.Contains(broken.Errors, e => e.Contains("wizard.lua"));

            // An unknown tuning key is rejected already at ValidationLevel.Static, without
            // simulating.
            var unknown = GameTypeValidator.Validate(Package(("system/tuning.patch.json", "{\"wizard\":{\"basic\":{\"no_such\":1}}}")),
                source, ValidationLevel.Static);
            Assert.False(unknown.Accepted);
        }

        // ---- what a game type and a save write and read back ----

        [Fact]
        public void AZoomLockReadsBackAsItIsWritten()
        {
            var errors = new List<string>();
            var locks = SettingLocks.Parse(JObject.Parse("{\"maxZoomOut\":3.3}"), "gametype.json", errors);
            // Parsing, writing with ToJson and parsing again must give the same ZoomLimitTenths;
            // no errors may be collected from either pass.
            var again = SettingLocks.Parse(locks.ToJson(), "gametype.json", errors);
            Assert.Empty(errors);
            Assert.Equal(locks.ZoomLimitTenths, again.ZoomLimitTenths);
        }

        [Fact]
        public void ASavedTableWithAHoleKeepsItsNumberKeys()
        {
            // A minimal database from one empty tuning file, loaded only to get a Lua state for
            // building tables.
            var db = ContentDatabase.Load(new ContentLoadOptions
            {
                Source = MemorySource.FromText(new Dictionary<string, string> { ["system/tuning.json"] = "{}" }),
                Log = new CollectingLuaLog(),
            });
            Table items = db.Lua.NewTable();
            items.Set(1, DynValue.NewString("sword"));
            // Keys 1 and 3 leave a hole at 2; reading back must find "bow" still under number key
            // 3.
            items.Set(3, DynValue.NewString("bow"));
            string json = SaveJson.FromLua(DynValue.NewTable(items), out string why);
            // A null reason means the table could be written as JSON.
            Assert.Null(why);
            Assert.Equal("bow", SaveJson.ToLua(db.Lua, json).Table.Get(3).String);
        }

        [Fact]
        public void RunawayScriptIsStoppedByTheBudget()
        {
            // A status script that loops forever while it is loaded.
            var source = MemorySource.FromText(new Dictionary<string, string>
            {
                ["system/tuning.json"] = "{}",
                ["statuses/spin.json"] = "{}",
                ["statuses/spin.lua"] = "while true do end\nreturn {}",
            });
            var db = ContentDatabase.Load(new ContentLoadOptions
            {
                Source = source, Log = new CollectingLuaLog(), Limits = new LuaLimits { MaxLoadInstructions = 10000 },
            });
            Assert.True(db.Lua.Health.Faulted);
            Assert.Equal(LuaFaultKind.Instructions, db.Lua.Health.Fault.Kind);
            // The budget fault shows as kind Instructions and leaves the content report unusable.
            Assert.False(db.Report.IsUsable);
        }
    }
}
