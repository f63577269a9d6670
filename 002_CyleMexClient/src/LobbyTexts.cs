/*
 * Turns the client's request kinds, the server's error codes, leave reasons and local lobby checks
 * into the sentences a player reads. The shared constants are reused inside the switch methods, so
 * a refusal the server sends and the same refusal found locally read identically. The overload of
 * ForResult that takes a request kind handles a few download and publish codes in its own wording
 * and hands everything else to the general overload. Both ForResult overloads and ForGameLeft trim
 * their free text first, and WithDetail joins it to a fixed prefix; Who stands in "A player" for a
 * blank name.
 */
using System;
using CyleMex.Net;

namespace CyleMex.Client
{
    /// <summary>
    /// Wording the pre-lobby room uses, in one place so that the GUI and a test describe the same behaviour.
    /// </summary>
    public static class LobbyTexts
    {
        /// <summary>Texts for refused commands.</summary>
        public const string NotConnected = "Not connected to the server.";
        public const string NeedsOnlineServer = "Needs the online server.";
        public const string LeaveRoomFirst = "Leave the game room first.";
        public const string NotInRoom = "You're not in a game room.";
        public const string StillWaiting = "Still waiting for the server's answer.";
        public const string SlowDown = "Slow down a little.";

        /// <summary>Text for a server's silence rather than its refusal.</summary>
        public const string NoAnswer = "The server did not answer.";

        public const string ListenServerRoom =
            "This server hosts only its own game.";

        public const string TypeGone = "That game type isn't in your game types any more (it changed or was deleted). Pick it again.";
        public const string WaitingForRoom = "Waiting for the room…";
        public const string OnlyHostStarts = "Only the host can start the game.";
        public const string OnlyHost = "Only the host can do that.";
        public const string AlreadyStarting = "The game is already starting.";
        public const string AlreadyRunning = "The game is already running.";
        public const string NeedTwoTeams = "Players are needed on at least two teams.";
        public const string NeedPlayers = "Players are needed on the team.";
        public const string JoinTeamFirst = "Join a team first.";
        public const string PickClassFirst = "Pick a class.";
        public const string Downloading = "Downloading the game type…";
        public const string GameStarted = "The game has started.";
        public const string UnreadyFirst = "Unready first.";
        public const string TeamNotInGame = "That team isn't in this game.";
        public const string TeamsLocked = "The teams are locked.";
        public const string NoSpectators = "This game doesn't allow spectators.";
        public const string GameFull = "The game is full.";
        public const string AlreadyThere = "You're already there.";
        public const string AtLeastTwoTeams = "A game needs at least two teams.";
        /// <summary>
        /// The count of seven is written into the text itself, so it does not follow any team limit
        /// held elsewhere.
        /// </summary>
        public const string AllTeamsIn = "All seven teams are in the game.";
        public const string TeamAlreadyIn = "That team is already in the game.";
        public const string CannotKickSelf = "You can't kick yourself.";
        public const string PlayerGone = "That player isn't in the game anymore.";
        public const string BotsPlayOnTeams = "Bots play on a team.";
        public const string NeedsName = "The game needs a name.";
        public const string MoveSpectatorsOut = "Move the spectators out first.";
        public const string RoomStarted = "That game has already started.";
        public const string RoomFull = "That game is full.";

        /// <summary>
        /// What is shown while the server is thinking, or null when nothing is.
        /// </summary>
        public static string Waiting(RequestKind kind, RoomCommandKind command) => kind switch
        {
            RequestKind.CreateGame => "Creating game…",
            RequestKind.JoinGame => "Joining…",
            RequestKind.QuickMatch => "Finding a game…",
            RequestKind.ReportGameType => "Sending the report…",
            RequestKind.PublishGameType => "Publishing…",
            RequestKind.RoomCommand => command switch
            {
                RoomCommandKind.ApplySettings => "Applying settings…",
                RoomCommandKind.StartGame => "Starting…",
                _ => null,
            },
            _ => null,
        };

        /// <summary>Text for a refused request, given what was being asked and the server's game type policy.</summary>
        public static string ForResult(
            RequestKind kind, ErrorCode code, string detail, GameTypePolicy policy)
        {
            // Null becomes empty and surrounding spaces go, so a whitespace-only detail counts as
            // no detail in every test below.
            detail = (detail ?? "").Trim();
            // A download gives some codes a narrower meaning than the general table, for example
            // Busy means another download is running rather than a plain "wait a few seconds".
            if (kind == RequestKind.DownloadGameType)
            {
                switch (code)
                {
                    case ErrorCode.NoSuchGame:
                        return "That game type isn't on this server anymore.";
                    case ErrorCode.Busy:
                        return "Another download is still running.";
                    case ErrorCode.Throttled:
                        return "Too many downloads from your network this hour. Try again later.";
                    // For a download, NotPermitted is worded as being inside a game room rather
                    // than the general "You can't do that right now."
                    case ErrorCode.NotPermitted:
                        return LeaveRoomFirst;
                }
            }
            // Publishing reads Throttled, Busy, NotPermitted and PolicyRejected its own way; its
            // other codes fall through to the general table.
            if (kind == RequestKind.PublishGameType)
            {
                switch (code)
                {
                    case ErrorCode.Throttled:
                        // With detail "3 per hour" this gives "Too many uploads: 3 per hour"; with
                        // no detail it gives "Slow down a little."
                        return detail.Length > 0 ? WithDetail("Too many uploads", detail) : SlowDown;
                    case ErrorCode.Busy:
                        return "Wait for your other upload to finish.";
                    case ErrorCode.NotPermitted:
                        return LeaveRoomFirst;
                    case ErrorCode.PolicyRejected:
                        // Only StandardOnly and Closed have their own wording; any other policy
                        // value leaves this switch and reaches the text after it.
                        switch (policy)
                        {
                            case GameTypePolicy.StandardOnly:
                                return "This server only runs Standard.";
                            case GameTypePolicy.Closed:
                                return "This server doesn't take game types from you.";
                        }
                        return "This server only lists its own game types.";
                }
            }
            // Any code not returned above, for any request kind, gets the general wording; the
            // detail passed on is already trimmed.
            return ForResult(code, detail, policy);
        }
        /// <summary>
        /// The mapping used when no request kind is known, and the fallback for the overload above.
        /// </summary>
        public static string ForResult(ErrorCode code, string detail, GameTypePolicy policy)
        {
            detail = (detail ?? "").Trim();
            switch (code)
            {
                // None yields null, so a caller can treat a null result as nothing to show.
                case ErrorCode.None: return null;
                case ErrorCode.NotPermitted: return "You can't do that right now.";
                case ErrorCode.Throttled: return SlowDown;
                case ErrorCode.Busy: return "Please wait a few seconds.";
                case ErrorCode.NotHost: return OnlyHost;
                case ErrorCode.NoSuchGame: return "That game doesn't exist anymore.";
                case ErrorCode.RoomFull: return RoomFull;
                case ErrorCode.BadPassword: return "Wrong password.";
                case ErrorCode.RateLimited: return "Too many wrong passwords. Try again in a minute.";
                case ErrorCode.AlreadyStarted: return RoomStarted;
                case ErrorCode.NoneOpen: return "No open games right now. Create one?";
                case ErrorCode.CannotFill: return "You can't join that game.";
                case ErrorCode.TeamLocked: return TeamsLocked;
                case ErrorCode.TeamNotInGame: return TeamNotInGame;
                case ErrorCode.TeamFull: return "That team is full.";
                case ErrorCode.TeamAlreadyIn: return TeamAlreadyIn;
                case ErrorCode.TooFewTeams: return AtLeastTwoTeams;
                case ErrorCode.LockedWhileReady: return "You can't change that while ready.";
                case ErrorCode.NoSuchPlayer: return PlayerGone;
                case ErrorCode.BadClass: return "That class can't be picked here.";
                case ErrorCode.NotBot: return "That player isn't a bot.";
                case ErrorCode.CannotKickSelf: return CannotKickSelf;
                case ErrorCode.SpectatorsOff: return NoSpectators;
                case ErrorCode.DownloadPending: return "The game type is still downloading.";
                // WithDetail adds a colon and the server's reason, or a full stop when there is
                // none: "Can't start yet." versus "Can't start yet: need players".
                case ErrorCode.CannotStart: return WithDetail("Can't start yet", detail);
                case ErrorCode.AlreadyStarting: return "The countdown is already running.";
                case ErrorCode.BadSettings: return WithDetail("Those settings can't be used", detail);
                case ErrorCode.AssetRejected: return WithDetail("The server rejected the game type", detail);
                case ErrorCode.PackageTooLarge: return WithDetail("The game type is too large", detail);
                case ErrorCode.PolicyRejected:
                    // Unlike the publish wording, the general text says the server runs, not
                    // lists, its own types, and it does not single out the Closed policy.
                    return policy == GameTypePolicy.StandardOnly
                        ? "This server only runs Standard."
                        : "This server only runs its own game types.";
                case ErrorCode.UnsupportedFormat: return "This game type needs a newer CyleMex.";
                case ErrorCode.ServerFull: return "The server has too many games right now. Try again shortly.";
                case ErrorCode.HostLimit: return "You're already hosting two games.";
                case ErrorCode.ServerBusy: return "The server is busy. Try again shortly.";
                case ErrorCode.ServerShuttingDown: return "The server is restarting soon; new games are paused.";
                // Unlisted codes show the enum's name through string concatenation, and an
                // undefined numeric value shows as its number, so a new code still gives a
                // readable refusal.
                default: return "The server refused (" + code + ").";
            }
        }

        /// <summary>Why a room was left, said once; <c>None</c> has nothing to say.</summary>
        public static string ForGameLeft(GameLeftReason reason, string text, string gameTypeName)
        {
            // Trimmed like the detail in ForResult, so a blank text adds nothing after the prefix.
            text = (text ?? "").Trim();
            switch (reason)
            {
                case GameLeftReason.None: return null;
                case GameLeftReason.Kicked: return "You were removed from the game.";
                case GameLeftReason.Closed: return "The game was closed.";
                case GameLeftReason.LoadFailed: return WithDetail("The game type couldn't be loaded", text);
                // The name is quoted only when it is not blank: " Capture " with no text gives
                // "Game type 'Capture' was stopped.", a blank name gives "Game type was stopped."
                case GameLeftReason.Stopped: return WithDetail((string.IsNullOrWhiteSpace(gameTypeName)
                    ? "Game type" : "Game type '" + gameTypeName.Trim() + "'") + " was stopped", text);
                case GameLeftReason.ServerShuttingDown: return "The server is restarting.";
                case GameLeftReason.HostClosedGame: return "The host closed the game.";
                // Every other reason, including a player leaving on purpose, shares this neutral
                // wording.
                default: return "You left the game.";
            }
        }

        /// <summary>
        /// Only a count of exactly one is singular; ("Duel", 2) gives "Duel is played by 2 teams.",
        /// and zero also takes the plural form.
        /// </summary>
        public static string FixedTeams(string mode, int teams) =>
            teams == 1 ? mode + " is played by one team." : string.Format("{0} is played by {1} teams.", mode, teams);

        public static string HasNoTeam(string name) => Who(name) + " has no team.";

        public static string HasNoClass(string name) => Who(name) + " has no class.";

        public static string NotReady(string name) => Who(name) + " isn't ready.";

        /// <summary>
        /// The percent is printed as given, with no rounding or clamping: ("Ana", 40) gives "Ana is
        /// still downloading (40%)."
        /// </summary>
        public static string StillDownloading(string name, int percent) =>
            string.Format("{0} is still downloading ({1}%).", Who(name), percent);

        public static string MissingGameType(string name) => Who(name) + " doesn't have the game type yet.";

        public static string FailedGameType(string name) => Who(name) + " couldn't load the game type.";

        public static string PlayersAlreadyIn(int players) =>
            string.Format("There are already {0} players in the game.", players);

        /// <summary>The prefix with the detail after a colon, or with a full stop when there is none.</summary>
        private static string WithDetail(string prefix, string detail) =>
            detail.Length == 0 ? prefix + "." : prefix + ": " + detail;

        /// <summary>
        /// A null, empty or all-space name becomes "A player"; any other name is trimmed, so " Ana
        /// " gives "Ana has no team."
        /// </summary>
        private static string Who(string name) =>
            string.IsNullOrWhiteSpace(name) ? "A player" : name.Trim();
    }
}
