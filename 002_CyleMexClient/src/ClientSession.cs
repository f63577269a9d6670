using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GameCommons.CustomContent;
using CyleMex.Model;
using CyleMex.Net;

namespace CyleMex.Client {

    // One server: connecting, the client/server version check, the server's
    // requests, and the standing loss notices.
    public sealed partial class ClientSession : IDisposable {

        readonly RequestTracker requests = new RequestTracker();

        // This client's match packets in the last BadMatchPacketWindow
        // seconds that failed decoding or stepping.
        const int BadMatchPacketLimit = 3;
        const double BadMatchPacketWindow = 10.0;
        readonly Queue<double> badMatchPackets = new Queue<double>();

        // At most one prediction fault report per match; reset when a
        // match starts.
        bool predictionFaultSent;

        // The simulated latency applied to the peer (see TestLatencySeconds).
        double testLatency;

        double leavingSince;
        PendingRequest libraryRequest;

        readonly Func<double> clock;
        NetPeer peer;
        NetConnection connection;

        Target target;
        Task<IPAddress[]> resolving;
        double welcomingSince;
        double resolveStartedAt;
        double onlineSince;
        double retryAt;
        int attempts;
        bool disposed;

        public ClientSession(ClientConfig config = null, Func<double> clock = null) {
            Config = config ?? new ClientConfig();
            if (clock == null) {
                var watch = Stopwatch.StartNew();
                clock = () => watch.Elapsed.TotalSeconds;
            }
            this.clock = clock;
            Content = new ClientContent(this);
        }

        // Room and match presence.
        public RoomPresence Presence { get; private set; }
        public ushort RoomId { get; private set; }

        // Changes on every room entry, even a rejoin by the same id. It is
        // not on the wire.
        internal int RoomEntry { get; private set; }

        // The current room's game type. GameType.None while not in a room.
        public GameTypeRef RoomGameType { get; private set; }

        // Client-side pending leave: Presence stays InRoom until the
        // server confirms. LeaveGame sends one and cannot repeat before
        // the answer.
        public bool Leaving { get; private set; }
        public MatchStart Match { get; private set; }

        public RequestTracker Requests { get { return requests; } }
        public bool InRoom { get { return Presence != RoomPresence.None; } }
        public bool InMatch { get { return Presence == RoomPresence.InMatch; } }

        // Directory requests need the lobby: online, not in a room, and no
        // join on the wire.
        public bool CanUseDirectory {
            get { return IsOnline && Presence == RoomPresence.None && !requests.IsJoining; }
        }

        public event Action<PendingRequest> RequestStarted;
        public event Action<RequestResult> RequestCompleted;
        public event Action<GameList> GameListReceived;
        public event Action<GameTypeList> GameTypeListReceived;
        public event Action<GameJoined> RoomJoined;
        public event Action<HostIntro> Introduced;
        public event Action<RoomState> RoomStateReceived;
        public event Action<RoomExit> RoomLeft;
        public event Action<RoomPresence> PresenceChanged;
        public event Action<MatchStart> MatchStarted;
        public event Action<MatchEnd> MatchEnded;
        public event Action<MatchPacket> MatchPacketReceived;
        public event Action<ModeUi> ModeUiReceived;

        // The server's answers arrive as GameListReceived and
        // GameTypeListReceived. False (and nothing is sent) when not in the
        // lobby or when the send fails.
        public bool RequestGameList(ushort cursor) {
            if (!CanUseDirectory) { return false; }
            var message = new ListGames();
            message.Cursor = cursor;
            return TrySend(MessageCodec.Encode(ref message), Delivery.Request);
        }

        public bool RequestGameTypeList(ushort cursor) {
            if (!CanUseDirectory) { return false; }
            var message = new ListGameTypes();
            message.Cursor = cursor;
            return TrySend(MessageCodec.Encode(ref message), Delivery.Request);
        }

        // CreateGame with the room's rules, game type, and password (""
        // for none). A nonzero game type is offered for upload first.
        public PendingRequest CreateGame(RoomSettings settings, string password) {
            if (!settings.GameType.IsZero) {
                Content.ExpectUpload(settings.GameType);
            }
            return Request(RequestKind.Create, 0, seq => {
                var message = new CreateGame();
                message.Seq = seq;
                message.Settings = settings;
                message.Password = password ?? "";
                return MessageCodec.Encode(ref message);
            });
        }

        // Report a game type to the server; it is hidden locally at once.
        public PendingRequest ReportGameType(Hash32 contentHash,
                                             ReportReason reason, string text) {
            Content.Library?.Hide(contentHash);
            return Request(RequestKind.ReportGameType, 0, seq => {
                var message = new ReportGameType();
                message.Seq = seq;
                message.ContentHash = contentHash;
                message.Reason = reason;
                message.Text = text ?? "";
                return MessageCodec.Encode(ref message);
            }, contentHash);
        }

        public PendingRequest JoinGame(ushort roomId, string password,
                                       bool asSpectator) {
            return Request(RequestKind.Join, 0, seq => {
                var message = new JoinGame();
                message.Seq = seq;
                message.RoomId = roomId;
                message.Password = password ?? "";
                message.AsSpectator = asSpectator;
                return MessageCodec.Encode(ref message);
            });
        }

        public PendingRequest QuickMatch(bool skipScripted) {
            return Request(RequestKind.QuickMatch, 0, seq => {
                var message = new QuickMatch();
                message.Seq = seq;
                message.SkipScripted = skipScripted;
                return MessageCodec.Encode(ref message);
            });
        }

        public PendingRequest GetGameTypeInfo(Hash32 contentHash) {
            return Request(RequestKind.GameTypeInfo, 0, seq => {
                var message = new GetGameTypeInfo();
                message.Seq = seq;
                message.ContentHash = contentHash;
                return MessageCodec.Encode(ref message);
            }, contentHash);
        }

        public PendingRequest PublishGameType(Hash32 contentHash) {
            Content.ExpectUpload(contentHash);
            return Request(RequestKind.PublishGameType, 0, seq => {
                var message = new PublishGameType();
                message.Seq = seq;
                message.ContentHash = contentHash;
                return MessageCodec.Encode(ref message);
            }, contentHash);
        }

        public PendingRequest DownloadGameType(Hash32 contentHash) {
            if (Content.LibraryBusy) {
                return NotSent(RequestKind.DownloadGameType, 0, ErrorCode.Busy,
                    "Another download is still running.", contentHash);
            }
            var result = Request(RequestKind.DownloadGameType, 0, seq => {
                var message = new DownloadGameType();
                message.Seq = seq;
                message.ContentHash = contentHash;
                return MessageCodec.Encode(ref message);
            }, contentHash);
            // Only a request that actually went out is tracked as the
            // library's download.
            if (result.Seq != 0) {
                libraryRequest = result;
                Content.ExpectLibraryDownload(contentHash);
            }
            return result;
        }

        // Ask to leave the room. Presence doesn't change until the server
        // confirms with GameLeft; read Leaving. False (nothing sent) when
        // not in a room, when a leave is already pending, or when offline.
        public bool LeaveGame() {
            if (!IsOnline || Presence == RoomPresence.None || Leaving) {
                return false;
            }
            var message = new LeaveGame();
            if (!TrySend(MessageCodec.Encode(ref message), Delivery.Request)) {
                return false;
            }
            Leaving = true;
            leavingSince = clock();
            return true;
        }

        // A room-scoped command for the current room.
        public PendingRequest SendRoomCommand(RoomCommand command) {
            return SendRoomCommand(command, RoomEntry);
        }

        // Guarded by entry, not by id: a command staged for an earlier
        // room entry is refused rather than applied to the current room.
        internal PendingRequest SendRoomCommand(RoomCommand command, int roomEntry) {
            // A command staged while in a room is refused once that room entry has ended or been
            // replaced; with Presence None it still goes out and is refused by RefusalFor or the
            // server.
            if (Presence != RoomPresence.None && roomEntry != RoomEntry) {
                return NotSent(RequestKind.RoomCommand, command.Kind,
                    ErrorCode.BadRequest, "You're not in a game room.");
            }
            // Changing to a different game type may need the new content uploaded, so the upload
            // is announced before the request goes out.
            if (command.Kind == RoomCommandKind.ChangeSettings
                && command.Settings.GameType != RoomGameType.ContentHash) {
                Content.ExpectUpload(command.Settings.GameType);
            }
            return Request(RequestKind.RoomCommand, command.Kind, seq => {
                // command is copied so the caller's value never carries the seq of this send.
                var encoded = command;
                encoded.Seq = seq;
                return MessageCodec.Encode(ref encoded);
            });
        }

        // Send an input for the current match, encoded for `wire`. False
        // outside a match, for a foreign match, when encoding fails, or
        // when nothing can be sent now - the next tick sends a fresher
        // state.
        public bool SendInput(in Input input, MatchWire wire) {
            if (Presence != RoomPresence.InMatch || wire == null
                || wire.MatchSerial != Match.MatchSerial) {
                return false;
            }
            byte[] encoded;
            try {
                encoded = MessageCodec.Encode(in input, wire);
            } catch (Exception) {
                // Treated like any other rejected send: the next Update
                // tries again.
                return false;
            }
            return TrySend(encoded, Delivery.Input);
        }

        // An already-encoded input, which still must be an input for the
        // current match. False when the bytes are refused or the send
        // couldn't happen.
        public bool SendInput(byte[] encodedInput) {
            if (Presence != RoomPresence.InMatch || encodedInput == null) {
                return false;
            }
            Envelope probe = default;
            if (!MessageCodec.TryDecode(encodedInput, Delivery.Input, Side.ToServer,
                                        out probe, out _)
                || probe.Type != MsgType.Input
                || probe.Match.MatchSerial != Match.MatchSerial) {
                return false;
            }
            return TrySend(encodedInput, Delivery.Input);
        }

        // Forward a plain-text command: the server validates both fields
        // and relays to this client's running mode's receiver. False
        // outside a match (or with a command outside the grammar): a mode
        // command is only meaningful while playing.
        public bool SendModeCommand(string command, string arg) {
            if (arg == null) { arg = ""; }
            if (Presence != RoomPresence.InMatch
                || !ModeCommands.IsCommand(command) || !ModeCommands.IsArg(arg)) {
                return false;
            }
            var message = new ModeCommand();
            message.MatchSerial = Match.MatchSerial;
            message.Command = command;
            message.Arg = arg;
            return TrySend(MessageCodec.Encode(ref message), Delivery.Request);
        }

        public bool SendPredictionFault(PredictionFaultKind kind, Hash32 packageHash) {
            // Once sent, no further fault report goes out until the next match start; a failed
            // send leaves it free to retry.
            if (Presence != RoomPresence.InMatch || predictionFaultSent) { return false; }
            var message = new PredictionFault();
            message.Kind = kind;
            message.PackageHash = packageHash;
            predictionFaultSent = TrySend(MessageCodec.Encode(ref message),
                Delivery.Request);
            return predictionFaultSent;
        }

        public void ReportBadMatchPacket(string error) {
            if (Presence == RoomPresence.InMatch) { CountBadPacket(error); }
        }

        // A run of damaged snapshots means the resync back to a usable
        // baseline isn't converging: leave with a reason rather than stay
        // blind. The window forgets bursts that stretched out, so a glitchy
        // link keeps playing; only a tight run ends the session.
        void CountBadPacket(string error) {
            double now = clock();
            badMatchPackets.Enqueue(now);
            // The just-enqueued time is never older than the window, so the queue is never empty
            // when Peek runs.
            while (now - badMatchPackets.Peek() > BadMatchPacketWindow) {
                badMatchPackets.Dequeue();
            }
            // With a limit of 3 and a 10 s window, bad packets at 0 s, 4 s and 9 s end the
            // session; at 0 s, 6 s and 12 s the first has dropped out and play goes on.
            if (badMatchPackets.Count >= BadMatchPacketLimit) {
                ProtocolError($"{BadMatchPacketLimit} bad snapshots in "
                    + $"{BadMatchPacketWindow:0} s: {error}");
            }
        }

        // Begins a tracked request. The encoder receives the assigned seq.
        // A request that is refused locally or cannot be sent completes at
        // once with a synthetic result.
        PendingRequest Request(RequestKind kind, RoomCommandKind command,
                               Func<ushort, byte[]> encode,
                               Hash32 contentHash = default) {
            string refusal = RefusalFor(kind, out var notSent);
            if (refusal != null) {
                return NotSent(kind, command, notSent, refusal, contentHash);
            }
            var request = requests.Begin(kind, command,
                kind == RequestKind.RoomCommand ? RoomId : (ushort)0,
                contentHash, clock(), Config.RequestTimeoutSeconds);
            // A failed encode returns null, which TrySend refuses, so encoder faults take the same
            // path as a closed connection.
            if (!TrySend(TryEncode(encode, request.Seq), Delivery.Request)) {
                // The seq was taken by Begin, so it is released before completing with a synthetic
                // result; otherwise it would later time out a second time.
                requests.Take(request.Seq, null);
                return NotSent(kind, command, ErrorCode.BadRequest,
                    "Not connected to the server.", contentHash);
            }
            RequestStarted?.Invoke(request);
            return request;
        }

        // Encoder failures (a body the wire rejects) look exactly like a
        // refused send: no request, a synthetic result, callbacks still
        // fire, later traffic keeps working.
        static byte[] TryEncode(Func<ushort, byte[]> encode, ushort seq) {
            try { return encode(seq); }
            catch (Exception) { return null; }
        }

        PendingRequest NotSent(RequestKind kind, RoomCommandKind command,
                               ErrorCode code, string message,
                               Hash32 contentHash = default) {
            var request = RequestTracker.Unsent(kind, command, RoomId,
                contentHash, clock());
            Complete(request, RequestResult.NotSent(request, code, message));
            return request;
        }

        void Complete(PendingRequest request, RequestResult result) {
            request.Result = result;
            // Any completion of the library's download request, even a success reply, means no
            // download is running under it; success here only means the server answered without
            // starting the transfer.
            if (request == libraryRequest) {
                libraryRequest = null;
                Content.LibraryDownloadRefused(request.ContentHash,
                    result.Succeeded ? "The download didn't start. Try again."
                                     : result.Message);
            }
            // After Dispose no RequestCompleted is raised, though the result is still stored on
            // the request.
            if (!disposed) { RequestCompleted?.Invoke(result); }
        }

        void CheckTimeouts() {
            if (requests.Count > 0) {
                foreach (var expired in requests.TakeExpired(clock())) {
                    Complete(expired, RequestResult.TimedOut(expired));
                }
            }
            // A leave that the server never confirms within the request timeout is treated as a
            // protocol error, ending the connection.
            if (Leaving && IsOnline
                && clock() - leavingSince > Config.RequestTimeoutSeconds) {
                ProtocolError("the server did not confirm leaving the room");
            }
        }

        // Dispatch of the lobby's own messages.
        void HandleLobbyMessage(in Envelope m) {
            switch (m.Type) {
                // A reply to a lobby action.
                case MsgType.CommandResult: OnCommandResult(in m.CommandResult); break;
                case MsgType.GameList: GameListReceived?.Invoke(m.GameList); break;
                case MsgType.GameTypeList: GameTypeListReceived?.Invoke(m.GameTypeList); break;
                case MsgType.GameTypeInfo: OnGameTypeInfo(in m.GameTypeInfo); break;
                // Room entry and its lifetime.
                case MsgType.GameJoined: OnGameJoined(in m.GameJoined); break;
                case MsgType.HostIntro: OnHostIntro(in m.HostIntro); break;
                case MsgType.GameLeft: OnGameLeft(in m.GameLeft); break;
                case MsgType.RoomState: OnRoomState(in m.RoomState); break;
                // Match delivery.
                case MsgType.MatchStart: OnMatchStart(in m.MatchStart); break;
                case MsgType.MatchEnd: OnMatchEnd(in m.MatchEnd); break;
                case MsgType.Snapshot:
                case MsgType.CoopSnapshot:
                case MsgType.Resync:
                case MsgType.Disturb:
                case MsgType.Ended:
                    OnMatchPacket(in m.Match); break;
                case MsgType.ModeUi:
                    if (Presence == RoomPresence.InMatch
                        && m.ModeUi.MatchSerial == Match.MatchSerial) {
                        ModeUiReceived?.Invoke(m.ModeUi);
                    }
                    break;
                // Content transfer; a failure is a protocol error.
                case MsgType.ContentBlob:
                case MsgType.DownloadGameTypeResult:
                case MsgType.DownloadGameTypeChunk:
                case MsgType.PublishGameTypeResult:
                case MsgType.ContentResult:
                case MsgType.ContentChunk:
                case MsgType.ContentDone:
                    if (!Content.Handle(in m, out var error)) {
                        ProtocolError(error);
                    }
                    break;
            }
        }

        void OnCommandResult(in CommandResult reply) {
            var request = requests.Take(reply.Seq, null);
            if (request == null) { return; }
            Complete(request, RequestResult.Replied(request, reply.Code, reply.Detail,
                                                    Welcome.GameTypePolicy));
        }

        void OnGameTypeInfo(in GameTypeInfo info) {
            var request = requests.Take(info.Seq,
                p => p.Kind == RequestKind.GameTypeInfo);
            if (request != null) {
                Complete(request, RequestResult.WithInfo(request, in info));
            }
        }

        // A join-shaped confirmation is the room entry; it answers the
        // join request with its seq, if any.
        void OnGameJoined(in GameJoined joined) {
            if (joined.RoomId == 0) { return; }
            // Seq 0 is a room entry the client didn't ask for, such as a server move; it answers
            // no request.
            var request = joined.Seq == 0 ? null : requests.Take(joined.Seq,
                p => p.IsJoin);
            // A repeat GameJoined for the room already held keeps RoomEntry, so staged commands
            // for it stay valid.
            if (Presence != RoomPresence.None && RoomId == joined.RoomId) {
                // Already in this room: only the game type is refreshed and
                // the entry stands.
                RoomGameType = joined.GameType;
                Content.RoomType(in joined.GameType);
            } else {
                EnterRoom(in joined);
            }
            if (request != null) {
                Complete(request, RequestResult.JoinedRoom(request, in joined));
            }
        }

        void OnHostIntro(in HostIntro intro) {
            var request = requests.Take(intro.Seq, p => p.IsJoin);
            if (request == null) { return; }
            Complete(request, RequestResult.Introduced(request, in intro));
            // The Introduced event follows the request's completion and is skipped after Dispose.
            if (!disposed) { Introduced?.Invoke(intro); }
        }

        // Entering a room by any path (created, joined, quick-matched).
        void EnterRoom(in GameJoined joined) {
            // Entering a new room while in one first ends the old one, whose notices are raised
            // only after the new room is set up.
            var ending = Presence != RoomPresence.None
                ? TakeRoom(null) : null;
            // RoomEntry is bumped before any handler runs so IsCurrentRoom can tell if a handler
            // left or re-entered.
            RoomEntry++;
            int entry = RoomEntry;
            Presence = RoomPresence.InRoom;
            RoomId = joined.RoomId;
            RoomGameType = joined.GameType;
            Leaving = false;
            Content.RoomType(in joined.GameType);
            RaiseEnded(ending);
            // Each notice is guarded separately because the PresenceChanged handler may already
            // have left the room.
            if (IsCurrentRoom(entry)) {
                PresenceChanged?.Invoke(RoomPresence.InRoom);
            }
            if (IsCurrentRoom(entry)) { RoomJoined?.Invoke(joined); }
        }

        // The entry stamp settles whether handlers run in between have left
        // or re-entered a room: it changes on every room entry, rejoins
        // included.
        bool IsCurrentRoom(int entry) {
            return !disposed && Presence != RoomPresence.None && RoomEntry == entry;
        }

        bool IsCurrentMatch(int entry, ushort serial) {
            return IsCurrentRoom(entry) && Presence == RoomPresence.InMatch
                && Match.MatchSerial == serial;
        }

        void OnGameLeft(in GameLeft left) {
            if (Presence == RoomPresence.None || left.RoomId != RoomId) { return; }
            RaiseEnded(TakeRoom(left));
        }

        void OnRoomState(in RoomState state) {
            if (Presence == RoomPresence.None || state.RoomId != RoomId) { return; }
            RoomGameType = state.GameType;
            Content.RoomType(in state.GameType);
            RoomStateReceived?.Invoke(state);
        }

        // A new serial while in a match aborts the running one first.
        void OnMatchStart(in MatchStart start) {
            // While a leave is pending, match starts for the room are ignored.
            if (Presence == RoomPresence.None || Leaving || start.RoomId != RoomId) { return; }
            bool replaced = Presence == RoomPresence.InMatch;
            // A repeat of the running match's start is ignored rather than restarting it.
            if (replaced && start.MatchSerial == Match.MatchSerial) { return; }
            var previous = Match;
            int entry = RoomEntry;
            Presence = RoomPresence.InMatch;
            Match = start;
            // Fault reports and the bad-packet count are per match, so both reset here.
            predictionFaultSent = false;
            badMatchPackets.Clear();
            if (replaced) {
                MatchEnded?.Invoke(Aborted(in previous));
            } else {
                PresenceChanged?.Invoke(RoomPresence.InMatch);
            }
            // Only if this very match survived its own notifications: a
            // handler may have ended it or left the room.
            if (IsCurrentMatch(entry, start.MatchSerial)) {
                MatchStarted?.Invoke(start);
            }
        }

        void OnMatchEnd(in MatchEnd end) {
            if (Presence != RoomPresence.InMatch || end.MatchSerial != Match.MatchSerial) {
                return;
            }
            int entry = RoomEntry;
            Presence = RoomPresence.InRoom;
            Match = default;
            MatchEnded?.Invoke(end);
            // A MatchEnded handler may have left the room or started a match; InRoom is announced
            // only if neither happened.
            if (IsCurrentRoom(entry) && Presence == RoomPresence.InRoom) {
                PresenceChanged?.Invoke(RoomPresence.InRoom);
            }
        }

        void OnMatchPacket(in MatchPacket packet) {
            if (Presence == RoomPresence.InMatch && packet.MatchSerial == Match.MatchSerial) {
                MatchPacketReceived?.Invoke(packet);
            }
        }

        // Ends room membership but keeps the connection, and returns what
        // the caller must announce afterwards - in this order: the match
        // end, then the departure, then the abandoned requests. `left` is
        // null when nothing was confirmed by the server (a dropped
        // connection).
        sealed class Ending {
            public RoomExit Exit;
            public bool HadMatch;
            public MatchStart Match;
            public List<PendingRequest> Abandoned;
        }

        /// <summary>
        /// A null left means the connection dropped: the exit is marked unconfirmed with reason
        /// RoomClosed and no user text.
        /// </summary>
        Ending TakeRoom(GameLeft? left) {
            var exit = left == null
                ? new RoomExit(RoomId, false, GameLeftReason.RoomClosed, "", null)
                : new RoomExit(RoomId, true, left.Value.Reason, left.Value.Text,
                    LobbyTexts.ForGameLeft(left.Value.Reason, left.Value.Text,
                                           RoomGameType.Name));
            var ending = new Ending {
                Exit = exit,
                HadMatch = Presence == RoomPresence.InMatch,
                Match = Match,
                // Only room commands die with the room.
                Abandoned = requests.TakeRoomCommands(RoomId),
            };
            Presence = RoomPresence.None;
            RoomId = 0;
            RoomGameType = default;
            Leaving = false;
            Match = default;
            Content.RoomLeft();
            return ending;
        }

        // The connection is down (or was never up): the room ends and every
        // pending request is abandoned.
        Ending TakeConnectionState() {
            // Without a room the ending carries no exit and no match, so RaiseEnded only completes
            // the requests.
            var ending = Presence != RoomPresence.None
                ? TakeRoom(null)
                : new Ending { Abandoned = new List<PendingRequest>() };
            ending.Abandoned.AddRange(requests.TakeAll());
            badMatchPackets.Clear();
            Content.ConnectionEnded();
            return ending;
        }

        void RaiseEnded(Ending ending) {
            if (ending == null) { return; }
            // Order of announcements: the aborted match, then presence None and RoomLeft, then
            // abandoned requests.
            if (ending.HadMatch) {
                MatchEnded?.Invoke(Aborted(in ending.Match));
            }
            if (ending.Exit != null) {
                PresenceChanged?.Invoke(RoomPresence.None);
                RoomLeft?.Invoke(ending.Exit);
            }
            foreach (var request in ending.Abandoned) {
                Complete(request, RequestResult.Abandoned(request));
            }
        }

        static MatchEnd Aborted(in MatchStart match) {
            return new MatchEnd {
                MatchSerial = match.MatchSerial,
                Reason = MatchEndReason.Aborted
            };
        }

        public ClientConfig Config { get; }
        public ClientContent Content { get; }

        public ClientState State { get; private set; }
        public bool IsOnline { get { return State == ClientState.Online; } }
        public double Now { get { return clock(); } }

        // The host and port the user asked for (blank until the first attempt).
        public string ServerLabel { get { return target?.Label ?? ""; } }

        public ServerWelcome Welcome { get; private set; }

        // How many people the server last said were connected. Resets on leaving.
        public int OnlineCount { get; private set; }

        // Why the connection ended, with the retry delay when one was chosen.
        public DisconnectInfo LastDisconnect { get; private set; }

        public double RetryInSeconds {
            // Outside Reconnecting there is no countdown, so 0; a past retry time also reads 0.
            get { return State == ClientState.Reconnecting ? Math.Max(0, retryAt - clock()) : 0; }
        }

        // Consecutive attempts that have not reached the server.
        public int FailedAttempts { get; private set; }

        // Round-trip time to the server, rounded; 0 when not connected.
        public int PingMs {
            // RoundTrip is in seconds; 0.0426 s reads as 43 ms.
            get { return connection == null || connection.State != ConnectionState.Connected
                ? 0 : (int)Math.Round(connection.RoundTrip * 1000.0); }
        }

        // Where the server connection was established, for diagnostics.
        public IPEndPoint ServerEndPoint { get { return connection?.EndPoint; } }

        public bool RetriesTarget { get { return target != null && target.Retry; } }

        public event Action<ServerWelcome> Welcomed;
        public event Action<ChatChannel, IReadOnlyList<ChatLine>> ChatReceived;
        public event Action<int> OnlineCountChanged;
        public event Action<ServerNotice> NoticeReceived;
        public event Action<DisconnectInfo> Disconnected;
        public event Action<ClientState> StateChanged;

        // A NAT punch datagram that arrived.
        public event Action<IPEndPoint, uint> Punched;

        // Connects to the configured server.
        public void Connect(string playerName, byte[] installSecret) {
            Connect(Config.Host, Config.Port, playerName, installSecret);
        }

        public void Connect(string host, int port, string playerName, byte[] installSecret) {
            Connect(host, port, playerName, installSecret, true, null);
        }

        // One attempt with no retries at all.
        public void ConnectOnce(string host, int port, string playerName, byte[] installSecret,
                                string label = null) {
            Connect(host, port, playerName, installSecret, false, label);
        }

        void Connect(string host, int port, string playerName, byte[] installSecret,
                     bool retry, string label) {
            if (disposed) { return; }
            // A live connection is abandoned without its own end notice.
            CloseConnection("bye");
            var ending = TakeConnectionState();
            target = null;
            // target is cleared before Prepare so a failed validation leaves no target, and Fail
            // then goes Offline instead of scheduling a retry.
            var invalid = Prepare(host, port, playerName, installSecret, out target);
            if (target != null) {
                target.Retry = retry;
                if (!string.IsNullOrWhiteSpace(label)) { target.Label = label; }
            }
            FailedAttempts = 0;
            if (invalid != null) {
                Fail(invalid);
            } else {
                BeginAttempt();
            }
            RaiseEnded(ending);
        }

        public void Disconnect() {
            CloseConnection("bye");
            var ending = TakeConnectionState();
            target = null;
            LastDisconnect = DisconnectInfo.Left();
            bool hadCount = OnlineCount != 0;
            OnlineCount = 0;
            if (hadCount) { OnlineCountChanged?.Invoke(0); }
            SetState(ClientState.Offline);
            RaiseEnded(ending);
        }

        // Arms the peer for punches of an introduction; false when there is
        // no peer or the introduction id is zero.
        public bool ExpectPunches(uint introId, double seconds) {
            if (peer == null || introId == 0) { return false; }
            peer.ExpectPunches(introId, seconds);
            return true;
        }

        // One punch datagram; failures are ignored.
        public void SendPunch(IPEndPoint to, uint introId) {
            if (peer == null || to == null) { return; }
            // The punch is sent and flushed right away; a socket failure is swallowed so one bad
            // endpoint doesn't break the session.
            try { peer.SendPunch(to, introId); peer.Flush(); } catch (Exception) { }
        }

        // Registers a route through a relay; null when there is no peer,
        // the relay id is 0 or the address is absent.
        public IPEndPoint AddRelayRoute(uint relayId, IPEndPoint relayServer) {
            if (peer == null || relayId == 0 || relayServer == null) { return null; }
            return peer.AddRelayRoute(relayId, relayServer);
        }

        // From Reconnecting, retry at once instead of on the count-down.
        public void RetryNow() {
            // Offline also counts so a target whose retries ran out, or that was never retried,
            // can be tried again by hand.
            if (target != null && (State == ClientState.Reconnecting || State == ClientState.Offline)) {
                BeginAttempt();
            }
        }

        public bool SendChat(ChatChannel channel, string text) {
            if (State != ClientState.Online) { return false; }
            if (channel == ChatChannel.Game && (Presence == RoomPresence.None || Leaving)) {
                return false;
            }
            // Text is cleaned and trimmed first; a message that is empty afterwards is not sent.
            string clean = WireText.Clean(text, 480, 160).Trim();
            if (clean.Length == 0) { return false; }

            var message = new ChatSend();
            message.Channel = channel;
            message.Text = clean;
            return TrySend(MessageCodec.Encode(ref message), Delivery.Request);
        }

        // Pumps the connection, expires requests and timers. Call regularly.
        public void Update() {
            if (disposed) { return; }
            switch (State) {
                case ClientState.Resolving: CheckResolved(); break;
                case ClientState.Reconnecting:
                    if (clock() >= retryAt) { BeginAttempt(); }
                    break;
                case ClientState.Welcoming: CheckWelcomeTimeout(); break;
            }

            if (peer == null) { return; }

            peer.Update();
            NetEvent e;
            // peer is checked on each pass because a handler can dispose the session, which nulls
            // the peer mid-loop.
            while (peer != null && peer.Poll(out e)) { HandleEvent(in e); }

            if (!disposed) {
                Content.Update();
            }
            if (!disposed) { CheckTimeouts(); }
        }

        /// <summary>
        /// disposed is set after the connection state is taken, so the abandoned requests' results
        /// are stored but no callbacks fire.
        /// </summary>
        public void Dispose() {
            if (disposed) { return; }
            CloseConnection("bye");
            TakeConnectionState();
            target = null;
            disposed = true;
            peer?.Dispose();
            peer = null;
        }

        // Everything the connect call can vet, no network touched yet.
        DisconnectInfo Prepare(string host, int port, string playerName, byte[] installSecret,
                               out Target prepared) {
            prepared = null;
            // Port must be 1 to 65535; the host is normalized, and that form is what the player
            // key and label use.
            if (!ClientConfig.TryParseAddress(host, out var normalized, out _) || port < 1 || port > 65535) {
                return DisconnectInfo.Local("address",
                    $"'{host}:{port}' is not a server address.");
            }
            if (!PlayerNames.TryNormalize(playerName, out string clean, out string nameError)) {
                return DisconnectInfo.Local("name", $"That name can't be used: {nameError.TrimEnd('.')}.");
            }
            // The install secret must be at least 16 bytes to derive the player key.
            if (installSecret == null || installSecret.Length < 16) {
                return DisconnectInfo.Local("secret", "Your profile has no install secret.");
            }

            var hello = new Hello();
            hello.BuildId = Config.BuildId;
            hello.BaseHash = Config.BaseHash;
            // The key depends on host and port as well, so each server sees a different key for
            // the same install.
            hello.PlayerKey = PlayerKey.Derive(installSecret, normalized, port);
            hello.Name = clean;
            prepared = new Target {
                Host = normalized,
                Port = port,
                Label = normalized + ":" + port,
                Hail = MessageCodec.EncodeHello(ref hello),
            };
            return null;
        }

        void BeginAttempt() {
            CloseConnection("bye");
            // The attempt stamp lets this method notice a nested BeginAttempt or Dispose started
            // from a StateChanged handler and stop, so two attempts never race for resolving.
            int stamp = ++attempts;
            SetState(ClientState.Resolving);
            // A state-change handler may have started a newer attempt or
            // ended the session; the newer attempt owns resolving.
            if (stamp != attempts || disposed || target == null) { return; }
            if (IPAddress.TryParse(target.Host, out var literal)) {
                ConnectTo(literal);
                return;
            }
            try {
                resolveStartedAt = clock();
                resolving = Config.Resolve(target.Host);
            } catch (Exception) {
                resolving = null;
            }
            if (resolving == null) { Lost("unreachable: no address for " + target.Host); }
        }

        void CheckResolved() {
            if (resolving == null) { return; }
            if (!resolving.IsCompleted) {
                if (clock() - resolveStartedAt > Config.ResolveTimeoutSeconds) {
                    ResolveTimedOut();
                }
                return;
            }
            var task = resolving;
            resolving = null;
            IPAddress address = null;
            if (task.Status == TaskStatus.RanToCompletion && task.Result != null) {
                foreach (var candidate in task.Result) {
                    // Only an IPv4 answer is used; a host that resolves to IPv6 addresses alone is
                    // reported unreachable.
                    if (candidate.AddressFamily == AddressFamily.InterNetwork) {
                        address = candidate;
                        break;
                    }
                }
            }
            if (address == null) {
                // Keep the fault observed so it never goes unhandled.
                var fault = task.Exception;
                Lost("unreachable: no IPv4 address for " + target.Host);
                return;
            }
            ConnectTo(address);
        }

        /// <summary>
        /// resolving is nulled by Lost right after this, so the continuation is the only observer
        /// left of the timed-out lookup.
        /// </summary>
        void ResolveTimedOut() {
            // A late fault must stay observed (and never unhandled) without
            // mixing an old answer into the retry that this timeout started.
            resolving.ContinueWith(t => { var fault = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            Lost("unreachable: no answer looking up " + target.Host);
        }

        void ConnectTo(IPAddress address) {
            try {
                EnsurePeer();
                connection = peer.Connect(new IPEndPoint(address, target.Port), target.Hail);
            } catch (Exception error) when (error is SocketException
                || error is ArgumentException || error is ObjectDisposedException) {
                Lost("unreachable: " + error.Message);
                return;
            }
            SetState(ClientState.Connecting);
        }

        void EnsurePeer() {
            if (peer != null) { return; }
            var net = new NetConfig();
            // The protocol version is fixed here and applied before TuneNet, which may still
            // override it.
            net.ProtocolVersion = 25;
            net.Clock = clock;
            Config.TuneNet?.Invoke(net);
            // The test-simulation latency, read at peer creation.
            if (testLatency > 0) { net.SimulatedLatency = testLatency; }
            peer = new NetPeer(net);
        }

        // The test-only latency simulation, clamped to 0..2 seconds: inert
        // until set above zero; takes effect immediately when the peer
        // already exists.
        public double TestLatencySeconds {
            get { return testLatency; }
            set {
                // Out-of-range values are clamped, not refused: -1 gives 0 and 5 gives 2.
                testLatency = Math.Max(0, Math.Min(2, value));
                if (peer != null) { peer.Config.SimulatedLatency = testLatency; }
            }
        }

        void CheckWelcomeTimeout() {
            if (clock() - welcomingSince <= Config.WelcomeTimeoutSeconds) { return; }
            string reason = Reasons.Make("no welcome", "the server did not answer");
            CloseConnection(reason);
            Lost(reason);
        }

        void HandleEvent(in NetEvent e) {
            // Punch announcements are datagrams with no connection attached.
            if (e.Type == NetEventType.Punched) {
                Punched?.Invoke(e.EndPoint, e.Tag);
                return;
            }
            // Events from an earlier connection that is still draining in the peer are ignored, so
            // they can't end or welcome the current one.
            if (e.Connection == null || e.Connection != connection) { return; }

            switch (e.Type) {
                case NetEventType.Connected:
                    welcomingSince = clock();
                    SetState(ClientState.Welcoming);
                    break;
                case NetEventType.Received: HandleMessage(e.Data, e.Delivery); break;
                case NetEventType.Disconnected:
                    // The connection is already gone, so it is cleared before Lost;
                    // CloseConnection is not called and no disconnect is sent back.
                    connection = null;
                    Lost(e.Reason);
                    break;
            }
        }

        void HandleMessage(byte[] data, Delivery delivery) {
            // Only Delivery.Input traffic is unreliable here; a decode failure on any other
            // channel ends the session at once.
            bool unreliable = delivery == Delivery.Input;
            Envelope m = default;
            if (!MessageCodec.TryDecode(data, delivery, Side.ToClient, out m,
                                        out var error)) {
                // A mangled unreliable packet doesn't by itself mean the
                // connection is lost: it's counted; only a burst of them
                // ends the session.
                if (unreliable) { CountBadPacket(error); return; }
                ProtocolError(error);
                return;
            }

            bool online = State == ClientState.Online;
            // A welcome is accepted once per connection; a repeat is a protocol error that drops
            // the session.
            if (m.Type == MsgType.ServerWelcome && online) { ProtocolError("a second ServerWelcome"); return; }
            if (m.Type != MsgType.ServerWelcome && !online) {
                // Unreliable traffic may arrive ahead of the welcome and is
                // dropped; anything else is a peer bug.
                if (!unreliable) { ProtocolError(m.Type + " before ServerWelcome"); }
                return;
            }

            switch (m.Type) {
                case MsgType.ServerWelcome: OnWelcome(in m.ServerWelcome); break;
                case MsgType.ChatLines: ChatReceived?.Invoke(m.ChatLines.Channel, m.ChatLines.Lines); break;
                case MsgType.OnlineCount: SetOnlineCount(m.OnlineCount.Players); break;
                case MsgType.ServerNotice: NoticeReceived?.Invoke(m.ServerNotice); break;
                default: HandleLobbyMessage(in m); break;
            }
        }

        void OnWelcome(in ServerWelcome welcome) {
            Welcome = welcome;
            onlineSince = clock();
            LastDisconnect = null;
            SetState(ClientState.Online);
            // A StateChanged handler may have disconnected or reconnected; Welcomed is raised only
            // if the session is still Online.
            if (State != ClientState.Online) { return; }
            Welcomed?.Invoke(welcome);
        }

        void SetOnlineCount(int players) {
            if (players == OnlineCount) { return; }
            OnlineCount = players;
            OnlineCountChanged?.Invoke(players);
        }

        void ProtocolError(string error) {
            string reason = Reasons.Make("protocol", error);
            CloseConnection(reason);
            Lost(reason);
        }

        // Content-plane send: not a request, so it has no timeout or
        // abandonment bookkeeping of its own.
        internal bool SendContent(byte[] data) {
            return TrySend(data, Delivery.Request);
        }

        // Extends the deadlines of create, publish and settings-change
        // requests to at least `seconds` from now. Widens only; an
        // existing, later deadline is kept.
        internal void KeepRequestsWaiting(double seconds) {
            double until = clock() + seconds;
            foreach (var request in requests.Pending) {
                if (request.Kind == RequestKind.Create
                    || request.Kind == RequestKind.PublishGameType
                    || (request.Kind == RequestKind.RoomCommand
                        && request.Command == RoomCommandKind.ChangeSettings)) {
                    // Deadlines only move later: a request due in 30 s keeps it when asked to wait
                    // 10 s.
                    if (request.Deadline < until) { request.Deadline = until; }
                }
            }
        }

        /// <summary>
        /// False covers no data, no peer, a connection not yet Connected, and a send that throws;
        /// callers treat all alike.
        /// </summary>
        bool TrySend(byte[] data, Delivery delivery) {
            if (data == null || peer == null || connection == null
                || connection.State != ConnectionState.Connected) {
                return false;
            }
            try {
                peer.Send(connection, data, delivery);
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Every loss path ends here: pending connection and lookup are dropped before Fail so a
        /// late event or resolve result can't be taken for the new state.
        /// </summary>
        void Lost(string reason) {
            bool wasOnline = State == ClientState.Online;
            // A long stable connection resets the early-retry boost, whatever the
            // cause.
            if (wasOnline && clock() - onlineSince >= Config.StableSeconds) { FailedAttempts = 0; }
            connection = null;
            resolving = null;
            Fail(DisconnectInfo.FromReason(reason,
                target?.Label ?? "",
                Config.BuildId, wasOnline));
        }

        /// <summary>
        /// Order matters: room and request state is cleared first, then State is set, then the
        /// count, state change, room ending and finally Disconnected are raised, so handlers
        /// already see the offline state when they run.
        /// </summary>
        void Fail(DisconnectInfo info) {
            // The connection is already gone: ends, their announcements, and
            // waiting answers first, then the loss.
            var ending = TakeConnectionState();
            bool hadCount = OnlineCount != 0;
            OnlineCount = 0;
            LastDisconnect = info;

            var next = ClientState.Offline;
            if (info.Retry && Config.AutoReconnect && target != null && target.Retry) {
                // FailedAttempts counts up on each scheduled retry, so successive losses get
                // ReconnectPolicy's later delays; a connect call or a stable session resets it to
                // 0.
                info.RetryInSeconds = ReconnectPolicy.Delay(FailedAttempts++);
                retryAt = clock() + info.RetryInSeconds;
                next = ClientState.Reconnecting;
            }
            // State is assigned directly rather than through SetState so the change notice can be
            // raised after the online count drops to 0.
            bool changed = next != State;
            State = next;
            if (hadCount) { OnlineCountChanged?.Invoke(0); }
            if (changed) { StateChanged?.Invoke(next); }
            // Abandoned requests and the disconnect are announced together.
            RaiseEnded(ending);
            Disconnected?.Invoke(info);
        }

        // Sends if possible (the reason may otherwise never reach the server) and
        // discards all connection state.
        void CloseConnection(string reason) {
            // Dropping resolving here is what lets a later lookup result be ignored by
            // CheckResolved.
            resolving = null;
            if (connection != null) {
                peer?.Disconnect(connection, reason);
            }
            connection = null;
        }

        void SetState(ClientState state) {
            if (state == State) { return; }
            State = state;
            StateChanged?.Invoke(state);
        }

        sealed class Target {
            public string Host;
            public int Port;
            public string Label;
            public byte[] Hail;

            // Cleared by ConnectOnce, so the target ends its own life with
            // the first loss instead of backing off and retrying.
            public bool Retry = true;
        }
    }
}
