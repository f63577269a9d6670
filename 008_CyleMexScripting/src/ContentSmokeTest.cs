/*
 * Runs the content instead of only checking it: every playable combatant class gets a solo duel
 * against idle dummies, then brawls are played on each arena and for each scripted mode on an
 * arena that supports it. Run drives the whole sweep, Solo and Brawl build a simulation with
 * NewSim and feed inputs each tick, and every tick goes through Step, which times it and hands it
 * to the shared Probe. Probe collects deduplicated problems into the Result and stops the sweep
 * once MaxProblems is reached or the Lua host reports a fault. HudProbe and ModeHudProbe check the
 * values returned by hud() against the HUD layouts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GameCommons.Lua;
using MoonSharp.Interpreter;
using CyleMex.Model;
using UnityEngine;

namespace CyleMex.Scripting
{
    /// <summary>
    /// Plays every class and every brawl in a database, watchfully.
    ///
    /// Each class gets a quiet duel against dummies: its HUD is read every tick, it is hammered
    /// with every action it has, and each brawl gets a scrap with every class on it doing a
    /// little of everything.  The point is to *run* the content — the static checker proves it
    /// is legal, this proves it holds.
    /// </summary>
    public static class ContentSmokeTest
    {
        /// <summary>
        /// Tuning for one run; Run uses a default instance when none is passed.
        /// </summary>
        public sealed class Options
        {
            public List<string> Arenas;                     // null: the arenas the content ships
            /// <summary>
            /// Ticks each action is held in a solo duel, before the lapse, the one-tick tap and the
            /// idle stretch that follow it.
            /// </summary>
            public int HoldTicks = 90;
            /// <summary>
            /// Ticks each brawl lasts; the mode HUD is sampled every 30 of them, so the default
            /// 1800 gives 60 samples.
            /// </summary>
            public int BrawlTicks = 1800;
            /// <summary>
            /// Seeds both the simulation and the brawl's System.Random, so a run with the same
            /// content and options repeats the same inputs.
            /// </summary>
            public int Seed = 1;
            /// <summary>
            /// Cap on recorded problems; once reached, Probe.Full ends every loop early.
            /// </summary>
            public int MaxProblems = 20;
        }

        public sealed class Result
        {
            /// <summary>
            /// Deduplicated, each cut to 300 characters by Probe.Add; an empty list means the run
            /// passed.
            /// </summary>
            public readonly List<string> Problems = new List<string>();
            public long PeakCallInstructions;
            public long PeakTickInstructions;
            public int PeakActors;
            /// <summary>
            /// 99th percentile of per-tick wall time across all solos and brawls together, filled
            /// in only when at least one tick ran.
            /// </summary>
            public double P99TickMs;
            public int Ticks;
            public bool Passed { get { return Problems.Count == 0; } }
        }

        /// <summary>
        /// Solos run before brawls, and arena brawls run before mode brawls. Every loop checks Full
        /// and the Lua fault flag before starting the next match, so one broken script or a flood
        /// of problems ends the sweep early.
        /// </summary>
        public static Result Run(ContentDatabase db, Options options = null)
        {
            options = options ?? new Options();
            Result result = new Result();
            // Without Lua nothing can be driven, so this returns a failed result at once rather
            // than running empty matches.
            if (!db.RunsLua)
            {
                result.Problems.Add("the smoke test needs a Full database");
                return result;
            }
            // Ordinal sorting fixes the order of the duels and the class each brawl seat gets,
            // which keeps runs comparable.
            List<string> classIds = db.Fighters.AllJson
                .Where(c => c.playable && !c.nonCombatant)
                .Select(c => c.id)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToList();
            if (classIds.Count == 0)
            {
                result.Problems.Add("no class can be played");
                return result;
            }

            List<double> tickTimes = new List<double>();
            // One Probe is shared by every match, so deduplication and the problem cap apply
            // across the whole run.
            Probe probe = new Probe(db, result, options.MaxProblems);

            // Each class has its own logic, so each gets its own duel.
            foreach (string classId in classIds)
            {
                if (probe.Full) break;
                if (db.Lua.Health.Faulted) break;
                Solo(db, classId, classIds, options, probe, tickTimes);
            }
            // Then the brawls: every arena, with team deathmatch where it supports it.
            HashSet<ValueTuple<string, RoomMode>> played = new HashSet<ValueTuple<string, RoomMode>>();
            foreach (string arenaId in ArenasFor(db, options))
            {
                if (probe.Full) break;
                if (db.Lua.Health.Faulted) break;
                ArenaJson arena = db.Arenas.Get(arenaId);
                // An arena that cannot be found still gets team deathmatch here; Brawl then
                // reports it as missing and returns.
                RoomMode mode = arena == null || arena.Supports(MatchType.TeamDeathmatch)
                    ? new RoomMode(MatchType.TeamDeathmatch, null)
                    : RoomModes.Default(db, arena);
                played.Add(new ValueTuple<string, RoomMode>(arenaId, mode));
                Brawl(db, arenaId, mode, classIds, options, probe, tickTimes);
            }
            // And then every mode in the game, each on an arena it fits.
            foreach (ValueTuple<string, RoomMode> pair in ModesFor(db))
            {
                string arenaId = pair.Item1;
                RoomMode mode = pair.Item2;
                if (probe.Full) break;
                if (db.Lua.Health.Faulted) break;
                // HashSet.Add returns false for a pair already in the set, which skips the
                // duplicate brawl.
                if (!played.Add(new ValueTuple<string, RoomMode>(arenaId, mode))) continue;
                Brawl(db, arenaId, mode, classIds, options, probe, tickTimes);
            }
            // Checked after the loops, so a fault that cut the sweep short is always recorded,
            // even if it came from the last tick.
            if (db.Lua.Health.Faulted)
                probe.Add("the scripts were stopped: " + db.Lua.Health.Fault);

            result.PeakCallInstructions = db.Lua.Budget.PeakCallInstructions;
            result.PeakTickInstructions = db.Lua.Budget.PeakTickInstructions;
            if (tickTimes.Count > 0)
            {
                tickTimes.Sort();
                // Nearest-rank index on the sorted times: with 200 ticks, (int)(198.0) gives index
                // 198; with 50 ticks, (int)(49.5) gives 49. The Math.Min keeps the index in range.
                result.P99TickMs = tickTimes[Math.Min(tickTimes.Count - 1, (int)(tickTimes.Count * 0.99))];
            }
            result.Ticks = tickTimes.Count;
            return result;
        }

        // ----- arenas, modes, matches ----------------------------------------

        private static IEnumerable<string> ArenasFor(ContentDatabase db, Options options)
        {
            // An explicit list is returned as given, so a listed id missing from the content turns
            // into a problem in Brawl.
            if (options.Arenas != null)
                return options.Arenas;
            // The arenas the package ships, else the default arena, else any arena at all.
            var list = new List<string>();
            if (db.Package != null)
                foreach (string path in db.Package.Paths)
                    if (path.StartsWith("arenas/", StringComparison.Ordinal) && path.EndsWith(".json", StringComparison.Ordinal))
                        list.Add(path.Substring("arenas/".Length, path.Length - "arenas/".Length - ".json".Length));
            if (list.Count > 0) return list;
            // Falls back to the arena with id "arena", then to the first arena the database lists,
            // then to no arenas, in which case no arena brawls run.
            if (db.Arenas.Get("arena") != null) return new[] { "arena" };
            ArenaJson a = db.Arenas.All.FirstOrDefault();
            return a != null ? new[] { a.id } : Array.Empty<string>();
        }

        // Every mode the content defines, each put on the first arena (by id) that says it
        // supports it; a mode no arena supports is skipped.
        private static IEnumerable<ValueTuple<string, RoomMode>> ModesFor(ContentDatabase db)
        {
            // Modes are found only from package paths, so a database without a package yields no
            // mode brawls.
            if (db.Package == null)
                yield break;
            List<string> ids = new List<string>();
            foreach (string path in db.Package.Paths)
                if (path.StartsWith("modes/", StringComparison.Ordinal) && path.EndsWith(".json", StringComparison.Ordinal))
                    ids.Add(path.Substring("modes/".Length, path.Length - "modes/".Length - ".json".Length));
            // Ordinal sort fixes the order in which modes are played.
            ids.Sort(StringComparer.Ordinal);
            foreach (string id in ids)
            {
                ModeDef def = db.GetMode(id);
                if (def == null) continue;
                // Each mode goes on the first arena, by ordinal id, whose SupportsCustom accepts
                // the mode id.
                ArenaJson arena = db.Arenas.All
                    .Where(a => a.SupportsCustom(def.Id))
                    .OrderBy(a => a.id, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (arena == null) continue;
                yield return new ValueTuple<string, RoomMode>(arena.id, new RoomMode(MatchType.Custom, def));
            }
        }

        /// <summary>
        /// Builds a world sized to the arena, adds the arena's spawn points and objects, and makes
        /// sure at least some spawn points exist.
        /// </summary>
        private static Simulation NewSim(ContentDatabase db, ArenaJson arena, MatchRules rules, int seed)
        {
            // Without an arena the world is a 2400 by 1800 rectangle with its corner at the
            // origin.
            Rect bounds = arena?.Bounds ?? new Rect(0f, 0f, 2400f, 1800f);
            Simulation sim = db.CreateSimulation(new WorldConfig
            {
                BaseSizeMultiplier = db.BaseSizeMultiplier,
                Bounds = bounds,
            }, rules, seed);
            if (arena != null)
            {
                sim.Match.SpawnPoints.AddRange(arena.BuildSpawnPoints());
                ArenaObjects.Spawn(sim.World, arena, db.Lua);
            }
            // When neither the arena nor its objects supplied spawn points, seven are placed
            // evenly on a circle of radius 400 around the bounds centre.
            if (sim.Match.SpawnPoints.Count == 0)
            {
                for (int i = 0; i < 7; i++)
                {
                    // Steps of 2π/7 radians; i = 0 gives angle 0 and, through Sin and Cos, the
                    // point (centre.x, centre.y + 400).
                    float angle = i * Mathf.PI * 2f / 7f;
                    sim.Match.SpawnPoints.Add(new Vector2(
                        bounds.center.x + Mathf.Sin(angle) * 400f,
                        bounds.center.y + Mathf.Cos(angle) * 400f));
                }
            }
            return sim;
        }

        // ----- solo duels -----------------------------------------------------

        private static void Solo(ContentDatabase db, string classId, List<string> classes,
            Options options, Probe probe, List<double> tickTimes)
        {
            // Every solo uses the arena with id "arena", else the first arena listed; with no
            // arena at all, NewSim falls back to default bounds.
            ArenaJson arena = db.Arenas.Get("arena") ?? db.Arenas.All.FirstOrDefault();
            Simulation sim = NewSim(db, arena, new MatchRules { Type = MatchType.FreeForAll }, options.Seed);
            try
            {
                // The hero has player id 1; dummies take ids from 100 up, so the two ranges stay
                // apart for up to 99 dummies.
                MatchPlayer hero = sim.Match.AddPlayer(1, "hero", classId, Team.Red, isBot: true);
                // Dummies: one of every class, standing idle on the other team.
                List<MatchPlayer> dummies = new List<MatchPlayer>();
                int id = 100;
                // The dummy list includes a copy of the hero's own class.
                foreach (string dummy in classes)
                    dummies.Add(sim.Match.AddPlayer(id++, "dummy-" + dummy, dummy, Team.Green, isBot: true));

                // A class with no HUD layout is still driven; only the HUD checks are skipped.
                HudProbe hud = db.Huds.TryGetValue(classId, out ClassHudJson layout)
                    ? new HudProbe(classId, layout, hero, probe) : null;

                // Actions 1-6, then 8 and 9, then 7 with the energy kept full.
                foreach (int action in new[] { 1, 2, 3, 4, 5, 6, 8, 9, 7 })
                {
                    // Checked once per action; Drive checks again each tick, so a stop takes
                    // effect mid-action.
                    if (probe.Stop(db)) break;
                    Drive(sim, hero, dummies, action, options.HoldTicks,
                        keepEnergy: action == 7, probe: probe, hud: hud, tickTimes: tickTimes);
                    Drive(sim, hero, dummies, 0, 45, false, probe, hud, tickTimes);     // let the ability lapse
                    Drive(sim, hero, dummies, action, 1, keepEnergy: action == 7, probe, hud, tickTimes);
                    Drive(sim, hero, dummies, 0, 30, false, probe, hud, tickTimes);     // end interrupted
                }
                // Runs only when the loop ends normally; an exception skips it and is reported as
                // a solo problem instead.
                hud?.Report();
            }
            catch (Exception ex)
            {
                probe.Add($"solo {classId}: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // The finally ends the simulation even after an exception or an early break.
                db.EndSimulation(sim);
            }
        }

        /// <summary>
        /// Feeds one player-controlled hero and idle dummies for a number of ticks, stepping the
        /// simulation and sampling the hero's HUD after each tick.
        /// </summary>
        private static void Drive(Simulation sim, MatchPlayer hero, List<MatchPlayer> dummies,
            int action, int ticks, bool keepEnergy, Probe probe, HudProbe hud, List<double> tickTimes)
        {
            for (int i = 0; i < ticks; i++)
            {
                // Uses probe.Db, the database that built the Probe, so this is the same stop check
                // as in Solo.
                if (probe.Stop(probe.Db)) return;
                // Fighter is read again each tick because it can be null between deaths and
                // respawns; in that case only the dummies get input.
                Fighter fighter = hero.Fighter;
                if (fighter != null)
                {
                    // Refilling energy every tick lets an energy-hungry action be held for the
                    // whole stretch.
                    if (keepEnergy)
                        fighter.Energy = fighter.MaxEnergy;
                    // Aim at the nearest standing dummy, else straight ahead.
                    Fighter target = null;
                    float best = float.MaxValue;
                    foreach (MatchPlayer dummy in dummies)
                    {
                        Fighter other = dummy.Fighter;
                        // Ghosts are skipped so the hero does not keep aiming at a defeated dummy.
                        if (other == null || other.IsGhost) continue;
                        float d = (other.Position - fighter.Position).sqrMagnitude;
                        if (d < best) { best = d; target = other; }
                    }
                    Vector2 aim = target != null ? target.Position : fighter.Position + Vector2.right * 200f;
                    sim.SetInput(hero.PlayerId, new InputFrame
                    {
                        MoveX = (sim.Tick / 40) % 2 == 0 ? 1 : -1,
                        Aim = aim,
                        Facing = SimMath.Angle(aim - fighter.Position),
                        Action = action,
                    });
                }
                foreach (MatchPlayer dummy in dummies)
                {
                    if (dummy.Fighter == null) continue;
                    // A dummy that has drifted far off is drawn back toward the hero.
                    if (hero.Fighter != null &&
                        (dummy.Fighter.Position - hero.Fighter.Position).magnitude > 350f)
                        dummy.Fighter.Position = Vector2.Lerp(dummy.Fighter.Position, hero.Fighter.Position, 0.05f);
                    // Dummies get idle input each tick at their current position, so they stand
                    // still.
                    sim.SetInput(dummy.PlayerId, InputFrame.Idle(dummy.Fighter.Position, 0f));
                }

                Step(sim, probe, tickTimes);
                hud?.Observe();
            }
        }

        // ----- brawls ---------------------------------------------------------

        private static void Brawl(ContentDatabase db, string arenaId, RoomMode mode, List<string> classes,
            Options options, Probe probe, List<double> tickTimes)
        {
            ArenaJson arena = db.Arenas.Get(arenaId);
            // A missing arena is a problem, not an exception, so the sweep continues with the next
            // arena.
            if (arena == null)
            {
                probe.Add($"arena '{arenaId}' is not in the content");
                return;
            }
            // A mode with its own script is played by that script, with its usual score.
            MatchRules rules = mode.IsCustom && mode.Custom != null
                ? new MatchRules
                {
                    Type = MatchType.Custom,
                    Custom = mode.Custom,
                    RespawnTicks = 120,
                    ScoreToWin = MatchModes.UsualScore(MatchType.Custom, mode.Custom),
                    Lives = 2,
                }
                : new MatchRules
                {
                    Type = MatchType.TeamDeathmatch,
                    RespawnTicks = 120,
                    ScoreToWin = 15,
                    Lives = 2,
                };
            // Only used to label an exception caught below.
            string name = rules.Custom != null ? rules.Custom.Id + " on " + arenaId : arenaId;
            Simulation sim = NewSim(db, arena, rules, options.Seed);
            try
            {
                System.Random random = new System.Random(options.Seed);
                List<MatchPlayer> players = new List<MatchPlayer>();
                // Two players for every class, up to fourteen, dealt round the mode's teams.
                int teamCount = MatchModes.FixedTeams(rules.Type, rules.Custom);
                Team[] fixedTeams = teamCount == 2
                    ? new[] { Team.Red, Team.Green }
                    : teamCount == 1 ? new[] { Team.Red } : new[] { Team.Red, Team.Green, Team.Blue, Team.Yellow };
                // Two seats per class, capped at 14. With 3 classes and 2 teams, seat k gets class
                // k % 3 and team k % 2, so seats 0 to 5 are class 0 red, 1 green, 2 red, 0 green,
                // 1 red, 2 green.
                int seats = Math.Min(14, classes.Count * 2);
                for (int k = 0; k < seats; k++)
                {
                    Team team = fixedTeams[k % fixedTeams.Length];
                    players.Add(sim.Match.AddPlayer(k + 1, "p" + k, classes[k % classes.Count], team, isBot: false));
                }

                ModeHudProbe modeHud = rules.Custom != null &&
                    db.ModeHuds.TryGetValue(rules.Custom.Id, out ClassHudJson modeLayout)
                    ? new ModeHudProbe(rules.Custom.Id, modeLayout, probe) : null;

                // Each player holds a random action (a quarter of the time none) for a random
                // stretch of ticks.
                Dictionary<int, (int, int)> scripted = new Dictionary<int, (int, int)>();
                // Used as the destination whenever no enemy is found.
                Vector2 objective = arena.Bounds.center;
                for (int tick = 0; tick < options.BrawlTicks; tick++)
                {
                    // Returning inside the try still runs the finally, so the simulation is ended.
                    if (probe.Stop(db)) return;
                    foreach (MatchPlayer player in players)
                    {
                        Fighter fighter = player.Fighter;
                        if (fighter == null) continue;
                        // Energy is topped up at ticks 0, 600, 1200 and so on, so abilities do not
                        // stay starved for the whole brawl.
                        if (tick % 600 == 0)
                            fighter.Energy = fighter.MaxEnergy;
                        // A new plan is drawn when a player has none or the current one has
                        // expired (expiry tick at or before now).
                        if (!scripted.TryGetValue(player.PlayerId, out (int, int) plan) || plan.Item2 <= tick)
                        {
                            // Next(0, 10) gives 0 to 9; then a quarter of plans are forced to 0.
                            // Next(1, 80) holds the action for 1 to 79 ticks.
                            int action = random.Next(0, 10);
                            if (random.NextDouble() < 0.25) action = 0;
                            plan = (action, tick + random.Next(1, 80));
                            scripted[player.PlayerId] = plan;
                        }
                        // Head for the nearest enemy, wobbling, so the arena actually gets crossed.
                        Fighter foe = null;
                        float best = float.MaxValue;
                        foreach (Fighter other in sim.World.Fighters)
                        {
                            // Teammates, ghosts and non-combatants are skipped.
                            if (other == fighter || other.Team == fighter.Team || other.IsGhost || other.Def.NonCombatant) continue;
                            float d = (other.Position - fighter.Position).sqrMagnitude;
                            if (d < best) { best = d; foe = other; }
                        }
                        Vector2 onto = foe != null ? foe.Position : objective;
                        Vector2 delta = onto - fighter.Position;
                        sim.SetInput(player.PlayerId, new InputFrame
                        {
                            MoveX = Mathf.Abs(delta.x) > 60f ? Mathf.Sign(delta.x) : random.Next(-1, 2),
                            MoveY = Mathf.Abs(delta.y) > 60f ? Mathf.Sign(delta.y) : random.Next(-1, 2),
                            Aim = onto + new Vector2(random.Next(-40, 40), random.Next(-40, 40)),
                            Facing = SimMath.Angle(delta),
                            Action = plan.Item1,
                        });
                    }
                    Step(sim, probe, tickTimes);
                    // Sampled every 30 ticks: once for team -1 and once for each team in play.
                    if (modeHud != null && tick % 30 == 0)
                    {
                        modeHud.Observe(sim.Match, -1);
                        foreach (Team t in fixedTeams)
                            modeHud.Observe(sim.Match, (int)t);
                    }
                }
            }
            catch (Exception ex)
            {
                probe.Add($"brawl on {name}: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                db.EndSimulation(sim);
            }
        }

        // ----- the step -------------------------------------------------------

        private static void Step(Simulation sim, Probe probe, List<double> tickTimes)
        {
            LuaHost lua = probe.Db.Lua;
            long start = Stopwatch.GetTimestamp();
            lua.BeginTick();
            // An exception escaping the simulation is recorded and swallowed, so the match keeps
            // ticking and later ticks can still report problems.
            try { sim.Step(); }
            catch (Exception ex)
            {
                probe.Add($"tick {sim.Tick}: {ex.GetType().Name} out of the simulation: {ex.Message}");
            }
            finally
            {
                // EndTick runs even when Step threw, so every BeginTick is always paired.
                lua.EndTick();
            }
            // Stopwatch timestamps are converted to milliseconds through Stopwatch.Frequency; this
            // includes the Lua bracket but not AfterTick's checks.
            tickTimes.Add((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency);

            probe.AfterTick(sim);
        }

        /// <summary>
        /// Run-wide sink shared by every match: it caps and deduplicates problems, turns new Lua
        /// errors into problems, checks entity positions and the actor count, and drains events.
        /// </summary>
        private sealed class Probe
        {
            private readonly Result result;
            private readonly int max;
            /// <summary>
            /// Exact problem texts already recorded. Messages that carry a tick number differ from
            /// tick to tick, so they are not merged.
            /// </summary>
            private readonly HashSet<string> seen = new HashSet<string>();
            private readonly List<SimEvent> drained = new List<SimEvent>();
            /// <summary>
            /// Starts at the host's error count when the Probe is built, so errors from before the
            /// run are not blamed on the content.
            /// </summary>
            private int errorsSeen;

            public Probe(ContentDatabase db, Result result, int max)
            {
                Db = db;
                this.result = result;
                this.max = max;
                errorsSeen = db.Lua.Health.ErrorCount;
            }

            public ContentDatabase Db { get; }
            /// <summary>
            /// With MaxProblems at 0 or below this is true from the start, so nothing is recorded
            /// and no match gets past its first check.
            /// </summary>
            public bool Full { get { return result.Problems.Count >= max; } }
            public bool Stop(ContentDatabase db) { return Full || db.Lua.Health.Faulted; }

            public void Add(string problem)
            {
                // Once full, later problems are dropped silently.
                if (Full) return;
                // Long messages are cut to 300 characters plus an ellipsis before deduplication,
                // so two messages that differ only after that point count as one.
                if (problem.Length > 300)
                    problem = problem.Substring(0, 300) + "…";
                if (seen.Add(problem))
                    result.Problems.Add(problem);
            }

            public void AfterTick(Simulation sim)
            {
                LuaHealth health = Db.Lua.Health;
                // Several errors in one tick yield a single problem, quoting only LastError.
                if (health.ErrorCount > errorsSeen)
                {
                    errorsSeen = health.ErrorCount;
                    Add("script error: " + health.LastError);
                }
                int actors = 0;
                foreach (Entity entity in sim.World.AllEntities())
                {
                    // Counts every entity that is not a fighter as an actor; fighters are excluded
                    // from both the peak and the 1000 cap.
                    if (!entity.IsFighter) actors++;
                    if (float.IsNaN(entity.Position.x) || float.IsNaN(entity.Position.y) ||
                        float.IsInfinity(entity.Position.x) || float.IsInfinity(entity.Position.y))
                        Add($"{entity.Definition.Id} has no valid position at tick {sim.Tick}");
                }
                result.PeakActors = Math.Max(result.PeakActors, actors);
                // Reaching 1000 actors is reported with the tick, so a cap hit on several ticks
                // yields one problem per tick until the limit is reached.
                if (actors >= 1000)
                    Add($"the actor cap ({1000}) was reached at tick {sim.Tick}");
                // The events are drained every tick so they do not pile up.
                drained.Clear();
                // The list is cleared first and filled by DrainEvents; the events are discarded.
                sim.DrainEvents(drained);
            }
        }

        /// <summary>
        /// Reads a mode's <c>hud()</c> for a team and checks what it returned against the mode's
        /// HUD layout: no tables or functions, text only where the layout reads text or a tint,
        /// and crops within 0..1.
        /// </summary>
        private sealed class ModeHudProbe
        {
            private readonly string modeId;
            private readonly Probe probe;
            /// <summary>
            /// Maps each key the layout refers to onto the kind of value it expects, such as
            /// "text", "tint" or "crop", as returned by HudKeys.Referenced.
            /// </summary>
            private readonly SortedDictionary<string, string> expected;

            public ModeHudProbe(string modeId, ClassHudJson layout, Probe probe)
            {
                this.modeId = modeId;
                this.probe = probe;
                expected = HudKeys.Referenced(layout);
            }

            /// <summary>
            /// Checks a single sample at once, unlike HudProbe, and does not require every key to
            /// be present; keys the layout does not use and non-string keys are ignored.
            /// </summary>
            public void Observe(Match match, int team)
            {
                IModeBehaviour script = match.Rules.ModeScript;
                if (script == null) return;
                // A script that returns something other than a table is not checked.
                Table t = script.GetHudState(match, team) as Table;
                if (t == null) return;
                foreach (TablePair pair in t.Pairs)
                {
                    if (pair.Key.Type != DataType.String) continue;
                    if (!expected.TryGetValue(pair.Key.String, out string expectedType)) continue;
                    DynValue v = pair.Value;
                    string key = pair.Key.String;
                    if (v.Type == DataType.Table || v.Type == DataType.Function)
                        probe.Add($"mode {modeId} hud(): '{key}' is a {v.Type.ToString().ToLowerInvariant()}; the HUD reads numbers, true/false and text");
                    else if (v.Type == DataType.String && expectedType != "text" && expectedType != "tint")
                        probe.Add($"mode {modeId} hud(): '{key}' should be a number or true/false");
                    else if (expectedType == "crop" && v.Type == DataType.Number &&
                             (v.Number < -0.001 || v.Number > 1.001))
                        probe.Add($"mode {modeId} hud(): crop '{key}' = {v.Number:0.###} is outside 0..1");
                }
            }
        }

        /// <summary>
        /// Reads the player's HUD state every tick and checks it against the layout: every key
        /// the layout names must turn up in the table, as a number or true/false unless it is
        /// text or a tint, and every crop must lie within 0..1.  Tooltips the layout names must exist.
        /// </summary>
        private sealed class HudProbe
        {
            private readonly string classId;
            private readonly MatchPlayer player;
            private readonly Probe probe;
            private readonly SortedDictionary<string, string> expected;
            /// <summary>
            /// Every Lua type each key has returned across all samples; Report uses it once the
            /// duel is over.
            /// </summary>
            private readonly Dictionary<string, HashSet<DataType>> seen = new Dictionary<string, HashSet<DataType>>();
            /// <summary>
            /// Counts the ticks on which hud() returned a table; with zero samples Report stays
            /// silent.
            /// </summary>
            private int samples;

            public HudProbe(string classId, ClassHudJson layout, MatchPlayer player, Probe probe)
            {
                this.classId = classId;
                this.player = player;
                this.probe = probe;
                expected = HudKeys.Referenced(layout);
                // Tooltip references are checked once, when the probe is built, so they are
                // reported even if hud() never runs.
                foreach (HudWidgetJson widget in layout.widgets ?? Array.Empty<HudWidgetJson>())
                    if (widget.tooltip != null && (layout.tooltips == null || !layout.tooltips.ContainsKey(widget.tooltip)))
                        probe.Add($"huds/{classId}.json: widget tooltip '{widget.tooltip}' has no entry in tooltips");
                foreach (string ability in layout.abilities ?? Array.Empty<string>())
                    if (layout.tooltips == null || !layout.tooltips.ContainsKey(ability))
                        probe.Add($"huds/{classId}.json: ability '{ability}' has no entry in tooltips");
            }

            public void Observe()
            {
                Fighter fighter = player.Fighter;
                // A missing fighter, a missing behaviour or a non-table result skips the tick
                // without counting a sample.
                if (fighter == null || !(fighter.Def.Behaviour?.GetHudState(fighter) is Table t))
                    return;
                samples++;
                foreach (TablePair pair in t.Pairs)
                {
                    if (pair.Key.Type != DataType.String) continue;
                    if (!seen.TryGetValue(pair.Key.String, out HashSet<DataType> types))
                        seen[pair.Key.String] = types = new HashSet<DataType>();
                    types.Add(pair.Value.Type);

                    // Only crops are range-checked here; type checks for other keys wait for
                    // Report, where they are judged over all samples.
                    if (expected.TryGetValue(pair.Key.String, out string expectedType) &&
                        expectedType == "crop" && pair.Value.Type == DataType.Number &&
                        (pair.Value.Number < -0.001 || pair.Value.Number > 1.001))
                    {
                        probe.Add($"{classId} hud(): crop '{pair.Key.String}' = {pair.Value.Number:0.###} is outside 0..1");
                    }
                }
            }

            /// <summary>
            /// Called once after all of a duel's actions: a layout key never seen in any sample is
            /// reported, and a key that is not text or a tint fails only if none of its samples was
            /// a number or boolean.
            /// </summary>
            public void Report()
            {
                if (samples == 0) return;
                foreach (KeyValuePair<string, string> entry in expected)
                {
                    if (!seen.TryGetValue(entry.Key, out HashSet<DataType> types))
                    {
                        probe.Add($"{classId} hud() never returned '{entry.Key}', which huds/{classId}.json uses");
                        continue;
                    }
                    bool isNumber = types.Contains(DataType.Number) || types.Contains(DataType.Boolean);
                    if (entry.Value != "text" && entry.Value != "tint" && !isNumber)
                        probe.Add($"{classId} hud(): '{entry.Key}' should be a number or true/false");
                }
            }
        }
    }
}
