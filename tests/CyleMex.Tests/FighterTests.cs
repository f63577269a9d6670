using System.Collections.Generic;
using System.Linq;
using CyleMex.Model;
using CyleMex.Scripting;
using UnityEngine;
using MatchType = CyleMex.Model.MatchType;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>The shipped fighters' abilities, played in a match of the shipped content.</summary>
    public class FighterTests
    {
        /// <summary>An engineer (player 1, Red) and a foe of the given class (player 2, Green), both past
        /// their spawn protection, the engineer at (400, 600) facing right and the foe standing still.</summary>
        private sealed class Duel
        {
            public readonly ContentDatabase Db;
            public readonly Simulation Sim;
            public readonly Fighter Engineer, Foe;

            public Duel(string foeClass)
            {
                Db = ContentDatabase.Load(new ContentLoadOptions
                {
                    Source = ContentSources.LoadBase(ScriptingTests.DataRoot()), Log = new GameCommons.Lua.CollectingLuaLog(),
                });
                ArenaJson arena = Db.Arenas.Get("arena");
                Sim = Db.CreateSimulation(new WorldConfig { Bounds = arena.Bounds, BaseSizeMultiplier = Db.BaseSizeMultiplier },
                    new MatchRules { Type = MatchType.Deathmatch, ScoreToWin = 99, RespawnTicks = 60 }, 3);
                Sim.Match.SpawnPoints.AddRange(arena.BuildSpawnPoints());
                Sim.Match.AddPlayer(1, "engineer", "engineer", Team.Red, true);
                Sim.Match.AddPlayer(2, foeClass, foeClass, Team.Green, true);
                Engineer = Sim.Match.FindPlayer(1).Fighter;
                Foe = Sim.Match.FindPlayer(2).Fighter;
                Step(150, 0);
                Engineer.Position = new Vector2(400f, 600f);
            }

            /// <summary>Steps n ticks with the engineer aiming at `aim` (300 px to its right by default)
            /// and holding `action`.</summary>
            public void Step(int n, int action, Vector2? aim = null)
            {
                for (int i = 0; i < n; i++)
                {
                    Db.Lua.BeginTick();
                    Vector2 at = aim ?? Engineer.Position + new Vector2(300f, 0f);
                    var input = InputFrame.Idle(Engineer.Position, SimMath.Angle(at - Engineer.Position));
                    input.Aim = at;
                    input.Action = action;
                    Sim.SetInput(1, input);
                    Sim.SetInput(2, InputFrame.Idle(Foe.Position, Foe.Rotation));
                    Sim.Step();
                    Db.Lua.EndTick();
                    Sim.DrainEvents(new List<SimEvent>());
                }
                Assert.Equal(0, Db.Lua.Health.ErrorCount);
            }

            public Actor Owned(string id) => Engineer.OwnedActors.FirstOrDefault(a => a.Def.Id == id && !a.IsDead);
        }

        [Fact]
        public void TheFansWindBlowsAFoeAwayAndTurnedRoundSucksItBack()
        {
            var duel = new Duel("bully");
            duel.Foe.Position = new Vector2(520f, 600f);
            duel.Step(3, ActionCodes.AbilityE);
            duel.Step(20, 0);
            Actor wind = duel.Owned("wind");
            Assert.NotNull(wind);
            Assert.True(duel.Foe.Position.x > 560f, "the wind did not blow the foe away: " + duel.Foe.Position);

            float blownTo = duel.Foe.Position.x;
            duel.Step(3, ActionCodes.AbilityE);
            duel.Step(10, 0);
            Assert.True(wind.Speed < 0f && duel.Foe.Position.x < blownTo - 10f, "the turned wind did not suck the foe back: " + duel.Foe.Position);
        }

        [Fact]
        public void TheEngineerAimsFromItsRocketUntilTheLeashIsSpent()
        {
            var duel = new Duel("bully");
            duel.Foe.Position = new Vector2(1200f, 300f);
            duel.Step(3, ActionCodes.Primary);
            Actor rocket = duel.Owned("rocket");
            Assert.NotNull(rocket);
            Assert.Equal(rocket.Id, duel.Engineer.AimOriginId);

            // Aimed straight down, the steered rocket turns to fly down.
            duel.Step(12, 0, rocket.Position + new Vector2(0f, 300f));
            Assert.True(rocket.Direction.y > 0.95f, "the rocket did not turn to the aim: " + rocket.Direction);
            duel.Step(40, 0, rocket.Position + new Vector2(0f, 300f));
            Assert.False(rocket.IsDead);
            Assert.Equal(0, duel.Engineer.AimOriginId);

            // Let go, it flies on however the engineer aims.
            duel.Step(5, 0, duel.Engineer.Position + new Vector2(300f, 0f));
            Assert.True(rocket.Direction.y > 0.95f, "the rocket still turned after its leash: " + rocket.Direction);
        }

        [Fact]
        public void AMineHurtsAFoeOnlyOnceArmedAndSecondarySetsItOff()
        {
            var duel = new Duel("wizard");
            duel.Step(3, ActionCodes.AbilityQ);
            Actor mine = duel.Owned("mine");
            Assert.NotNull(mine);
            duel.Engineer.Position = new Vector2(400f, 300f);

            // Stepped on at once, the mine is not armed yet.
            duel.Foe.Position = mine.Position;
            duel.Step(5, 0);
            Assert.Equal(duel.Foe.MaxHealth, duel.Foe.Health);
            Assert.False(mine.IsDead);

            // Armed, it goes off under the foe.
            duel.Foe.Position = mine.Position + new Vector2(0f, 200f);
            duel.Step(40, 0);
            duel.Foe.Position = mine.Position;
            duel.Step(5, 0);
            Assert.True(mine.IsDead && duel.Foe.Health < duel.Foe.MaxHealth, "the armed mine did not go off under the foe");

            // Secondary blows a laid mine up, and the blast reaches a foe beside it.
            float health = duel.Foe.Health;
            duel.Step(100, 0);
            duel.Step(3, ActionCodes.AbilityQ);
            mine = duel.Owned("mine");
            duel.Engineer.Position = new Vector2(400f, 100f);
            duel.Foe.Position = mine.Position + new Vector2(40f, 0f);
            duel.Step(40, 0);
            Assert.Equal(health, duel.Foe.Health);
            duel.Step(3, ActionCodes.Secondary);
            duel.Step(3, 0);
            Assert.True(mine.IsDead && duel.Foe.Health < health, "Secondary did not set the mine off");
        }
    }

    /// <summary>The game's own fan run, as the player starts it.</summary>
    [Collection("Player")]
    public class FanRunFighterTests
    {
        /// <summary>Practice as the engineer: the fan blows a wind whose hitbox is the whole gust, and a
        /// second press turns it round to suck.</summary>
        [Fact]
        public void AutopilotFanRunBlowsAndReversesTheEngineersWind() => StartTests.RunAutopilot("-nq-fan");
    }
}
