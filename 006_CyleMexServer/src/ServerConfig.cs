using System;
using System.Net;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    /// <summary>Plain configuration - the host owns no files and binds no arguments.</summary>
    public sealed class ServerConfig
    {
        /// <summary>
        /// Validate accepts 0..65535; 0 is in range too.
        /// </summary>
        public int Port = 8088;
        public IPAddress BindAddress = IPAddress.Any;
        /// <summary>
        /// Listen hosts replace this with ListenHost.MaxConnections.
        /// </summary>
        public int MaxConnections = 128;
        public ServerKind Kind;

        public string ServerName = "CyleMex";
        public string Motd = "";
        public string ServerVersion = "";

        // A listen server's room, LAN discovery, rendezvous link and saves
        public ListenRoomSetup ListenRoom;
        public bool AnswerDiscovery;
        public RendezvousSetup Rendezvous;
        public SaveStore Saves;
        public Action<NetConfig> TuneNet;

        // The server's game-type set.
        public GameCommons.CustomContent.Hash32 BaseHash;
        public GameTypePolicy GameTypePolicy = GameTypePolicy.OfficialAndCurated;
        /// <summary>
        /// Validate allows only 2..16 players per room.
        /// </summary>
        public int MaxRoomPlayers = 16;

        // Rooms
        public int MaxRooms = 16;
        public int RoomsPerIp = 2;
        public double CreateGameSeconds = 10;
        public double JoinGameSeconds = 2;
        public int WrongPasswordsPerRoom = 5;
        public double PasswordLockSeconds = 60;

        // Room timeouts
        public int CountdownSeconds = 3;
        public double RunnerReadySeconds = 10;
        public double AutoReturnSeconds = 60;
        /// <summary>
        /// Ten minutes at the default.
        /// </summary>
        public double HostIdleSeconds = 600;
        /// <summary>
        /// Must be at least 1, or Validate throws.
        /// </summary>
        public int MaxEngineErrors = 3;

        // Ping: refresh interval, and the change that's big enough worth re-syncing
        public double PingRefreshSeconds = 2;
        /// <summary>
        /// A ping change smaller than this, in milliseconds, isn't re-synced.
        /// </summary>
        public int PingChangeMs = 20;

        // Snapshot pacing: a full snapshot every Nth one
        public int FullEvery = 2;
        public int EventWindow = 4;
        public int MinInterpTicks = 2;

        // Prediction: on by default; scripted rooms can be left out
        public bool AllowPrediction = true;
        /// <summary>
        /// Matters only while AllowPrediction is on; see PredictsIn.
        /// </summary>
        public bool PredictScriptedRooms = true;

        // Chat: lines of history a spectator joins on (0 = none)
        public int ChatHistoryLines = 20;

        // Rates
        public double JoinLeaveRepeatSeconds = 10;
        public int ChatLinesPerSession = 5;
        public int ChatLinesPerIp = 10;
        public double ChatWindowSeconds = 5;

        // Bad words: empty by default
        public BadWords BadWords = BadWords.None;

        // Online co-op: relayed rooms get their own ceiling
        public int MaxHostedRooms = 64;
        public int HostedRoomsPerIp = 2;

        // Relay budgets, in bytes per second: per connection, per room, per server
        public int RelayBytesPerSecond = 96 * 1024;
        public int RelayRoomBytesPerSecond = 768 * 1024;
        public int RelayServerBytesPerSecond = 1024 * 1024;
        public System.Collections.Generic.HashSet<IPAddress> BannedAddresses = new System.Collections.Generic.HashSet<IPAddress>();

        /// <summary>
        /// The drain phases, in seconds.
        /// </summary>
        public double DrainFinalSeconds = 10;
        public double DrainNoticeSeconds = 30;

        /// <summary>The periodic status line, in seconds.</summary>
        public double StatusLineSeconds = 60;

        /// <summary>True when rooms of this kind are predicted.</summary>
        public bool PredictsIn(bool hasScripts) => AllowPrediction && (PredictScriptedRooms || !hasScripts);

        /// <summary>Fail fast on bad config.</summary>
        public void Validate()
        {
            if (Port < 0 || Port > 65535) throw new ArgumentOutOfRangeException(nameof(Port), $"port {Port} is outside 0..65535");
            if (MaxConnections < 1 || MaxConnections > 4096) throw new ArgumentOutOfRangeException(nameof(MaxConnections), $"max connections {MaxConnections} is outside 1..4096");
            if (ChatHistoryLines < 0 || ChatHistoryLines > 100) throw new ArgumentOutOfRangeException(nameof(ChatHistoryLines), $"chat history {ChatHistoryLines} is outside 0..100");
            if (MaxRoomPlayers < 2 || MaxRoomPlayers > 16) throw new ArgumentOutOfRangeException(nameof(MaxRoomPlayers));
            if (BindAddress == null) throw new ArgumentNullException(nameof(BindAddress));
            if (MaxRooms < 0 || MaxRooms > 1000) throw new ArgumentOutOfRangeException(nameof(MaxRooms), $"max rooms {MaxRooms} is outside 0..1000");
            if (CountdownSeconds < 0 || CountdownSeconds > 9) throw new ArgumentOutOfRangeException(nameof(CountdownSeconds), $"countdown {CountdownSeconds} is outside 0..9");
            if (FullEvery < 1 || FullEvery > 4) throw new ArgumentOutOfRangeException(nameof(FullEvery));
            if (EventWindow < 1 || EventWindow > 8) throw new ArgumentOutOfRangeException(nameof(EventWindow));
            if (MinInterpTicks < 1 || MinInterpTicks > 12) throw new ArgumentOutOfRangeException(nameof(MinInterpTicks));
            if (MaxEngineErrors < 1) throw new ArgumentOutOfRangeException(nameof(MaxEngineErrors));
            // The listen room is required exactly when the kind is ListenServer, and a rendezvous
            // link is allowed only for that kind.
            if (Kind == ServerKind.ListenServer && ListenRoom == null) throw new ArgumentNullException(nameof(ListenRoom), "a listen server needs its room");
            if (Kind != ServerKind.ListenServer && (ListenRoom != null || Rendezvous != null)) throw new ArgumentException("only a listen server has a listen room or a rendezvous link");
            if (MaxHostedRooms < 0 || MaxHostedRooms > 1000) throw new ArgumentOutOfRangeException(nameof(MaxHostedRooms), $"hosted rooms {MaxHostedRooms} is outside 0..1000");
            // The error names only the server budget, even when another budget is the negative
            // one.
            if (RelayBytesPerSecond < 0 || RelayRoomBytesPerSecond < 0 || RelayServerBytesPerSecond < 0) throw new ArgumentOutOfRangeException(nameof(RelayServerBytesPerSecond), "relay budgets can't be negative");
        }
    }

    /// <summary>A listen server's one fixed room - no lobby, and the host plays.</summary>
    public sealed class ListenRoomSetup
    {
        public RoomSettings Settings;
        public string Password = "";

        /// <summary>Whoever holds the room - the host's own player-key.</summary>
        public PlayerKey HostKey;
    }

    /// <summary>A listen host's link to the rendezvous server.</summary>
    public sealed class RendezvousSetup
    {
        public IPEndPoint Server;

        /// <summary>The encoded hail for this host (<see cref="HailFor"/>).</summary>
        public byte[] Hail;

        /// <summary>The host's LAN addresses.</summary>
        public System.Collections.Generic.List<IPAddress> LanAddresses = new System.Collections.Generic.List<IPAddress>();

        /// <summary>
        /// Encodes a rendezvous hail: the listing the host puts on.
        /// </summary>
        public static byte[] HailFor(string hostName, GameCommons.CustomContent.Hash32 baseHash, string buildId, byte[] installSecret, string serverHost, int serverPort)
        {
            var h = new Hello
            {
                BuildId = buildId ?? "",
                BaseHash = baseHash,
                PlayerKey = PlayerKey.Derive(installSecret, "host-link/" + serverHost, serverPort),
                Name = hostName ?? "",
                Role = HelloRole.Rendezvous,
            };
            return MessageCodec.EncodeHello(h);
        }
    }
}
