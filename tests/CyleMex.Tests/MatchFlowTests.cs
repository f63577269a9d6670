using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CyleMex.Game;
using CyleMex.Model;
using UnityEngine;
using Xunit;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Tests
{
    /// <summary>A match as the player starts it: practice, and an online match on a server on 127.0.0.1.</summary>
    [Collection("Player")]
    public class MatchFlowTests
    {
        private readonly string data = Path.Combine(Path.GetTempPath(), "cylemex-tests-" + Guid.NewGuid().ToString("N"));

        public MatchFlowTests() => Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA", data);

        /// <summary>Starts the game as the player does and runs the test while it is up.</summary>
        private static void Play(Action<GameRoot> test) =>
            Assert.Equal(0, UnityPlayer.Player.Run(new string[0], new StartTests.Commands("frames 1\nquit\n", () =>
            {
                var root = GameRoot.Instance;
                Until(() => root.PlayContentReady, 20000);
                test(root);
            }), TextWriter.Null, false));

        /// <summary>Runs frames, paced lightly so a server's real-time clock keeps up, until the condition holds or time runs out.</summary>
        private static bool Until(Func<bool> done, int ms)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < ms) { EngineHost.Frame(); System.Threading.Thread.Sleep(2); }
            return done();
        }

        [Fact]
        public void PracticeOutlastsTenKills()
        {
            Play(root =>
            {
                root.StartTest("wizard");
                var session = root.Session;
                var me = session.LocalFighter;
                session.Match.Scores[me.Team] = 10;
                var dummy = session.Match.Players.Select(p => p.Fighter).First(f => f != null && f != me);
                // A burn he put on deals its damage through the status's script, and the scoreboard counts it.
                dummy.AddStatus(session.Content.GetStatus("burn"), me, 70, 5f);
                for (int i = 0; i < 70; i++) EngineHost.Frame();
                Assert.Equal(5f, session.Match.Stats.Of(me.PlayerId).Damage);
                dummy.TakeDamage(dummy.Health + 1, me.Team, Vector2.zero, me.Id);
                for (int i = 0; i < 180; i++) EngineHost.Frame();
                Assert.Equal(11, session.Match.Scores[me.Team]);
                Assert.Equal(MatchState.Fighting, session.Match.State);
                Assert.Same(session, root.Session);
                Assert.Null(root.OpenMenuId);
            });
        }

        [Fact]
        public void OnlineMatchOpensEscapeMenuAndShowsItsResult()
        {
            var gameTypes = Path.Combine(data, "server-types");
            var server = CyleMex.Server.OnlineServer.Start(new[] { "0", "127.0.0.1", ScriptingTests.DataRoot(), gameTypes }, CyleMex.Server.NullServerLog.Instance);
            try
            {
                Directory.CreateDirectory(data);
                File.WriteAllText(Path.Combine(data, "profile.json"), "{\"name\":\"Tester\",\"server\":\"127.0.0.1:" + server.Host.Port + "\"}");
                Play(root =>
                {
                    var lobby = root.MasterRoom;
                    Assert.True(Until(() => lobby.Model.Online, 20000), "the lobby did not connect");
                    var settings = lobby.DefaultSettings();
                    settings.Type = MatchType.Stock;
                    settings.Lives = 1;
                    // Sudden death at once: the closing ring decides the match within seconds.
                    settings.Mode.RingAfterSeconds = 1;
                    settings.Mode.RingCloseSeconds = 5;
                    settings.Mode.RingDamagePerSecond = 500;
                    lobby.CreateGame(settings);
                    Assert.True(Until(() => lobby.OnlineRoom != null, 10000), "the online room did not open");
                    lobby.AddBot(Team.Blue);
                    Assert.True(Until(() => lobby.Model.Room.WhyNotStart() == null, 10000), lobby.Model.Room.WhyNotStart());
                    lobby.StartMatch();
                    Assert.True(Until(() => root.OnlineMatch != null && root.OnlineMatch.Rendering, 20000), "the online match did not start");

                    StartTests.Press(UnityEngine.InputSystem.Key.Escape);
                    Until(() => root.OpenMenuId != null, 1000);
                    Assert.Equal("esc_menu", root.OpenMenuId);
                    // Back to room acts offline only, so the online host isn't offered it.
                    Assert.DoesNotContain("room [button]", Screen());
                    root.CloseMenu();

                    Assert.True(Until(() => root.OpenMenuId == "win_menu", 20000), "the result did not show: " + root.OnlineMatch?.Match.State);
                });
            }
            finally
            {
                server.Runner.Dispose();
                server.Host.Dispose();
            }
        }

        /// <summary>An offline room with the player among the spectators: he watches the bots' match, the result
        /// screen names the winner, and Play again takes him back to the room, which notes the result.</summary>
        [Fact]
        public void OfflineSpectatorWatchesAndTheRoomNotesTheResult()
        {
            Play(root =>
            {
                var lobby = root.MasterRoom;
                var settings = lobby.DefaultSettings();
                settings.Host = HostMode.Offline;
                settings.Type = MatchType.Stock;
                settings.Lives = 1;
                lobby.CreateGame(settings);
                lobby.AddBot(Team.Red);
                lobby.AddBot(Team.Blue);
                lobby.JoinSlot(RoomSlots.Spectators);
                lobby.StartMatch();
                Assert.True(Until(() => root.Session?.LocalFighter != null, 10000), "the offline match did not start");
                Assert.True(root.Session.LocalFighter.Def.NonCombatant, "the spectator has no spectator's body");
                Until(() => root.Session.Match.State == MatchState.Fighting, 10000);
                var blue = root.Session.Match.Players.Select(p => p.Fighter).First(f => f != null && f.Team == Team.Blue);
                blue.TakeDamage(blue.Health + 1, Team.Red, Vector2.zero, 0);
                Assert.True(Until(() => root.OpenMenuId == "win_menu", 20000), "the result did not show");
                Assert.Contains("Title \"RED TEAM WINS!\"", Screen());
                Assert.Null(UnityPlayer.TextScreen.Click("again"));
                Until(() => root.Session == null, 1000);
                Assert.Contains("• Red wins!", Screen());
            });
        }

        private static string Screen()
        {
            var screen = new StringWriter();
            UnityPlayer.TextScreen.Print(screen);
            return screen.ToString();
        }
    }
}
