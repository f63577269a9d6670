/*
 * Exercises the client networking code over real loopback sockets. Two tests drive OnlineLobby and
 * ClientSession against a started online server on the wall clock, and one joins a locally started
 * ListenHost through ServerHop. Three more run a ClientSession or LanBrowser against a bare
 * NetPeer whose time is a shared Clock that the test advances. For the clock-driven tests, Run
 * plays the server side and answers only connections and JoinGame, so every other request goes
 * unanswered. Until and OnOnlineServer pump lobbies until a condition holds and tear the server
 * and its temporary game-type folder down afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Scripting;
using GameCommons.CustomContent;
using GameCommons.Lua;
using UnityEngine;
using CyleMex.Net;
using CyleMex.Server;
using MatchType = CyleMex.Model.MatchType;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>The client: lobbies on the online server, then ClientSession against a scripted peer on a shared clock, and the LAN browser; all on 127.0.0.1.</summary>
    public class ClientTests
    {
        /// <summary>
        /// Mutable time that the peers read through their Clock delegates. It moves only when a
        /// test or Run adds to Now, so timeouts and discovery expiry happen at exact simulated
        /// moments without any real waiting.
        /// </summary>
        private sealed class Clock { public double Now; }

        /// <summary>
        /// Ann's secret in these tests; Bob connects with BobSecret in the online tests.
        /// </summary>
        private static readonly byte[] Secret = new byte[16];
        private static readonly byte[] BobSecret = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };

        /// <summary>A server peer that welcomes "Ann", refuses anyone else with `deny`, and answers JoinGame for room 7.</summary>
        private static NetPeer Server(Clock clock, string deny)
        {
            // Accepts incoming connections on loopback only, with its clock read from the shared
            // Clock instead of real time.
            var server = new NetPeer(new NetConfig { AcceptConnections = true, BindAddress = IPAddress.Loopback, Clock = () => clock.Now });
            // The hail is decoded as a Hello, and only a decodable hail named "Ann" is accepted.
            // Connecting as "Bob", or with a hail that fails to decode, yields the `deny` reason
            // the caller passes in.
            server.Approve = (from, hail) => MessageCodec.TryDecodeHello(hail, out var hello, out _) && hello.Name == "Ann"
                ? Approval.Accept(null) : Approval.Deny(deny);
            return server;
        }

        private static void Run(Clock clock, double seconds, NetPeer server, ClientSession client)
        {
            // Advances in steps of 1/60 s until `seconds` of simulated time have passed, so one
            // second is about sixty steps.
            for (double end = clock.Now + seconds; clock.Now < end;)
            {
                clock.Now += 1 / 60.0;
                // In each step the server updates and drains all of its events before the client
                // updates.
                server.Update();
                while (server.Poll(out var e))
                {
                    // Every new connection gets a ServerWelcome for player 1, named Ann, with
                    // ServerKind.Listen. That kind marks this as a player's game, which the
                    // QuickMatch assertion in the request test relies on.
                    if (e.Type == NetEventType.Connected)
                    {
                        var welcome = new ServerWelcome { PlayerId = 1, Name = "Ann", ServerKind = ServerKind.Listen, ServerName = "test", Motd = "", ServerVersion = "" };
                        server.Send(e.Connection, MessageCodec.Encode(in welcome), Delivery.Request);
                    }
                    else if (e.Type == NetEventType.Data
                        && MessageCodec.TryDecode(e.Data, e.Delivery, Side.ToServer, out Envelope m, out _) && m.Type == MsgType.JoinGame)
                    {
                        // Echoes the request's Seq and RoomId with IsHost set, so the client can
                        // pair the answer with its pending join. Any other message, such as a room
                        // command, gets no answer at all.
                        var joined = new GameJoined { Seq = m.JoinGame.Seq, RoomId = m.JoinGame.RoomId, IsHost = true };
                        server.Send(e.Connection, MessageCodec.Encode(in joined), Delivery.Request);
                    }
                }
                client.Update();
            }
        }

        /// <summary>
        /// Shared room settings: a ten-point deathmatch with three lives and a three-second
        /// respawn, two teams, up to eight players, and spectators allowed.
        /// </summary>
        internal static readonly RoomSettings Duel = new RoomSettings
        {
            Name = "Duel", ArenaId = "arena", MatchType = (int)MatchType.Deathmatch, ScoreToWin = 10, Lives = 3,
            RespawnSeconds = 3, MaxPlayers = 8, TeamCount = 2, AllowSpectators = true,
        };

        /// <summary>Runs `test` against the online server as its start runs it, on 127.0.0.1 and a free port, with
        /// these arguments after PORT BIND-ADDRESS DATA-FOLDER GAME-TYPE-FOLDER.</summary>
        internal static void OnOnlineServer(Action<OnlineServer> test, params string[] more)
        {
            // A fresh folder under the temp path for each call, named with a GUID so that repeated
            // or parallel runs do not share game types.
            var gameTypes = Path.Combine(Path.GetTempPath(), "cylemex-client-" + Guid.NewGuid().ToString("N"));
            // Port "0" lets the system pick a free port, and the tests read the real one from
            // server.Host.Port. Any extra arguments follow the four fixed ones.
            var server = OnlineServer.Start(new[] { "0", "127.0.0.1", ScriptingTests.DataRoot(), gameTypes }.Concat(more).ToArray(),
                NullServerLog.Instance);
            try { test(server); }
            finally
            {
                // Runs even when the test throws: the runner and the host are disposed, then the
                // game-type folder is removed if it exists.
                server.Runner.Dispose();
                server.Host.Dispose();
                if (Directory.Exists(gameTypes)) Directory.Delete(gameTypes, true);
            }
        }

        /// <summary>Pumps the lobbies on the wall clock until `done` holds (10 s at most).</summary>
        internal static void Until(Func<bool> done, params OnlineLobby[] lobbies)
        {
            // Uses a wall-clock guard because these lobbies are pumped in real time, not on the
            // shared Clock.
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                // Fails with "timed out" once ten seconds pass without `done` holding. Because
                // `done` is checked before each pump, a condition that is already true returns at
                // once.
                Assert.True(watch.Elapsed.TotalSeconds < 10, "timed out");
                // Each lobby's session is updated before the lobby itself, and the thread then
                // sleeps 5 ms before checking again.
                foreach (var lobby in lobbies) { lobby.Session.Update(); lobby.Update(); }
                System.Threading.Thread.Sleep(5);
            }
        }

        [Fact]
        public void TwoPlayersMeetOnTheOnlineServerOneCreatesAGameTheOtherFindsAndJoinsIt()
        {
            OnOnlineServer(server =>
            {
                // Both sessions use the server's BaseHash in their config.
                var config = new ClientConfig { BaseHash = server.Host.Config.BaseHash };
                using ClientSession hostSession = new ClientSession(config), guestSession = new ClientSession(config);
                using OnlineLobby host = new OnlineLobby(hostSession), guest = new OnlineLobby(guestSession);
                host.Session.Connect("127.0.0.1", server.Host.Port, "Ann", Secret);
                guest.Session.Connect("127.0.0.1", server.Host.Port, "Bob", BobSecret);
                // Ann and Bob connect with their own secrets, and the wait ends only when both are
                // online.
                Until(() => host.Session.IsOnline && guest.Session.IsOnline, host, guest);
                // Right after connecting, the host is expected to be allowed to quick match on
                // this server; the out value is ignored.
                Assert.True(host.CanQuickMatch(out _));

                RoomModel entered = null;
                // Captures the room that RoomEntered hands out, so the test can check below that
                // it is the same object the lobby exposes as Room.
                host.RoomEntered += room => entered = room;
                var create = host.CreateGame(Duel, "");
                Until(() => create.IsDone, host, guest);
                Assert.True(create.Result.Succeeded, create.Result.Message);
                Assert.Same(entered, host.Room);

                // The guest refreshes its games list only after the create has succeeded, so
                // exactly one row, the Duel, is expected.
                guest.Games.Refresh();
                Until(() => guest.Games.Status == BackendStatus.Ready, host, guest);
                var row = Assert.Single(guest.Games.Rows);
                Assert.Equal("Duel", row.Name);
                var join = guest.JoinGame(row.RoomId, "", false);
                // Also waits for the host's room to list two players, so the join is confirmed
                // from both sides.
                Until(() => join.IsDone && host.Room?.Players.Count == 2, host, guest);
                Assert.True(join.Result.Succeeded, join.Result.Message);
                Assert.Equal(RoomPresence.InRoom, guest.Session.Presence);
                Assert.Equal(row.RoomId, guest.Room.RoomId);
            });
        }

        [Fact]
        public void AHopJoinsTheGameThisPcHostsOverLoopback()
        {
            // Loads the base content from the test data root and starts a listen host with Ann as
            // host, the Duel settings and port 0, so the host ends up on a free port reported by
            // listen.Port.
            var source = ContentSources.LoadBase(ScriptingTests.DataRoot());
            var content = StandardContent.Load(source);
            using var listen = ListenHost.Start(new ListenOptions
            {
                Mode = ListenMode.Listen, Content = content, BaseSource = source, HostName = "Ann",
                HostSecret = Secret, Settings = Duel, PreferredPort = 0, FallbackPorts = null,
            }, out string error);
            // A null host means the start failed, and `error` then becomes the assertion message.
            Assert.True(listen != null, error);
            using var session = new ClientSession(new ClientConfig { BaseHash = content.BaseHash });
            using var lobby = new OnlineLobby(session);
            using var hop = new ServerHop(session);
            var states = new List<HopState>();
            // Every state change is recorded, so the test checks the exact sequence and not just
            // the final state.
            hop.Changed += states.Add;
            hop.JoinOwnHost(listen.Port, "Ann", Secret, session.Now);
            // Only the lobby and its session are pumped here; the hop itself is never updated
            // directly.
            Until(() => hop.State == HopState.InRoom, lobby);
            // Expects exactly three changes in this order, the hop marked as joining this PC's own
            // host, and the lobby's room flagged as hosted.
            Assert.Equal(new[] { HopState.Connecting, HopState.Joining, HopState.InRoom }, states);
            Assert.Equal(HopKind.OwnHost, hop.Kind);
            Assert.True(lobby.Room.IsHost);
        }

        /// <summary>What a scene does for an online match: nothing drawn, the own fighter always walks right.</summary>
        private sealed class WalkRight : IOnlineMatchView
        {
            /// <summary>
            /// No hook runs before ticks, input is never blocked, and Route drops every event
            /// because nothing is drawn.
            /// </summary>
            public Action<World> BeforeTick => null;
            public bool InputBlocked => false;
            public void Route(List<SimEvent> events, Fighter local) { }
            /// <summary>
            /// Sends a MoveX of 1 and aims one unit to the right of the fighter's current position.
            /// </summary>
            public InputFrame ReadInput(Fighter own, World world) => new InputFrame { MoveX = 1, Aim = own.Position + Vector2.right };
        }

        [Fact]
        public void AStartedMatchRunsOnTheClientWithItsOwnFighterAndSendsInput()
        {
            OnOnlineServer(server =>
            {
                var source = ContentSources.LoadBase(ScriptingTests.DataRoot());
                // A full content load whose Lua output goes to a collecting log; it is handed to
                // the driver before any match starts.
                var content = ContentDatabase.Load(new ContentLoadOptions { Source = source, Mode = ContentLoadMode.Full, Log = new CollectingLuaLog() });
                using var session = new ClientSession(new ClientConfig { BaseHash = server.Host.Config.BaseHash });
                using var lobby = new OnlineLobby(session);
                using var driver = new OnlineMatchDriver(session);
                driver.SetContent(content, default);
                lobby.Session.Connect("127.0.0.1", server.Host.Port, "Ann", Secret);
                Until(() => lobby.Session.IsOnline, lobby);
                lobby.CreateGame(Duel, "");
                Until(() => lobby.Room != null, lobby);
                // Ann takes a blue slot as a wizard and adds a bully bot on red, which gives the
                // match a second fighter.
                lobby.Room.JoinSlot(RoomSlot.ForTeam(Team.Blue));
                lobby.Room.SetClass("wizard");
                lobby.Room.AddBot(RoomSlot.ForTeam(Team.Red), "bully");
                // Bob watches: Ann's mirror holds him with no class and no fighter, and he is no player of hers.
                using var watcherSession = new ClientSession(new ClientConfig { BaseHash = server.Host.Config.BaseHash });
                using var watcher = new OnlineLobby(watcherSession);
                watcher.Session.Connect("127.0.0.1", server.Host.Port, "Bob", BobSecret);
                Until(() => watcher.Session.IsOnline, lobby, watcher);
                // Passing true as the last argument joins Bob to Ann's room as a watcher.
                var watch = watcher.JoinGame(lobby.Session.RoomId, "", true);
                // Also waits until Ann's lobby has no pending requests, so nothing of hers is
                // still outstanding when she starts the match.
                Until(() => watch.IsDone && lobby.Pending.Count == 0, lobby, watcher);
                var start = lobby.Room.StartMatch();
                Until(() => start.IsDone, lobby, watcher);
                Assert.True(start.Result.Succeeded, start.Result.Message);

                var view = new WalkRight();
                // The condition itself steps the driver by one 1/60 s frame on each poll. It holds
                // once a local fighter exists and more than 30 inputs have been sent.
                Until(() => { driver.Frame(1 / 60f, view); return driver.Match?.LocalFighter != null && driver.InputsSent > 30; }, lobby, watcher);
                Assert.True(driver.Match.World.Tick > 0);
                // Every packet the driver received during the match must have been valid.
                Assert.Equal(0, driver.InvalidPackets);
                // Bob must be the only spectator in the match's player list; spectator status is
                // judged against the loaded content.
                Assert.Equal(new[] { "Bob" }, driver.Match.Match.Players.Where(p => p.IsSpectator(content)).Select(p => p.Name));
            });
        }

        [Fact]
        public void RequestsAreRefusedLocallyWhenTheyCannotBeAnsweredAndTimeOutUnanswered()
        {
            // Runs entirely on the shared Clock, so time moves only inside Run.
            var clock = new Clock();
            using var server = Server(clock, "name: That name isn't allowed.");
            using var client = new ClientSession(new ClientConfig(), () => clock.Now);
            var states = new List<ClientState>();
            client.StateChanged += states.Add;

            // Before Connect, the request is refused on the spot: it is done at once, fails with
            // NotConnected, and leaves its Seq at 0.
            var early = client.JoinGame(7, "", false);
            Assert.True(early.IsDone && !early.Result.Succeeded && early.Seq == 0);
            Assert.Equal(LobbyTexts.NotConnected, early.Result.Message);

            client.Connect("127.0.0.1", server.LocalPort, "Ann", Secret);
            // One simulated second covers resolving, connecting and the welcome, and the recorded
            // states must follow exactly that order.
            Run(clock, 1, server, client);
            Assert.Equal(new[] { ClientState.Resolving, ClientState.Connecting, ClientState.Welcoming, ClientState.Online }, states);
            Assert.Equal(1, client.Welcome.PlayerId);

            // Quick Match needs the online server; this one is a player's game.
            Assert.Equal(LobbyTexts.NeedsOnlineServer, client.QuickMatch(false).Result.Message);

            // The join stays pending until Run answers it. While it is pending, a second join to
            // room 8 is refused at once with StillWaiting.
            var join = client.JoinGame(7, "", false);
            Assert.False(join.IsDone);
            Assert.True(client.Requests.IsJoining);
            Assert.Equal(LobbyTexts.StillWaiting, client.JoinGame(8, "", false).Result.Message);
            Run(clock, 1, server, client);
            Assert.True(join.IsDone && join.Result.Succeeded);
            Assert.Equal(RoomPresence.InRoom, client.Presence);
            Assert.Equal((ushort)7, client.RoomId);
            // Once the client is in room 7, joining another room is refused with LeaveRoomFirst.
            Assert.Equal(LobbyTexts.LeaveRoomFirst, client.JoinGame(8, "", false).Result.Message);

            // The scripted server never answers room commands: the request times out.
            var ready = client.SendRoomCommand(new RoomCommand { Kind = RoomCommandKind.SetReady, Ready = true });
            // Runs one second past RequestTimeoutSeconds. Because Run never answers room commands,
            // the ready request fails with NoAnswer and the request table ends up empty.
            Run(clock, client.Config.RequestTimeoutSeconds + 1, server, client);
            Assert.True(ready.IsDone && !ready.Result.Succeeded);
            Assert.Equal(LobbyTexts.NoAnswer, ready.Result.Message);
            Assert.Equal(0, client.Requests.Count);
        }

        [Fact]
        public void RefusedConnectionsRetryOnlyWhenRetryingCanHelp()
        {
            // Each pair is a deny reason and whether the client is expected to retry after it: a
            // refused name is final, while a busy host is worth another try.
            foreach (var (deny, retry) in new[] { ("name: That name isn't allowed.", false), ("busy: the host's game is still starting", true) })
            {
                var clock = new Clock();
                using var server = Server(clock, deny);
                using var client = new ClientSession(new ClientConfig(), () => clock.Now);
                DisconnectInfo lost = null;
                client.Disconnected += info => lost = info;
                client.Connect("127.0.0.1", server.LocalPort, "Bob", Secret);
                // Half a simulated second is enough for the refusal, since the scripted approval
                // accepts only Ann and this client connects as Bob.
                Run(clock, 0.5, server, client);
                Assert.NotNull(lost);
                // The disconnect code comes from the deny text via Reasons.CodeOf. A retryable
                // refusal leaves the client Reconnecting with a wait of ReconnectPolicy.Delay(0)
                // seconds; a final one leaves it Offline with no wait.
                Assert.Equal(Reasons.CodeOf(deny), lost.Code);
                Assert.Equal(retry, lost.Retry);
                Assert.Equal(retry ? ClientState.Reconnecting : ClientState.Offline, client.State);
                Assert.Equal(retry ? ReconnectPolicy.Delay(0) : 0, lost.RetryInSeconds);
            }
        }

        [Fact]
        public void LanBrowserListsAGameThatAnswersOnLoopbackAndForgetsItWhenQuiet()
        {
            var clock = new Clock();
            // The host answers discovery on loopback. Its advert below carries its own LocalPort
            // and the current WireVersion, and the browser is expected to mark it compatible.
            using var host = new NetPeer(new NetConfig { AnswerDiscovery = true, BindAddress = IPAddress.Loopback, Clock = () => clock.Now });
            var advert = new LanAdvert
            {
                WireVersion = Protocol.WireVersion, ServerName = "Ann's PC", Port = (ushort)host.LocalPort,
                Room = new RoomSummary { Name = "Duel", HostName = "Ann", ModeName = "", ArenaName = "", GameTypeName = "", MaxPlayers = 8 },
            };
            host.DiscoveryAdvertisement = () => MessageCodec.EncodeLanAdvert(in advert);
            // The browser sends discovery to loopback and is given the host's port as the only one
            // to ask.
            using var browser = new LanBrowser(() => clock.Now, c => c.DiscoveryAddress = IPAddress.Loopback, new[] { host.LocalPort });
            browser.Start();
            // Allows up to sixty simulated frames, one second, for the advert to arrive; the
            // host's events are drained and ignored each frame.
            for (int i = 0; i < 60 && browser.Games.Count == 0; i++)
            {
                clock.Now += 1 / 60.0;
                browser.Update();
                host.Update();
                while (host.Poll(out _)) { }
            }
            var game = Assert.Single(browser.Games);
            Assert.True(game.Compatible);
            Assert.Equal("Duel", game.Advert.Room.Name);

            // The host stops answering: seven quiet seconds and the game is gone.
            clock.Now += 8;
            Assert.True(browser.Update());
            Assert.Empty(browser.Games);
        }
    }
}
