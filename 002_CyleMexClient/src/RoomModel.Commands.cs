/*
 * Turns the room snapshot into the words a button shows when starting or readying can't be done
 * yet, and sends the host's and player's room commands to the session. The server's RoomState
 * arrives through Apply, which replaces the whole snapshot; every check then reads only that
 * snapshot and the session's current content state. Each check returns the first problem it finds,
 * so the order of its tests decides which message wins. The senders do no checking of their own,
 * so callers run the matching Can method first.
 */
using System;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Client;

public sealed partial class RoomModel
    {
        /// <summary>
        /// Every other check starts here. Before the first Apply has run, HasState is false and
        /// nothing else in the snapshot is meaningful.
        /// </summary>
        private string RoomProblem()
        {
            if (!IsCurrent || IsLeaving) return "You're not in a game room.";
            if (!HasState) return "Waiting for the room…";
            return null;
        }

        /// <summary>
        /// Only Open lets the lobby change. Any phase other than Open and Countdown, InMatch among
        /// them, reads as started.
        /// </summary>
        private string PhaseProblem() => Phase switch
        {
            RoomPhase.Open => null,
            RoomPhase.Countdown => "The game is already starting.",
            _ => "The game has started."
        };

        /// <summary>
        /// A human with no team blocks the start, but a bot left in slot 0 does not. The class
        /// check covers team seats only, so spectators need no class.
        /// </summary>
        private string StartProblem()
        {
            if (RoomProblem() is { } roomProblem) return roomProblem;
            if (!IsHost) return "Only the host can start the game.";
            if (Phase == RoomPhase.Countdown) return "The game is already starting.";
            if (Phase == RoomPhase.InMatch) return "The game is already running.";
            foreach (var p in players)
                if (!p.IsBot && p.Slot == 0) return LobbyTexts.HasNoTeam(p.Name);
            foreach (var p in players)
                if (RoomSlot.IsTeam(p.Slot) && string.IsNullOrEmpty(p.ClassId))
                    return LobbyTexts.HasNoClass(p.Name);
            // Only slot 0 is exempt here, so a spectator who is still downloading also holds the
            // start back. ContentProblem returns null for bots.
            foreach (var p in players)
                if (ContentProblem(in p) is { } contentProblem && p.Slot != 0)
                    return contentProblem;
            // A mode with one fixed team needs players on that team alone; any other
            // needs players on at least two teams.
            if (MatchModes.FixedTeams((MatchType)Settings.MatchType, CustomMode) == 1)
            {
                // With one fixed team, a single occupied team is enough. For example, a mode with
                // no fixed teams and players only on Red fails the next test, because 1 < 2.
                if (TeamsWithPlayers() < 1) return "Players are needed on the team.";
            }
            else if (TeamsWithPlayers() < 2) return "Players are needed on at least two teams.";
            // The host, bots and spectators are never waited on; only human team players must be
            // ready.
            if (Settings.RequireAllReady)
                foreach (var p in players)
                    if (!p.IsBot && RoomSlot.IsTeam(p.Slot) && p.PlayerId != HostPlayerId && !p.Ready)
                        return LobbyTexts.NotReady(p.Name);
            return null;
        }

        /// <summary>
        /// A spectator may ready without a class, but still needs the game type downloaded.
        /// </summary>
        private string ReadyProblem()
        {
            var roomProblem = RoomProblem();
            if (roomProblem != null) return roomProblem;
            if (!TryGetMe(out var me)) return "Waiting for the room…";
            if (PhaseProblem() is { } phaseProblem) return phaseProblem;
            if (me.Slot == 0) return "Join a team first.";
            if (me.Slot != 1 && string.IsNullOrEmpty(me.ClassId)) return "Pick a class.";
            if (me.Content != MemberContent.Ready) return "Downloading the game type…";
            return null;
        }

        /// <summary>
        /// Any content state not listed here, such as one not yet reported, reads as missing.
        /// </summary>
        private static string ContentProblem(in RoomPlayer p)
        {
            if (p.IsBot) return null;
            return p.Content switch
            {
                MemberContent.Ready => null,
                MemberContent.Downloading => LobbyTexts.StillDownloading(p.Name, p.Percent),
                MemberContent.Failed => LobbyTexts.FailedGameType(p.Name),
                _ => LobbyTexts.MissingGameType(p.Name)
            };
        }

        /// <summary>
        /// Null unless the match type is CustomType and the room content is Ready. Even then the
        /// presentation may give no mode for the setting.
        /// </summary>
        private ModeDef CustomMode => (MatchType)Settings.MatchType != MatchType.CustomType || session.Content.State != RoomContentState.Ready
            ? null
            : session.Content.RoomPresentation?.GetMode(Settings.CustomMode);

        /// <summary>Why this room's game type bars bots, or null.</summary>
        private string BotsBarred => session.Content.State != RoomContentState.Ready
            ? null
            : RoomModes.WhyNoBots(session.Content.RoomPresentation, Settings.MatchType, Settings.CustomMode);

        /// <summary>
        /// Each team seat sets the bit for slot minus 2, so slot 2 lands in bit 0, and players
        /// sharing a team set the same bit. The loop clears the lowest set bit each turn. For
        /// example, 0b101 becomes 0b100 and then 0, which counts 2 teams.
        /// </summary>
        private int TeamsWithPlayers()
        {
            var mask = 0;
            foreach (var p in players)
                if (RoomSlot.IsTeam(p.Slot) && IsTeamActive(RoomSlot.TeamOf(p.Slot))) mask |= 1 << (p.Slot - 2);
            var count = 0;
            for (; mask != 0; mask &= mask - 1) count++;
            return count;
        }

        /// <summary>
        /// A null class id is sent as the empty string, as AddBot and SetBotClass also do.
        /// </summary>
        public PendingRequest SetClass(string classId) => Send(new RoomCommand { Kind = RoomCommandKind.SetClass, ClassId = classId ?? "" });
        public PendingRequest JoinSlot(int slot) => Send(new RoomCommand { Kind = RoomCommandKind.JoinSlot, Slot = slot });
        public PendingRequest SetReady(bool ready) => Send(new RoomCommand { Kind = RoomCommandKind.SetReady, Ready = ready });
        public PendingRequest MovePlayer(ushort playerId, int slot) => Send(new RoomCommand { Kind = RoomCommandKind.MovePlayer, PlayerId = playerId, Slot = slot });
        /// <param name="team">The team to add.</param>
        public PendingRequest AddTeam(Team team) => Send(new RoomCommand { Kind = RoomCommandKind.AddTeam, Team = (int)team });
        /// <param name="team">The team to remove.</param>
        public PendingRequest RemoveTeam(Team team) => Send(new RoomCommand { Kind = RoomCommandKind.RemoveTeam, Team = (int)team });
        public PendingRequest LockTeams(bool locked) => Send(new RoomCommand { Kind = RoomCommandKind.LockTeams, Locked = locked });
        public PendingRequest Kick(ushort playerId) => Send(new RoomCommand { Kind = RoomCommandKind.Kick, PlayerId = playerId });
        public PendingRequest AddBot(int slot, string classId) => Send(new RoomCommand { Kind = RoomCommandKind.AddBot, Slot = slot, ClassId = classId ?? "" });
        public PendingRequest SetBotClass(ushort botId, string classId) => Send(new RoomCommand { Kind = RoomCommandKind.SetBotClass, PlayerId = botId, ClassId = classId ?? "" });
        /// <summary>
        /// A null password goes out as empty. PasswordMode decides what the server makes of it.
        /// </summary>
        public PendingRequest UpdateSettings(RoomSettings settings, PasswordMode passwordMode, string password) => Send(new RoomCommand { Kind = RoomCommandKind.UpdateSettings, Settings = settings, PasswordMode = passwordMode, Password = password ?? "" });
        public PendingRequest StartMatch() => Send(new RoomCommand { Kind = RoomCommandKind.StartMatch });
        public PendingRequest CancelCountdown() => Send(new RoomCommand { Kind = RoomCommandKind.CancelCountdown });
        public PendingRequest ReturnToLobby() => Send(new RoomCommand { Kind = RoomCommandKind.ReturnToLobby });
        public PendingRequest TransferHost(ushort playerId) => Send(new RoomCommand { Kind = RoomCommandKind.TransferHost, PlayerId = playerId });

        /// <summary>Takes the server's snapshot of the room.</summary>
        internal void Apply(in RoomState state)
        {
            // Once HasState is set, IsHost reads HostPlayerId instead of the host flag given at
            // join.
            HasState = true;
            Serial = state.Serial;
            HostPlayerId = state.HostPlayerId;
            Phase = state.Phase;
            CountdownSeconds = state.CountdownSeconds;
            Settings = state.Settings;
            GameType = state.GameType;
            HasPassword = state.HasPassword;
            // Only bits 0 to 6 are kept, one for each team value that IsTeamActive accepts.
            ActiveTeamMask = state.ActiveTeams & 127;
            TeamsLocked = state.TeamsLocked;
            // A missing player list becomes empty, so the loops over players never meet null.
            players = state.Players ?? Array.Empty<RoomPlayer>();
        }

        /// <summary>
        /// Every command carries the room entry captured when this model was built, which ties it
        /// to this visit to the room.
        /// </summary>
        private PendingRequest Send(RoomCommand command) => session.SendRoomCommand(command, entry);
    }
