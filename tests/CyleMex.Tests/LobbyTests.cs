using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using CyleMex.Client;
using CyleMex.Game;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Scripting;
using CyleMex.Server;
using GameCommons.Lua;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>The rules the lobby, its rooms and game types and the online server rest on.</summary>
    public class LobbyTests
    {
        [Fact]
        public void NamesAreThreeToSixteenLettersDigitsSpacesOrTheFourMarks()
        {
            // The padded input shows that both ends are trimmed and that a run of spaces becomes
            // one space, while the apostrophe, underscore, dot and hyphen are kept.
            Assert.True(PlayerNames.TryNormalize("  Zoë   O'Neil_2.0-x ", out string name, out _));
            Assert.Equal("Zoë O'Neil_2.0-x", name);
            // Each refusal breaks one rule: quotes, angle brackets, an exclamation mark, two
            // letters (under three), or seventeen characters counting the space (over sixteen).
            foreach (string refused in new[] { "\"Bob\"", "<b>Bob</b>", "Bob!", "Bo", "Seventeen letters" })
                Assert.False(PlayerNames.TryNormalize(refused, out _, out string error), refused);
        }

        [Fact]
        public void ServerStartFiltersChatWithTheShippedWordListAndTakesTheGameTypePolicy()
        {
            ClientTests.OnOnlineServer(server =>
            {
                var config = new ClientConfig { BaseHash = server.Host.Config.BaseHash };
                using ClientSession ann = new ClientSession(config), bob = new ClientSession(config);
                using OnlineLobby annLobby = new OnlineLobby(ann), bobLobby = new OnlineLobby(bob);
                ann.Connect("127.0.0.1", server.Host.Port, "Ann", new byte[16]);
                bob.Connect("127.0.0.1", server.Host.Port, "Bob", Enumerable.Repeat((byte)1, 16).ToArray());
                ClientTests.Until(() => ann.IsOnline && bob.IsOnline, annLobby, bobLobby);
                // The "Open" passed as the last argument to OnOnlineServer is the policy the
                // welcome reports back.
                Assert.Equal(GameTypePolicy.Open, ann.Welcome.GameTypePolicy);
                var heard = new List<string>();
                // The handler is attached before anything is sent, so the filtered line is caught
                // whenever it arrives.
                bob.ChatReceived += (channel, lines) => heard.AddRange(lines.Select(l => l.Text));
                ann.SendChat(ChatChannel.General, "well damn, that was crap");
                // The wait matches on a word the filter leaves alone, because the rest of the line
                // may have been changed.
                ClientTests.Until(() => heard.Any(t => t.Contains("well")), annLobby, bobLobby);
                // One word is swapped for a milder one, and the other is masked with one asterisk
                // per letter, four for four.
                Assert.Contains("well darn, that was ****", heard);
            }, "Open");
        }

        /// <summary>What a scene does for an online match: nothing drawn, no buttons held.</summary>
        private sealed class Idle : IOnlineMatchView
        {
            /// <summary>
            /// No tick hook, input never blocked, events dropped, and a default input frame, so the
            /// local fighter holds no buttons.
            /// </summary>
            public Action<World> BeforeTick => null;
            public bool InputBlocked => false;
            public void Route(List<SimEvent> events, Fighter local) { }
            public InputFrame ReadInput(Fighter own, World world) => default;
        }

        /// <summary>The host of a new room takes its first team, Red, and plays the online match with prediction off.</summary>
        [Fact]
        public void HostSeatedOnTheFirstTeamPlaysRedWithoutPrediction()
        {
            ClientTests.OnOnlineServer(server =>
            {
                var content = ContentDatabase.Load(new ContentLoadOptions
                {
                    Source = ContentSources.LoadBase(ScriptingTests.DataRoot()), Mode = ContentLoadMode.Full, Log = new CollectingLuaLog(),
                });
                using var session = new ClientSession(new ClientConfig { BaseHash = server.Host.Config.BaseHash });
                using var host = new OnlineLobby(session);
                using var driver = new OnlineMatchDriver(session) { PredictOwnFighter = false };
                driver.SetContent(content, default);
                session.Connect("127.0.0.1", server.Host.Port, "Ann", new byte[16]);
                ClientTests.Until(() => session.IsOnline, host);
                host.CreateGame(ClientTests.Duel, "");
                ClientTests.Until(() => host.Room != null && host.Room.HasState, host);
                // The first of the room's active teams is taken, and the test expects that team to
                // be Red.
                host.Room.JoinSlot(RoomSlot.ForTeam(host.Room.ActiveTeams()[0]));
                host.Room.SetClass("wizard");
                // A bot on Blue gives the host an opponent, so the match can start.
                host.Room.AddBot(RoomSlot.ForTeam(Team.Blue), "bully");
                // Starting waits until the room's pending requests are answered.
                ClientTests.Until(() => host.Pending.Count == 0, host);
                var start = host.Room.StartMatch();
                ClientTests.Until(() => start.IsDone, host);
                Assert.True(start.Result.Succeeded, start.Result.Message);

                var view = new Idle();
                // Each wait step runs one driver frame of a sixtieth of a second, and it stops
                // once the local fighter exists and more than 30 inputs have gone out, so the
                // match is running before anything is checked.
                ClientTests.Until(() => { driver.Frame(1 / 60f, view); return driver.Match?.LocalFighter != null && driver.InputsSent > 30; }, host);
                // With PredictOwnFighter set to false, the match has no prediction object.
                Assert.Null(driver.Match.Prediction);
                Assert.Equal(Team.Red, driver.Match.LocalFighter.Team);
            });
        }

        [Fact]
        public void ValidateLoadsTheTypesScriptsAtTheLevelTheWorkspaceAsksFor()
        {
            // The package is just a manifest plus a class script that raises an error when it
            // runs, so only a validation that runs scripts can catch it.
            var files = new Dictionary<string, byte[]>
            {
                ["gametype.json"] = Encoding.UTF8.GetBytes("{\"format\":1,\"id\":\"test-type\",\"name\":\"Test type\",\"version\":\"1\"}"),
                ["classes/wizard.lua"] = Encoding.UTF8.GetBytes("error(\"broken on load\")\nreturn {}"),
            };
            var problems = new List<string>();
            var package = PackageSnapshot.TryCreate(files, null, problems);
            Assert.True(package != null, string.Join("\n", problems));
            // The ScriptsImages level with ParseLua set runs the scripts, so the load error shows
            // up among the report's errors.
            var report = GameTypeValidator.Validate(package, ContentSources.LoadBase(ScriptingTests.DataRoot()), ValidationLevel.ScriptsImages,
                new ValidationOptions { Limits = PackageLimits.Protocol, ParseLua = true, DecodeImages = true, Log = new CollectingLuaLog() });
            Assert.False(report.Accepted);
            Assert.Contains(report.Errors, e => e.Contains("broken on load"));
            // The server's first check on an upload is the static one: it loads no scripts.
            Assert.True(GameTypeValidator.Validate(package, ContentSources.LoadBase(ScriptingTests.DataRoot()), ValidationLevel.Self,
                new ValidationOptions { Limits = PackageLimits.Protocol, ParseLua = false, DecodeImages = true }).Accepted);
        }
    }

    /// <summary>The lobby as the player starts it, with a named profile.</summary>
    [Collection("Player")]
    public class LobbyScreenTests
    {
        [Fact]
        public void AnArrowKeyFocusesPracticeAndStandardOffersNewFromIt()
        {
            // Each run gets a fresh folder holding a profile that already has a name.
            string data = Path.Combine(Path.GetTempPath(), "cylemex-lobby-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "profile.json"), "{\"profileVersion\":2,\"name\":\"Ann\"}");
            // The variable is set for the whole process, and the shared "Player" collection keeps
            // xUnit from running these tests in parallel.
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA", data);
            Assert.Equal(0, UnityPlayer.Player.Run(new string[0], new StartTests.Commands("frames 1\nquit\n", FocusAndLabels), new StringWriter(), false));
        }

        private static void FocusAndLabels()
        {
            var root = GameRoot.Instance;
            var clock = Stopwatch.StartNew();
            while (!root.Booted && clock.ElapsedMilliseconds < 20000) EngineHost.Frame();
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            // Before any key is pressed, no control has focus.
            Assert.Null(EventSystem.current.currentSelectedGameObject);

            StartTests.Press(UnityEngine.InputSystem.Key.DownArrow);
            // Three frames let the key press reach the event system before the focus is checked.
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            Assert.Same(root.MasterRoomView.PracticeButton.gameObject, EventSystem.current.currentSelectedGameObject);

            root.MasterRoom.OpenGameTypes();
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            // The screen is printed as text, and the label is looked for in that text.
            var screen = new StringWriter();
            UnityPlayer.TextScreen.Print(screen);
            Assert.Contains("Text \"New from it\"", screen.ToString());
        }
    }
}
