/*
 * Declares the small code sets the protocol and match code exchange: flag sets for prediction,
 * look, override and private state, plus result, reason, phase and kind codes. Many members are
 * aliases that reuse an earlier value, so two names compare equal and cannot both appear as case
 * labels in one switch. Enum.ToString on such a value returns just one of its names, with no
 * guarantee which. Every enum here is byte-backed except OverrideMask and PredFlags, which are
 * ushort.
 */
using System;

namespace CyleMex.Net
{
    /// <summary>
    /// The four bits 1, 2, 4 and 8 combine freely, and 0 means None; for example Moving | Guardable
    /// is 5.
    /// </summary>
    [Flags]
    public enum ActorPredFlags : byte
    {
        None = 0,
        Moving = 1,
        Reflected = 2,
        Guardable = 4,
        Reflectable = 8,
    }

    /// <summary>
    /// Match is an alias of Game (1), so a value written as Match reads back equal to Game.
    /// </summary>
    public enum ChatChannel : byte
    {
        General = 0,
        Game = 1,
        Match = Game,
        Team = 2,
    }

    /// <summary>
    /// Chat equals Player (0), and Info, Join and Notice all equal System (1). Event (3) is the
    /// only value added after Error (2).
    /// </summary>
    public enum ChatLineKind : byte
    {
        Player = 0,
        System = 1,
        Error = 2,
        Chat = Player,
        Info = System,
        Join = System,
        Notice = System,
        Event = 3,
    }

    /// <summary>
    /// Codes 0 to 18 are distinct, and every name from Ok onward is an alias. For example, Corrupt
    /// equals HashMismatch (2), and both UnsupportedApi and UnsupportedLuaApi equal LuaApi (6), so
    /// a receiver cannot tell which alias a sender meant.
    /// </summary>
    public enum ContentCode : byte
    {
        None = 0,
        TooLarge = 1,
        HashMismatch = 2,
        Invalid = 3,
        Unpack = 4,
        LoadError = 5,
        LuaApi = 6,
        Timeout = 7,
        Busy = 8,
        RateLimited = 9,
        PolicyForbids = 10,
        NotAvailable = 11,
        Disk = 12,
        NotFound = 13,
        Cancelled = 14,
        Blocked = 15,
        InternalError = 16,
        NotInRoom = 17,
        Rejected = 18,
        Ok = None,
        Corrupt = HashMismatch,
        Malformed = Invalid,
        LoadFailed = LoadError,
        UnsupportedApi = LuaApi,
        UnsupportedLuaApi = LuaApi,
        ServerBusy = Busy,
        StoreFailed = Disk,
        Superseded = Cancelled,
        Declined = PolicyForbids,
        FailedValidation = Rejected,
        ContentRejected = Rejected,
    }

    /// <summary>
    /// AlreadyHave equals Have (0), while Accepted and Completed both equal Ready (1).
    /// </summary>
    public enum ContentStatus : byte
    {
        Have = 0,
        Ready = 1,
        Failed = 2,
        Declined = 3,
        Cancelled = 4,
        AlreadyHave = Have,
        Accepted = Ready,
        Completed = Ready,
    }

    /// <summary>
    /// Show and Dot are the same bit (2), so Line | Dot is 3, the same as Line | Show.
    /// </summary>
    [Flags]
    public enum CursorMode : byte
    {
        None = 0,
        Line = 1,
        Show = 2,
        Dot = Show,
    }

    /// <summary>
    /// Distinct codes run from 0 to 47, and every name after UploadFailed aliases one of them.
    /// InMatch and NotPermitted both equal WrongState (1), not RoomInMatch (9), so comparing
    /// against an alias tests the underlying code, not the wording of the name.
    /// </summary>
    public enum ErrorCode : byte
    {
        Ok = 0,
        WrongState = 1,
        RateLimited = 2,
        TooSoon = 3,
        NotHost = 4,
        RoomNotFound = 5,
        RoomFull = 6,
        WrongPassword = 7,
        PasswordLocked = 8,
        RoomInMatch = 9,
        NoOpenGame = 10,
        Banned = 11,
        TeamLocked = 12,
        TeamsLocked = TeamLocked,
        TeamInactive = 13,
        TeamFull = 14,
        TeamAlreadyActive = 15,
        CannotRemoveTeam = 16,
        PlayerReady = 17,
        PlayerNotFound = 18,
        InvalidClass = 19,
        NotABot = 20,
        CannotKickSelf = 21,
        CantKickSelf = CannotKickSelf,
        SpectatorsDisabled = 22,
        ContentNotReady = 23,
        StartConditions = 24,
        CountdownRunning = 25,
        BadSettings = 26,
        GameTypeRejected = 27,
        GameTypeTooLarge = 28,
        UploadsDisabled = 29,
        LuaApi = 30,
        ServerRoomLimit = 31,
        TooManyRooms = 32,
        ServerBusy = 33,
        ServerShutdown = 34,
        Busy = 35,
        CannotFill = 36,
        PolicyRejected = 37,
        BadMessage = 38,
        BadSlot = 39,
        Cancelled = 40,
        ContentUnavailable = 41,
        HostingDisabled = 42,
        NotFound = 43,
        Pending = 44,
        RoomRejected = 45,
        TeamLimit = 46,
        UploadFailed = 47,
        None = Ok,
        NotPermitted = WrongState,
        InMatch = WrongState,
        Throttled = TooSoon,
        NoSuchGame = RoomNotFound,
        BadPassword = WrongPassword,
        AlreadyStarted = RoomInMatch,
        MatchInProgress = RoomInMatch,
        NoneOpen = NoOpenGame,
        NoGameFound = NoOpenGame,
        NoMatch = NoOpenGame,
        TeamNotInGame = TeamInactive,
        TeamAlreadyIn = TeamAlreadyActive,
        TooFewTeams = CannotRemoveTeam,
        LockedWhileReady = PlayerReady,
        AlreadyReady = PlayerReady,
        NoSuchPlayer = PlayerNotFound,
        UnknownMember = PlayerNotFound,
        BadClass = InvalidClass,
        NotBot = NotABot,
        SpectatorsOff = SpectatorsDisabled,
        SpectatingNotAllowed = SpectatorsDisabled,
        DownloadPending = ContentNotReady,
        CannotStart = StartConditions,
        NotReadyToPlay = StartConditions,
        AlreadyStarting = CountdownRunning,
        StartingNow = CountdownRunning,
        RoomSettings = BadSettings,
        AssetRejected = GameTypeRejected,
        ContentInvalid = GameTypeRejected,
        ContentRejected = GameTypeRejected,
        PackageTooLarge = GameTypeTooLarge,
        ContentTooLarge = GameTypeTooLarge,
        UnsupportedFormat = LuaApi,
        ContentUnsupported = LuaApi,
        ServerFull = ServerRoomLimit,
        HostLimit = TooManyRooms,
        ServerShuttingDown = ServerShutdown,
        ServerClosing = ServerShutdown,
        ShuttingDown = ServerShutdown,
        PlayersFull = RoomFull,
        BadRequest = BadMessage,
        Invalid = BadMessage,
        ContentNotFound = NotFound,
        ContentNotAvailable = ContentUnavailable,
        UploadUnavailable = UploadsDisabled,
    }

    /// <summary>
    /// Only two distinct values exist: Delta and Droplet equal Full (0), and Half equals Pose (1).
    /// </summary>
    public enum FrameKind : byte
    {
        Full = 0,
        Pose = 1,
        Half = Pose,
        Delta = Full,
        Droplet = Full,
    }

    /// <summary>
    /// Stopped and MatchFailed equal ContentFault (4), while LoadFailed equals ContentFailed (3).
    /// </summary>
    public enum GameLeftReason : byte
    {
        Left = 0,
        Kicked = 1,
        RoomClosed = 2,
        ContentFailed = 3,
        ContentFault = 4,
        ServerShutdown = 5,
        HostQuit = 6,
        ServerLimit = 7,
        None = Left,
        Closed = RoomClosed,
        AllLeft = RoomClosed,
        LoadFailed = ContentFailed,
        Stopped = ContentFault,
        MatchFailed = ContentFault,
        ServerShuttingDown = ServerShutdown,
        Closing = ServerShutdown,
        HostClosedGame = HostQuit,
        HostLeft = HostQuit,
    }

    /// <summary>
    /// Three distinct policies. Closed, CuratedOnly, Official, OfficialAndCurated and OwnOnly all
    /// equal Curated (1). Standard, StandardOnly and Forced all equal Off (2).
    /// </summary>
    public enum GameTypePolicy : byte
    {
        Open = 0,
        Curated = 1,
        Off = 2,
        Allowed = Open,
        Closed = Curated,
        CuratedOnly = Curated,
        Official = Curated,
        OfficialAndCurated = Curated,
        OwnOnly = Curated,
        Standard = Off,
        StandardOnly = Off,
        Forced = Off,
    }

    /// <summary>
    /// Both is 0, so a zero-initialised field reads as Both.
    /// </summary>
    public enum GameTypeViews : byte
    {
        Both = 0,
        Only2D = 1,
        Only3D = 2,
        Views2D = Only2D,
    }

    /// <summary>
    /// Rendezvous equals Host (1), so the two roles are indistinguishable once encoded.
    /// </summary>
    public enum HelloRole : byte
    {
        Player = 0,
        Host = 1,
        Rendezvous = Host,
    }

    /// <summary>
    /// Absent is 0, so a default HudTag reads as Absent; Text aliases String (3).
    /// </summary>
    public enum HudTag : byte
    {
        Absent = 0,
        Bool = 1,
        Number = 2,
        String = 3,
        Text = String,
    }

    /// <summary>
    /// All is 63 = 1+2+4+8+16+32, every bit from Spin through Label. A bit added at 64 would be
    /// left out of All unless All is raised.
    /// </summary>
    [Flags]
    public enum LookMask : byte
    {
        None = 0,
        Spin = 1,
        VisualScale = 2,
        VisualAlpha = 4,
        TintRed = 8,
        Tint = 16,
        Label = 32,
        All = 63,
    }

    /// <summary>
    /// EngineError and RunnerFailed both equal ServerError (2), Completed equals Finished (0), and
    /// HostEnded equals Aborted (1).
    /// </summary>
    public enum MatchEndReason : byte
    {
        Finished = 0,
        Aborted = 1,
        ServerError = 2,
        ContentFault = 3,
        Left = 4,
        Completed = Finished,
        HostEnded = Aborted,
        EngineError = ServerError,
        RunnerFailed = ServerError,
    }

    /// <summary>
    /// Standard equals Missing (0) and Working equals Downloading (1).
    /// </summary>
    public enum MemberContent : byte
    {
        Missing = 0,
        Downloading = 1,
        Ready = 2,
        Failed = 3,
        Standard = Missing,
        Working = Downloading,
    }

    public enum NoticeKind : byte
    {
        Info = 0,
        ShutdownSoon = 1,
        Slow = 2,
        RestartSoon = ShutdownSoon,
    }

    /// <summary>
    /// All is 1023, the ten bits MaxHealth (1) through Shape (512). The enum is ushort-backed
    /// because the bits pass 255.
    /// </summary>
    [Flags]
    public enum OverrideMask : ushort
    {
        None = 0,
        MaxHealth = 1,
        MaxEnergy = 2,
        MaxCharge = 4,
        RunSpeed = 8,
        DamageMultiplier = 16,
        SizeMultiplier = 32,
        HitBoxResize = 64,
        BaseW = 128,
        BaseL = 256,
        Shape = 512,
        All = 1023,
    }

    /// <summary>
    /// Keep is 0 and the default. Both Removed and Open equal Clear (1).
    /// </summary>
    public enum PasswordMode : byte
    {
        Keep = 0,
        Clear = 1,
        Set = 2,
        Unchanged = Keep,
        Removed = Clear,
        Open = Clear,
    }

    /// <summary>
    /// StateBits is 2047, all eleven bits from Ghost (1) through LockRotate (1024), so flags &amp;
    /// StateBits keeps exactly these bits and clears any higher ones.
    /// </summary>
    [Flags]
    public enum PredFlags : ushort
    {
        None = 0,
        Ghost = 1,
        Busy = 2,
        WasIdle = 4,
        Visible = 8,
        Invulnerable = 16,
        Ult = 32,
        Winner = 64,
        Controlled = 128,
        LockMove = 256,
        LockAct = 512,
        LockRotate = 1024,
        StateBits = 2047,
    }

    public enum PredKind : byte
    {
        Full = 0,
        Lite = 1,
    }

    /// <summary>
    /// Shadow (3) has no alias. Block equals Movement (1), and Rewind equals Full (2).
    /// </summary>
    public enum PredMode : byte
    {
        Off = 0,
        Movement = 1,
        Full = 2,
        Shadow = 3,
        None = Off,
        Block = Movement,
        Rewind = Full,
    }

    /// <summary>
    /// Eight distinct values, 0 to 7, with no aliases.
    /// </summary>
    public enum PredictionFaultKind : byte
    {
        LuaFault = 0,
        Budget = 1,
        Timeout = 2,
        Crash = 3,
        Memory = 4,
        SafetyCheck = 5,
        CrashSentinel = 6,
        Exception = 7,
    }

    /// <summary>
    /// Eight single bits, 1 through 128, fill the byte, and every name after HoldCamera aliases one
    /// of them. Driven equals CanRotate (32) and SmartCamera equals HoldCamera (128).
    /// </summary>
    [Flags]
    public enum PrivateFlags : byte
    {
        None = 0,
        Blind = 1,
        BlindCursor = 2,
        DrunkCamera = 4,
        DumbSpinCw = 8,
        DumbSpinCcw = 16,
        CanRotate = 32,
        IsControlled = 64,
        HoldCamera = 128,
        Drunk = DrunkCamera,
        DumbCw = DumbSpinCw,
        DumbSpinClockwise = DumbSpinCw,
        DumbCcw = DumbSpinCcw,
        DumbSpinCounter = DumbSpinCcw,
        Controlled = IsControlled,
        Driven = CanRotate,
        SmartCamera = HoldCamera,
    }

    /// <summary>
    /// Fifteen consecutive values, 0 to 14, with no aliases.
    /// </summary>
    public enum QuantField : byte
    {
        PosX = 0,
        PosY = 1,
        AimX = 2,
        AimY = 3,
        Size = 4,
        Health = 5,
        Meter = 6,
        Unit = 7,
        Tint = 8,
        Extent = 9,
        Pitch = 10,
        Volume = 11,
        ForceSpeed = 12,
        BloodPower = 13,
        EffectScale = 14,
    }

    /// <summary>
    /// ExplicitImages, Language and BreaksTheGame alias Explicit (0), Offensive (1) and Broken (2).
    /// </summary>
    public enum ReportReason : byte
    {
        Explicit = 0,
        Offensive = 1,
        Broken = 2,
        Other = 3,
        ExplicitImages = Explicit,
        Language = Offensive,
        BreaksTheGame = Broken,
    }

    /// <summary>
    /// PlayAgain and EndMatch both equal ReturnToLobby (13). StartGame equals StartMatch (11), and
    /// ApplySettings and ChangeSettings equal UpdateSettings (10).
    /// </summary>
    public enum RoomCommandKind : byte
    {
        SetClass = 0,
        JoinSlot = 1,
        SetReady = 2,
        MovePlayer = 3,
        AddTeam = 4,
        RemoveTeam = 5,
        LockTeams = 6,
        Kick = 7,
        AddBot = 8,
        SetBotClass = 9,
        UpdateSettings = 10,
        StartMatch = 11,
        CancelCountdown = 12,
        ReturnToLobby = 13,
        TransferHost = 14,
        PlayAgain = ReturnToLobby,
        ApplySettings = UpdateSettings,
        ChangeSettings = UpdateSettings,
        StartGame = StartMatch,
        CancelStart = CancelCountdown,
        EndMatch = ReturnToLobby,
    }

    /// <summary>
    /// Three phases; Open and Waiting equal Lobby (0), and InGame equals InMatch (2).
    /// </summary>
    public enum RoomPhase : byte
    {
        Lobby = 0,
        Countdown = 1,
        InMatch = 2,
        Open = Lobby,
        Waiting = Lobby,
        StartCountdown = Countdown,
        InGame = InMatch,
    }

    /// <summary>
    /// ListenServer, Host and Hosted alias Listen (1); Qualified and Hub alias Online (2).
    /// </summary>
    public enum ServerKind : byte
    {
        Dedicated = 0,
        Listen = 1,
        Online = 2,
        ListenServer = Listen,
        Host = Listen,
        Hosted = Listen,
        Qualified = Online,
        Hub = Online,
    }

    public enum StatusSource : byte
    {
        None = 0,
        Own = 1,
        Other = 2,
    }

    /// <summary>
    /// Validating equals Running (1). Pass and Passed equal Accepted (2), and Fail and Failed equal
    /// Rejected (3).
    /// </summary>
    public enum ValidationState : byte
    {
        Queued = 0,
        Running = 1,
        Accepted = 2,
        Rejected = 3,
        Validating = Running,
        Pass = Accepted,
        Passed = Accepted,
        Fail = Rejected,
        Failed = Rejected,
    }

    /// <summary>
    /// False (0) and True (1) are separate tags alongside Int through Table (2 to 7).
    /// </summary>
    public enum VarType : byte
    {
        False = 0,
        True = 1,
        Int = 2,
        Num = 3,
        Str = 4,
        Entity = 5,
        Hidden = 6,
        Table = 7,
    }

    /// <summary>
    /// Twelve distinct values, 0 to 11. Aliases cross differing names: ForcePush equals Blood (2),
    /// SpriteEffect equals FighterDied (5), and HealAt equals CombatNumber (1).
    /// </summary>
    public enum WireEvent : byte
    {
        Sound = 0,
        CombatNumber = 1,
        Blood = 2,
        Smoke = 3,
        Effect = 4,
        FighterDied = 5,
        Scored = 6,
        MatchState = 7,
        Hit = 8,
        CleanSweep = 9,
        MeleeHit = 10,
        Carried = 11,
        GameSound = Sound,
        HealAt = CombatNumber,
        ForcePush = Blood,
        Thrust = Smoke,
        WorldEffect = Effect,
        SpriteEffect = FighterDied,
        RangedHit = Hit,
    }
}
