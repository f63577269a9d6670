using System;

namespace CyleMex.Client
{
    /// <summary>Where a ClientSession stands with its server.</summary>
    public enum ClientState
    {
        Offline,
        Resolving,
        Connecting,
        Welcoming,
        Online,
        /// <summary>Lost; waiting out the retry delay before the next attempt.</summary>
        Reconnecting,
        Connected = Online,
        Disconnected = Offline,
        ReconnectWait = Reconnecting,
    }

    public enum RoomPresence
    {
        None,
        InRoom,
        InMatch,
    }

    /// <summary>What a tracked request asked the server.</summary>
    public enum RequestKind
    {
        Create,
        Join,
        QuickMatch,
        RoomCommand,
        GameTypeInfo,
        Publish,
        Download,
        Report,
        CreateGame = Create,
        JoinGame = Join,
        PublishGameType = Publish,
        DownloadGameType = Download,
        ReportGameType = Report,
    }

    /// <summary>What changed in the online lobby; several at once.</summary>
    [Flags]
    public enum OnlineChange
    {
        None = 0,
        Connection = 1,
        Chat = 2,
        Directory = 4,
        GameTypes = 8,
        Room = 16,
        Pending = 32,
        Match = 64,
        Games = Directory,
        Closed = Directory,
        Membership = Room,
        State = Connection,
    }

    public enum HopState
    {
        None,
        /// <summary>Punching toward a host the online server introduced.</summary>
        Punching,
        Connecting,
        Joining,
        InRoom,
        Reaching = Punching,
        Connected = InRoom,
        Ready = InRoom,
    }

    public enum HopKind
    {
        Lan,
        Address,
        /// <summary>A game on another player's PC, reached by punching or through the relay.</summary>
        Match,
        /// <summary>The game this PC hosts.</summary>
        Hosted,
        OwnHost = Hosted,
    }

    /// <summary>The current room's game type on this client.</summary>
    public enum RoomContentState
    {
        None,
        Waiting,
        Downloading,
        Loading,
        Ready,
        Failed,
    }

    public enum UploadState
    {
        None,
        Offering,
        Sending,
        Validating,
        Accepted,
        Rejected,
    }

    public enum LibraryDownloadState
    {
        None,
        Asking,
        Downloading,
        Checking,
        Done,
        Failed,
    }

    /// <summary>How much of the own fighter is predicted; each level includes the ones before it.</summary>
    public enum PredictionLevel
    {
        Off,
        Walking,
        Abilities,
        Everything,
    }

    public enum CustomArtMode
    {
        Show,
        Ask,
        Hide,
    }

    /// <summary>Where a server list stands: nothing yet, asked, or a page in hand.</summary>
    public enum BackendStatus
    {
        Offline,
        Loading,
        Ready,
    }

    /// <summary>How one fighter tick runs in a match state (see MatchClock.RuleAt).</summary>
    public enum FighterTick
    {
        Scaled,
        Once,
        OnceUnclamped,
        PreTickOnly,
    }
}
