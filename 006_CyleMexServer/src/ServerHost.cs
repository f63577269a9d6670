using System;
using System.Collections.Generic;
using System.Net;
using CyleMex.Model;
using CyleMex.Net;

namespace CyleMex.Server;

/// <summary>
///     The whole server: sockets, sessions, the directory, chat, game types and hosted games.
///     Single threaded: <see cref="Step"/> runs at 60 Hz, sockets are polled between ticks, and
///     nothing else touches the model.
///
///     Lifecycle: <see cref="Start"/> opens the port, then <see cref="Step"/> repeatedly. This layer
///     handles the handshake, routing of client messages and teardown.
/// </summary>
public sealed partial class ServerHost : IDisposable
{
    /// <summary>
    /// Sessions is built at construction, so Approve and the properties that read it work before
    /// Start; every other service is null until Start creates it.
    /// </summary>
    private readonly SessionTable sessions = new();
    private readonly IServerClock clock;
    private readonly IServerLog log;
    private readonly IpLimits ipLimits;
    private readonly IServerServices services;
    private NetPeer? peer;
    private Outbox? outbox;
    private ChatService? chat;
    private DirectoryService? directory;
    /// <summary>The game-type cache and the requests about game types. Null on a server without
    ///     content or without a base-content source; their requests are then ignored.</summary>
    private ContentService? gameTypes;
    /// <summary>Hosted games, connect info and relays. Null on a server whose kind doesn't list,
    ///     or all of whose hosting capacity is switched off.</summary>
    private RendezvousService? rendezvous;
    /// <summary>The rendezvous connection of a server whose games run on players' own PCs (null otherwise).</summary>
    private RendezvousLink? rendezvousLink;
    /// <summary>The listen server's room once it has opened; <see cref="ListenRoom"/> hides it once closed.</summary>
    private Room? listenRoom;
    /// <summary>
    /// Set by each ended session and cleared by FlushState, so many joins or leaves in one tick
    /// send a single online-count broadcast.
    /// </summary>
    private bool onlineCountChanged;
    private double nextStatusAt;
    private double nextPruneAt;
    /// <summary>
    /// Every sixty seconds of server clock, FlushState prunes the per-address limits and the chat
    /// state.
    /// </summary>
    private const double PruneSeconds = 60;

    /// <summary>Drain: stop accepting, let matches finish, hard close at the end.</summary>
    private DrainPhase drain;
    private double drainDeadline;
    private double nextDrainNoticeAt;
    private double disconnectAllAt;
    /// <summary>
    /// Phases only move forward: None, WaitingForMatches, FinalNotice, then Done. Done is also
    /// reached straight from StopNow and from the end of a listen server.
    /// </summary>
    private enum DrainPhase { None, WaitingForMatches, FinalNotice, Done }

    /// <summary>
    ///     Called before each routed message is dispatched; exists so tests can wedge a message
    ///     mid-handling to prove a second one waits its turn. Null in production, where the
    ///     field costs the message path nothing but a compare.
    /// </summary>
    internal Action<Session, Envelope>? BeforeHandle;

    public ServerHost(ServerConfig config, IServerServices services)
    {
        Config = config ?? throw new ArgumentNullException(nameof(config));
        // Config is null-checked before Validate runs, and services before any of its members are
        // read, so a bad argument throws the argument exception first.
        if (services == null)
        {
            throw new ArgumentNullException(nameof(services));
        }

        // Validate runs before anything reads the config, so IpLimits and the rest never see an
        // invalid config.
        config.Validate();
        this.services = services;
        clock = services.Clock;
        // A missing log becomes the null log, so log calls in this class never need a null check.
        log = services.Log ?? NullServerLog.Instance;
        ipLimits = new IpLimits(config);
    }

    public ServerConfig Config { get; }
    public ServerStats Stats { get; } = new();

    /// <summary>Port actually bound (equal to Config.Port unless that was 0).</summary>
    public int Port => peer?.LocalPort ?? 0;
    public int Tick { get; private set; }
    /// <summary>Live sessions (the Wire's status window reads this).</summary>
    public IReadOnlyList<Session> Sessions => sessions.All;
    public ChatService? Chat => chat;
    public DirectoryService? Directory => directory;
    public ContentService? GameTypes => gameTypes;
    public NetStats? NetStats => peer?.Stats;
    public RendezvousService? Rendezvous => rendezvous;
    public RendezvousLink? RendezvousLink => rendezvousLink;
    /// <summary>The listen server's room, or null when there is none (the Wire publishes the match state from it).</summary>
    public Room? ListenRoom => listenRoom?.IsClosed == true ? null : listenRoom;
    internal NetPeer? Peer => peer;
    public bool Draining => drain != DrainPhase.None;
    public bool Drained => drain == DrainPhase.Done;

    internal int LivePlayerIds => sessions.LivePlayerIds;

    /// <summary>Live connections, including the rendezvous connection and host links.</summary>
    internal int LiveConnections => peer?.Connections.Count ?? 0;

    private bool IsListen => Config.Kind == ServerKind.Listen;

    /// <summary>The goodbye when the server stops: a listen server ends with its host.</summary>
    private string StopReason => IsListen ? HostQuitReason : Reasons.Make("shutdown", "the server stopped");

    /// <summary>Opens the server socket and starts listening. Ticking is a separate step so the same
    /// host can be driven by the background runner or by the integration tests.</summary>
    public void Start()
    {
        // Start runs once per host; a second call would replace the peer and leave the first
        // socket open.
        if (peer != null)
        {
            throw new System.InvalidOperationException("the server is already started");
        }

        var net = new NetConfig
        {
            AcceptConnections = true,
            AnswerDiscovery = Config.AnswerDiscovery,
            Port = Config.Port,
            BindAddress = Config.BindAddress,
            MaxConnections = Config.MaxConnections,
            ProtocolVersion = 25,
            Clock = () => clock.Now,
        };
        // The config's hook may rewrite any net setting, including the protocol version and the
        // clock, after the defaults above are set.
        Config.TuneNet?.Invoke(net);
        // Approve is attached before the first Poll, so every connection is screened before it
        // reaches Dispatch.
        peer = new NetPeer(net)
        {
            Approve = Approve,
        };
        if (Config.AnswerDiscovery)
        {
            // The advertisement is built fresh for each discovery request, so it always reflects
            // the listen room as it is at that moment.
            peer.DiscoveryAdvertisement = LanAdvertBytes;
        }

        outbox = new Outbox(peer);
        chat = new ChatService(Config, sessions, ipLimits, outbox, clock, log, Stats);
        // The services read Draining through the delegate, so a later BeginDrain reaches them with
        // no re-wiring.
        var roomServices = new RoomServices(Config, services, outbox, sessions.PlayerIds, Stats, () => Draining);
        // Both a content source and a base source are needed for game types; without them
        // gameTypes stays null and Route counts those messages as ignored.
        if (services.Content != null && services.BaseSource != null)
        {
            gameTypes = new ContentService(roomServices, services.GameTypes, services.Validation, services.BaseSource);
            // The room services learn about the cache before it is published, so a room created
            // later can look up game types.
            roomServices.GameTypes = gameTypes;
            gameTypes.RenewPublished();
        }

        directory = new DirectoryService(roomServices, ipLimits);
        // Only qualified servers with hosting capacity take hosted listings.
        if (Config.Kind == ServerKind.Qualified && Config.MaxHostedRooms > 0)
        {
            rendezvous = new RendezvousService(Config, peer, directory, clock, log, Stats, () => Draining);
            // Setting the relay here means hosted-game traffic from the peer reaches the
            // rendezvous service rather than the sessions.
            peer.Relay = rendezvous;
            directory.Hosted = rendezvous;
        }

        // Games running on players' own PCs.
        if (Config.Rendezvous != null)
        {
            rendezvousLink = new RendezvousLink(Config.Rendezvous, peer, clock, log);
            rendezvousLink.Start();
        }
        // The first status line and the first prune come one full period after Start, not on the
        // first tick.
        nextStatusAt = clock.Now + Config.StatusLineSeconds;
        nextPruneAt = clock.Now + PruneSeconds;
        log.Info($"listening on {Config.BindAddress}:{Port} ({Config.Kind}, wire version 25, max {Config.MaxConnections} connections, "
            + $"base hash {(Config.BaseHash.IsZero ? "none yet" : Config.BaseHash.Short)}, version '{Config.ServerVersion}')");
        log.Info(services.Content == null
            ? "rooms: off (no content)"
            : $"rooms: up to {Config.MaxRooms}, Standard content {services.Content.BaseHash.Short}, matches {(services.Runners == null ? "off (no runner)" : "on")}");
        if (rendezvous != null)
        {
            log.Info($"hosted games: up to {Config.MaxHostedRooms} ({Config.HostedRoomsPerIp} per address), relays up to {Config.RelayBytesPerSecond / 1024} KB/s each way, "
                + $"{Config.RelayRoomBytesPerSecond / 1024} KB/s per game, {Config.RelayServerBytesPerSecond / 1024} KB/s in all");
        }
    }

    /// <summary>One 60 Hz tick: drain sockets, run the directory and its rooms, flush state.</summary>
    public void Step()
    {
        if (peer == null)
        {
            throw new System.InvalidOperationException("Start the server first");
        }

        // The tick count goes up before the poll, so messages handled in this step see the number
        // of the tick they belong to.
        Tick++;
        peer.Update();
        var netEvent = default(NetEvent);
        // Every queued event is handled before the rooms tick, so input that arrived before this
        // step counts in this tick.
        while (peer.Poll(out netEvent))
        {
            Dispatch(netEvent);
        }

        // The unchecked cast wraps a negative tick count into a large unsigned value instead of
        // throwing.
        directory!.Tick(unchecked((uint)Tick));
        rendezvous?.Tick(clock.Now);
        rendezvousLink?.Tick(clock.Now, ListenRoom);
        gameTypes?.Pump();
        // State is flushed after the rooms tick, so what goes out reflects this tick; peer.Flush
        // comes last so the messages queued by FlushState are sent in this step.
        FlushState();
        peer.Flush();
    }

    /// <summary>Begins shutdown: stop listening, send the players a warning with a countdown,
    /// let matches play for up to <paramref name="seconds"/>, then close everything cleanly.</summary>
    public void BeginDrain(int seconds)
    {
        // A second call leaves the deadline as it was, so pressing stop again doesn't reset the
        // countdown.
        if (drain != DrainPhase.None)
        {
            return;
        }

        drain = DrainPhase.WaitingForMatches;
        directory!.BeginDrain();
        // Negative seconds count as zero: the first UpdateDrain then goes straight to the final
        // notice.
        drainDeadline = clock.Now + System.Math.Max(0, seconds);
        // Setting the next notice to now makes the first warning go out on the next tick.
        nextDrainNoticeAt = clock.Now;
        log.Info($"draining: {sessions.Count} sessions, up to {seconds} s for matches");
    }

    /// <summary>Hard stop, no goodbye messages (used by tests and by the runner on an emergency path).</summary>
    public void StopNow()
    {
        if (peer == null)
        {
            return;
        }

        // Rooms close before the sessions go, so each room ends while its players are still
        // connected.
        CloseRooms();
        DisconnectEveryone(StopReason);
        rendezvousLink?.Stop();
        // Setting Done makes Drained true, so the loop exits on its next pass.
        drain = DrainPhase.Done;
        peer.Flush();
    }

    public void Dispose()
    {
        // Dispose does nothing before Start or after a previous Dispose, because peer is null
        // then.
        if (peer == null)
        {
            return;
        }

        CloseRooms();
        DisconnectEveryone(StopReason);
        rendezvousLink?.Stop();
        // Clearing peer makes a second Dispose do nothing, and makes Step throw as it does before
        // Start.
        peer.Dispose();
        peer = null;
    }

    // ======================================================================
    //  Sockets
    // ======================================================================

    /// <summary>
    ///     Validates a connecting client's hail before any internal state is created. A
    ///     null result is the accept; anything else is the reason the server declines, and the player
    ///     sees it verbatim. The status report counts the refusals.
    /// </summary>
    private Approval Approve(IPEndPoint from, byte[] hail)
    {
        // The checks run before any session exists, so a refused hail leaves no state behind apart
        // from the counter.
        var refusal = CheckHello(from, hail);
        if (refusal == null)
        {
            return Approval.Accept(null);
        }

        Stats.Denied++;
        // The refusal comes partly from client input (hello and name errors), so it is cleaned and
        // capped at 400 characters before it is logged.
        log.Info($"denied {from.Address}: {LogText.Clean(refusal, 400)}");
        return Approval.Deny(refusal);
    }

    private string? CheckHello(IPEndPoint from, byte[] hail)
    {
        // Draining refuses everyone, even a banned or malformed hail, so during shutdown the only
        // reason anyone sees is the shutdown.
        if (Draining)
        {
            // A dedicated server is closing for an update. A listen server ends with its host, which is a different reason.
            return Reasons.Make("shutdown", IsListen ? "the host is closing the game" : "the server is shutting down");
        }

        if (Config.BannedAddresses.Contains(from.Address))
        {
            return Reasons.Make("banned", "you can't join this server");
        }

        var hello = default(Hello);
        string? hailError = null;
        // Nothing is read from the hail until it decodes.
        if (!MessageCodec.TryDecodeHello(hail, out hello, out hailError))
        {
            return Reasons.Make("hello", hailError);
        }

        // A client with a different base-content hash is refused; the reason carries the server
        // version so the player can tell which build to use.
        if (hello.BaseHash != Config.BaseHash)
        {
            return Reasons.Make("content", "server " + Config.ServerVersion);
        }

        // The reserved and bad-word checks run on the normalised name, so variants that normalise
        // to the same name are caught too.
        if (!PlayerNames.TryNormalize(hello.Name, out var checkedName, out var nameError))
        {
            return Reasons.Make("name", nameError);
        }

        if (Identity.LooksReserved(checkedName))
        {
            return Reasons.Make("name", "That name is reserved.");
        }

        if (Config.BadWords.Contains(checkedName))
        {
            return Reasons.Make("name", "That name isn't allowed.");
        }

        // Host connections skip the listen-room and duplicate-key checks below; whether they are
        // let in is up to the rendezvous.
        if (hello.Role == HelloRole.Host)
        {
            // A game on a player's own PC calls this way in; the rendezvous decides on it.
            return rendezvous == null
                ? Reasons.Make("busy", IsListen ? "this game runs on a player's PC" : "this server doesn't list games on players' PCs")
                : rendezvous.CheckHello(from, hello);
        }

        // A listen server runs only the hosting player, and only while their game is up.
        if (IsListen && ListenRoom == null && !IsListenHost(from, hello.PlayerKey))
        {
            // Null listenRoom means the room hasn't opened yet; a non-null one here has closed.
            return Reasons.Make("busy", listenRoom == null ? "the host's game is still starting" : "the host closed the game");
        }

        // One player, one address: a returning player from the same address is let in.
        var existing = sessions.FindByKey(hello.PlayerKey);
        // The same key from the same address passes, so a reconnect isn't blocked by a session
        // that hasn't timed out yet.
        if (existing != null && !existing.Address.Equals(from.Address))
        {
            return DuplicateDeny;
        }

        return null;
    }

    /// <summary>
    ///     The hosting player of a listen server: a connection from this machine saying the listen
    ///     room's host key.
    /// </summary>
    private bool IsListenHost(IPEndPoint from, PlayerKey key)
    {
        // The host must be loopback, a host key must be set, and the key must match; a zero host
        // key never matches.
        return IsListen && IPAddress.IsLoopback(from.Address)
            && Config.ListenRoom is { HostKey: { IsZero: false } hostKey } && key == hostKey;
    }

    private void Dispatch(in NetEvent e)
    {
        try
        {
            // Approval timeouts and every event on the rendezvous link's own connection go to the
            // link and never reach the session code.
            if (rendezvousLink != null && (e.Type == NetEventType.ApprovalTimeout || rendezvousLink.Owns(e.Connection!)))
            {
                rendezvousLink.Handle(e);
                return;
            }

            switch (e.Type)
            {
                case NetEventType.ClientConnected:
                    Connected(e.Connection!, e.Data!);
                    break;
                case NetEventType.MessageReceived:
                    HandleMessage(e.Connection!, e.Data!, e.Delivery);
                    break;
                case NetEventType.Disconnected:
                    ConnectionLost(e.Connection!, e.Reason!);
                    break;
            }
        }
        catch (System.Exception ex)
        {
            // One failing handler ends only the connection it came from; the loop keeps running
            // for everyone else.
            Stats.HandlerErrors++;
            log.Error($"handler error on {e.Type} from {e.EndPoint}: {LogText.Clean(ex.ToString(), 2000)}");
            var session = sessions.Find(e.Connection);
            if (session != null)
            {
                EndSession(session, "internal error");
            }
            else if (e.Connection != null)
            {
                // A connection with no session, such as a hosted-game link, is dropped directly.
                peer!.Disconnect(e.Connection, "internal error");
            }
        }
    }

    private void Connected(NetConnection connection, byte[] hail)
    {
        // A hosted game's connection belongs to the rendezvous, not to the sessions.
        var mark = default(Hello);
        string? markError = null;
        // The hail is decoded a second time here; only Approve checked it before. Any hail that
        // isn't a host hail opens a normal session.
        if (rendezvous != null && MessageCodec.TryDecodeHello(hail, out mark, out markError) && mark.Role == HelloRole.Host)
        {
            // A host link that dropped between approval and this event is not opened.
            if (connection.State == ConnectionState.Connected)
            {
                rendezvous.Open(connection, mark);
            }
            return;
        }

        OpenSession(connection, hail);
    }

    /// <summary>What the server sends once a connection is welcomed.</summary>
    private ServerWelcome BuildWelcome(Session session) => new()
    {
        PlayerId = session.PlayerId,
        Name = session.Name,
        ServerKind = Config.Kind,
        ServerName = Config.ServerName,
        Motd = Config.Motd,
        ServerVersion = Config.ServerVersion,
        ServerUnixTime = clock.UnixTime,
        ListenRoomId = ListenRoom?.Id ?? 0,
        GameTypePolicy = Config.GameTypePolicy,
        MaxRoomPlayers = Config.MaxRoomPlayers,
    };

    /// <summary>Opens the listen server's one room for its host.</summary>
    private void OpenListenRoom(Session host)
    {
        var setup = Config.ListenRoom!;
        var settings = setup.Settings;
        // The settings are passed by ref, so the directory can change them before the room opens.
        listenRoom = directory!.OpenListenRoom(host, ref settings, setup.Password, out var failure);
        if (listenRoom != null)
        {
            return;
        }

        // The listen server has nothing to run without its room; end it rather than run it half-formed.
        log.Error("the listen room could not open: " + LogText.Clean(failure, 400));
        // A listen server whose room fails to open ends at once rather than keep running with no
        // room.
        EndListenServer();
    }

    /// <summary>The LAN discovery answer: the listen server's room, or nothing while there is none.</summary>
    private byte[] LanAdvertBytes()
    {
        var room = ListenRoom;
        if (room == null)
        {
            // An empty answer while there is no listen room; what the peer does with it is up to
            // the peer.
            return Array.Empty<byte>();
        }

        var advert = new LanAdvert
        {
            WireVersion = 25,
            ServerName = Config.ServerName,
            Port = (ushort)Port,
            Room = room.Summary(),
        };
        return MessageCodec.EncodeLanAdvert(ref advert);
    }

    private void EndListenServer()
    {
        // EndListenServer can be reached from OpenListenRoom and from FlushState in the same
        // session of play; the Done check makes it act only once.
        if (drain == DrainPhase.Done)
        {
            return;
        }

        // Queued messages are flushed before the disconnects, so they go out before the goodbyes.
        peer!.Flush();
        DisconnectEveryone(HostQuitReason);
        rendezvousLink?.Stop();
        drain = DrainPhase.Done;
        log.Info("the listen room closed: the server stops");
    }

    private void HandleMessage(NetConnection connection, byte[] data, Delivery delivery)
    {
        var session = sessions.Find(connection);
        if (session == null)
        {
            // Connections without a session belong to the rendezvous.
            rendezvous?.HandleMessage(connection, data, delivery);
            // With no rendezvous, messages from a connection without a session are dropped.
            return;
        }

        // Resource limit: per-player burst budgets, broken by sustained sending.
        // An upload's chunks are held to the credit its transfer grants (ContentNeeder), not to these budgets.
        var verdict = data.Length > 0 && data[0] == (byte)MsgType.ContentChunk ? Admission.Ok : session.Limits.Admit(clock.Now, delivery);
        if (verdict == Admission.Flood)
        {
            Stats.Floods++;
            EndSession(session, Reasons.Make("flood", "too many messages"));
            return;
        }

        // An unreliable message over the rate is dropped before decoding. A reliable one is still
        // decoded, so a request can be told it was rate limited.
        if (verdict == Admission.Drop && delivery == Delivery.Unreliable)
        {
            Stats.MessagesDropped++;
            return;
        }

        var message = default(Envelope);
        string? decodeError = null;
        if (!MessageCodec.TryDecode(data, delivery, Side.Server, out message, out decodeError))
        {
            // Protocol violation: logged, metered, connection dropped. No defined reply.
            Stats.ProtocolErrors++;
            // A message that fails to decode ends the session even if the client was also over its
            // rate.
            EndSession(session, Reasons.Make("protocol", decodeError));
            return;
        }

        if (verdict == Admission.Drop)
        {
            // Over the rate: a request is told so, anything else is dropped.
            RefuseOverRate(session, message);
            return;
        }

        // Only messages that pass the rate check and decode count as activity; dropped or refused
        // ones do not.
        session.LastActivity = clock.Now;
        BeforeHandle?.Invoke(session, message);
        Route(session, message);
    }

    /// <summary>
    ///     Answers a request that arrived while the message budget was spent, with <c>rate_limited</c>;
    ///     the other messages dropped for a spent budget say nothing.
    /// </summary>
    private void RefuseOverRate(Session session, in Envelope message)
    {
        Stats.MessagesDropped++;
        var seq = RequestSeq(message);
        if (seq != null)
        {
            // The reply carries the request's sequence number so the client can match it to the
            // request.
            outbox!.Send(session, new CommandResult { Seq = seq.Value, Code = ErrorCode.RateLimited, Detail = "" });
        }
    }

    /// <summary>The sequence number a client request carries, so its own answer finds it; null for any other message.</summary>
    private static ushort? RequestSeq(in Envelope m) => m.Type switch
    {
        MsgType.CreateGame => m.CreateGame.Seq,
        MsgType.JoinGame => m.JoinGame.Seq,
        MsgType.QuickMatch => m.QuickMatch.Seq,
        MsgType.GetGameTypeInfo => m.GetGameTypeInfo.Seq,
        MsgType.ReportGameType => m.ReportGameType.Seq,
        MsgType.RoomCommand => m.RoomCommand.Seq,
        MsgType.PublishGameType => m.PublishGameType.Seq,
        MsgType.DownloadGameType => m.DownloadGameType.Seq,
        _ => null,
    };

    /// <summary>
    ///     Routes a decoded client message to its owner. A message this server has no handler for
    ///     ends the session.
    /// </summary>
    private void Route(Session session, in Envelope message)
    {
        switch (message.Type)
        {
            case MsgType.ChatSend:
                chat!.Say(session, message.ChatSend);
                break;
            case MsgType.ListGames:
                directory!.ListGames(session, message.ListGames);
                break;
            case MsgType.ListGameTypes:
                directory!.ListGameTypes(session, message.ListGameTypes);
                break;
            case MsgType.CreateGame:
                directory!.CreateGame(session, message.CreateGame);
                break;
            case MsgType.JoinGame:
                directory!.JoinGame(session, message.JoinGame);
                break;
            case MsgType.QuickMatch:
                directory!.QuickMatch(session, message.QuickMatch);
                break;
            case MsgType.LeaveGame:
                // A player who returns to the browser says they have left the game.
                directory!.LeaveGame(session);
                break;
            case MsgType.GetGameTypeInfo:
                directory!.GetGameTypeInfo(session, message.GetGameTypeInfo);
                break;
            case MsgType.ReportGameType:
                directory!.ReportGameType(session, message.ReportGameType);
                break;
            case MsgType.PublishGameType:
                directory!.PublishGameType(session, message.PublishGameType);
                break;
            case MsgType.DownloadGameType:
                directory!.DownloadGameType(session, message.DownloadGameType);
                break;
            case MsgType.RoomCommand:
                directory!.RoomCommand(session, message.RoomCommand);
                break;
            case MsgType.PredictionFault:
                directory!.PredictionFault(session, message.PredictionFault);
                break;
            case MsgType.ModeCommand:
                directory!.ModeCommand(session, message.ModeCommand);
                break;
            case MsgType.MatchInput:
                // Bad match input is treated like a decode failure: counted, and the session ends.
                if (!directory!.Input(session, message.Match, out var inputError))
                {
                    Stats.ProtocolErrors++;
                    EndSession(session, Reasons.Make("protocol", inputError));
                    break;
                }

                break;

            case MsgType.TypeListRequest:
            case MsgType.MissingTypes:
            case MsgType.TypeFetch:
            case MsgType.TypeFetchedSolo:
            case MsgType.NoMatchingType:
                // A server without content ignores these.
                if (gameTypes == null)
                {
                    Stats.ContentIgnored++;
                    break;
                }

                if (!gameTypes.Handle(session, message, out var contentError))
                {
                    Stats.ProtocolErrors++;
                    EndSession(session, Reasons.Make("protocol", contentError));
                    break;
                }

                break;

            // Every message type the server can decode but has no case for ends the session as a
            // protocol error.
            default:
                EndSession(session, Reasons.Make("protocol", message.Type + " is not handled"));
                break;
        }
    }

    private void ConnectionLost(NetConnection connection, string reason)
    {
        var session = sessions.Find(connection);
        if (session != null)
        {
            EndSession(session, reason);
            return;
        }

        // A connection lost without a session is passed to the rendezvous, which may not know it
        // either.
        rendezvous?.Closed(connection, reason);
    }

    /// <summary>
    ///     Ends a session once: takes it out of its room, disconnects it, and tells the others unless
    ///     <paramref name="announce"/> is false.
    /// </summary>
    private void EndSession(Session session, string reason, bool announce = true)
    {
        // EndSession is idempotent: disconnecting a session raises a Disconnected event, and
        // ConnectionLost then calls this again.
        if (session.Ended)
        {
            return;
        }

        // The session is marked Ended first, so any call back into EndSession while it leaves its
        // room returns at once.
        session.State = SessionState.Ended;
        LeaveRoom(session);
        gameTypes?.SessionLeft(session);
        // A session whose connection has already dropped is not disconnected a second time.
        if (session.Connection.State != ConnectionState.Disconnected)
        {
            peer!.Disconnect(session.Connection, reason);
        }

        // The session is removed after it leaves its room, so the room still finds it while it
        // leaves.
        sessions.Remove(session);
        Stats.Sessions = sessions.Count;
        if (announce)
        {
            chat!.PlayerLeft(session);
        }

        onlineCountChanged = true;
        log.Info($"session {session} ended: {LogText.Clean(reason, 200)}");
    }

    /// <summary>
    ///     Takes the player out of their room. A room that fails on the way is marked failed and
    ///     the error recorded, and the connection leaves like any other.
    /// </summary>
    private void LeaveRoom(Session session)
    {
        // A failure in the room must not keep the session alive: the error is recorded and the
        // session is still removed.
        try
        {
            directory!.SessionEnded(session);
        }
        catch (Exception ex)
        {
            Stats.HandlerErrors++;
            log.Error($"the room of {session} failed while it left: {LogText.Clean(ex.ToString(), 2000)}");
            session.Room?.Fail(ex);
        }
    }

    /// <summary>Closes every room and hosted game; a listen server's games close because the host quit.</summary>
    private void CloseRooms()
    {
        if (IsListen)
        {
            directory!.ShutDownAll(GameLeftReason.HostQuit, "The host closed the game.");
        }
        else
        {
            directory!.ShutDownAll();
        }
        rendezvous?.CloseAll();
        // The room-closing messages are flushed now, so they reach players before the disconnects
        // that follow.
        peer!.Flush();
    }

    /// <summary>Ends every session with the given reason, without announcing it in chat.</summary>
    private void DisconnectEveryone(string reason)
    {
        // The list is copied because EndSession removes each session from the table while the loop
        // runs.
        foreach (var session in new List<Session>(sessions.All))
        {
            // Announcing is skipped because everyone is leaving; there is nobody left to tell.
            EndSession(session, reason, announce: false);
        }
    }

    // ======================================================================
    //  The once-per-tick pass
    // ======================================================================

    /// <summary>Queue-and-aggregate flush points: one online-count message per tick at most.</summary>
    private void FlushState()
    {
        chat!.Flush();
        directory!.Flush();
        // The listen room closed: the listen server stops with it.
        if (listenRoom?.IsClosed == true && drain != DrainPhase.Done)
        {
            EndListenServer();
        }

        if (onlineCountChanged)
        {
            onlineCountChanged = false;
            // More than 65535 players shows as 65535, so the count never wraps in the ushort.
            outbox!.Broadcast(sessions.All, new OnlineCount { Players = (ushort)System.Math.Min(65535, sessions.Count) });
        }

        // The drain runs after the online count is sent, so players hear about leavers before any
        // shutdown notice.
        UpdateDrain();

        var now = clock.Now;
        if (now >= nextPruneAt)
        {
            nextPruneAt = now + PruneSeconds;
            ipLimits.Prune(now);
            chat!.Prune();
        }

        if (now >= nextStatusAt)
        {
            nextStatusAt = now + Config.StatusLineSeconds;
            LogStatus();
        }
    }

    private void UpdateDrain()
    {
        var now = clock.Now;
        switch (drain)
        {
            case DrainPhase.WaitingForMatches:
                // With nobody connected there is no reason to wait, so the drain finishes at once.
                if (sessions.Count == 0)
                {
                    FinishDrain();
                }
                else if (AnyMatchRunning() && now < drainDeadline)
                {
                    RepeatDrainNotice(now);
                }
                else
                {
                    SendFinalNotice(now);
                }
                break;

            case DrainPhase.FinalNotice:
                // Either nobody is left or the final countdown has run out.
                if (sessions.Count == 0 || now >= disconnectAllAt)
                {
                    FinishDrain();
                }
                else if (now >= disconnectAllAt - RoomsCloseLead)
                {
                    // The rooms close while their players still have time to read why.
                    directory!.ShutDownAll();
                }
                break;
        }
    }

    /// <summary>Matches still playing once the warning went out.</summary>
    private bool AnyMatchRunning() => directory!.AnyMatchRunning;

    /// <summary>How long before the final disconnects the rooms close, so "the rooms are closing"
    /// reaches its players with the kick a moment behind it.</summary>
    private double RoomsCloseLead => System.Math.Min(1, Config.DrainFinalSeconds / 2);

    private void RepeatDrainNotice(double now)
    {
        if (now < nextDrainNoticeAt)
        {
            return;
        }

        nextDrainNoticeAt = now + Config.DrainNoticeSeconds;
        // The countdown covers the wait plus the final notice. A deadline 12.3 s away with
        // DrainFinalSeconds 5 gives ceil(17.3) = 18.
        Notice((int)System.Math.Ceiling(drainDeadline - now + Config.DrainFinalSeconds));
    }

    private void SendFinalNotice(double now)
    {
        drain = DrainPhase.FinalNotice;
        // After the final notice the disconnect time is fixed; later matches don't extend it.
        disconnectAllAt = now + Config.DrainFinalSeconds;
        Notice((int)System.Math.Ceiling(Config.DrainFinalSeconds));
    }

    private void Notice(int seconds)
    {
        var notice = new ServerNotice
        {
            Kind = NoticeKind.RestartSoon,
            Seconds = (ushort)System.Math.Max(0, System.Math.Min(ushort.MaxValue, seconds)),
            Text = "The server is restarting for an update.",
        };
        outbox!.Broadcast(sessions.All, notice);
        log.Info($"shutdown notice: {notice.Seconds} s");
    }

    private void FinishDrain()
    {
        // The same order as StopNow: rooms close and flush, then the sessions go without a chat
        // announcement.
        CloseRooms();
        DisconnectEveryone(Reasons.Make("shutdown", "update"));
        drain = DrainPhase.Done;
        log.Info("drained");
    }

    private void LogStatus()
    {
        // Taking the percentiles also resets the tick samples, so each status line covers only the
        // ticks since the last one.
        var (median, p99) = Stats.TakeTickPercentiles();
        var net = peer!.Stats;
        log.Info($"status: {sessions.Count} sessions (peak {Stats.PeakSessions}), {Stats.Rooms} rooms (peak {Stats.PeakRooms}), "
            + $"{Stats.MatchesStarted} matches, {Stats.EngineErrors} engine errors, {Stats.ChatLines} chat lines, "
            + $"{net.BytesReceived / 1024} KB in / {net.BytesSent / 1024} KB out, {Stats.ProtocolErrors} protocol errors, "
            + $"{Stats.HandlerErrors} handler errors, {Stats.Denied} denied, tick p50 {median:0.00} ms p99 {p99:0.00} ms");
    }


    /// <summary>The goodbye when a listen server's host closes the game.</summary>
    private static readonly string HostQuitReason = Reasons.Make("host_quit", "the host closed the game");

    /// <summary>The refusal for a player key already online from another address.</summary>
    private static readonly string DuplicateDeny = Reasons.Make("duplicate", "this player is already online from another address");
}
