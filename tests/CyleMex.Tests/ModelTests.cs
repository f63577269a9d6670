/*
 * Tests the simulation core on hand-built content: Content answers definition lookups from three
 * dictionaries, and small scripted behaviours record what the world calls on them.
 * Simulation-level tests add players to a match and step it, checking events, scores, lives and
 * the win. World-level tests build a World with NewWorld and advance it with Step, which updates,
 * clamps and registers each fighter and its owned actors before collisions resolve. Every number
 * checked comes from a few definitions: fighters 30 across with 350 health and run speed 5, and
 * shots of 200 damage at speed 20.
 */
using System.Collections.Generic;
using System.Linq;
using CyleMex.Model;
using UnityEngine;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>The simulation core: a match played through Simulation, then the rules it rests on.</summary>
    public class ModelTests
    {
        // ---- what content would hand in ----

        private sealed class Content : IContent
        {
            public readonly Dictionary<string, FighterDef> Fighters = new Dictionary<string, FighterDef>();
            public readonly Dictionary<string, ActorDef> Actors = new Dictionary<string, ActorDef>();
            public readonly Dictionary<string, StatusDef> Statuses = new Dictionary<string, StatusDef>();
            /// <summary>
            /// Each lookup returns null for a null id or an id that was never added, rather than
            /// throwing.
            /// </summary>
            public FighterDef GetFighter(string id) => id != null && Fighters.TryGetValue(id, out var d) ? d : null;
            public ActorDef GetActor(string id) => id != null && Actors.TryGetValue(id, out var d) ? d : null;
            public StatusDef GetStatus(string id) => id != null && Statuses.TryGetValue(id, out var d) ? d : null;
        }

        /// <summary>A class that fires its shot on a press, and notes its contacts.</summary>
        private sealed class Gunner : IFighterBehaviour
        {
            /// <summary>
            /// With no Shot set the gunner never fires, which the tests that only need a target
            /// rely on.
            /// </summary>
            public ActorDef Shot;
            /// <summary>
            /// AllowHit returns this flag, so a test can make this fighter refuse hits.
            /// </summary>
            public bool Allow = true;
            /// <summary>
            /// Records contacts and life events in order: "touch", "hit foe" or "hit friend" by the
            /// contact's IsFoe, "death" and "respawn".
            /// </summary>
            public readonly List<string> Heard = new List<string>();
            public void OnInit(Fighter f) { }
            public void OnPreTick(Fighter f) { }
            public void OnAct(Fighter f)
            {
                // Fires only on the tick the primary action is pressed, spawning Shot owned by the
                // fighter at its position and rotation.
                if (Shot != null && f.IsPress(ActionCodes.Primary)) f.World.Spawn(Shot, f, f.Position, f.Rotation, null);
            }
            public void OnPostTick(Fighter f) { }
            public void OnInterrupt(Fighter f) { }
            public void OnHardInterrupt(Fighter f) { }
            public bool AllowHit(Fighter f, Entity other, Contact c) => Allow;
            public void OnTouch(Fighter f, Entity other, Contact c) => Heard.Add("touch");
            public void OnOverlap(Fighter f, Entity other, Contact c) { }
            public void OnHit(Fighter f, Entity other, Contact c) => Heard.Add(c.IsFoe ? "hit foe" : "hit friend");
            public void OnDeath(Fighter f) => Heard.Add("death");
            public void OnRespawn(Fighter f) => Heard.Add("respawn");
            public object GetHudState(Fighter f) => null;
        }

        /// <summary>A shot that goes on a hit, unless it lingers.</summary>
        private sealed class ShotScript : IActorBehaviour
        {
            /// <summary>
            /// When true the shot survives its hits, so it can keep meeting a target on later
            /// ticks.
            /// </summary>
            public bool Lingers;
            public int Hits;
            public void OnSpawn(Actor a, object args) { }
            public void OnPreTick(Actor a) { }
            public void OnTick(Actor a) { }
            public bool AllowHit(Actor a, Entity other, Contact c) => true;
            public void OnTouch(Actor a, Entity other, Contact c) { }
            public void OnOverlap(Actor a, Entity other, Contact c) { }
            /// <summary>
            /// Counts every hit; a shot that does not linger marks itself dead after its first hit.
            /// </summary>
            public void OnHit(Actor a, Entity other, Contact c) { Hits++; if (!Lingers) a.IsDead = true; }
            /// <summary>
            /// Meeting the bounds on either axis kills the shot.
            /// </summary>
            public void OnBounds(Actor a, bool hitX, bool hitY) => a.IsDead = true;
            public void OnDeath(Actor a) { }
        }

        /// <summary>
        /// Records apply and expire calls in order, and mirrors horizontal movement for as long as
        /// the status modifies input.
        /// </summary>
        private sealed class StatusScript : IStatusBehaviour
        {
            public readonly List<string> Calls = new List<string>();
            public void OnApply(StatusInstance s) => Calls.Add("apply");
            public void OnTick(StatusInstance s) { }
            public void OnExpire(StatusInstance s) => Calls.Add("expire");
            /// <summary>
            /// Negates MoveX, so a move right of 1 becomes a move left of 1.
            /// </summary>
            public void ModifyInput(StatusInstance s, ref InputFrame input) => input.MoveX = -input.MoveX;
        }

        /// <summary>
        /// Builds a profile with one tag and passes the same foe list for both list arguments after
        /// the null.
        /// </summary>
        private static CollisionProfile Profile(string tag, params string[] foe) =>
            new CollisionProfile(new[] { tag }, null, foe, foe);

        /// <summary>
        /// A 30 by 30 circle fighter with run speed 5 and 350 health that collides with fighters,
        /// driven by the given behaviour.
        /// </summary>
        private static FighterDef Class(IFighterBehaviour b) => new FighterDef
        {
            Id = "gunner", BaseSize = new Vector2(30, 30), Shape = ShapeKind.Circle, RunSpeed = 5f, MaxHealth = 350f,
            Collision = Profile("fighter", "fighter"), Behaviour = b,
        };

        /// <summary>
        /// An 8 by 8 projectile moving at speed 20 that collides with fighters; its default 200
        /// damage leaves a 350-health fighter on 150.
        /// </summary>
        private static ActorDef ShotDef(IActorBehaviour b, float damage = 200f) => new ActorDef
        {
            Id = "shot", BaseSize = new Vector2(8, 8), Shape = ShapeKind.Circle, Movement = MovementMode.Projectile,
            Speed = 20f, Damage = damage, Collision = Profile("shot", "fighter"), Behaviour = b,
        };

        /// <summary>A shot that stays where it is put.</summary>
        private static ActorDef MineDef(IActorBehaviour b, float damage = 200f)
        {
            var def = ShotDef(b, damage);
            def.Movement = MovementMode.None;
            return def;
        }

        /// <summary>
        /// A 1000 by 1000 authoritative deathmatch world. A friendlyFire percent above 0 turns
        /// friendly fire on at that percent, and 0 leaves it off.
        /// </summary>
        private static World NewWorld(Content content, int friendlyFire = 0)
        {
            var world = new World(content, new WorldConfig { Bounds = new Rect(0, 0, 1000, 1000) }, 7, WorldMode.Authoritative);
            world.ApplyMode(new MatchRules { Type = MatchType.Deathmatch, Mode = new ModeTuning { FriendlyFire = friendlyFire > 0 ? 1 : 0, FriendlyFirePercent = friendlyFire } });
            return world;
        }

        /// <summary>One tick of a world with no match: everyone steps and meets.</summary>
        private static void Step(World world)
        {
            world.BeginTick();
            // Iterates a snapshot of the fighters, so changes to the world's list during the tick
            // don't break the loop.
            foreach (var f in world.Fighters.ToList())
            {
                world.UpdateFighter(f);
                world.ClampToBounds(f);
                // Ghosts are not registered, so a dead fighter waiting to respawn takes part in no
                // collisions this tick.
                if (!f.IsGhost) world.Register(f);
                world.UpdateOwnedActors(f);
            }
            // Collisions resolve only after every fighter and its owned actors have moved, so
            // contacts use this tick's positions.
            world.ResolveCollisions();
        }

        // ---- the job: a deathmatch played through Simulation ----

        [Fact]
        public void DeathmatchBetweenTwoFightersEndsWithTheKillersTeamWinning()
        {
            // Red fires at Blue every tenth tick. Two 200-damage hits take Blue's 350 health, and
            // with ScoreToWin 1 that single kill wins, so the loop stops on Win well within 400
            // ticks.
            var content = new Content();
            var gunner = new Gunner { Shot = ShotDef(new ShotScript()) };
            content.Fighters["gunner"] = Class(gunner);
            var sim = new Simulation(content, new WorldConfig { Bounds = new Rect(0, 0, 1000, 1000) },
                new MatchRules { Type = MatchType.Deathmatch, ScoreToWin = 1 }, 1);
            sim.Match.SpawnPoints.AddRange(new[] { new Vector2(100, 100), new Vector2(300, 500), new Vector2(500, 900), new Vector2(700, 500) });
            var red = sim.Match.AddPlayer(1, "A", "gunner", Team.Red);
            var blue = sim.Match.AddPlayer(2, "B", "gunner", Team.Blue);
            int blueId = blue.Fighter.Id;

            var events = new List<SimEvent>();
            for (int t = 0; t < 400 && sim.Match.State != MatchState.Win; t++)
            {
                // Falls back to the origin if Blue has no fighter at that moment.
                var target = blue.Fighter?.Position ?? Vector2.zero;
                sim.SetInput(1, new InputFrame
                {
                    Aim = target, Facing = SimMath.Angle(target - red.Fighter.Position), Action = t % 10 == 0 ? ActionCodes.Primary : 0,
                });
                sim.SetInput(2, InputFrame.Idle(red.Fighter.Position, 0f));
                sim.Step();
                sim.DrainEvents(events);
            }

            // The hit event's A field carries the damage dealt, 200 here.
            Assert.Contains(events, e => e.Type == SimEventType.Hit && e.TargetId == blueId && e.A == 200f);
            Assert.Contains(events, e => e.Type == SimEventType.FighterDied && e.EntityId == blueId);
            Assert.Equal(1, sim.Match.Scores[Team.Red]);
            Assert.Equal(0, sim.Match.Scores[Team.Blue]);
            Assert.Equal(MatchState.Win, sim.Match.State);
            Assert.Equal(Team.Red, sim.Match.WinTeam);
            Assert.Equal(1, sim.Match.Stats.Of(1).Kills);
        }

        /// <summary>
        /// A fighter damaged by himself, with his own id as the source, dies without a point going
        /// to either team.
        /// </summary>
        [Fact]
        public void AFightersOwnHitScoresNoPointForHisTeam()
        {
            var content = new Content();
            content.Fighters["gunner"] = Class(new Gunner());
            var sim = new Simulation(content, new WorldConfig { Bounds = new Rect(0, 0, 1000, 1000) },
                new MatchRules { Type = MatchType.Deathmatch, ScoreToWin = 3 }, 1);
            sim.Match.SpawnPoints.AddRange(new[] { new Vector2(100, 100), new Vector2(700, 500) });
            var red = sim.Match.AddPlayer(1, "A", "gunner", Team.Red);
            sim.Match.AddPlayer(2, "B", "gunner", Team.Blue);

            red.Fighter.TakeDamage(1000f, Team.Red, Vector2.right, red.Fighter.Id);
            sim.Step();
            Assert.Equal(0, sim.Match.Scores[Team.Red]);
            Assert.Equal(0, sim.Match.Scores[Team.Blue]);
        }

        // ---- contacts and AllowHit ----

        [Fact]
        public void AHitNeedsBothSidesToAllowItAndAFoe()
        {
            // The victim's behaviour first refuses hits, so the mine only touches and Blue keeps
            // 350 health. Once hits are allowed, the 200-damage mine hits, leaving 150; the victim
            // hears it as a foe hit and records player 1 as the last hitter.
            var content = new Content();
            var target = new Gunner();
            var world = NewWorld(content);
            var shooter = world.AddFighter(Class(new Gunner()), Team.Red, 1, "A", new Vector2(100, 100));
            var victim = world.AddFighter(Class(target), Team.Blue, 2, "B", new Vector2(400, 100));
            var mate = world.AddFighter(Class(new Gunner()), Team.Red, 3, "C", new Vector2(100, 400));

            target.Allow = false;
            // A mine placed on the target overlaps it on the very next step, without any flight.
            var refused = world.Spawn(MineDef(new ShotScript()), shooter, victim.Position, 0f, null);
            Step(world);
            Assert.Equal(350f, victim.Health);
            Assert.Equal(new[] { "touch" }, target.Heard);

            // The refused mine is killed so that only the new mine can hit once hits are allowed.
            refused.IsDead = true;
            target.Allow = true;
            target.Heard.Clear();
            world.Spawn(MineDef(new ShotScript()), shooter, victim.Position, 0f, null);
            Step(world);
            Assert.Equal(150f, victim.Health);
            Assert.Equal(new[] { "hit foe" }, target.Heard);
            Assert.Equal(1, victim.LastHitByPlayer);

            // A teammate's shot with friendly fire off only touches.
            world.Spawn(MineDef(new ShotScript()), shooter, mate.Position, 0f, null);
            Step(world);
            Assert.Equal(350f, mate.Health);
        }

        /// <summary>
        /// With friendly fire at 50 percent, a 200-damage mine on a teammate deals 100, leaving
        /// 250, and its 10 energy does not reach the shooter.
        /// </summary>
        [Fact]
        public void FriendlyFireLandsItsPercentAndFillsNoEnergy()
        {
            var world = NewWorld(new Content(), friendlyFire: 50);
            var shooter = world.AddFighter(Class(new Gunner()), Team.Red, 1, "A", new Vector2(100, 100));
            var mate = world.AddFighter(Class(new Gunner()), Team.Red, 2, "B", new Vector2(400, 100));
            var shot = MineDef(new ShotScript());
            shot.Energy = 10f;
            world.Spawn(shot, shooter, mate.Position, 0f, null);
            Step(world);
            Assert.Equal(250f, mate.Health);
            Assert.Equal(0f, shooter.Energy);
            // The shooter's own shot never meets the shooter.
            world.Spawn(shot, shooter, shooter.Position, 0f, null);
            Step(world);
            Assert.Equal(350f, shooter.Health);
        }

        // ---- immunity ----

        [Fact]
        public void ALingeringActorHitsATargetOnceOrAgainAfterItsImmunityTime()
        {
            // A lingering 10-damage mine hits the target once over five steps, leaving 340. After
            // the definition's ImmunityTime is set to 2, five more steps take 30 more, three hits
            // of 10, for 310.
            var world = NewWorld(new Content());
            var owner = world.AddFighter(Class(new Gunner()), Team.Red, 1, "A", new Vector2(100, 100));
            var target = world.AddFighter(Class(new Gunner()), Team.Blue, 2, "B", new Vector2(400, 400));
            var script = new ShotScript { Lingers = true };
            var aura = MineDef(script, 10f);
            world.Spawn(aura, owner, target.Position, 0f, null);
            for (int i = 0; i < 5; i++) Step(world);
            Assert.Equal(340f, target.Health);

            aura.ImmunityTime = 2;
            world.Spawn(aura, owner, target.Position, 0f, null);
            for (int i = 0; i < 5; i++) Step(world);
            Assert.Equal(310f, target.Health);
        }

        // ---- statuses ----

        [Fact]
        public void StatusesStackByTheirRuleAndChangeInputUntilTheyExpire()
        {
            var world = NewWorld(new Content());
            var f = world.AddFighter(Class(new Gunner()), Team.Red, 1, "A", new Vector2(500, 500));
            var script = new StatusScript();
            var def = new StatusDef { Id = "confused", Stacking = StatusStacking.Stack, Behaviour = script };

            // Under Stack a second add returns the same instance and sums the values, 1 + 2 = 3.
            var s = f.AddStatus(def, null, 3, 1f);
            Assert.Same(s, f.AddStatus(def, null, 3, 2f));
            Assert.Equal(3f, s.Value);
            def.Stacking = StatusStacking.Longest;
            f.AddStatus(def, null, 1, 5f);
            // Under Longest a shorter duration of 1 leaves the existing 3 ticks in place.
            Assert.Equal(3, s.TicksLeft);
            def.Stacking = StatusStacking.Replace;
            // Under Replace the old instance expires and a new one is applied, which gives the
            // apply, expire, apply order below.
            var fresh = f.AddStatus(def, null, 2, 0f);
            Assert.NotSame(s, fresh);
            Assert.True(s.Expired);
            Assert.Equal(new[] { "apply", "expire", "apply" }, script.Calls);

            // The status turns a move right into a move left while it lasts.
            f.RawInput = new InputFrame { MoveX = 1f, Aim = f.Position };
            // The replacing status lasts 2 ticks. Two steps at run speed 5 move left from 500 to
            // 490, after which the status has expired and the third step moves right to 495.
            Step(world);
            Step(world);
            Assert.Equal(490f, f.Position.x);
            Assert.False(f.HasStatus("confused"));
            Step(world);
            Assert.Equal(495f, f.Position.x);
            // A status of zero ticks is not added at all.
            Assert.Null(f.AddStatus(def, null, 0));
        }

        // ---- forces ----

        [Fact]
        public void AForceMovesItsSpeedEachTickAndDecaysUntilSpent()
        {
            // A force of 6 decaying by 2 moves the fighter 6, 4, 2 and 0 over four steps, from 100
            // to 112, and is then removed.
            var world = NewWorld(new Content());
            var f = world.AddFighter(Class(new Gunner()), Team.Red, 1, "A", new Vector2(100, 500));
            f.AddForce(Vector2.right, 6f, 2f);
            Step(world);
            Assert.Equal(106f, f.Position.x);
            Step(world);
            Step(world);
            Step(world);
            Assert.Equal(112f, f.Position.x);
            Assert.Empty(f.Forces);

            // A hit's force pushes the target along the shot's flight.
            var target = world.AddFighter(Class(new Gunner()), Team.Blue, 2, "B", new Vector2(500, 500));
            var shot = ShotDef(new ShotScript(), 0f);
            shot.Force = 10f;
            shot.ForceDecay = 10f;
            // The shot starts one tick of flight (speed 20) short of the target, so it meets it on
            // the first step. Its force of 10, decaying by 10, pushes the target 10 along +x, to
            // 510.
            world.Spawn(shot, f, target.Position - new Vector2(shot.Speed, 0f), 0f, null);
            Step(world);
            Step(world);
            Assert.Equal(510f, target.Position.x, 3);
        }

        [Fact]
        public void TimeScaleAndHitPauseDecideHowManyStepsATickRuns()
        {
            // At time scale 0.5, four ticks move the fighter 10, two steps of 5. At time scale 2
            // with one tick of hit pause, two ticks add another 10 rather than the 20 that four
            // steps would give.
            var world = NewWorld(new Content());
            var f = world.AddFighter(Class(new Gunner()), Team.Red, 1, "A", new Vector2(100, 500));
            f.RawInput = new InputFrame { MoveX = 1f, Aim = new Vector2(1000, 500) };
            f.TimeScale = 0.5f;
            for (int i = 0; i < 4; i++) Step(world);
            Assert.Equal(110f, f.Position.x);
            f.TimeScale = 2f;
            f.HitPauseTicks = 1;
            for (int i = 0; i < 2; i++) Step(world);
            Assert.Equal(120f, f.Position.x);
        }

        // ---- solids ----

        [Fact]
        public void SolidsPushFightersOutAndFightersPushEachOtherApart()
        {
            // The 100-wide wall centred at 500 has its left edge at 450. The fighter of radius 15
            // walks into it for ten steps and is held at 435.
            var world = NewWorld(new Content());
            var wall = new ActorDef
            {
                Id = "wall", BaseSize = new Vector2(100, 100), Shape = ShapeKind.Box, Solid = true,
                Collision = Profile("wall", "fighter"),
            };
            world.Spawn(wall, null, new Vector2(500, 500), 0f, null);
            var f = world.AddFighter(Class(new Gunner()), Team.Red, 1, "A", new Vector2(440, 500));
            f.RawInput = new InputFrame { MoveX = 1f, Aim = new Vector2(1000, 500) };
            for (int i = 0; i < 10; i++) Step(world);
            Assert.Equal(435f, f.Position.x, 3);

            // Two fighters 20 apart with radius 15 overlap by 10, and each moves 5 away, to 195
            // and 225.
            var a = world.AddFighter(Class(new Gunner()), Team.Red, 2, "B", new Vector2(200, 200));
            var b = world.AddFighter(Class(new Gunner()), Team.Blue, 3, "C", new Vector2(220, 200));
            Step(world);
            Assert.Equal(195f, a.Position.x, 3);
            Assert.Equal(225f, b.Position.x, 3);
        }

        // ---- respawn and lives ----

        [Fact]
        public void AFighterRespawnsAfterItsTimerUntilItsLivesRunOut()
        {
            // Stock with two lives and a 30-tick respawn. The first death leaves one life and a
            // ghost, and 30 steps later the fighter is back at its full 350 health, having heard
            // death then respawn.
            var content = new Content();
            var script = new Gunner();
            content.Fighters["gunner"] = Class(script);
            var sim = new Simulation(content, new WorldConfig { Bounds = new Rect(0, 0, 1000, 1000) },
                new MatchRules { Type = MatchType.Stock, Lives = 2, RespawnTicks = 30 }, 1);
            sim.Match.SpawnPoints.AddRange(new[] { new Vector2(100, 100), new Vector2(300, 500), new Vector2(500, 900), new Vector2(700, 500) });
            var red = sim.Match.AddPlayer(1, "A", "gunner", Team.Red);
            var blue = sim.Match.AddPlayer(2, "B", "gunner", Team.Blue);

            blue.Fighter.TakeDamage(1000f, Team.Red, Vector2.right, red.Fighter.Id);
            sim.Step();
            Assert.True(blue.Fighter.IsGhost);
            Assert.Equal(1, blue.Fighter.Lives);
            for (int i = 0; i < 30; i++) sim.Step();
            Assert.False(blue.Fighter.IsGhost);
            Assert.Equal(350f, blue.Fighter.Health);
            Assert.Equal(new[] { "death", "respawn" }, script.Heard);

            // The second death uses the last life, eliminating Blue and ending the game with Red
            // as winner.
            blue.Fighter.TakeDamage(1000f, Team.Red, Vector2.right, red.Fighter.Id);
            sim.Step();
            Assert.True(blue.Eliminated);
            Assert.Equal(MatchState.GameOver, sim.Match.State);
            Assert.Equal(Team.Red, sim.Match.WinTeam);
        }
    }
}
