/*
 * Defines the wire version, the serialization contracts messages implement, the MsgType byte
 * codes, and Envelope. Envelope bundles one field for every message kind alongside a Type tag and
 * a MatchPacket. INetMessage types write and read with BitWriter and BitReader alone, while
 * IMatchMessage types also take a MatchWire in both directions.
 */
namespace CyleMex.Net
{
    public static class Protocol
    {
        /// <summary>
        /// A byte, so the version can range from 0 to 255.
        /// </summary>
        public const byte WireVersion = 25;
    }

    public interface INetMessage
    {
        MsgType Type { get; }
        void Write(BitWriter w);
        /// <summary>
        /// Read has to consume fields in the same order and widths Write emitted, or every field
        /// after the first mismatch is misread.
        /// </summary>
        void Read(BitReader r);
    }

    public interface IMatchMessage
    {
        MsgType Type { get; }
        void Write(BitWriter w, MatchWire wire);
        void Read(BitReader r, MatchWire wire);
    }

    /// <summary>
    /// Maps string keys to 16-bit hashes and back. Both lookups follow the Try pattern and report a
    /// miss through the bool, and Digest exposes a 64-bit value.
    /// </summary>
    public interface IVarKeys
    {
        ulong Digest { get; }
        bool TryGetHash(string key, out ushort hash);
        bool TryGetKey(ushort hash, out string key);
    }

    /// <summary>
    /// Distinct codes are grouped by tens: 1–4, 10–24, 30–31, 40–46, 50–59 and 60–66. Every name
    /// after ModeCommand aliases one of them. Snapshot and WorldFullState equal SnapshotFull (53),
    /// and ContentResult and TypeListRequest equal ContentRequest (42), so a received byte cannot
    /// tell such names apart.
    /// </summary>
    public enum MsgType : byte
    {
        ServerWelcome = 1,
        ServerNotice = 2,
        CommandResult = 3,
        OnlineCount = 4,
        ListGames = 10,
        GameList = 11,
        ListGameTypes = 12,
        GameTypeList = 13,
        CreateGame = 14,
        JoinGame = 15,
        QuickMatch = 16,
        LeaveGame = 17,
        GameJoined = 18,
        GameLeft = 19,
        RoomState = 20,
        RoomCommand = 21,
        GetGameTypeInfo = 22,
        GameTypeInfo = 23,
        ReportGameType = 24,
        ChatSend = 30,
        ChatLines = 31,
        ContentWanted = 40,
        ContentOffer = 41,
        ContentRequest = 42,
        ContentChunk = 43,
        ContentCredit = 44,
        ContentDone = 45,
        ValidationStatus = 46,
        MatchStart = 50,
        MatchEnd = 51,
        Input = 52,
        SnapshotFull = 53,
        SnapshotPose = 54,
        PredictionState = 55,
        PredictionFault = 56,
        OwnState = 57,
        MatchStatics = 58,
        ModeUi = 59,
        HostRegister = 60,
        HostRegistered = 61,
        JoinerIntro = 62,
        HostIntro = 63,
        PublishGameType = 64,
        DownloadGameType = 65,
        ModeCommand = 66,
        MatchInput = Input,
        WorldFullState = SnapshotFull,
        WorldDelta = SnapshotPose,
        MatchPrediction = PredictionState,
        Snapshot = SnapshotFull,
        CoopSnapshot = SnapshotPose,
        Resync = MatchStatics,
        Disturb = PredictionState,
        Ended = OwnState,
        ContentBlob = ContentWanted,
        DownloadGameTypeResult = ContentOffer,
        DownloadGameTypeChunk = ContentCredit,
        PublishGameTypeResult = ValidationStatus,
        ContentResult = ContentRequest,
        TypeListRequest = ContentRequest,
        MissingTypes = ContentCredit,
        TypeFetch = ContentOffer,
        TypeFetchedSolo = ContentChunk,
        NoMatchingType = ContentDone,
    }

    public struct MatchPacket
    {
        public MsgType Type;
        /// <summary>
        /// A ushort, so the serial ranges from 0 to 65535.
        /// </summary>
        public ushort MatchSerial;
        public byte[] Data;
    }

    /// <summary>
    /// Envelope is a struct holding a field per message kind. Assigning or copying it therefore
    /// copies every one of those fields, not only the one that matches Type.
    /// </summary>
    public struct Envelope
    {
        public MsgType Type;
        public ServerWelcome ServerWelcome;
        public ServerNotice ServerNotice;
        public CommandResult CommandResult;
        public OnlineCount OnlineCount;
        public ChatSend ChatSend;
        public ChatLines ChatLines;
        public ListGames ListGames;
        public GameList GameList;
        public ListGameTypes ListGameTypes;
        public GameTypeList GameTypeList;
        public CreateGame CreateGame;
        public JoinGame JoinGame;
        public QuickMatch QuickMatch;
        public LeaveGame LeaveGame;
        public GameJoined GameJoined;
        public GameLeft GameLeft;
        public GetGameTypeInfo GetGameTypeInfo;
        public GameTypeInfo GameTypeInfo;
        public ReportGameType ReportGameType;
        public RoomState RoomState;
        public RoomCommand RoomCommand;
        public ContentWanted ContentWanted;
        public ContentOffer ContentOffer;
        public ContentRequest ContentRequest;
        public ContentChunk ContentChunk;
        public ContentCredit ContentCredit;
        public ContentDone ContentDone;
        public ValidationStatus ValidationStatus;
        public MatchStart MatchStart;
        public MatchEnd MatchEnd;
        public PredictionFault PredictionFault;
        public ModeUi ModeUi;
        public ModeCommand ModeCommand;
        public HostRegister HostRegister;
        public HostRegistered HostRegistered;
        public JoinerIntro JoinerIntro;
        public HostIntro HostIntro;
        public PublishGameType PublishGameType;
        public DownloadGameType DownloadGameType;
        public MatchPacket Match;
    }

    /// <summary>
    /// ToClient equals Client (0) and ToServer equals Server (1).
    /// </summary>
    public enum Side : byte
    {
        Client = 0,
        Server = 1,
        ToClient = Client,
        ToServer = Server,
    }

    /// <summary>
    /// Unlike Side, Route has a third value, BothWays (2).
    /// </summary>
    public enum Route : byte
    {
        ServerToClient = 0,
        ClientToServer = 1,
        BothWays = 2,
    }

    /// <summary>
    /// Not byte-backed, so it uses the default int. Accepted equals Ok (0).
    /// </summary>
    public enum MatchDecode
    {
        Ok = 0,
        Stale = 1,
        Invalid = 2,
        Ignored = 3,
        UnknownKind = 4,
        Accepted = Ok,
    }
}
