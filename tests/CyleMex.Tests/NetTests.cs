/*
 * Drives NetPeer instances over the loopback address with a shared fake clock. Time passes only as
 * Run advances it in 1/60 s steps, updating every peer and handing each polled event to a
 * callback. The first tests cover connection approval, the challenge step, delivery on each
 * channel under 20 percent simulated loss, refusal reasons and timeouts. The rest encode sample
 * messages through MessageCodec, decode them, and compare the re-encoded bytes with the originals.
 * The last test checks that the codec refuses the wrong direction, the wrong delivery, trailing
 * bytes, an unknown type and match data from another match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using GameCommons.CustomContent;
using GameCommons.Lua;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Scripting;
using MatchType = CyleMex.Model.MatchType;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>The wire layer: two peers over 127.0.0.1, then every message and the match codecs.</summary>
    public class NetTests
    {
        /// <summary>
        /// Simulated time in seconds, read by every peer's config through its Clock delegate.
        /// </summary>
        private sealed class Clock { public double Now; }

        private static NetPeer Peer(Clock clock, bool server, double loss = 0, Action<NetConfig> tune = null)
        {
            // Only a server accepts connections. Every peer binds the loopback address, reads time
            // from the shared clock and drops the given fraction of packets; tune runs last, so a
            // test can change any field.
            var config = new NetConfig
            {
                AcceptConnections = server, BindAddress = IPAddress.Loopback, Clock = () => clock.Now, SimulatedLoss = loss,
            };
            tune?.Invoke(config);
            return new NetPeer(config);
        }

        /// <summary>Steps the peers at 60 Hz for a while of simulated time, handing out their events.</summary>
        private static void Run(Clock clock, double seconds, Action<NetPeer, NetEvent> seen, params NetPeer[] peers)
        {
            // The end is fixed from the clock on entry, and each pass advances one 60 Hz tick, so
            // the last pass can end less than one tick past the end.
            for (double end = clock.Now + seconds; clock.Now < end;)
            {
                clock.Now += 1 / 60.0;
                foreach (var peer in peers)
                {
                    // Each peer drains all of its queued events right after its own Update, before
                    // the next peer updates.
                    peer.Update();
                    while (peer.Poll(out var e)) seen(peer, e);
                }
            }
        }

        /// <summary>
        /// Connections go to the peer's bound port on loopback.
        /// </summary>
        private static IPEndPoint At(NetPeer peer) => new IPEndPoint(IPAddress.Loopback, peer.LocalPort);

        /// <summary>
        /// Both peers drop 20 percent of packets. The server admits only the hail "hello" and
        /// answers "welcome".
        /// </summary>
        [Fact]
        public void PeersConnectAndDeliverEveryChannelWholeAndInOrderUnderLoss()
        {
            var clock = new Clock();
            using var server = Peer(clock, true, loss: 0.2);
            using var client = Peer(clock, false, loss: 0.2);
            server.Approve = (from, hail) => Encoding.UTF8.GetString(hail) == "hello"
                ? Approval.Accept(Encoding.UTF8.GetBytes("welcome")) : Approval.Deny("who: unknown");
            NetConnection toServer = client.Connect(At(server), Encoding.UTF8.GetBytes("hello"));
            string accepted = null, hail = null;
            var reliable = new List<byte[]>();
            var sequenced = new List<int>();
            var unreliable = new List<byte[]>();
            void Seen(NetPeer peer, NetEvent e)
            {
                // The client's Connected event carries the server's accept payload, and the
                // server's carries the client's hail.
                if (e.Type == NetEventType.Connected && peer == client) accepted = Encoding.UTF8.GetString(e.Data);
                if (e.Type == NetEventType.Connected && peer == server) hail = Encoding.UTF8.GetString(e.Data);
                // Only data events are sorted: those reported as Reliable are kept whole,
                // Sequenced ones keep their first byte, and the rest count as unreliable.
                if (e.Type != NetEventType.Data) return;
                if (e.Delivery == Delivery.Reliable) reliable.Add(e.Data);
                else if (e.Delivery == Delivery.Sequenced) sequenced.Add(e.Data[0]);
                else unreliable.Add(e.Data);
            }
            // Eight simulated seconds give the handshake time to get through the loss.
            Run(clock, 8, Seen, client, server);
            Assert.Equal("welcome", accepted);
            Assert.Equal("hello", hail);
            // The server must have sent at least one challenge before admitting the client.
            Assert.True(server.Stats.ChallengesSent >= 1, "no cookie challenge");
            Assert.Equal(ConnectionState.Connected, toServer.State);

            var big = new byte[5000];
            // The pattern (i * 7, cut to a byte) lets the 5000-byte message be compared byte for
            // byte after arrival.
            for (int i = 0; i < big.Length; i++) big[i] = (byte)(i * 7);
            // The 40 small ordered messages and the large one are all queued before any tick runs.
            for (int i = 0; i < 40; i++) client.Send(toServer, new[] { (byte)i }, Delivery.ReliableOrdered);
            client.Send(toServer, big, Delivery.ReliableOrdered);
            // Sequenced and unreliable sends go out one pair per tick, over 60 ticks.
            for (int i = 0; i < 60; i++)
            {
                client.Send(toServer, new[] { (byte)i }, Delivery.Sequenced);
                // The second byte is the first XOR 0x55, so each unreliable message that arrives
                // can be checked on its own.
                client.Send(toServer, new[] { (byte)i, (byte)(i ^ 0x55) }, Delivery.Unreliable);
                Run(clock, 1 / 60.0, Seen, client, server);
            }
            // Five more seconds let resends of lost reliable data complete.
            Run(clock, 5, Seen, client, server);

            // The first 40 reliable arrivals must be 0 to 39 in send order, and the large message
            // must arrive intact as the 41st and last.
            Assert.Equal(Enumerable.Range(0, 40).Select(i => (byte)i).ToArray(), reliable.Take(40).Select(m => m[0]).ToArray());
            Assert.Equal(41, reliable.Count);
            Assert.Equal(big, reliable[40]);
            // Sorting and removing duplicates must give back the same list, so sequenced arrivals
            // are strictly increasing with no repeats; the last send, 59, must have arrived.
            Assert.Equal(sequenced.OrderBy(s => s).Distinct(), sequenced);
            Assert.Equal(59, sequenced.Last());
            Assert.NotEmpty(unreliable);
            Assert.All(unreliable, m => Assert.Equal(m[0] ^ 0x55, m[1]));
            // The connection must have measured a positive round trip time.
            Assert.True(toServer.RoundTrip > 0);
        }

        /// <summary>
        /// The server accepts only the one-byte hail 1. The peer sending 2 is refused with the
        /// server's reason text, and the accepted peer then goes silent until the server drops it.
        /// </summary>
        [Fact]
        public void SilentPeerTimesOutAndRefusedPeerHearsWhy()
        {
            var clock = new Clock();
            using var server = Peer(clock, true);
            server.Approve = (from, hail) => hail.Length == 1 && hail[0] == 1 ? Approval.Accept(null) : Approval.Deny("full: no room for you");
            using var quiet = Peer(clock, false);
            using var refused = Peer(clock, false);
            quiet.Connect(At(server), new byte[] { 1 });
            NetConnection denied = refused.Connect(At(server), new byte[] { 2 });
            string refusal = null, lost = null;
            Run(clock, 2, (peer, e) =>
            {
                if (peer == refused && e.Type == NetEventType.Disconnected) refusal = e.Reason;
            }, quiet, refused, server);
            Assert.Equal("full: no room for you", refusal);
            Assert.Equal(ConnectionState.Disconnected, denied.State);
            // After two seconds only the quiet peer remains connected.
            Assert.Single(server.Connections);

            // The quiet peer stops answering: no goodbye, no keep-alive.
            Run(clock, server.Config.TimeoutSeconds + 2, (peer, e) =>
            {
                if (e.Type == NetEventType.Disconnected) lost = e.Reason;
            }, server);
            // Only the server is updated now, so the quiet peer sends nothing. The server drops it
            // with the reason "timed out" within its configured timeout plus two seconds.
            Assert.Equal("timed out", lost);
            Assert.Empty(server.Connections);
        }

        // ---- the messages ----

        private static readonly Hash32 SomeHash = new Hash32(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());

        /// <summary>
        /// Room settings with a custom mode and tuned mode fields, nested in several samples so
        /// that the settings encoding is exercised too.
        /// </summary>
        private static RoomSettings Settings() => new RoomSettings
        {
            Name = "Friday", ArenaId = "arena", MatchType = (int)MatchType.Custom, CustomMode = "ctf", ScoreToWin = 5, Lives = 3,
            RespawnSeconds = 4, MaxPlayers = 8, TeamCount = 2, AllowSpectators = true, GameType = SomeHash,
            Mode = new ModeTuning { MountSpeedPercent = 150, Fog = 1, FogConeDegrees = 90, RangedPauseTicks = 16 },
        };

        /// <summary>
        /// A game type reference with every field filled, nested in several samples.
        /// </summary>
        private static GameTypeRef TypeRef() => new GameTypeRef
        {
            ContentHash = SomeHash, Name = "Capture", Author = "me", Version = "1.2", ArchiveBytes = 12345, HasScripts = true,
            TuningChanges = 7, LuaFiles = 3, Views = GameTypeViews.Only3D,
        };

        /// <summary>
        /// A room summary, used twice in GameList and once in HostRegister.
        /// </summary>
        private static RoomSummary Summary() => new RoomSummary
        {
            RoomId = 9, Name = "Friday", HostName = "Host", Phase = RoomPhase.Countdown, MatchType = 2, ModeName = "", ArenaName = "Arena",
            Players = 3, MaxPlayers = 8, HasPassword = true, GameTypeHashPrefix = SomeHash.Prefix, GameTypeName = "Capture", Hosted = true,
        };

        /// <summary>
        /// One sample of each non-match message type, with fields filled with sample values.
        /// </summary>
        private static INetMessage[] Samples()
        {
            // A single endpoint, reused by the host registration and introduction samples.
            var lan = new[] { new WireEndPoint { Address = 0xC0A80002, Port = 8088 } };
            // Mode UI entries cover a number value, an absent value, and a value built from a
            // string and a number.
            var entry = new ModeUiEntry("score", HudValue.Of(12.5f));
            return new INetMessage[]
            {
                new ServerWelcome { PlayerId = 7, Name = "Ann", ServerKind = ServerKind.Online, ServerName = "Hub", Motd = "hi",
                    ServerVersion = "1.0", ServerUnixTime = 1700000000, ListenRoomId = 3, GameTypePolicy = GameTypePolicy.Curated, MaxRoomPlayers = 12 },
                new ServerNotice { Kind = NoticeKind.RestartSoon, Seconds = 60, Text = "restarting" },
                new CommandResult { Seq = 4, Code = ErrorCode.BadPassword, Detail = "no" },
                new OnlineCount { Players = 42 },
                new ListGames { Cursor = 32 },
                new GameList { Cursor = 0, NextCursor = 32, Total = 40, Rooms = new[] { Summary(), Summary() } },
                new ListGameTypes { Cursor = 1 },
                new GameTypeList { Total = 1, Types = new[] { TypeRef() } },
                new CreateGame { Seq = 1, Settings = Settings(), Password = "pw" },
                new JoinGame { Seq = 2, RoomId = 9, Password = "pw", AsSpectator = true },
                new QuickMatch { Seq = 3, SkipScripted = true },
                new LeaveGame(),
                new GameJoined { Seq = 1, RoomId = 9, IsHost = true, GameType = TypeRef() },
                new GameLeft { RoomId = 9, Reason = GameLeftReason.Kicked, Text = "bye" },
                new RoomState { RoomId = 9, Serial = 2, HostPlayerId = 7, Phase = RoomPhase.Countdown, CountdownSeconds = 3, Settings = Settings(),
                    GameType = TypeRef(), ActiveTeams = 5, Players = new[] { new RoomPlayer { PlayerId = 7, Name = "Ann", ClassId = "wizard",
                    Slot = 3, Ready = true, Content = MemberContent.Downloading, Percent = 40 } } },
                new RoomCommand { Seq = 5, Kind = RoomCommandKind.UpdateSettings, Settings = Settings(), PasswordMode = PasswordMode.Set, Password = "x" },
                new GetGameTypeInfo { Seq = 6, ContentHash = SomeHash },
                new GameTypeInfo { Seq = 6, GameType = TypeRef(), Description = "flags" },
                new ReportGameType { Seq = 7, ContentHash = SomeHash, Reason = ReportReason.Broken, Text = "crashes" },
                new ChatSend { Channel = ChatChannel.Team, Text = "go" },
                new ChatLines { Channel = ChatChannel.General, Lines = new[] { new ChatLine { UnixTime = 5, Kind = ChatLineKind.Player,
                    FromPlayerId = 7, Name = "Ann", Text = "hi" } } },
                new ContentWanted { TransferId = 1, ContentHash = SomeHash },
                new ContentOffer { TransferId = 1, ContentHash = SomeHash, BlobHash = SomeHash, BlobSize = 3000, ChunkSize = 1024, LuaApi = 2 },
                new ContentRequest { TransferId = 1, Ranges = new[] { new ChunkRange(0, 2) }, Credit = 8 },
                new ContentChunk { TransferId = 1, Index = 2, Data = new byte[] { 1, 2, 3 } },
                new ContentCredit { TransferId = 1, Credit = 4 },
                new ContentDone { TransferId = 1, Status = ContentStatus.Failed, Code = ContentCode.Rejected, Detail = "bad" },
                new ValidationStatus { TransferId = 1, State = ValidationState.Running, QueuePosition = 2, Report = "" },
                new MatchStart { MatchSerial = 3, RoomId = 9, StartTick = 100, YourPlayerId = 7, ContentKey = SomeHash, SchemaHash = 99,
                    ArenaId = "arena", MatchType = 2, CustomMode = "", ScoreToWin = 10, Lives = 3, RespawnTicks = 180, Mode = Settings().Mode,
                    BaseSizeMultiplier = 1.333f, XMin = -10, YMin = 0, XMax = 1000, YMax = 800, TickRate = 60, FullEvery = 2, EventWindow = 4,
                    MinInterpTicks = 2, Quant = Quant(), Roster = new[] { new RosterEntry { PlayerId = 7, Name = "Ann", ClassId = "wizard", Slot = 3 } },
                    PredictAllowed = true, LevelObjects = new[] { 40, 12 } },
                new MatchEnd { MatchSerial = 3, Reason = MatchEndReason.Completed, HasWinner = true, WinTeam = 2 },
                new PredictionFault { Kind = PredictionFaultKind.Budget, PackageHash = SomeHash },
                new ModeUi { MatchSerial = 3, Entries = new[] { entry, new ModeUiEntry("gone", HudValue.Absent), new ModeUiEntry("t", HudValue.Of("flag", 240)) } },
                new ModeCommand { MatchSerial = 3, Command = "buy", Arg = "sword" },
                new HostRegister { Room = Summary(), LanEndPoints = lan },
                new HostRegistered { Code = ErrorCode.Ok, Detail = "", ListedRoomId = 200, Public = lan[0] },
                new JoinerIntro { IntroId = 11, RelayId = 12, Joiner = lan[0] },
                new HostIntro { Seq = 8, RoomId = 200, IntroId = 11, RelayId = 12, HostName = "Host", Host = lan[0], LanEndPoints = lan },
                new PublishGameType { Seq = 9, ContentHash = SomeHash },
                new DownloadGameType { Seq = 10, ContentHash = SomeHash },
            };
        }

        /// <summary>
        /// The quantization table of an empty arena, used by every match wire here so that encode
        /// and decode share it.
        /// </summary>
        private static QuantTable Quant() => QuantTable.Build(new ArenaJson(), null);

        /// <summary>
        /// Encode is generic over the message type while the samples are typed as INetMessage.
        /// Reflection therefore finds the one-parameter Encode and closes it over each sample's
        /// runtime type.
        /// </summary>
        private static byte[] Encode(INetMessage m) =>
            (byte[])typeof(MessageCodec).GetMethods().First(x => x.Name == "Encode" && x.GetParameters().Length == 1)
                .MakeGenericMethod(m.GetType()).Invoke(null, new object[] { m });

        [Fact]
        public void EveryMessageTypeRoundTripsThroughTheCodec()
        {
            // Gathers every message type that round-trips, for the final check that none was
            // skipped.
            var covered = new HashSet<MsgType>();
            foreach (INetMessage sent in Samples())
            {
                byte[] bytes = Encode(sent);
                var info = MessageInfo.Get(sent.Type);
                // A message the client can receive is decoded as the client would decode it; any
                // other is decoded as the server.
                Side receiver = info.IsReceivedBy(Side.Client) ? Side.Client : Side.Server;
                // Decodes on the delivery channel that the message info assigns, with the error
                // text as the assertion message.
                Assert.True(MessageCodec.TryDecode(bytes, info.Delivery, receiver, out Envelope got, out string error), error);
                // The envelope has one field per message type, and the field typed as the sample's
                // own type holds the decoded message.
                var decoded = (INetMessage)typeof(Envelope).GetFields().Single(f => f.FieldType == sent.GetType()).GetValue(got);
                // Matching the first encoding byte for byte stands in for comparing every field of
                // every message type.
                Assert.Equal(bytes, Encode(decoded));
                covered.Add(sent.Type);
            }
            // The match traffic, against a match's wire.
            var wire = new MatchWire(3, Quant(), ContentIndex.From(new[] { new DefEntry("wizard", 4, 2) }, new[] { new DefEntry("bolt", 1, 1) },
                statuses: new[] { "burn" }, effects: new[] { "boom" }, sounds: new[] { "zap" }));
            // A full frame holding a fighter record and a level-object actor record, two events, a
            // team score and a HUD value.
            var frame = new WorldFrame { Kind = FrameKind.Full, Tick = 50, AckInputSeq = 9, State = MatchState.Fighting, Timer = 300 };
            frame.Entities.Add(new EntityRecord { Id = 4, Def = 0, X = 100, Y = 200, FrameCol = 3, Health = 80, Lives = 2, PlayerId = 7,
                Look = LookMask.Label, Label = "IT", Overlays = new[] { 0 }, Cursor = CursorMode.Show, CursorX = 5, CursorY = 6, Visible = true });
            frame.Entities.Add(new EntityRecord { Id = 9, IsActor = true, X = -5, Y = 20, LevelObject = true, HasShape = true, BaseW = 10, BaseL = 30, HitBoxResize = 1 });
            frame.Events.Add(new EventRecord { Type = WireEvent.GameSound, Seq = 1, Id = 0, Pitch = 1, Volume = 0.5f });
            frame.Events.Add(new EventRecord { Type = WireEvent.MeleeHit, Seq = 2, Age = 1, X = 3, Y = 4, Dir = 1, Amount = 12, SourceId = 4, Melee = true,
                HasContext = true, ContextId = 9, ContextSeqDelta = -2 });
            frame.Scores.Add(new TeamScore(1, 3, 20));
            frame.Hud.Add(HudValue.Of(true));
            frame.HasHud = true;
            // A pose frame carries only id, position, rotation and frame column per record.
            var pose = new WorldFrame { Kind = FrameKind.Pose, Tick = 51 };
            pose.Poses.Add(new PoseRecord { Id = 4, X = 101, Y = 201, Rotation = 1, FrameCol = 2 });
            var prediction = new PredictionState { Tick = 50, AckInputSeq = 9, OwnFighterId = 4, X = 100.25f, Y = 3, CanMove = true };
            prediction.Forces.Add(new ForceWire(1, 0, 5, 0.5f));
            var statics = new MatchStatics();
            statics.Records.Add(new StaticRecord { Record = frame.Entities[1], X = -5, Y = 20, FinalSize = 1, BaseW = 10, BaseL = 30, HitBoxResize = 1 });
            var input = new Input { NewestSeq = 20, PredMode = PredMode.Full,
                Frames = new[] { new InputSample { MoveX = 1, MoveY = -1, Action = 2, AimX = 50, AimY = 60, Facing = 0.5f, HasPos = true, PosX = 1, PosY = 2 } } };
            // Every match message goes through the same two stages: an outer decode to an
            // envelope, then TryDecodeMatch against the same wire.
            foreach (IMatchMessage sent in new IMatchMessage[] { frame, pose, prediction, statics, input, new OwnStateMessage { Tick = 3 } })
            {
                byte[] bytes = MessageCodec.Encode(in sent, wire);
                var info = MessageInfo.Get(sent.Type);
                Side receiver = info.IsReceivedBy(Side.Client) ? Side.Client : Side.Server;
                Assert.True(MessageCodec.TryDecode(bytes, info.Delivery, receiver, out Envelope got, out string error), error);
                // TryDecodeMatch fills a message passed in by reference, so an empty instance of
                // the sent type is made for it.
                var decoded = (IMatchMessage)Activator.CreateInstance(sent.GetType());
                // For a WorldFrame, the sent Kind is set on the empty frame ahead of decoding.
                if (decoded is WorldFrame f) f.Kind = ((WorldFrame)sent).Kind;
                Assert.Equal(MatchDecode.Ok, MessageCodec.TryDecodeMatch(in got.Match, wire, ref decoded, out error));
                Assert.Equal(bytes, MessageCodec.Encode(in decoded, wire));
                covered.Add(sent.Type);
            }
            // Every MsgType value, with duplicates removed, must have been covered, so a new
            // message type without a sample fails this test.
            Assert.Equal(Enum.GetValues(typeof(MsgType)).Cast<MsgType>().Distinct().OrderBy(t => t), covered.OrderBy(t => t));
        }

        /// <summary>
        /// A general chat message decodes only for the server on the reliable channel. Decoding it
        /// for the client, on the unreliable channel or with one trailing byte fails, and so does a
        /// lone byte 200.
        /// </summary>
        [Fact]
        public void CodecRefusesWrongDirectionDeliveryTrailingBytesAndStaleMatches()
        {
            byte[] chat = MessageCodec.Encode(new ChatSend { Channel = ChatChannel.General, Text = "hi" });
            Assert.True(MessageCodec.TryDecode(chat, Delivery.Reliable, Side.Server, out _, out _));
            Assert.False(MessageCodec.TryDecode(chat, Delivery.Reliable, Side.Client, out _, out _));
            Assert.False(MessageCodec.TryDecode(chat, Delivery.Unreliable, Side.Server, out _, out _));
            Assert.False(MessageCodec.TryDecode(chat.Append((byte)0).ToArray(), Delivery.Reliable, Side.Server, out _, out _));
            Assert.False(MessageCodec.TryDecode(new byte[] { 200 }, Delivery.Reliable, Side.Server, out _, out _));

            // An input is encoded on a serial 1 wire. Its envelope still decodes, but decoding its
            // match body against a serial 2 wire reports Stale.
            var index = ContentIndex.From(new[] { new DefEntry("wizard", 1, 1) }, Array.Empty<DefEntry>());
            var input = new Input { NewestSeq = 1, Frames = new[] { new InputSample() } };
            byte[] old = MessageCodec.Encode(in input, new MatchWire(1, Quant(), index));
            Assert.True(MessageCodec.TryDecode(old, Delivery.Input, Side.ToServer, out Envelope m, out _));
            IMatchMessage into = new Input();
            Assert.Equal(MatchDecode.Stale, MessageCodec.TryDecodeMatch(in m.Match, new MatchWire(2, Quant(), index), ref into, out _));
        }
    }
}
