using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using CyleMex.Net;
using CyleMex.Server;
using MatchType = CyleMex.Model.MatchType;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>The online server as its start runs it, on 127.0.0.1 and a free port.</summary>
    public class ServerTests
    {
        /// <summary>A player's connection: the hail, then the messages the server sends, decoded.</summary>
        private sealed class Player : IDisposable
        {
            private readonly NetPeer peer = new NetPeer(new NetConfig { BindAddress = IPAddress.Loopback });
            private readonly NetConnection connection;

            public Player(OnlineServer server, string name)
            {
                var hello = new Hello
                {
                    BuildId = "", BaseHash = server.Host.Config.BaseHash, Name = name, Role = HelloRole.Player,
                    PlayerKey = PlayerKey.Derive(System.Text.Encoding.UTF8.GetBytes(name + " secret 0123456789"), "127.0.0.1", server.Host.Port),
                };
                connection = peer.Connect(new IPEndPoint(IPAddress.Loopback, server.Host.Port), MessageCodec.EncodeHello(hello));
            }

            public void Send<T>(T message) where T : struct, INetMessage
                => peer.Send(connection, MessageCodec.Encode(message), MessageInfo.Get(message.Type).Delivery);

            /// <summary>Pumps the socket until a message of this type arrives (5 s at most).</summary>
            public Envelope Await(MsgType type)
            {
                var watch = Stopwatch.StartNew();
                while (watch.Elapsed.TotalSeconds < 5)
                {
                    peer.Update();
                    while (peer.Poll(out var e))
                    {
                        Assert.NotEqual(NetEventType.Disconnected, e.Type);
                        if (e.Type != NetEventType.Data || !MessageCodec.TryDecode(e.Data, e.Delivery, Side.Client, out var m, out _)) continue;
                        Assert.False(m.Type == MsgType.CommandResult && m.CommandResult.Code != ErrorCode.Ok, m.CommandResult.Code + " " + m.CommandResult.Detail);
                        if (m.Type == type) return m;
                    }
                    System.Threading.Thread.Sleep(5);
                }
                throw new TimeoutException("no " + type);
            }

            public void Dispose() => peer.Dispose();
        }

        [Fact]
        public void StartAnswersAConnectAndListsACreatedRoom()
        {
            var gameTypes = Path.Combine(Path.GetTempPath(), "cylemex-server-" + Guid.NewGuid().ToString("N"));
            var server = OnlineServer.Start(new[] { "0", "127.0.0.1", ScriptingTests.DataRoot(), gameTypes }, NullServerLog.Instance);
            try
            {
                using var host = new Player(server, "Hosting Player");
                Assert.Equal(ServerKind.Online, host.Await(MsgType.ServerWelcome).ServerWelcome.ServerKind);
                host.Send(new CreateGame
                {
                    Seq = 1, Password = "",
                    Settings = new RoomSettings
                    {
                        Name = "Test room", ArenaId = "arena", MatchType = (int)MatchType.Deathmatch, ScoreToWin = 10, Lives = 3,
                        RespawnSeconds = 3, MaxPlayers = 8, TeamCount = 2, AllowSpectators = true,
                    },
                });
                var joined = host.Await(MsgType.GameJoined).GameJoined;
                Assert.True(joined.IsHost && joined.RoomId != 0);

                using var browser = new Player(server, "Browsing Player");
                browser.Await(MsgType.ServerWelcome);
                browser.Send(new ListGames { Cursor = 0 });
                var list = browser.Await(MsgType.GameList).GameList;
                Assert.Equal(1, list.Total);
                Assert.Equal(joined.RoomId, list.Rooms[0].RoomId);
                Assert.Equal("Test room", list.Rooms[0].Name);
                Assert.Equal(1, list.Rooms[0].Players);
            }
            finally
            {
                server.Runner.Dispose();
                server.Host.Dispose();
                Directory.Delete(gameTypes, true);
            }
        }
    }
}
