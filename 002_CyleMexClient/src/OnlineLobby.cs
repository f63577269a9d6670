using System;
using System.Collections.Generic;
using GameCommons.CustomContent;
using CyleMex.Model;
using CyleMex.Net;

namespace CyleMex.Client;

/// <summary>
/// What the lobby's online buttons run on. The game chat is tied to the current room.
/// </summary>
public sealed class OnlineLobby : IDisposable
    {
    public ClientSession Session { get; }
    public DirectoryModel Games { get; }
    public GameTypeCatalog GameTypes { get; }
    public ChatModel Chat { get; } = new ChatModel();

    /// <summary>The current room's public face, or null once it is no longer current.</summary>
    public RoomModel Room => room is { IsCurrent: true } ? room : null;
    public bool InRoom => Room != null;
    public IReadOnlyList<PendingRequest> Pending => Session.Requests.Pending;

    /// <summary>Whether Quick Match should look only for human matches from here on.</summary>
    public bool QuickMatchSkipsScripted { get; set; }

    public event Action<OnlineChange> Changed;
    public event Action<RoomModel> RoomEntered;
    public event Action<RoomExit> RoomExited;
    public event Action<RequestResult> RequestFailed;

    private bool disposed;
    private RoomModel room;

    public OnlineLobby(ClientSession session)
        {
        Session = session ?? throw new ArgumentNullException(nameof(session));
        Games = new DirectoryModel(session);
        GameTypes = new GameTypeCatalog(session);
        Subscribe(on: true);
        }

    /// <summary>False with the words to show when Quick Match has nothing to promise right now.</summary>
    public bool CanQuickMatch(out string whyNot)
        {
        // Directory problems take priority. Beyond those, Quick Match is offered only on a Hub
        // server.
        whyNot = DirectoryProblem() ?? (Session.Welcome.ServerKind != ServerKind.Hub ? "Needs the online server." : null);
        return whyNot == null;
        }

    /// <summary>False with the words for the button when a game can't be created here.</summary>
    public bool CanCreateOnline(out string whyNot)
        {
        // A Dedicated server refuses new games, but any other server kind allows them once the
        // directory is usable.
        whyNot = DirectoryProblem() ?? (Session.Welcome.ServerKind == ServerKind.Dedicated ? "This server hosts only its own game." : null);
        return whyNot == null;
        }

    /// <summary>Whether the directory can be shown at all right now.</summary>
    public bool CanBrowse(out string whyNot)
    {
        whyNot = DirectoryProblem();
        return whyNot == null;
    }

    /// <summary>Asks to be placed.</summary>
    public PendingRequest QuickMatch() => Session.QuickMatch(QuickMatchSkipsScripted);

    public PendingRequest CreateGame(RoomSettings settings, string password) => Session.CreateGame(settings, password);

    public PendingRequest JoinGame(ushort roomId, string password, bool asSpectator) => Session.JoinGame(roomId, password, asSpectator);

    public bool LeaveRoom() => Session.LeaveGame();

    public bool SendChat(ChatChannel channel, string text) => Session.SendChat(channel, text);

    public void Mute(ushort playerId, bool muted)
    {
        Chat.SetMuted(playerId, muted);
        // Muting changes only local chat state, so nothing is sent. Listeners still need a Chat
        // change to redraw.
        Raise(OnlineChange.Chat);
    }

    public PendingRequest PublishGameType(Hash32 contentHash) => Session.PublishGameType(contentHash);

    public PendingRequest DownloadGameType(Hash32 contentHash) => Session.DownloadGameType(contentHash);

    /// <summary>
    /// Asks for a game type's detail once. None when the
    /// detail is in hand or being asked for already.
    /// </summary>
    public PendingRequest RequestGameTypeInfo(Hash32 contentHash)
    {
        // Returns null when the detail is already cached or a matching GameTypeInfo request is in
        // flight, so repeated calls from the UI never stack up duplicate requests.
        if (GameTypes.TryGetInfo(contentHash, out _)) return null;
        foreach (var pending in Pending)
            if (pending.Kind == RequestKind.GameTypeInfo && pending.ContentHash == contentHash) return null;
        return Session.GetGameTypeInfo(contentHash);
    }

    public void Update()
    {
        // After Dispose the models are no longer driven, so loading flags stop lapsing.
        if (disposed) return;
        var now = Session.Now;
        Games.Update(now);
        GameTypes.Update(now);
    }

    public void Dispose()
    {
        if (disposed) return;
        // Set before unsubscribing, so any Raise that runs during teardown stays silent.
        disposed = true;
        Subscribe(on: false);
    }

    private void Subscribe(bool on)
    {
        if (on)
        {
            Session.StateChanged += OnState;
            Session.OnlineCountChanged += OnOnlineCount;
            Session.Disconnected += OnDisconnected;
            Session.Welcomed += OnWelcomed;
            Session.ChatReceived += OnChat;
            Session.GameListReceived += OnGameList;
            Session.GameTypeListReceived += OnGameTypeList;
            Session.RoomJoined += OnRoomJoined;
            Session.RoomStateReceived += OnRoomState;
            Session.RoomLeft += OnRoomLeft;
            Session.PresenceChanged += OnPresence;
            Session.RequestStarted += OnRequestStarted;
            Session.RequestCompleted += OnRequestCompleted;
            return;
        }

        Session.StateChanged -= OnState;
        Session.OnlineCountChanged -= OnOnlineCount;
        Session.Disconnected -= OnDisconnected;
        Session.Welcomed -= OnWelcomed;
        Session.ChatReceived -= OnChat;
        Session.GameListReceived -= OnGameList;
        Session.GameTypeListReceived -= OnGameTypeList;
        Session.RoomJoined -= OnRoomJoined;
        Session.RoomStateReceived -= OnRoomState;
        Session.RoomLeft -= OnRoomLeft;
        Session.PresenceChanged -= OnPresence;
        Session.RequestStarted -= OnRequestStarted;
        Session.RequestCompleted -= OnRequestCompleted;
    }

    private void OnState(ClientState state) => Raise(OnlineChange.Connection);

    private void OnOnlineCount(int players) => Raise(OnlineChange.Connection);

    private void OnDisconnected(DisconnectInfo info) => Raise(OnlineChange.Connection);

    private void OnWelcomed(ServerWelcome welcome)
        {
        // A fresh connection remembers nothing.
        Chat.StartConnection();
        // Rows from a previous connection are dropped here. Fresh pages must be fetched.
        Games.Clear();
        GameTypes.Clear();
        Raise(OnlineChange.Connection | OnlineChange.Directory | OnlineChange.GameTypes | OnlineChange.Chat);
        }

    private void OnChat(ChatChannel channel, IReadOnlyList<ChatLine> lines)
        {
        if (Chat.Add(channel, lines)) Raise(OnlineChange.Chat);
        }

    private void OnGameList(GameList page)
        {
        if (Games.Apply(in page)) Raise(OnlineChange.Directory);
        }

    private void OnGameTypeList(GameTypeList page)
        {
        if (GameTypes.Apply(in page)) Raise(OnlineChange.GameTypes);
        }

    private void OnRoomJoined(GameJoined joined)
    {
        var model = new RoomModel(Session, in joined);
        // Stored even if the session has already moved on. Room then filters it out.
        room = model;
        // The directory is not kept up in a room.
        Games.StopPolling();
        // The game's own conversation starts with the game; the others carry over.
        Chat.Game.Clear();
        Raise(OnlineChange.Room | OnlineChange.Chat);
        // A Changed handler may have left or rejoined, making this model stale. RoomEntered fires
        // only when the model just built is still the current room.
        if (ReferenceEquals(Room, model)) RoomEntered?.Invoke(model);
    }

    private void OnRoomState(RoomState state)
    {
        var current = Room;
        // Ignores snapshots when not in a current room or when the snapshot is for a different
        // room id.
        if (current == null || current.RoomId != state.RoomId) return;
        current.Apply(in state);
        Raise(OnlineChange.Room);
    }

    private void OnRoomLeft(RoomExit exit)
    {
        // Checks the raw field rather than Room, so the exit is still reported after the model
        // stopped being current, for example once the session cleared InRoom.
        if (room == null || room.RoomId != exit.RoomId) return;
        room = null;
        Raise(OnlineChange.Room);
        RoomExited?.Invoke(exit);
    }

    private void OnPresence(RoomPresence presence)
    {
        Raise(OnlineChange.Match);
    }

    private void OnRequestStarted(PendingRequest request) => Raise(OnlineChange.Pending);

    private void OnRequestCompleted(RequestResult result)
    {
        var change = OnlineChange.Pending;
        // Only successful info answers are cached. Failures only clear the pending state.
        if (result.Succeeded && result.Request.Kind == RequestKind.GameTypeInfo)
        {
            var info = result.Info;
            GameTypes.AddInfo(result.Request.ContentHash, in info);
            change |= OnlineChange.GameTypes;
        }
        if (result.Succeeded && result.Request.Kind == RequestKind.PublishGameType)
        {
            // A successful publish changes the shared list, so the catalog refreshes.
            GameTypes.Refresh();
        }
        Raise(change);
        // Fires for any result that carries a message, after Changed has already gone out.
        if (result.Message != null) RequestFailed?.Invoke(result);
    }

    private void Raise(OnlineChange change)
    {
        // A zero change is never raised, and nothing is raised after disposal.
        if (!disposed && change != 0) Changed?.Invoke(change);
    }

    private string DirectoryProblem()
    {
        // Checked in this order, so the first problem found is the one the button shows.
        if (!Session.IsOnline) return "Needs the online server.";
        if (Session.InRoom) return "Leave the game room first.";
        if (Session.Requests.IsJoining) return "Still waiting for the server's answer.";
        return null;
    }
}

/// <summary>
/// Rows paged in from the server. The first page replaces the rows; a following page is
/// taken only at the promised cursor and drops rows already shown.
/// </summary>
public sealed class PagedRows<T>
{
    /// <summary>The most rows kept.</summary>
    public const int MaxRows = 1024;

    /// <summary>How long a question or a following page may be outstanding before it is
    /// let lapse: a dropped answer would otherwise stop paging for good.</summary>
    public const double LoadingSeconds = 5.0;

    public IReadOnlyList<T> Rows => rows;
    public int Total { get; private set; }
    public ushort NextCursor { get; private set; }
    /// <summary>
    /// No more pages once the server stops giving a cursor or the row cap is reached.
    /// </summary>
    public bool HasMore => NextCursor != 0 && rows.Count < MaxRows;
    public bool Loading { get; private set; }
    /// <summary>The cursor the last question asked for, 0 for a first one and -1 when none was asked.</summary>
    public int AskedCursor { get; private set; } = NoCursor;
    public double UpdatedAt { get; private set; } = -1;

    /// <summary>Remembers the question and marks the rows loading until <see cref="Apply"/> answers it.</summary>
    internal void Asked(ushort cursor, double now)
    {
        AskedCursor = cursor;
        askedAt = now;
        Loading = true;
    }

    private const int NoCursor = -1;

    private readonly Func<T, object> keyOf;
    private readonly List<T> rows = new List<T>();
    private double askedAt;
    private int lastCursor = NoCursor;

    internal PagedRows(Func<T, object> keyOf) => this.keyOf = keyOf;

    /// <summary>Returns false when a following page isn't the one promised.</summary>
    internal bool Apply(ushort cursor, ushort nextCursor, ushort total, T[] page, double now)
    {
        // The answer finishes the question whatever it then goes on to say.
        if (cursor == AskedCursor) Loading = false;
        // A following page is taken only at the promised cursor and past the last applied one. A
        // repeated or stale page is refused, although Loading was already cleared above.
        if (cursor != 0 && (cursor != NextCursor || cursor <= lastCursor))
        {
            return false;
        }
        // Cursor 0 starts over. Any following page appends to the rows.
        if (cursor == 0) rows.Clear();

        var taken = new HashSet<object>();
        // Keys of rows already held are included, so a row repeated on a later page is dropped.
        foreach (var row in rows) taken.Add(keyOf(row));
        foreach (var row in page ?? Array.Empty<T>())
        {
            // Rows past MaxRows are discarded silently. Total still reports the server's count.
            if (rows.Count >= MaxRows) break;
            var key = keyOf(row);
            if (!taken.Add(key)) continue;
            rows.Add(row);
        }
        lastCursor = cursor;
        // A next cursor that doesn't move forward ends paging. For example, cursor 40 with next 40
        // gives 0.
        NextCursor = nextCursor > cursor ? nextCursor : (ushort)0;
        Total = total;
        UpdatedAt = now;
        return true;
    }

    internal void Update(double now)
    {
        // Lets a question with no answer lapse after LoadingSeconds, so it can be asked again.
        if (Loading && now - askedAt > LoadingSeconds) Loading = false;
    }

    internal void Clear()
    {
        rows.Clear();
        Total = 0;
        NextCursor = 0;
        lastCursor = NoCursor;
        Loading = false;
        AskedCursor = NoCursor;
        UpdatedAt = -1;
    }
}

public sealed partial class RoomModel
{
    /// <summary>
    /// The seven teams in the order everything is laid out.
    /// </summary>
    public static readonly Team[] TeamOrder =
    {
        Team.Red, Team.Blue, Team.Orange, Team.Brown, Team.Green, Team.Violet, Team.Pink
    };

    /// <summary>Which of the seven teams are playing.</summary>
    public int ActiveTeamMask { get; private set; }
    /// <summary>Whether players may still choose a team themselves.</summary>
    public bool TeamsLocked { get; private set; }

    /// <param name="active">Selects the teams that are in play rather than the free ones.</param>
    private List<Team> Teams(bool active)
    {
        var result = new List<Team>();
        foreach (var team in TeamOrder)
            if (IsTeamActive(team) == active) result.Add(team);
        return result;
    }

    public List<Team> ActiveTeams() => Teams(active: true);
    public List<Team> InactiveTeams() => Teams(active: false);

    /// <summary>Who occupies a seat; 0 is no team, 1 is spectator, everything else is a team.</summary>
    public List<RoomPlayer> InSlot(int slot)
    {
        var result = new List<RoomPlayer>();
        foreach (var player in players)
            if (player.Slot == slot) result.Add(player);
        return result;
    }

    /// <param name="team">The team whose seat to list.</param>
    public List<RoomPlayer> OnTeam(Team team) => InSlot(RoomSlot.ForTeam(team));

    /// <summary>How many are on a team: the spectators play no part.</summary>
    public int SeatedCount
    {
        get
        {
            var count = 0;
            foreach (var player in players)
                if (RoomSlot.IsTeam(player.Slot)) count++;
            return count;
        }
    }

    /// <summary>How many are playing: spectators are watching and don't fill a game.</summary>
    public int PlayerCount
    {
        get
        {
            var count = 0;
            foreach (var player in players)
                if (player.Slot != 1) count++;
            return count;
        }
    }

    /// <summary>
    /// The seat of the active team with the fewest players, the first in order on a tie;
    /// -1 when no team is in play.
    /// </summary>
    public int AutoBotSlot()
    {
        var best = -1;
        var bestCount = int.MaxValue;
        foreach (var team in ActiveTeams())
        {
            var count = OnTeam(team).Count;
            // The strict less-than keeps the earlier team on a tie. With Blue 2, Red 1 and Orange
            // 1, the result is Red's slot.
            if (count < bestCount)
            {
                bestCount = count;
                best = RoomSlot.ForTeam(team);
            }
        }
        return best;
    }

    public override string ToString() =>
        $"room {RoomId} '{Settings.Name}' {Phase} ({players.Length} players)";
}
