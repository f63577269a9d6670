using System;
using System.Collections.Generic;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Client;

/// <summary>
/// What the room screen reads: a snapshot of the room and the words the buttons
/// show while it cannot yet be done. Every sender validates against the snapshot
/// it was shown and is abandoned once the room has moved on under it.
/// </summary>
public sealed partial class RoomModel
    {
    private readonly ClientSession session;
    private readonly bool joinedAsHost;
    private readonly int entry;
    private RoomPlayer[] players = Array.Empty<RoomPlayer>();

    internal RoomModel(ClientSession session, in GameJoined joined)
        {
        this.session = session;
        RoomId = joined.RoomId;
        joinedAsHost = joined.IsHost;
        // Remembers which stay in the room this is. A later rejoin, even of the same room id,
        // makes this model stale.
        entry = session.RoomEntry;
        GameType = joined.GameType;
        }

    public ushort RoomId { get; }
    public bool HasState { get; private set; }
    public ushort Serial { get; private set; }
    public ushort MyPlayerId => session.Welcome.PlayerId;
    public ushort HostPlayerId { get; private set; }

    public bool IsHost
    {
        get
        {
            // Until the first snapshot arrives, the join answer decides hosting.
            if (!HasState) return joinedAsHost;
            // Player id 0 never counts as host.
            return HostPlayerId == MyPlayerId && MyPlayerId != 0;
        }
    }

    public RoomPhase Phase { get; private set; }
    public int CountdownSeconds { get; private set; }
    public RoomSettings Settings { get; private set; }
    public GameTypeRef GameType { get; private set; }
    public bool HasPassword { get; private set; }
    public IReadOnlyList<RoomPlayer> Players => players;

    /// <summary>
    /// Whether this room is being left. After a leave the room is
    /// over locally although the server has not yet agreed.
    /// </summary>
    public bool IsLeaving => IsCurrent && session.Leaving;

    public bool IsCurrent => session.InRoom && session.RoomEntry == entry;
    public bool InMatch => Phase == RoomPhase.InMatch;

    public bool TryGetPlayer(ushort playerId, out RoomPlayer player)
    {
        foreach (var p in players)
            if (p.PlayerId == playerId) { player = p; return true; }
        player = default;
        return false;
    }

    public bool TryGetMe(out RoomPlayer me) => TryGetPlayer(MyPlayerId, out me);

    public string HostName => TryGetPlayer(HostPlayerId, out var host) ? host.Name : "";

    /// <param name="team">The team to check.</param>
    public bool IsTeamActive(Team team) => (int)team >= 0 && (int)team < 7
        && (ActiveTeamMask & (1 << (int)team)) != 0;

    /// <summary>False with the words to show when <paramref name="slot"/> can't be taken right now.</summary>
    public bool CanJoinSlot(int slot, out string whyNot)
    {
        whyNot = SeatProblem(slot);
        return whyNot == null;
    }

    /// <summary>False with the words to show when the host can't start right now.</summary>
    public bool CanStart(out string whyNot)
    {
        whyNot = StartProblem();
        return whyNot == null;
    }

    /// <summary>False with the words to show when readying can't be offered right now.</summary>
    public bool CanReady(out string whyNot)
    {
        whyNot = ReadyProblem();
        return whyNot == null;
    }

    /// <summary>Why this player can't take that seat now, or null.</summary>
    private string SeatProblem(int slot)
    {
        var roomProblem = RoomProblem();
        if (roomProblem != null) return roomProblem;
        // Without one's own row in the snapshot there is nothing to check yet.
        if (!TryGetMe(out var me)) return "Waiting for the room…";
        var phase = PhaseProblem();
        if (phase != null) return phase;
        // A ready player must unready before the later seat checks matter.
        if (me.Ready) return "Unready first.";
        if (me.Slot == slot) return "You're already there.";
        // The host can still move while teams are locked.
        if (TeamsLocked && !IsHost) return "The teams are locked.";
        return SlotProblem(in me, slot);
    }

    /// <summary>What any seat except one's own must satisfy: a team that is in, or a seat to watch from.</summary>
    private string SlotProblem(in RoomPlayer member, int slot)
    {
        if (slot == 1)
            return Settings.AllowSpectators ? null : "This game doesn't allow spectators.";
        // Slot 0, having no team, is always allowed here.
        if (slot != 0 &&
            (!RoomSlot.IsTeam(slot) || !IsTeamActive(RoomSlot.TeamOf(slot))))
            return "That team isn't in this game.";
        // Leaving the spectator seat for any other seat adds to PlayerCount, so that move is what
        // can overflow MaxPlayers.
        if (member.Slot == 1 && PlayerCount >= Settings.MaxPlayers) return "The game is full.";
        return null;
    }

    /// <summary>False with the words to show when the host can't change the room now.</summary>
    public bool CanHostEdit(out string whyNot)
    {
        // Room state is checked first, then hosting, then phase.
        whyNot = RoomProblem() ?? (!IsHost ? "Only the host can do that." : PhaseProblem());
        return whyNot == null;
    }

    public bool CanAddTeam(out string whyNot)
    {
        if (CanHostEdit(out whyNot))
        {
            var type = (MatchType)Settings.MatchType;
            var custom = CustomMode;
            var fixedTeams = MatchModes.FixedTeams(type, custom);
            if (fixedTeams > 0) whyNot = LobbyTexts.FixedTeams(MatchModes.DisplayName(type, custom), fixedTeams);
            else if (InactiveTeams().Count == 0) whyNot = "All seven teams are in the game.";
        }
        return whyNot == null;
    }

    /// <param name="team">The team to remove.</param>
    public bool CanRemoveTeam(Team team, out string whyNot)
    {
        if (CanHostEdit(out whyNot))
        {
            if (!IsTeamActive(team)) whyNot = "That team isn't in this game.";
            else if (ActiveTeams().Count <= 2) whyNot = "A game needs at least two teams.";
        }
        return whyNot == null;
    }

    /// <summary>False with the words to show when a bot can't be added to that team now.</summary>
    public bool CanAddBot(int slot, out string whyNot)
    {
        if (CanHostEdit(out whyNot))
        {
            var barred = BotsBarred;
            if (barred != null) whyNot = barred;
            else if (!RoomSlot.IsTeam(slot) || !IsTeamActive(RoomSlot.TeamOf(slot))) whyNot = "That team isn't in this game.";
            else if (PlayerCount >= Settings.MaxPlayers || players.Length >= 16) whyNot = "The game is full.";
        }
        return whyNot == null;
    }

    /// <summary>False with the words to show when that player can't be moved there now.</summary>
    public bool CanMovePlayer(ushort playerId, int slot, out string whyNot)
    {
        if (CanHostEdit(out whyNot))
        {
            if (!TryGetPlayer(playerId, out var member)) whyNot = "That player isn't in the game anymore.";
            else if (member.IsBot && !RoomSlot.IsTeam(slot)) whyNot = "Bots play on a team.";
            else if (member.Slot == slot) whyNot = "You're already there.";
            else whyNot = SlotProblem(in member, slot);
        }
        return whyNot == null;
    }

    /// <summary>False with the words to show when these settings can't be applied now.</summary>
    public bool CanApplySettings(in RoomSettings settings, out string whyNot)
    {
        if (CanHostEdit(out whyNot))
        {
            if (string.IsNullOrWhiteSpace(settings.Name)) whyNot = "The game needs a name.";
            else if (settings.MaxPlayers < PlayerCount) whyNot = LobbyTexts.PlayersAlreadyIn(PlayerCount);
            else if (!settings.AllowSpectators && InSlot(1).Count > 0) whyNot = "Move the spectators out first.";
        }
        return whyNot == null;
    }

    /// <summary>False with the words to show when that player can't be kicked now.</summary>
    public bool CanKick(ushort playerId, out string whyNot)
    {
        // Kicking is not tied to the phase, unlike other host edits.
        whyNot = RoomProblem()
            ?? (!IsHost ? "Only the host can do that." : playerId == MyPlayerId ? "You can't kick yourself."
                : !TryGetPlayer(playerId, out _) ? "That player isn't in the game anymore." : null);
        return whyNot == null;
    }
    }
