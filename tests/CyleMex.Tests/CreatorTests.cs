/*
 * Drives the Fighter Editor inside a running player. InTheEditor starts the player on a temporary
 * profile folder, creates a scratch game type, points the editor at it, and hands the live
 * GameRoot, room controller and editor to a test body, deleting the game type afterwards. Each
 * body builds a fighter and saves it with play so that a session starts. It then drives the
 * fighter through BoundInputs and engine frames, asserting on positions, health, statuses and
 * owned actors. Frames does all the pacing and is bounded both by a frame count and by twenty
 * seconds of real time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyleMex.Game;
using CyleMex.Model;
using CyleMex.Scripting;
using UnityEngine;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>The Fighter Editor on the shipped catalog, in the game as the player stand-in starts it.</summary>
    [Collection("Player")]
    public class CreatorTests
    {
        /// <summary>
        /// Each test passes its own port for the player's server address. The "Player" collection
        /// keeps xUnit from running these tests in parallel with each other.
        /// </summary>
        [Fact]
        public void AFighterMadeFromScratchIsSavedAndPlayedInPractice() => InTheEditor(18700, MakeSaveAndPlay);

        [Fact]
        public void TheBullyBuiltInTheEditorChargesShieldsRunsItsBarDryPicksUpItsBallHooksAndGrows() => InTheEditor(18701, PlayTheSampleBully);

        /// <summary>Starts the player on a fresh profile and runs the body with the editor saving into a new game type, deleted after.</summary>
        private static void InTheEditor(int port, Action<GameRoot, MasterRoomController, CharacterCreator> body)
        {
            // Creates a fresh data folder holding a minimal version-2 profile named Tester, and
            // exports it as UNITY_PERSISTENT_DATA for the player run.
            string data = Path.Combine(Path.GetTempPath(), "cylemex-creator-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "profile.json"), "{ \"profileVersion\": 2, \"name\": \"Tester\" }");
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA", data);
            // The player must exit with code 0. Its command script runs one frame and quits, the
            // callback passed with it holds the whole test, and the player's output goes to a
            // StringWriter that is never read.
            Assert.Equal(0, UnityPlayer.Player.Run(new[] { "-nq-server", "127.0.0.1:" + port, "-nq-lan-address", "127.0.0.1" },
                new StartTests.Commands("frames 1\nquit\n", () =>
                {
                    var root = GameRoot.Instance;
                    // Passing int.MaxValue leaves only the twenty-second limit in Frames; the wait
                    // is for play content and the editor to exist.
                    Frames(() => root.PlayContentReady && root.MasterRoom?.Creator != null, int.MaxValue);
                    var lobby = root.MasterRoom;
                    var workspace = lobby.Workspace;
                    // Creates a new game type just for this run, and sets the editor's target to
                    // its library entry, found by folder.
                    var type = workspace.CreateNew("Creator Test Fighters", null);
                    lobby.Creator.SetTarget(workspace.Library.Mine.First(e => e.Folder == type.Folder));
                    try
                    {
                        lobby.OpenCreator();
                        body(root, lobby, lobby.Creator);
                        // After the body, the test returns to the lobby and waits for the play
                        // session to close before cleaning up.
                        root.GoToLobby();
                        Frames(() => root.Session == null, int.MaxValue);
                    }
                    finally
                    {
                        // Deletes the library entry for the folder, or the created type itself if
                        // the library no longer lists it. It then clears the editor target, even
                        // if the body failed.
                        workspace.Delete(workspace.Library.Mine.FirstOrDefault(e => e.Folder == type.Folder) ?? type);
                        lobby.Creator.SetTarget(null);
                    }
                }), new StringWriter(), false));
        }

        private static void PlayTheSampleBully(GameRoot root, MasterRoomController lobby, CharacterCreator creator)
        {
            // Starts a blank recipe, replaces whatever moves it has with clones of the sample
            // bully's moves, and adds clones of its bars, so the sample object is never edited.
            creator.StartNew(null);
            creator.SetName("Sample Bully");
            var bully = CyleMex.Scripting.Creator.CreatorSamples.BullyFromScratch(creator.Catalog);
            creator.Recipe.Moves.Clear();
            creator.Recipe.Moves.AddRange(bully.Moves.Select(m => m.Clone()));
            creator.Recipe.Bars.AddRange(bully.Bars.Select(b => b.Clone()));
            creator.Touch();
            // After saving with true, waits until a session with a local fighter exists.
            lobby.SaveCharacter(true);
            Frames(() => root.Session?.LocalFighter != null, int.MaxValue);
            Fighter me = root.Session.LocalFighter;
            // The dummy is the first other fighter in the match. Locked against moving, turning
            // and dashing and placed 60 units to the right, it stays a fixed target.
            Fighter dummy = root.Session.Match.Players.Select(p => p.Fighter).First(f => f != null && f != me);
            dummy.Locks |= LockFlags.Move | LockFlags.Turn | LockFlags.Dash;
            dummy.Position = dummy.LastPosition = me.Position + new Vector2(60f, 0f);
            Vector2 from = me.Position;
            // Tick reads the simulation tick. Hold presses a bound command for player 1 for that
            // many ticks and then releases it, while Wait only lets ticks pass; both count sim
            // ticks, not frames.
            int Tick() => root.Session.Sim.Tick;
            void Hold(int action, int ticks) { BoundInputs.HoldCommand(1, action, true); int end = Tick() + ticks; Frames(() => Tick() >= end, int.MaxValue); BoundInputs.HoldCommand(1, action, false); }
            void Wait(int ticks) { int end = Tick() + ticks; Frames(() => Tick() >= end, int.MaxValue); }

            // A tap swings the bat where he stands; held past the finisher's charge, it lunges.
            Hold(1, 6); Wait(30);
            // A 6-tick press must leave him within 10 units of his start, while a 95-tick press
            // must carry him more than 80 units away.
            Assert.True(Vector2.Distance(from, me.Position) < 10f, "a tap of the bat moved him");
            Hold(1, 95); Wait(40);
            Assert.True(Vector2.Distance(from, me.Position) > 80f, "the charged finisher did not lunge");

            // The shield, raised where he aims, sends a foe's ball at its front back as his; one from behind lands.
            Vector2 facing = (me.Cursor - me.Position).normalized;
            Actor Ball(Vector2 at) => root.Session.World.Spawn(root.Session.Content.GetActor("baseball"), dummy, at, SimMath.Angle(me.Position - at), null);
            BoundInputs.HoldCommand(1, 2, true);
            Wait(10);
            float health = me.Health;
            Actor front = Ball(me.Position + facing * 80f);
            Wait(12);
            // A returned ball changes owner to him and leaves his health unchanged.
            Assert.True(front.Owner == me && me.Health == health, "the shield did not send back a ball at its front");
            Ball(me.Position - facing * 80f);
            Wait(12);
            BoundInputs.HoldCommand(1, 2, false);
            Assert.True(me.Health < health, "a ball from behind did not get past the shield");
            Wait(30);

            // The shield spends its bar; run dry, it stuns him.
            bool stunned = false;
            BoundInputs.HoldCommand(1, 2, true);
            // Holds the shield and checks for stun once per frame, for at most 240 ticks, stopping
            // as soon as the stun appears.
            for (int end = Tick() + 240; Tick() < end && !stunned; EngineHost.Frame()) stunned = me.HasStatus("stun");
            BoundInputs.HoldCommand(1, 2, false);
            Assert.True(stunned, "the shield's bar ran dry without a stun");
            Wait(150);

            // The baseball is thrown once, then not again until he walks over where it lies.
            bool Throws() { Hold(3, 10); for (int end = Tick() + 10; Tick() < end; EngineHost.Frame()) if (me.OwnedActors.Any(a => !a.IsDead && a.Def.Id == "baseball")) return true; return false; }
            Assert.True(Throws(), "the baseball was not thrown");
            Vector2 lies = me.Position;
            // Tracks the live ball's last known position for 120 ticks; if no ball is seen, `lies`
            // stays where he stood.
            for (int end = Tick() + 120; Tick() < end; EngineHost.Frame())
                lies = me.OwnedActors.FirstOrDefault(a => !a.IsDead && a.Def.Id == "baseball")?.Position ?? lies;
            Assert.False(Throws(), "the baseball was thrown again before he picked it up");
            // Placing him on the ball for two ticks is the pickup, after which he is put back at
            // his start before throwing again.
            me.Position = me.LastPosition = lies;
            Wait(2);
            me.Position = me.LastPosition = from;
            Assert.True(Throws(), "walking over the baseball did not pick it up");

            // The hookshot's hits stun and slow the one it catches.
            Wait(60);
            // Puts the dummy 120 units along his aim.
            dummy.Position = dummy.LastPosition = me.Position + (me.Cursor - me.Position).normalized * 120f;
            bool stunnedFoe = false, slowedFoe = false;
            BoundInputs.HoldCommand(1, 6, true);
            for (int end = Tick() + 30; Tick() < end; EngineHost.Frame())
            {
                // Releases the command after 6 of the 30 ticks. Stun and slow are each latched if
                // they show up on any tick of the window.
                if (Tick() == end - 24) BoundInputs.HoldCommand(1, 6, false);
                stunnedFoe |= dummy.HasStatus("stun");
                slowedFoe |= dummy.HasStatus("slow");
            }
            Assert.True(stunnedFoe && slowedFoe, "the hookshot's catch was not stunned and slowed");

            // The hookshot that meets no one pulls him to the wall it hits.
            Wait(240);
            // Sends the dummy far away so the hookshot meets no one. He starts at (150, 1050), and
            // ending up more than 80 units from there counts as being pulled.
            dummy.Position = dummy.LastPosition = new Vector2(1500f, 100f);
            me.Position = me.LastPosition = new Vector2(150f, 1050f);
            Hold(6, 6); Wait(30);
            Assert.True(Vector2.Distance(me.Position, new Vector2(150f, 1050f)) > 80f, "the hookshot did not pull him to the wall");

            // BIG! waits for a full ultimate, then grows him.
            float width = me.Width;
            // With no energy the ultimate must leave his width unchanged; with full energy it must
            // more than double it.
            me.Energy = 0f;
            Hold(7, 6); Wait(10);
            Assert.Equal(width, me.Width);
            me.Energy = me.MaxEnergy;
            Hold(7, 6); Wait(10);
            Assert.True(me.Width > width * 2f, "BIG! did not grow him");
            // Resets his health to 100 and places the dummy 60 units along his aim, so health
            // above 100 after one bat hit shows the life steal.
            me.Health = 100f;
            dummy.Position = dummy.LastPosition = me.Position + (me.Cursor - me.Position).normalized * 60f;
            Hold(1, 6); Wait(20);
            Assert.True(me.Health > 100f, "BIG!'s life steal did not heal him from his bat's hit");
        }

        private static void MakeSaveAndPlay(GameRoot root, MasterRoomController lobby, CharacterCreator creator)
        {
            // The editor starts with no problem reported. An empty name blocks saving with the
            // given message, while a name, max health 500 and a blue main color make the fighter
            // savable.
            Assert.Null(creator.Problem);
            creator.StartNew(null);
            creator.SetName("");
            Assert.Equal("Give your fighter a name first (on the Name page).", creator.WhyNotSave());
            creator.SetName("Ada Blade");
            creator.SetStat(creator.Catalog.Stats.First(k => k.Key == "max_health"), 500);
            creator.SetColor("main", "blue");
            Assert.Null(creator.WhyNotSave());

            lobby.SaveCharacter(true);
            // The saved type passes the server's first check on the Lua API the base content declares.
            var saved = lobby.Workspace.Library.Snapshot(lobby.Workspace.Library.Mine.First(e => e.Name == "Creator Test Fighters"), new List<string>());
            var check = GameTypeValidator.Validate(saved, ContentSources.LoadBase(ScriptingTests.DataRoot()), ValidationLevel.Self,
                new ValidationOptions { Limits = PackageLimits.Protocol });
            Assert.True(check.Accepted, check.ToShortText(2000));
            Frames(() => root.Session?.LocalFighter != null, int.MaxValue);
            // Waits thirty more frames after the fighter appears before checking it.
            Frames(() => false, 30);
            Fighter me = root.Session.LocalFighter;
            Fighter dummy = root.Session.Match.Players.Select(p => p.Fighter).First(f => f != null && f != me);
            // The fighter in play must be the one being edited, with the saved max health.
            Assert.Equal(creator.Editing.Id, me.Def.Id);
            Assert.Equal(500f, me.MaxHealth);

            // The sword slash, at a dummy held just in front, where it aims.
            Vector2 aim = me.Cursor - me.Position;
            // Falls back to +x when the cursor is within one unit of him.
            aim = aim.sqrMagnitude > 1f ? aim.normalized : new Vector2(1f, 0f);
            dummy.Locks |= LockFlags.Move | LockFlags.Turn | LockFlags.Dash;
            dummy.Position = dummy.LastPosition = me.Position + aim * 45f;
            // Refreshes the dummy's hit box after teleporting it 45 units ahead.
            dummy.UpdateHitBox();
            float before = dummy.Health;
            BoundInputs.HoldCommand(1, 1, true);
            // Holds the attack for up to 120 frames, stopping as soon as the dummy loses health.
            Frames(() => dummy.Health < before, 120);
            BoundInputs.HoldCommand(1, 1, false);
            Assert.True(dummy.Health < before, "the sword slash did not hurt the dummy");
        }

        /// <summary>Frames until the condition holds, for at most that many frames and 20 seconds (the loads run on real time).</summary>
        private static void Frames(Func<bool> until, int most)
        {
            // The condition is checked before each frame. When a limit is reached the helper
            // returns silently, so each caller asserts on its own afterwards.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < most && !until() && clock.ElapsedMilliseconds < 20000; i++) EngineHost.Frame();
        }
    }
}
