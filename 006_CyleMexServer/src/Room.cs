/*
 * Runs one game room: who is in it, who hosts, bans and wrong-password lockouts, and the periodic
 * tick and send pass. A session is checked with CheckJoin and then added by Join; every change
 * after that calls MarkDirty and may queue chat lines with Say, and Flush later turns all pending
 * changes into one encoded RoomState for every human, then sends chat and queued game-type offers.
 * Tick dispatches on Phase to the idle-host check, the countdown or the running match, and Fail
 * handles an exception escaping a tick. Every departure passes through AfterDeparture, which can
 * cancel a countdown, tell the match, hand the host role on or close the room. Once Close sets
 * IsClosed, Tick and Flush do nothing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    public sealed partial class Room
    {
        /// <summary>
        /// Hard cap on everyone in the room, players, spectators and bots together, checked apart
        /// from Settings.MaxPlayers.
        /// </summary>
        public const int MaxMembers = 16;

        private readonly RoomServices s;
        private readonly List<RoomMember> members = new List<RoomMember>();
        /// <summary>
        /// Bans are kept by key and by address, and IsBanned matches either, so a banned person is
        /// refused with a new key from the same address or the same key from another address.
        /// </summary>
        private readonly HashSet<PlayerKey> bannedKeys = new HashSet<PlayerKey>();
        private readonly HashSet<IPAddress> bannedAddresses = new HashSet<IPAddress>();
        /// <summary>
        /// Wrong-password records per address; Strike prunes stale ones once 64 are held.
        /// </summary>
        private readonly Dictionary<IPAddress, PasswordStrikes> strikes = new Dictionary<IPAddress, PasswordStrikes>();
        /// <summary>
        /// Seeded once from SecureRandom and used only by RandomClass to pick bot classes.
        /// </summary>
        private readonly System.Random botRandom = new System.Random(SecureRandom.NextInt());
        /// <summary>Members to send the game-type offer to on the next send pass, in arrival order.</summary>
        private readonly List<RoomMember> offerQueue = new List<RoomMember>();
        /// <summary>
        /// Spent by CancelCountdown when a match load had begun; StartMatch refuses while its
        /// WaitSeconds is above zero.
        /// </summary>
        private readonly RestartBudget restarts = new RestartBudget();
        /// <summary>
        /// Null means the room has no password; HasPassword reads this.
        /// </summary>
        private RoomPassword password;
        /// <summary>
        /// Set by MarkDirty and cleared by Flush, so any number of changes within one pass produce
        /// a single RoomState.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Incremented for each built RoomState and wraps around at the ushort limit.
        /// </summary>
        private ushort stateSerial;
        /// <summary>
        /// Room-wide time before which pure download-progress changes don't resend state; see
        /// SetMemberContent.
        /// </summary>
        private double nextProgressStateAt;
        /// <summary>
        /// Set by MemberContentFailed just before Leave, which reads it for the GameLeft text.
        /// </summary>
        private string contentFailureText;
        /// <summary>
        /// Seq of the command being applied, stored by Command before Apply so UpdateSettings can
        /// reply to it later.
        /// </summary>
        private ushort commandSeq;

        /// <summary>Set while a type-change upload is in flight.</summary>
        private bool typeChangePending;

        /// <summary>
        /// Non-null during Countdown and InMatch; DisposeMatch disposes and clears it.
        /// </summary>
        private RoomMatch match;
        /// <summary>
        /// Countdown state: countdownShown is the last whole second announced, so each second is
        /// said once; startingShown keeps "Starting…" to one line.
        /// </summary>
        private double countdownEndsAt;
        private int countdownShown;
        private bool startingShown;
        /// <summary>
        /// Counts engine errors over the room's whole life; nothing in this class resets it, so
        /// errors from earlier matches count toward MaxEngineErrors.
        /// </summary>
        private int engineErrors;
        /// <summary>
        /// When the host last acted; CheckIdleHost compares it with HostIdleSeconds.
        /// </summary>
        private double hostActiveAt;
        private double nextPingCheckAt;

        /// <summary>
        /// Content is assigned before AddHuman because AddHuman reads Content.IsStandard;
        /// settings.GameType is overwritten with the content's package hash so the settings always
        /// name the package actually loaded. A null content throws ArgumentNullException before any
        /// member is added.
        /// </summary>
        public Room(ushort id, RoomServices services, Session host, RoomSettings settings,
                    string password, GameTypeContent content)
        {
            Id = id; s = services;
            Content = content ?? throw new ArgumentNullException(nameof(content));
            settings.GameType = content.PackageHash;
            Settings = settings;
            this.password = RoomPassword.From(password);
            CreatedAt = s.Now;
            // Bit set of the first settings.TeamCount teams; AddTeam, DropTeam and FixTeams change
            // it later.
            ActiveTeams = TeamOrder.FirstTeams(settings.TeamCount);
            Chat = new ChatChannelLog(ChatChannel.Game, historyLines: 20);
            // The creator joins with no team picked and becomes host.
            Host = AddHuman(host, RoomSlot.Unassigned);
            hostActiveAt = CreatedAt;
            Say(host.Name + " created the game.");
        }

        public ushort Id { get; }
        public double CreatedAt { get; }
        public RoomSettings Settings { get; private set; }
        public GameTypeContent Content { get; private set; }
        public GameTypeRef GameType => Content.GameType;
        public RoomPhase Phase { get; private set; }
        public bool IsClosed { get; private set; }
        public RoomMember Host { get; private set; }
        public int ActiveTeams { get; private set; }
        /// <summary>While locked, only the host may switch a player between teams.</summary>
        public bool TeamsLocked { get; private set; }
        public bool HasPassword => password != null;
        public ChatChannelLog Chat { get; }
        public IReadOnlyList<RoomMember> Members => members;

        /// <summary>
        /// Counts everyone who isn't a spectator, bots and unassigned members included.
        /// </summary>
        public int PlayerCount => Count(m => !m.IsSpectator);
        public int HumanCount => Count(m => m.IsHuman);
        /// <summary>
        /// Full when either limit is hit: with MaxPlayers 8 and eight non-spectators the room is
        /// full even with only 10 of 16 member places used.
        /// </summary>
        public bool IsFull => PlayerCount >= Settings.MaxPlayers || members.Count >= MaxMembers;

        /// <summary>
        /// The encoded bytes of the last RoomState sent, kept after Flush returns.
        /// </summary>
        internal byte[] LastStateBytes { get; private set; }

        internal int PasswordStrikeEntries => strikes.Count;

        internal MatchLoads Loads => s.Loads;

        // ------------------------------------------------------------ membership

        public RoomMember Find(Session session)
        {
            // Linear scan over at most MaxMembers entries; returns the first match or null.
            foreach (var member in members) if (member.Session == session) return member;
            return null;
        }

        public RoomMember Find(ushort playerId)
        {
            foreach (var member in members) if (member.PlayerId == playerId) return member;
            return null;
        }

        /// <summary>Why this session can't join right now, or Ok.</summary>
        public ErrorCode CheckJoin(Session who, string givenPassword, bool asSpectator)
        {
            // The order of checks matters: banned and locked-out addresses are refused before the
            // password is compared, so a locked-out address can't keep guessing. Each wrong
            // password adds a strike. Spectators are held only to MaxMembers and may join a match
            // in progress, while a player needs room under IsFull and a room in Lobby; for example
            // a room in a match answers MatchInProgress to a player but Ok to a spectator when
            // spectators are allowed.
            var now = s.Now;
            if (IsBanned(who)) return ErrorCode.Banned;
            if (IsLockedOut(who.Address, now)) return ErrorCode.PasswordLocked;
            if (password != null && !password.Matches(givenPassword))
            {
                Strike(who.Address, now);
                return ErrorCode.WrongPassword;
            }
            if (asSpectator && !Settings.AllowSpectators) return ErrorCode.SpectatingNotAllowed;
            if (asSpectator ? members.Count >= MaxMembers : IsFull) return ErrorCode.RoomFull;
            if (!asSpectator && Phase != RoomPhase.Lobby) return ErrorCode.MatchInProgress;
            return ErrorCode.Ok;
        }

        /// <summary>Whether quick match may put this session here: open, unlocked,
        /// room to play, and not banned.</summary>
        public bool IsOpenForQuickMatch(Session who, bool skipScripted)
            => !IsClosed && Phase == RoomPhase.Lobby && password == null
               && !IsFull && !IsBanned(who)
               && !(skipScripted && GameType.HasScripts);

        /// <summary>
        /// Adds without checking anything, so callers must have had Ok from CheckJoin first.
        /// </summary>
        public void Join(Session session, bool asSpectator)
        {
            AddHuman(session, asSpectator ? RoomSlot.Spectator : RoomSlot.Unassigned);
            Say(session.Name + " has connected");
        }

        /// <summary>
        /// For the Standard type a new member is Ready at once; for any other type they start as
        /// having only Standard and are queued for a content offer. The session is pointed back at
        /// this room and put in the InRoom state.
        /// </summary>
        private RoomMember AddHuman(Session session, int slot)
        {
            var member = new RoomMember(session) { Slot = slot, ShownPingMs = session.PingMs,
                Content = Content.IsStandard ? MemberContent.Ready : MemberContent.Standard };
            members.Add(member);
            session.Room = this;
            session.State = SessionState.InRoom;
            MarkDirty();
            // A non-Standard type's content is offered on the next send pass.
            if (!Content.IsStandard) offerQueue.Add(member);
            return member;
        }

        /// <summary>What this member can play, as the room sees it.</summary>
        public void SetMemberContent(RoomMember member, MemberContent content, int percent)
        {
            // A repeat of the same content and percent changes nothing and sends nothing.
            if (member.Content == content && member.ContentPercent == percent) return;
            var changed = member.Content != content;
            member.Content = content;
            member.ContentPercent = percent;
            // A change of content kind, or any report that isn't a download, is sent right away;
            // pure progress updates while downloading are sent at most once a second across the
            // whole room. Example: 10% at 5.0 s marks dirty and sets the next time to 6.0; 20% at
            // 5.4 s only stores the percent; 30% at 6.1 s marks dirty again.
            if (changed || content != MemberContent.Downloading || s.Now >= nextProgressStateAt)
            {
                nextProgressStateAt = s.Now + 1.0;
                MarkDirty();
            }
        }

        /// <summary>The member's own download failed: they leave the room.</summary>
        public void MemberContentFailed(RoomMember member, string text)
        {
            // The text is stored in a field because Leave reads it for the member's GameLeft
            // message.
            member.Content = MemberContent.Failed;
            contentFailureText = text;
            Leave(member.Session, LeaveCause.ContentFailed);
        }

        /// <summary>The chosen game type's package is now on hand: put it in
        /// effect.</summary>
        private void ChangeType(GameTypeContent content)
        {
            // Runs after the new settings are stored; the class, readiness and content resets
            // below follow from the type change.
            Content = content;
            // Classes the new type doesn't offer are cleared; a bot gets a random one.
            foreach (var member in members.ToArray())
                if (member.ClassId.Length > 0 && content.PlayableClassId(member.ClassId) == null)
                    member.ClassId = member.IsBot ? RandomClass() ?? "" : "";
            // A new type means nobody is ready yet.
            foreach (var member in members.ToArray()) if (member.IsHuman) member.Ready = false;
            // Bots have no content to get and are skipped; under a Standard type humans become
            // Ready and any pending transfer is dropped, otherwise each human is set back to
            // Standard and queued for an offer.
            foreach (var member in members.ToArray())
            {
                if (!member.IsHuman) continue;
                if (content.IsStandard)
                {
                    member.Content = MemberContent.Ready;
                    s.GameTypes?.SessionLeft(member.Session);
                }
                else
                {
                    member.Content = MemberContent.Standard;
                    offerQueue.Add(member);   // offers go out on the next send pass
                }
            }
            MarkDirty();
        }

        public enum LeaveCause { Left, Kicked, Disconnected, ContentFailed }

        /// <summary>Removes a person. Bots are removed with RemoveBot instead.</summary>
        public void Leave(Session session, LeaveCause cause)
        {
            // A session that isn't a member is ignored.
            var member = Find(session);
            if (member == null) return;
            // The member is removed before telling anyone, so the chat line and AfterDeparture see
            // the room without them.
            members.Remove(member);

            // A Disconnected leave sends no GameLeft; the session is only detached.
            if (cause == LeaveCause.Kicked)
                Tell(session, GameLeftReason.Kicked, "You were removed from the game.");
            else if (cause == LeaveCause.Left)
                Tell(session, GameLeftReason.Left, "");
            else if (cause == LeaveCause.ContentFailed)
                Tell(session, GameLeftReason.ContentFailed,
                    contentFailureText ?? "The game type couldn't be downloaded.");
            Detach(session);

            Say(cause == LeaveCause.Kicked
                ? member.Name + " was removed by the host."
                : cause == LeaveCause.Left
                    ? member.Name + " left the game."
                    : cause == LeaveCause.ContentFailed
                        ? member.Name + " couldn't get the game type and left."
                        : member.Name + " has disconnected");
            // Runs the room-level effects shared with bot removal.
            AfterDeparture(member);
        }

        /// <summary>
        /// Bots have no session, so there is no GameLeft or Detach; only the player id goes back to
        /// the pool.
        /// </summary>
        private void RemoveBot(RoomMember bot)
        {
            members.Remove(bot);
            s.PlayerIds.Free(bot.PlayerId);
            AfterDeparture(bot);
        }

        /// <summary>
        /// A countdown is cancelled only when the departed member was in the queued match's roster;
        /// during a match the match itself is told.
        /// </summary>
        private void AfterDeparture(RoomMember gone)
        {
            MarkDirty();
            if (Phase == RoomPhase.Countdown && match.InRoster(gone.PlayerId))
            {
                CancelCountdown(gone.Name + " left");
            }
            else if (Phase == RoomPhase.InMatch)
            {
                match.MemberLeft(gone);
            }

            // Bots alone don't keep a room open: with no humans left it closes.
            if (HumanCount == 0) { Close(GameLeftReason.AllLeft, "The game was closed."); return; }
            if (gone != Host) return;
            // On a Hosted server losing the host closes the room; otherwise the role passes to the
            // remaining human who joined first.
            if (s.Config.Kind == ServerKind.Hosted)
                Close(GameLeftReason.HostLeft, "The host closed the game.");
            else
                SetHost(EarliestHuman(null), null);
        }

        /// <summary>
        /// Runs once; later calls return at once. A running match is marked ended before it is
        /// disposed, bots return their player ids, and each human is told why and detached. Phase
        /// changes only when a match was running.
        /// </summary>
        public void Close(GameLeftReason reason, string text)
        {
            if (IsClosed) return;
            IsClosed = true;
            EndMatchWithRoom();
            DisposeMatch();
            foreach (var member in members)
            {
                if (member.IsBot) s.PlayerIds.Free(member.PlayerId);
                else { Tell(member.Session, reason, text); Detach(member.Session); }
            }
            members.Clear();
            Host = null;
            // The reason text is cut to 200 characters for the log.
            s.Log.Info($"room {Id} closed: {reason} {LogText.Clean(text, 200)}");
        }

        private void Tell(Session session, GameLeftReason reason, string text)
            => s.Outbox.Send(session, new GameLeft { RoomId = Id, Reason = reason, Text = text ?? "" });

        /// <summary>
        /// A session that has already ended keeps its state; otherwise it goes back to Online.
        /// </summary>
        private void Detach(Session session)
        {
            // Any game-type transfer still owed to this session is dropped.
            s.GameTypes?.SessionLeft(session);
            session.Room = null;
            if (!session.Ended) session.State = SessionState.Online;
        }

        /// <summary>
        /// A null or unchanged host is ignored. hostActiveAt is reset so the new host gets a full
        /// idle window.
        /// </summary>
        private void SetHost(RoomMember member, string line)
        {
            if (member == null || member == Host) return;
            Host = member;
            hostActiveAt = s.Now;
            Say(line ?? member.Name + " is now the host.");
            MarkDirty();
        }

        /// <summary>
        /// Members are kept in join order, so this returns the longest-present human other than
        /// except, or null.
        /// </summary>
        private RoomMember EarliestHuman(RoomMember except)
        {
            foreach (var member in members)
                if (member.IsHuman && member != except) return member;
            return null;
        }

        /// <summary>Any command from the host counts as them being here.</summary>
        public void NoteActivity(Session session)
        {
            if (Host != null && Host.Session == session) hostActiveAt = s.Now;
        }

        // -------------------------------------------------------------- bans etc

        private void Ban(Session session)
        {
            bannedKeys.Add(session.Key);
            bannedAddresses.Add(session.Address);
        }

        public bool IsBanned(Session session)
            => bannedKeys.Contains(session.Key) || bannedAddresses.Contains(session.Address);

        /// <summary>
        /// The lock holds while now is strictly before LockedUntil.
        /// </summary>
        private bool IsLockedOut(IPAddress address, double now)
            => strikes.TryGetValue(address, out var record) && now < record.LockedUntil;

        /// <summary>
        /// Strikes build up until a lock: with WrongPasswordsPerRoom 3 and PasswordLockSeconds 60,
        /// misses at 10, 11 and 12 s set Count back to 0 and LockedUntil to 72, so joins are
        /// refused until 72 s. Pruning runs first once 64 addresses are held, and the dictionary
        /// can still grow past 64 when none of them qualify.
        /// </summary>
        private void Strike(IPAddress address, double now)
        {
            if (strikes.Count >= 64) ForgetOldStrikes(now);
            if (!strikes.TryGetValue(address, out var record))
                strikes[address] = record = new PasswordStrikes();
            record.LastAt = now;
            if (++record.Count >= s.Config.WrongPasswordsPerRoom)
            {
                record.Count = 0;
                record.LockedUntil = now + s.Config.PasswordLockSeconds;
            }
        }

        /// <summary>
        /// An entry is dropped only when it is unlocked and its last strike is older than the lock
        /// length: with a 60 s lock and LastAt 12, it goes at 73 s but stays at 70 s.
        /// </summary>
        private void ForgetOldStrikes(double now)
        {
            var old = new List<IPAddress>();
            foreach (var item in strikes)
                if (now >= item.Value.LockedUntil && now - item.Value.LastAt > s.Config.PasswordLockSeconds)
                    old.Add(item.Key);
            foreach (var address in old) strikes.Remove(address);
        }

        // ------------------------------------------------------------- ticking

        public void Tick(uint tick)
        {
            // A closed room does no work.
            if (IsClosed) return;
            var now = s.Now;
            s.Loads.Refresh(now);
            // Outside the lobby the host counts as active, so the idle timer only runs in the
            // lobby.
            if (Phase != RoomPhase.Lobby) hostActiveAt = now;
            switch (Phase)
            {
                case RoomPhase.Lobby: CheckIdleHost(now); break;
                case RoomPhase.Countdown: TickCountdown(now); break;
                case RoomPhase.InMatch: TickMatch(tick, now); break;
            }
            // Pings are skipped when this tick closed the room.
            if (!IsClosed) RefreshPings(now);
        }

        /// <summary>
        /// The failure is logged in full and handled as an engine error; if that itself throws, the
        /// match load is released, match is cleared so Close's DisposeMatch skips it, and the room
        /// closes.
        /// </summary>
        public void Fail(Exception error)
        {
            s.Log.Error($"room {Id} tick failed: {LogText.Clean(error.ToString(), 2000)}");
            try
            {
                EngineError(error.GetType().Name);
            }
            catch (Exception inner)
            {
                s.Log.Error($"room {Id} could not recover ({LogText.Clean(inner.Message, 400)}); closing it");
                if (match != null) s.Loads.Release(match);
                match = null;
                Close(GameLeftReason.AllLeft, "The game was closed after a server error.");
            }
        }

        /// <summary>
        /// Only dedicated servers replace an idle host. With HostIdleSeconds 300 and the host last
        /// active at 100 s, the role moves at 400 s to the earliest other human, or the room closes
        /// when there is none.
        /// </summary>
        private void CheckIdleHost(double now)
        {
            if (s.Config.Kind != ServerKind.Dedicated || now - hostActiveAt < s.Config.HostIdleSeconds) return;
            var next = EarliestHuman(Host);
            if (next == null)
            {
                Close(GameLeftReason.AllLeft, "The game closed: the host was away too long.");
                return;
            }
            // Host.Name is read before SetHost replaces Host.
            SetHost(next, Host.Name + " was away; " + next.Name + " is now the host.");
        }

        /// <summary>
        /// Runs at most once per PingRefreshSeconds; a shown ping is updated only when it moved by
        /// at least PingChangeMs, so with 20 ms a shown 50 ms stays at a real 65 ms and becomes 71
        /// at 71 ms.
        /// </summary>
        private void RefreshPings(double now)
        {
            if (now < nextPingCheckAt) return;
            nextPingCheckAt = now + s.Config.PingRefreshSeconds;
            foreach (var member in members)
            {
                if (member.IsBot) continue;
                var ping = member.Session.PingMs;
                if (System.Math.Abs(ping - member.ShownPingMs) >= s.Config.PingChangeMs)
                {
                    member.ShownPingMs = ping;
                    MarkDirty();
                }
            }
        }

        // ------------------------------------------------------------- status

        private void MarkDirty() => dirty = true;

        /// <summary>
        /// Info lines have an empty name and are queued; Flush sends them.
        /// </summary>
        private void Say(string text)
            => Chat.Queue(new ChatLine { UnixTime = s.Clock.UnixTime, Kind = ChatLineKind.Info,
                                         Name = "", Text = text });

        /// <summary>Sends pending state and chat. Returns true if the state changed.</summary>
        public bool Flush()
        {
            // The state goes out first, then members waiting to enter a running match are started,
            // then chat, then offers. The return value reports only whether a state was sent.
            if (IsClosed) return false;
            var people = HumanSessions();
            var stateChanged = dirty;
            if (dirty)
            {
                dirty = false;
                var state = BuildState();
                LastStateBytes = MessageCodec.Encode(ref state);
                s.Outbox.SendToAll(people, LastStateBytes, Delivery.ReliableOrdered);
            }
            StartLateMembers();
            if (Chat.HasPending) Chat.Flush(s.Outbox, people);
            OfferQueued();
            return stateChanged;
        }

        /// <summary>Sends the queued game-type offers. An entry whose member has
        /// since readied or left is skipped, so the queue can't go stale.</summary>
        private void OfferQueued()
        {
            if (offerQueue.Count == 0) return;
            // The queue is emptied before the checks below, so entries dropped for a Standard type
            // or a missing GameTypes are gone for good.
            var batch = offerQueue.ToArray();
            offerQueue.Clear();
            if (Content.IsStandard || s.GameTypes == null) return;
            foreach (var member in batch)
            {
                // Members who left, or are bots, are skipped.
                if (!member.IsHuman || !members.Contains(member)) continue;
                if (member.Content == MemberContent.Ready) continue;
                s.GameTypes.Offer(this, member);
            }
        }

        /// <summary>
        /// Players are listed in join order; HostPlayerId is 0 when there is no host.
        /// </summary>
        private RoomState BuildState()
        {
            var players = new RoomPlayer[members.Count];
            for (int i = 0; i < players.Length; i++) players[i] = members[i].ToWire();
            return new RoomState
            {
                RoomId = Id,
                Serial = ++stateSerial,
                HostPlayerId = Host?.PlayerId ?? 0,
                Phase = Phase,
                CountdownSeconds = Phase == RoomPhase.Countdown ? CountdownSecondsLeft(s.Now) : 0,
                Settings = Settings,
                GameType = GameType,
                HasPassword = HasPassword,
                ActiveTeams = ActiveTeams,
                TeamsLocked = TeamsLocked,
                Players = players,
            };
        }

        /// <summary>
        /// For a custom match the mode's display name is used, falling back to the raw mode id when
        /// the database has no such mode.
        /// </summary>
        public RoomSummary Summary()
            => new RoomSummary
            {
                RoomId = Id,
                Name = Settings.Name,
                HostName = Host?.Name ?? "",
                Phase = Phase,
                MatchType = Settings.MatchType,
                ModeName = Settings.MatchType == (int)MatchType.Custom
                               ? Content.Database.GetMode(Settings.CustomMode)?.DisplayName ?? Settings.CustomMode : "",
                ArenaName = Content.ArenaName(Settings.ArenaId),
                Players = PlayerCount,
                MaxPlayers = Settings.MaxPlayers,
                HasPassword = HasPassword,
                AllowSpectators = Settings.AllowSpectators,
                GameTypeHashPrefix = HashPrefix(GameType.ContentHash),
                GameTypeName = GameType.Name,
                GameTypeHasScripts = GameType.HasScripts,
                GameTypeArchiveBytes = GameType.ArchiveBytes,
                Hosted = s.Config.Kind == ServerKind.Hosted,
                GameTypeHasArt = GameType.HasArt,
            };

        public void SendChatHistory(Session to) => Chat.SendHistory(s.Outbox, to);

        /// <summary>
        /// Bots have no session to send to and are left out.
        /// </summary>
        private List<Session> HumanSessions()
        {
            var sessions = new List<Session>(members.Count);
            foreach (var member in members) if (member.IsHuman) sessions.Add(member.Session);
            return sessions;
        }

        private int Count(Func<RoomMember, bool> predicate)
        {
            int count = 0;
            foreach (var member in members) if (predicate(member)) count++;
            return count;
        }

        private static ulong HashPrefix(GameCommons.CustomContent.Hash32 hash) => hash.Prefix;

        public override string ToString() => $"room {Id} '{Settings.Name}' ({Phase}, {members.Count} members)";

        /// <summary>
        /// Outcome of one room command. Pending tells Command to send no reply now, because the
        /// reply is sent later.
        /// </summary>
        private readonly struct Result
        {
            public readonly ErrorCode Code;
            public readonly string Detail;

            private Result(ErrorCode code, string detail)
            {
                Code = code;
                Detail = detail;
            }

            public static Result Ok => new Result(ErrorCode.Ok, null);

            public static Result Fail(ErrorCode code, string detail = null) => new Result(code, detail);

            public static Result Pending => new Result(ErrorCode.Pending, null);

            public bool IsPending => Code == ErrorCode.Pending;
        }
    }
}
