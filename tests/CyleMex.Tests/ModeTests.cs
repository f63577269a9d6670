/*
 * Loads the shipped content from the data root and plays each custom mode on its own arena with
 * two wizards. It checks what the mode changes: statuses, team scores, and the frame row or column
 * of level objects. The nested Game builds the whole match and steps it the same way on every
 * tick. Lua ticks bracket each simulation step, events are drained, and any run that leaves Lua
 * errors behind fails. Two tests build their simulation directly instead: a rounds match with a
 * clean-sweep bonus, and the check of tuning limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameCommons.Lua;
using CyleMex.Model;
using CyleMex.Scripting;
using UnityEngine;
using MatchType = CyleMex.Model.MatchType;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>The shipped modes on their arenas, loaded and played as a local match loads and plays them.</summary>
    public class ModeTests
    {
        /// <summary>A Red and a Blue wizard on the mode's own arena, set to play at once.</summary>
        private sealed class Game : IDisposable
        {
            public readonly ContentDatabase Db;
            public readonly Simulation Sim;
            public readonly Fighter Red, Blue;
            /// <summary>
            /// Input is read again for every fighter on every tick, so a test can swap it mid-game;
            /// by default each fighter stands idle wherever it currently is.
            /// </summary>
            public Func<Fighter, InputFrame> Input = f => InputFrame.Idle(f.Position, 0f);

            public Game(string modeId, string arenaId)
            {
                Db = ContentDatabase.Load(new ContentLoadOptions
                {
                    Source = ContentSources.LoadBase(ScriptingTests.DataRoot()), Log = new CollectingLuaLog(),
                });
                ArenaJson arena = Db.Arenas.Get(arenaId);
                // Fails at once if the arena does not list the mode, so a mode is never tested on
                // an arena that was not set up for it.
                Assert.Contains(modeId, arena.CustomModes());
                // A score to win of 100 sits well above the few points any test here scores;
                // respawns take 60 ticks.
                Sim = Db.CreateSimulation(new WorldConfig { Bounds = arena.Bounds, BaseSizeMultiplier = Db.BaseSizeMultiplier },
                    new MatchRules { Type = MatchType.Custom, Custom = Db.GetMode(modeId), ScoreToWin = 100, RespawnTicks = 60 }, 5);
                Sim.Match.SpawnPoints.AddRange(arena.BuildSpawnPoints());
                // The flags, hills, bases, cart and bomb parts that the tests look up come into
                // the world's level objects here.
                ArenaObjects.Spawn(Sim.World, arena, Db.Lua);
                Red = Sim.Match.AddPlayer(1, "red", "wizard", Team.Red).Fighter;
                Blue = Sim.Match.AddPlayer(2, "blue", "wizard", Team.Blue).Fighter;
            }

            /// <summary>
            /// Returns the first level object with this definition id; LINQ's First throws when
            /// there is none, so a misspelt id fails the test at once.
            /// </summary>
            public Actor Object(string actorId) => Sim.World.LevelObjects.First(a => a.Def.Id == actorId);

            /// <summary>
            /// A team that has not scored yet may have no entry in Scores, so that case reads as 0.
            /// </summary>
            public int Score(Team team) => Sim.Match.Scores.TryGetValue(team, out int s) ? s : 0;

            public void Run(int ticks, Func<bool> until = null)
            {
                // The until check runs before each tick, so a condition that is already true runs
                // no ticks; ticks caps the run when the condition never comes true.
                for (int i = 0; i < ticks && !(until?.Invoke() ?? false); i++)
                {
                    Db.Lua.BeginTick();
                    // Inputs are set after BeginTick and before Step, so the step reads this
                    // tick's frames.
                    foreach (var f in new[] { Red, Blue }) Sim.SetInput(f.PlayerId, Input(f));
                    Sim.Step();
                    Db.Lua.EndTick();
                    // The list is discarded; draining only empties the event queue each tick.
                    Sim.DrainEvents(new List<SimEvent>());
                }
                // This is checked once after the loop, so a script error at any point in the run
                // fails the test even if the later asserts would pass.
                Assert.Equal(0, Db.Lua.Health.ErrorCount);
            }

            /// <summary>
            /// Ends the simulation on the database that created it; the tests' using declarations
            /// make this run even when an assertion throws.
            /// </summary>
            public void Dispose() => Db.EndSimulation(Sim);
        }

        /// <summary>
        /// Builds an idle frame at the fighter's own position with one action code set, so the
        /// fighter holds that action without moving.
        /// </summary>
        private static InputFrame Holding(Fighter f, int action)
        {
            var input = InputFrame.Idle(f.Position, 0f);
            input.Action = action;
            return input;
        }

        /// <summary>
        /// Red starts on the Blue flag and picks it up within five ticks. Red is then moved to the
        /// Red flag's starting spot, and five more ticks give Red one point and remove has_flag.
        /// </summary>
        [Fact]
        public void CtfCarriesTheFoesFlagHomeForAPoint()
        {
            using var game = new Game("ctf", "banner_gulch");
            Actor blueFlag = game.Sim.World.LevelObjects.First(a => a.Def.Id == "ctf_flag" && a.Team == Team.Blue);
            Actor redFlag = game.Sim.World.LevelObjects.First(a => a.Def.Id == "ctf_flag" && a.Team == Team.Red);
            Vector2 home = redFlag.Position;
            game.Red.Position = blueFlag.Position;
            game.Run(5);
            Assert.True(game.Red.HasStatus("has_flag"));
            game.Red.Position = home;
            game.Run(5);
            Assert.Equal(1, game.Score(Team.Red));
            Assert.False(game.Red.HasStatus("has_flag"));
        }

        /// <summary>
        /// After 130 ticks alone on the hill, the hill shows Red's row (Red + 1) and Red has at
        /// least 2 points. A Blue fighter placed 40 units from the hill's centre sets the row back
        /// to 0 within two ticks.
        /// </summary>
        [Fact]
        public void KothScoresTheTeamAloneOnTheHill()
        {
            using var game = new Game("koth", "crown_hill");
            Actor hill = game.Object("koth_hill");
            game.Red.Position = hill.Position;
            game.Run(130);
            Assert.Equal((int)Team.Red + 1, hill.FrameRow);
            Assert.True(game.Score(Team.Red) >= 2);
            game.Blue.Position = hill.Position + new Vector2(40f, 0f);
            game.Run(2);
            Assert.Equal(0, hill.FrameRow);
        }

        /// <summary>
        /// The arena has five bases. Red, standing on the first one, does not own it after 150
        /// ticks but does after 60 more, so the capture time falls between 150 and 210 ticks.
        /// </summary>
        [Fact]
        public void DominationTakesABaseAfterTheCaptureTime()
        {
            using var game = new Game("domination", "harvest_basin");
            Assert.Equal(5, game.Sim.World.LevelObjects.Count(a => a.Def.Id == "dom_base"));
            Actor target = game.Object("dom_base");
            game.Red.Position = target.Position;
            game.Run(150);
            Assert.Equal(0, target.FrameRow);
            game.Run(60);
            Assert.Equal((int)Team.Red + 1, target.FrameRow);
        }

        /// <summary>
        /// Red stands 50 units left of the cart and Blue far off at (1700, 700), and both hold
        /// Mobility. After 60 ticks the cart has moved toward greater x, shows frame row 1, and Red
        /// has the mounted status.
        /// </summary>
        [Fact]
        public void PayloadRollsTowardTheSideBesideItAndMobilityMounts()
        {
            using var game = new Game("payload", "powder_run");
            Assert.True(game.Sim.Cache<PayloadState>().Rule.InteractOnMobility);
            Actor cart = game.Object("payload_cart");
            float start = cart.Position.x;
            game.Red.Position = cart.Position + new Vector2(-50f, 0f);
            game.Blue.Position = new Vector2(1700f, 700f);
            game.Input = f => Holding(f, ActionCodes.Mobility);
            game.Run(60);
            Assert.True(cart.Position.x > start);
            Assert.Equal(1, cart.FrameRow);
            Assert.True(game.Red.HasStatus("mounted"));
        }

        /// <summary>
        /// Red holds the bomb after two ticks and mounts by holding Mount while Blue idles. On the
        /// bomb site Red stops being mounted and starts planting. The control's column reaches 3,
        /// and once all input is idle the match leaves Fighting within 1810 ticks, with column 4
        /// and one point for Red.
        /// </summary>
        [Fact]
        public void BombIsCarriedMountedPlantedAndGoesOff()
        {
            using var game = new Game("bomb", "dust");
            game.Run(2);
            Assert.True(game.Red.HasStatus("has_bomb"));
            game.Input = f => f == game.Red ? Holding(f, ActionCodes.Mount) : InputFrame.Idle(f.Position, 0f);
            game.Run(40);
            Assert.True(game.Red.HasStatus("mounted"));

            Actor control = game.Object("bomb_control");
            game.Red.Position = game.Object("bomb_site").Position;
            game.Run(90);
            Assert.True(game.Red.HasStatus("planting") && !game.Red.HasStatus("mounted"));
            // Stops as soon as the column reaches 3, so the next assert fails only when 120 ticks
            // were not enough.
            game.Run(120, () => control.FrameCol == 3);
            Assert.Equal(3, control.FrameCol);
            game.Input = f => InputFrame.Idle(f.Position, 0f);
            game.Run(30 * 60 + 10, () => game.Sim.Match.State != MatchState.Fighting);
            Assert.Equal(4, control.FrameCol);
            Assert.Equal(1, game.Score(Team.Red));
        }
        /// <summary>
        /// Red has the sweeper (player 1) and a mate (player 5) against two Blue foes and one Green
        /// foe (players 2 to 4), each with one life, in a competitive rounds match.
        /// </summary>
        [Fact]
        public void CleanSweepDoublesTheKillsOfTheOnlyTeamThatKilled()
        {
            var db = ContentDatabase.Load(new ContentLoadOptions
            {
                Source = ContentSources.LoadBase(ScriptingTests.DataRoot()), Log = new CollectingLuaLog(),
            });
            ArenaJson arena = db.Arenas.Get("arena");
            var sim = db.CreateSimulation(new WorldConfig { Bounds = arena.Bounds, BaseSizeMultiplier = db.BaseSizeMultiplier },
                new MatchRules { Type = MatchType.Rounds, ScoreToWin = 50, Lives = 1, Mode = new ModeTuning { CleanSweep = 1 }, Competitive = true }, 5);
            try
            {
                sim.Match.SpawnPoints.AddRange(arena.BuildSpawnPoints());
                var sweeper = sim.Match.AddPlayer(1, "red", "wizard", Team.Red).Fighter;
                sim.Match.AddPlayer(5, "mate", "wizard", Team.Red);
                Team[] foes = { Team.Blue, Team.Blue, Team.Green };
                for (int i = 0; i < foes.Length; i++) sim.Match.AddPlayer(i + 2, "foe", "wizard", foes[i]);
                void Step() { db.Lua.BeginTick(); sim.Step(); db.Lua.EndTick(); sim.DrainEvents(new List<SimEvent>()); }
                sim.Match.BeginRounds();
                // Rounds open with a lead-in, so up to 400 steps pass before the state becomes
                // Fighting.
                for (int i = 0; i < 400 && sim.Match.State != MatchState.Fighting; i++) Step();
                // Play starts with spawn protection, which keeps hits off but not damage dealt directly.
                foreach (var p in sim.Match.Players.Where(p => p.Team != Team.Red))
                    p.Fighter.TakeDamage(100000f, Team.Red, Vector2.up, sweeper.Id);
                // The round ends on the three kills credited to the sweeper. Three kills doubled
                // by the clean-sweep rule give Red 6 points.
                for (int i = 0; i < 120 && sim.Match.State == MatchState.Fighting; i++) Step();
                Assert.Equal(MatchState.RoundOver, sim.Match.State);
                Assert.True(sim.Match.Sweeping);
                Assert.Equal(6, sim.Match.Scores[Team.Red]);
            }
            finally { db.EndSimulation(sim); }
        }

        /// <summary>
        /// A max health of -500 yields a problem and 400 yields none, and the shipped base tuning
        /// breaks no limit.
        /// </summary>
        [Fact]
        public void TuningLimitsRefuseANumberOutOfBounds()
        {
            var db = ContentDatabase.Load(new ContentLoadOptions
            {
                Source = ContentSources.LoadBase(ScriptingTests.DataRoot()), Log = new CollectingLuaLog(),
            });
            Assert.NotNull(TuningPatch.NumberProblem("wizard.basic.max_health", -500, db.TuningLimits));
            Assert.Null(TuningPatch.NumberProblem("wizard.basic.max_health", 400, db.TuningLimits));
            Assert.Empty(db.TuningLimits.Violations(db.BaseTuning));
        }
    }
}
