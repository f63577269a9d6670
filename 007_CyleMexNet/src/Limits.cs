/*
 * Holds the numeric caps used when writing and reading the protocol: text byte sizes, room and
 * match setting ranges, content transfer sizes, snapshot and prediction budgets, and rate figures.
 * Every member is const, so each value is compiled into the assemblies that read it. Changing one
 * therefore needs those assemblies rebuilt to take effect.
 */
namespace CyleMex.Net
{
    public static class Limits
    {
        public const int PlayerNameMinChars = 3;
        public const int PlayerNameMaxChars = 16;
        /// <summary>
        /// Where a character cap and a byte cap exist together, the byte cap is three times the
        /// character cap. Names go from 16 characters to 48 bytes, chat from 160 to 480, room names
        /// and passwords from 32 to 96, and mode names from 24 to 72.
        /// </summary>
        public const int PlayerNameBytes = 48;
        public const int ChatTextMaxChars = 160;
        public const int ChatTextBytes = 480;
        public const int ServerNameBytes = 96;
        public const int MotdBytes = 256;
        public const int ReasonBytes = 128;
        public const int BuildIdBytes = 32;
        public const int ServerVersionBytes = 32;
        public const int NoticeTextBytes = 256;
        public const int DetailBytes = 128;
        /// <summary>
        /// MinRoomPlayers 2 through MaxRoomPlayers 16; MaxRoster is also 16.
        /// </summary>
        public const int MinRoomPlayers = 2;
        public const int MaxRoomPlayers = 16;
        public const int ChatLinesPerMessage = 20;
        public const int ChatHistory = 20;
        public const int MaxChatHistory = 100;
        public const int HelloBytes = 512;
        public const int LanAdvertBytes = 512;
        public const int MaxLanEndPoints = 4;
        public const int RoomNameMaxChars = 32;
        public const int RoomNameBytes = 96;
        public const int PasswordMaxChars = 32;
        public const int PasswordBytes = 96;
        public const int ContentIdBytes = 32;
        public const int ArenaNameBytes = 48;
        public const int GameTypeNameBytes = 96;
        public const int GameTypeAuthorBytes = 72;
        public const int GameTypeVersionBytes = 48;
        public const int GameTypeDescriptionBytes = 1500;
        public const int ValidationReportBytes = 2048;
        public const int ReportTextBytes = 256;
        public const int PageRows = 32;
        public const int MinScoreToWin = 1;
        public const int MaxScoreToWin = 3000;
        public const int MinLives = 1;
        public const int MaxLives = 10;
        public const int MinRespawnSeconds = 1;
        public const int MaxRespawnSeconds = 30;
        public const int MinTeams = 1;
        public const int MinMountSpeedPercent = 10;
        public const int MaxMountSpeedPercent = 500;
        public const int MinMountCastTicks = 1;
        public const int MaxMountCastTicks = 600;
        public const int MinRingAfterSeconds = 1;
        public const int MaxRingAfterSeconds = 601;
        public const int MinRingCloseSeconds = 5;
        public const int MaxRingCloseSeconds = 600;
        public const int MinRingDamagePerSecond = 1;
        public const int MaxRingDamagePerSecond = 500;
        /// <summary>
        /// MaxMounts, MaxRoundWins, MaxFog, MaxFriendlyFire, MaxHitPause and MaxCleanSweep have no
        /// matching Min constant here.
        /// </summary>
        public const int MaxMounts = 2;
        public const int MaxRoundWins = 1;
        public const int MinZoomLimitTenths = 4;
        public const int MaxZoomLimitTenths = 10;
        public const int MaxFog = 1;
        public const int MinFogConeDegrees = 20;
        public const int MaxFogConeDegrees = 360;
        public const int MinFogConeLength = 100;
        public const int MaxFogConeLength = 3000;
        public const int MaxFriendlyFire = 1;
        public const int MinFriendlyFirePercent = 5;
        public const int MaxFriendlyFirePercent = 100;
        public const int MaxHitPause = 1;
        public const int MinPauseSetting = 1;
        public const int MaxPauseSetting = 16;
        public const int MaxCleanSweep = 1;
        public const int MaxMatchType = 9;
        public const int ModeNameBytes = 72;
        public const int ModeNameMaxChars = 24;
        public const int MaxModeSettingValue = 100000;
        public const int MaxModeHudKeys = 64;
        public const int MaxTeams = 7;
        public const int MaxCountdownSeconds = 9;
        /// <summary>
        /// 1023 is 2^10 − 1, the largest value 10 bits hold. MaxMatchTimer, MaxFrameIndex and
        /// MaxEntitiesPerSnapshot use the same figure.
        /// </summary>
        public const int MaxPingMs = 1023;
        public const int ContentChunkBytes = 1024;
        public const int MinChunkBytes = 256;
        /// <summary>
        /// MaxBlobBytes equals MaxChunks × ContentChunkBytes: 8192 × 1024 = 8388608 bytes, or 8
        /// MiB. MinChunkBytes (256) is a quarter of the chunk size.
        /// </summary>
        public const int MaxBlobBytes = 8388608;
        public const int MaxChunks = 8192;
        public const int MaxCredit = 64;
        public const int MaxRequestRanges = 16;
        /// <summary>
        /// 63 is the largest 6-bit value.
        /// </summary>
        public const int MaxQueuePosition = 63;
        public const int MaxRoster = 16;
        public const int MaxLevelObjects = 256;
        public const int MaxFullEvery = 4;
        public const int MaxEventWindow = 8;
        public const int MaxInterpTicks = 12;
        /// <summary>
        /// A float, 16384 = 2^14.
        /// </summary>
        public const float MaxArenaSpan = 16384f;
        public const int MaxQuantBits = 24;
        public const int InputFramesPerMessage = 4;
        public const int MaxAction = 11;
        /// <summary>
        /// 127 is the largest 7-bit value.
        /// </summary>
        public const int MaxViewLag = 127;
        /// <summary>
        /// SnapshotBytes 16384 is about 14.9 times SnapshotPacketBytes 1100.
        /// </summary>
        public const int SnapshotBytes = 16384;
        public const int SnapshotPacketBytes = 1100;
        public const int MaxEntitiesPerSnapshot = 1023;
        public const int MaxOverlaysPerEntity = 8;
        public const int MaxEventsPerSnapshot = 64;
        /// <summary>
        /// 7 is the largest 3-bit value and is shared by MaxQueueDepth and MaxPredUpdates. The 15
        /// caps (MaxSpawnOrdinal, MaxPredHitPause, MaxInputDropped) are the 4-bit maximum.
        /// </summary>
        public const int MaxEventAge = 7;
        public const int MaxHudKeys = 32;
        public const int HudStringBytes = 32;
        public const int ModeHudStringBytes = 96;
        public const int ModeUiKeyBytes = 32;
        public const int ModeUiTextBytes = 240;
        public const int MaxModeUiEntries = 48;
        public const int ModeCommandBytes = 24;
        public const int ModeCommandArgBytes = 48;
        public const int EntityLabelBytes = 24;
        public const int MaxMatchTimer = 1023;
        public const int MaxStatLines = 16;
        public const int MaxStatShares = 48;
        public const int MaxStatValue = 100000000;
        public const int MaxFrameIndex = 1023;
        /// <summary>
        /// 255 is the byte maximum. MaxRingRadiusHalfPx 32767 is short.MaxValue.
        /// </summary>
        public const int MaxWireLives = 255;
        public const int MaxWireMatchState = 5;
        public const int MaxRingRadiusHalfPx = 32767;
        /// <summary>
        /// 59 keeps the sixtieths in 0 to 59, below one whole unit.
        /// </summary>
        public const int MaxScoreSixtieths = 59;
        public const int PredictionBlockBytes = 640;
        public const int PredictionStateBytes = 1000;
        public const int OwnStateBytes = 16000;
        public const int StaticsBytes = 16000;
        public const int MaxStatics = 256;
        public const float PositionTolerance = 4f;
        public const int VarTableEntries = 64;
        public const int VarNestedEntries = 16;
        public const int VarNestedTables = 16;
        public const int VarStringBytes = 32;
        /// <summary>
        /// VarTableBytes 384 is eight times SmallVarTableBytes 48.
        /// </summary>
        public const int VarTableBytes = 384;
        public const int SmallVarTableBytes = 48;
        public const int MaxPredForces = 16;
        public const int MaxPredExtForces = 4;
        public const int MaxTimeSources = 2;
        public const int MaxPredStatuses = 8;
        public const int MaxPredTracks = 6;
        public const int MaxPredActors = 64;
        public const int MaxSpawnOrdinal = 15;
        public const int MaxClassActions = 64;
        public const int MaxPredUpdates = 7;
        public const int MaxPredHitPause = 15;
        public const int MaxInputDropped = 15;
        public const int MaxQueueDepth = 7;
    }

    /// <summary>
    /// ReliableBurst 40 is twice ReliablePerSecond 20. Per-IP chat lines (10) are twice per-session
    /// lines (5), and InputFloodPerSecond 600 is over six times InputPerSecond 90. Members mix
    /// double and int types.
    /// </summary>
    public static class RateLimits
    {
        public const double ReliablePerSecond = 20.0;
        public const double ReliableBurst = 40.0;
        public const int FloodPerSecond = 200;
        public const int ChatLinesPerSession = 5;
        public const int ChatLinesPerIp = 10;
        public const double ChatWindowSeconds = 5.0;
        public const int InputPerSecond = 90;
        public const int InputFloodPerSecond = 600;
        public const double ListsPerSecond = 1.0;
    }
}
