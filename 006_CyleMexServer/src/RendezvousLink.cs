using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using CyleMex.Net;

namespace CyleMex.Server
{
    /// <summary>
    /// A dedicated game server's membership in the online server's directory.
    ///
    /// It keeps a connection to the online server and registers the game whenever the declared room changes. Every
    /// time a player picks this game, the intro arrives here: the joiner's address, so packets aimed at it punch open
    /// this PC's NAT towards it. When the intro also names a relay, the peer learns that relay's route.
    ///
    /// Losing the online server loses the listing, not the game: the game keeps running and re-registers as soon as
    /// the connection comes back.
    /// </summary>
    public sealed class RendezvousLink
    {
        /// <summary>How long a joiner's address is worth punching towards before the introduction is given up.</summary>
        public const double PunchSeconds = 5.0;
        /// <summary>How often the joiner's aimed packets are repeated during <see cref="PunchSeconds"/>.</summary>
        public const double PunchInterval = 0.2;
        /// <summary>
        /// How long a registered punch key stays alive. It must cover a join that only starts when the player notices
        /// the game is full, so it outlives <see cref="PunchSeconds"/> by a wide margin.
        /// </summary>
        public const double ExpectSeconds = 20.0;

        /// <summary>Reconnect waits this long, longer each time, capped.</summary>
        private static readonly double[] Backoff = { 2.0, 4.0, 8.0, 16.0, 30.0 };
        /// <summary>How often the declared room is compared with what is registered, so a new game shows up.</summary>
        private const double RegisterCheckSeconds = 1.0;

        private readonly RendezvousSetup setup;
        private readonly NetPeer peer;
        private readonly IServerClock clock;
        private readonly IServerLog log;

        /// <summary>The online server. Null between attempts and after a refusal.</summary>
        private NetConnection connection;
        private readonly List<Intro> intros = new List<Intro>();

        private byte[] lastRegister;
        private double nextRegisterCheck;
        private int failures;
        private double retryAt = double.PositiveInfinity;
        private bool connected;
        private bool stopped;

        /// <summary>
        /// volatile plus an immutable status lets other threads read Current without a lock;
        /// SetStatus swaps the whole object.
        /// </summary>
        private volatile RendezvousStatus status =
            new RendezvousStatus(RendezvousState.Connecting, "Connecting to the online server…", null, 0);

        public RendezvousLink(RendezvousSetup setup, NetPeer peer, IServerClock clock, IServerLog log)
        {
            this.setup = setup ?? throw new ArgumentNullException(nameof(setup));
            if (setup.Server == null || setup.Hail == null)
            {
                throw new ArgumentException("the rendezvous link needs the server and a hail");
            }
            this.peer = peer;
            this.clock = clock;
            this.log = log ?? NullServerLog.Instance;
        }

        /// <summary>The state, readable from any thread.</summary>
        public RendezvousStatus Current => status;

        /// <summary>Diagnostic: how many joins the online server has brought this game.</summary>
        public long Introductions { get; private set; }

        /// <summary>True when <paramref name="c"/> is the online server's connection — not a player's.</summary>
        public bool Owns(NetConnection c) => c != null && ReferenceEquals(c, connection);

        public void Start() => Connect();

        public void Stop()
        {
            if (stopped)
            {
                return;
            }
            stopped = true;
            if (connection != null)
            {
                // connection is cleared here anyway, so a later Disconnected event finds Owns
                // false and stopped blocks any retry.
                peer.Disconnect(connection, "bye");
            }
            connection = null;
            connected = false;
            SetStatus(RendezvousState.Offline, "Not listed on the online server.");
        }

        /// <summary>
        /// Reconnects when due, re-registers a changed room, and fires the punches.
        /// <paramref name="room"/> is null while the game has declared no room yet.
        /// </summary>
        public void Tick(double now, Room room)
        {
            if (stopped)
            {
                return;
            }

            // Down: keep trying, and give up only on a refusal.
            if (connection == null && now >= retryAt)
            {
                Connect();
            }

            if (connected && room != null && now >= nextRegisterCheck)
            {
                nextRegisterCheck = now + RegisterCheckSeconds;
                Register(room);
            }

            // Walks backwards so RemoveAt does not skip the intro that slides into the freed
            // index.
            for (int i = intros.Count - 1; i >= 0; i--)
            {
                Intro intro = intros[i];
                // Strictly after Until, so at the boundary instant one last punch can still go
                // out.
                if (now > intro.Until)
                {
                    intros.RemoveAt(i);
                    continue;
                }
                if (now >= intro.NextPunchAt)
                {
                    // With PunchSeconds 5 and PunchInterval 0.2, an intro sends about 26 punches,
                    // one per Tick at most, so a slow tick rate sends fewer.
                    intro.NextPunchAt = now + PunchInterval;
                    peer.SendPunch(intro.Joiner, intro.Id);
                }
            }
        }

        /// <summary>Drives the online server's connection; everything else is the engine's.</summary>
        public void Handle(in NetEvent e)
        {
            switch (e.Type)
            {
                case NetEventType.Connected:
                    connected = true;
                    // Cleared so the first check after any connect sends the room, even if it
                    // equals what the old connection had.
                    lastRegister = null;
                    // Due immediately, so the room goes out on the next Tick instead of waiting
                    // RegisterCheckSeconds.
                    nextRegisterCheck = clock.Now;
                    log.Info($"rendezvous: connected to {setup.Server}");
                    return;

                case NetEventType.Received:
                    HandleMessage(e.Data, e.Delivery);
                    return;

                case NetEventType.Disconnected:
                    Lost(e.Reason);
                    return;

                case NetEventType.Punch:
                    // The punch has arrived, so its introduction needs no more punching.
                    for (int i = intros.Count - 1; i >= 0; i--)
                    {
                        if (intros[i].Id == e.Tag)
                        {
                            intros.RemoveAt(i);
                        }
                    }
                    return;
            }
        }

        // ---------------------------------------------------------------- the link

        private void Connect()
        {
            if (stopped)
            {
                return;
            }
            // Cleared first so Tick does not start a second attempt while this one is pending;
            // Lost sets it again on failure.
            retryAt = double.PositiveInfinity;
            connected = false;

            try
            {
                connection = peer.Connect(setup.Server, setup.Hail);
            }
            catch (Exception e) when (e is ArgumentException || e is SocketException)
            {
                connection = null;
                Lost("unreachable: " + e.Message);
                return;
            }

            // A link that was Listed keeps saying so while it reconnects, so a short drop does not
            // flash the status.
            if (status.State != RendezvousState.Listed)
            {
                SetStatus(RendezvousState.Connecting, "Connecting to the online server…");
            }
        }

        private void Lost(string reason)
        {
            connection = null;
            connected = false;
            // A refusal ends the retries: with no retryAt set, Tick never calls Connect again.
            if (stopped || status.State == RendezvousState.Refused)
            {
                return;
            }
            // Index clamps at the last entry, so waits run 2, 4, 8, 16 s, then stay at 30 s;
            // failures keeps counting but only the first five steps differ.
            double wait = Backoff[Math.Min(failures, Backoff.Length - 1)];
            // Reset only by a successful registration reply, so a connect that drops before
            // listing still lengthens the next wait.
            failures++;
            retryAt = clock.Now + wait;
            SetStatus(RendezvousState.Offline, $"Not listed on the online server right now (retrying): {Reasons.DetailOf(reason)}");
            log.Info($"rendezvous: lost ({LogText.Clean(reason, 200)}), retrying in {wait} s");
        }

        private void HandleMessage(byte[] data, Delivery delivery)
        {
            if (!MessageCodec.TryDecode(data, delivery, Side.Client, out Envelope envelope, out string error))
            {
                log.Warn("rendezvous: bad message: " + LogText.Clean(error, 400));
                return;
            }

            switch (envelope.Type)
            {
                case MsgType.HostRegistered:
                    OnRegistered(envelope.HostRegistered);
                    break;

                case MsgType.JoinerIntro:
                    OnJoiner(envelope.JoinerIntro);
                    break;
            }
        }

        private void OnRegistered(in HostRegistered reply)
        {
            if (reply.Code != ErrorCode.None)
            {
                SetStatus(RendezvousState.Refused, "The online server won't list this game: " +
                    (string.IsNullOrEmpty(reply.Detail) ? reply.Code.ToString() : reply.Detail));
                log.Info($"rendezvous: refused ({reply.Code} {LogText.Clean(reply.Detail, 400)})");
                return;
            }

            failures = 0;
            IPEndPoint publicEndPoint = reply.Public.ToEndPoint();
            SetStatus(RendezvousState.Listed, "Listed on the online server: anyone can join, no port forwarding needed.",
                publicEndPoint, reply.ListedRoomId);
            log.Info($"rendezvous: listed as game {reply.ListedRoomId}, reachable at {publicEndPoint}");
        }

        private void OnJoiner(in JoinerIntro intro)
        {
            Introductions++;

            double now = clock.Now;
            IPEndPoint joiner = intro.Joiner.ToEndPoint();

            // The join's packets are matched by the intro's key, so the joiner's port does not matter.
            peer.ExpectPunches(intro.IntroId, ExpectSeconds);
            intros.Add(new Intro
            {
                Id = intro.IntroId,
                Joiner = joiner,
                Until = now + PunchSeconds,
                NextPunchAt = now, // one straight away
            });

            // When the online server opened a relay, the joiner's packets may come through it, so its route is
            // learned before they arrive.
            if (intro.RelayId != 0)
            {
                peer.AddRelayRoute(intro.RelayId, setup.Server);
            }

            log.Info($"rendezvous: a joiner at {joiner}{(intro.RelayId != 0 ? " (relay ready)" : "")}");
        }

        /// <summary>
        /// Registers the declared room, sent only when it changed: the comparison is what makes an unchanged room
        /// silent.
        /// </summary>
        private void Register(Room room)
        {
            var lan = new List<WireEndPoint>();
            foreach (IPAddress address in setup.LanAddresses)
            {
                // At most four LAN addresses go out, whatever setup.LanAddresses holds.
                if (lan.Count >= 4)
                {
                    break;
                }
                lan.Add(WireEndPoint.From(new IPEndPoint(address, peer.LocalPort)));
            }

            var message = new HostRegister { Room = room.Summary(), LanEndPoints = lan.ToArray() };
            byte[] data = MessageCodec.Encode(in message);
            // An unchanged encoding is not resent; the check runs every RegisterCheckSeconds, so
            // only changes reach the wire.
            if (lastRegister != null && Same(data, lastRegister))
            {
                return;
            }
            lastRegister = data;
            peer.Send(connection, data, Delivery.ReliableOrdered);
        }

        private void SetStatus(RendezvousState state, string text, IPEndPoint publicEndPoint = null, ushort listedId = 0)
        {
            status = new RendezvousStatus(state, text, publicEndPoint, listedId);
        }

        private static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>An introduction's punching: which socket to cover, and until when.</summary>
        private sealed class Intro
        {
            public uint Id;
            public IPEndPoint Joiner;
            public double Until;
            public double NextPunchAt;
        }
    }

    /// <summary>
    /// What the online server last said about this game.
    ///
    /// Immutable and published through one reference rather than field by field: a reader always sees one
    /// consistent state while the engine replaces the whole value.
    /// </summary>
    public sealed class RendezvousStatus
    {
        public RendezvousStatus(RendezvousState state, string text, IPEndPoint publicEndPoint, ushort listedId)
        {
            State = state;
            Text = text;
            PublicEndPoint = publicEndPoint;
            ListedId = listedId;
        }

        public RendezvousState State { get; }

        /// <summary>The sentence describing the state.</summary>
        public string Text { get; }

        /// <summary>The game's address as the online server sees it. Null unless Listed.</summary>
        public IPEndPoint PublicEndPoint { get; }

        /// <summary>The online server's number for the game. 0 unless and until it is Listed.</summary>
        public ushort ListedId { get; }
    }

    /// <summary>
    /// The online server's directory and rendezvous for games hosted on players' own dedicated servers.
    ///
    /// It keeps each host's connection open so a join for its game can be introduced, lists the room the host
    /// declared, and opens relays for the joins that need one.
    /// </summary>
    public sealed partial class RendezvousService : IRelayForwarder
    {
        /// <summary>
        /// How long a host may hold a connection without registering a game before it is dropped.
        /// </summary>
        public const double UnlistedSeconds = 10.0;

        /// <summary>
        /// How long a relay may sit unused before it is forgotten: a joiner that never arrived frees its slot here
        /// rather than holding a host's relay list open forever.
        /// </summary>
        public const double RelayUnusedSeconds = 30.0;

        /// <summary>How long a used relay may sit quiet before it is forgotten.</summary>
        public const double RelayIdleSeconds = 30.0;

        /// <summary>The most relays one game may have at a time, so one host can't buy the whole table.</summary>
        public const int MaxRelaysPerGame = 16;

        /// <summary>The most relays the service has at all — a memory ceiling, nothing to do with the players.</summary>
        public const int MaxRelays = 256;

        /// <summary>What one host link may send: registrations do not repeat unless the room changes.</summary>
        private const double LinkMessagesPerSecond = 4.0;
        private const int LinkFloodPerSecond = 40;

        private readonly ServerConfig config;
        private readonly NetPeer peer;
        private readonly DirectoryService directory;
        private readonly IServerClock clock;
        private readonly IServerLog log;
        private readonly ServerStats stats;
        private readonly Func<bool> draining;
        private readonly List<HostLink> links = new List<HostLink>();
        private readonly Dictionary<NetConnection, HostLink> byConnection = new Dictionary<NetConnection, HostLink>();
        private readonly Dictionary<uint, RelayEntry> relays = new Dictionary<uint, RelayEntry>();
        private readonly List<uint> expired = new List<uint>();
        private readonly System.Security.Cryptography.RandomNumberGenerator random =
            System.Security.Cryptography.RandomNumberGenerator.Create();
        private readonly byte[] randomBytes = new byte[4];
        private ByteBudget serverBudget;

        public RendezvousService(ServerConfig config, NetPeer peer, DirectoryService directory, IServerClock clock,
            IServerLog log, ServerStats stats, Func<bool> draining)
        {
            this.config = config;
            this.peer = peer;
            this.directory = directory;
            this.clock = clock;
            this.log = log ?? NullServerLog.Instance;
            this.stats = stats;
            this.draining = draining;
            serverBudget = new ByteBudget(config.RelayServerBytesPerSecond, clock.Now);
        }

        /// <summary>The host links currently open (diagnostic).</summary>
        public int LinkCount => links.Count;

        /// <summary>How many relays are open right now (diagnostic).</summary>
        public int RelayCount => relays.Count;

        /// <summary>
        /// The handshake's gate for a host link: null to admit, or a sentence for the refusal packet.
        /// </summary>
        public string CheckHello(IPEndPoint from, in Hello hello)
        {
            if (draining())
            {
                return Reasons.Make("shutdown", "the server is shutting down");
            }

            // A key that is already listed belongs to that host; one from another address would take the listing.
            HostLink existing = FindByKey(hello.PlayerKey);
            // Same key from the same address passes, which is how a restarted host replaces its
            // old link in Open.
            if (existing != null && !existing.EndPoint.Address.Equals(from.Address))
            {
                return Reasons.Make("duplicate", "this host is already online from another address");
            }
            int sameHost = 0;
            foreach (HostLink link in links)
            {
                // The link that will be replaced is left out of the count, so a reconnect is not
                // refused for its own old link.
                if (!ReferenceEquals(link, existing) && link.EndPoint.Address.Equals(from.Address))
                {
                    sameHost++;
                }
            }
            if (sameHost >= config.HostedRoomsPerIp)
            {
                return Reasons.Make("busy", $"your network already hosts {sameHost} games");
            }
            // Likewise the replaced link does not count against the total.
            if (links.Count - (existing != null ? 1 : 0) >= config.MaxHostedRooms)
            {
                return Reasons.Make("full", "too many games on players' PCs right now");
            }
            return null;
        }

        /// <summary>Keeps the connection as a host link, awaiting its registration.</summary>
        public void Open(NetConnection connection, in Hello hello)
        {
            string name = PlayerNames.TryNormalize(hello.Name, out string normalized, out _) ? normalized : "Host";

            // A second link from the same key replaces the first: a host that restarted must not appear twice in
            // the list.
            HostLink existing = FindByKey(hello.PlayerKey);
            if (existing != null)
            {
                // Closed before the new link is added, so FindByKey and the per-address count
                // never see two links with one key.
                Close(existing, Reasons.Make("replaced", "the host connected again"));
            }

            var link = new HostLink
            {
                Connection = connection,
                EndPoint = new IPEndPoint(connection.EndPoint.Address, connection.EndPoint.Port),
                Key = hello.PlayerKey,
                Name = name,
                OpenedAt = clock.Now,
                RelayBudget = new ByteBudget(config.RelayRoomBytesPerSecond, clock.Now),
                MessageTokens = LinkMessagesPerSecond,
                TokensAt = clock.Now,
            };
            links.Add(link);
            byConnection[connection] = link;
            stats.HostLinksOpened++;
            stats.HostLinks = links.Count;
            log.Info($"host link from {link.EndPoint} for {LogText.Clean(name, 400)} (key {link.Key.Short})");
        }

        /// <summary>A message on a host link: only a registration is accepted.</summary>
        public void HandleMessage(NetConnection connection, byte[] data, Delivery delivery)
        {
            if (!byConnection.TryGetValue(connection, out HostLink link))
            {
                return;
            }
            if (!Admit(link, clock.Now))
            {
                // Once the bucket is empty, messages are dropped silently; only more than 40 in
                // one window closes the link.
                if (link.MessagesInWindow > LinkFloodPerSecond)
                {
                    Close(link, Reasons.Make("flood", "too many messages"));
                }
                return;
            }

            if (!MessageCodec.TryDecode(data, delivery, Side.Server, out Envelope envelope, out string error))
            {
                stats.ProtocolErrors++;
                Close(link, Reasons.Make("protocol", error));
                return;
            }
            // Anything else on a host link is a protocol error and ends it.
            if (envelope.Type != MsgType.HostRegister)
            {
                stats.ProtocolErrors++;
                Close(link, Reasons.Make("protocol", envelope.Type + " is not for a host link"));
                return;
            }
            Register(link, envelope.HostRegister);
        }

        /// <summary>
        /// The engine's report that a connection ended. Only a host link is this service's to forget.
        /// </summary>
        public void Closed(NetConnection connection, string reason)
        {
            if (byConnection.TryGetValue(connection, out HostLink link))
            {
                Remove(link, reason);
            }
        }

        public void CloseAll()
        {
            foreach (HostLink link in new List<HostLink>(links))
            {
                Close(link, Reasons.Make("shutdown", "the server stopped"));
            }
        }

        /// <summary>
        /// Drops the host links that never registered and the relays nobody ended up using.
        /// <para>
        /// A relay used by a player is forgotten <see cref="RelayIdleSeconds"/> after its last packet.
        /// </para>
        /// </summary>
        public void Tick(double now)
        {
            for (int i = links.Count - 1; i >= 0; i--)
            {
                HostLink link = links[i];
                // Strictly over 10 s since opening; a link refused or closed earlier is already
                // gone from links.
                if (!link.Listed && now - link.OpenedAt > UnlistedSeconds)
                {
                    Close(link, Reasons.Make("protocol", "no registration"));
                }
            }

            if (relays.Count == 0)
            {
                return;
            }
            expired.Clear();
            foreach (KeyValuePair<uint, RelayEntry> pair in relays)
            {
                RelayEntry relay = pair.Value;
                // An unused relay expires 30 s after creation, a used one 30 s after its last
                // packet.
                if (relay.Used ? now - relay.LastUsed > RelayIdleSeconds : now - relay.CreatedAt > RelayUnusedSeconds)
                {
                    expired.Add(pair.Key);
                }
            }
            // Dropped in a second pass because the dictionary can't be changed while it is being
            // enumerated.
            foreach (uint id in expired)
            {
                DropRelay(id);
            }
        }

        // ---------------------------------------------------------------- listing

        /// <summary>
        /// Files the registration: a new game gets a number, and every registration refreshes what the lobby
        /// says about it.
        /// </summary>
        private void Register(HostLink link, in HostRegister register)
        {
            // While draining, even a listed host is refused and closed, which frees its number.
            if (draining())
            {
                Refuse(link, ErrorCode.ShuttingDown, "The server is restarting.");
                return;
            }

            RoomSummary declared = register.Room;
            string error = CheckRoom(ref declared);
            if (error != null)
            {
                Refuse(link, ErrorCode.RoomRejected, error);
                return;
            }
            // Host name comes from the handshake, not the declared room, so a registration can't
            // rename the host.
            declared.HostName = link.Name;
            declared.Hosted = true;
            link.Lan = LanEndPoints(register.LanEndPoints);

            // Only the first accepted registration allocates a number and sends HostRegistered;
            // later ones update the row in place.
            if (!link.Listed)
            {
                ushort id = directory.AllocateListedId();
                // Zero from the allocator means no free number, the same value that marks a link
                // as unlisted.
                if (id == 0)
                {
                    Refuse(link, ErrorCode.ServerFull, "The server's list is full.");
                    return;
                }
                link.ListedId = id;
                declared.RoomId = id;
                link.Room = declared;
                stats.HostedRooms++;
                Send(link, new HostRegistered
                {
                    Code = ErrorCode.None,
                    Detail = "",
                    ListedRoomId = id,
                    Public = WireEndPoint.From(link.EndPoint),
                });
                log.Info($"hosted game {id} '{LogText.Clean(declared.Name, 400)}' listed for {LogText.Clean(link.Name, 400)} at {link.EndPoint}");
            }
            else
            {
                // A re-registration keeps the first number, whatever RoomId the host sent.
                declared.RoomId = link.ListedId;
                link.Room = declared;
            }
            directory.HostedChanged();
        }

        /// <summary>The same clamps a player's host gets: a declared room is a sentence the server puts in a list.</summary>
        private string CheckRoom(ref RoomSummary room)
        {
            // Checked after trimming, so a name of only spaces counts as empty.
            string name = (room.Name ?? "").Trim();
            if (name.Length == 0)
            {
                return "The game needs a name.";
            }
            // Matches the whole name only, as BadWords.Contains is used with the trimmed name.
            if (config.BadWords.Contains(name))
            {
                return "That game name isn't allowed.";
            }
            // The arena and mode names are declared by the host too and land in the list as-is: a blocked word there
            // would smuggle it onto every browsing client.
            if (config.BadWords.Contains(room.ArenaName ?? ""))
            {
                return "That arena name isn't allowed.";
            }
            if (config.BadWords.Contains(room.ModeName ?? ""))
            {
                return "That mode name isn't allowed.";
            }
            if (room.Players > room.MaxPlayers)
            {
                return "More players than seats.";
            }
            // Name trimmed, type fields reset: two registrations differing only in those land on
            // the same row.
            room.Name = name;

            // A hosted game is always listed with the standard game type, whatever the host declared.
            room.GameTypeName = "Standard";
            room.GameTypeHashPrefix = 0;
            room.GameTypeHasScripts = false;
            room.GameTypeArchiveBytes = 0;
            return null;
        }

        /// <summary>The local addresses the host declared, kept only if they are private ones: a public one could
        /// otherwise send every join to an address that was never asked to be contacted.</summary>
        private static WireEndPoint[] LanEndPoints(WireEndPoint[] given)
        {
            var kept = new List<WireEndPoint>();
            if (given != null)
            {
                foreach (WireEndPoint wire in given)
                {
                    IPAddress address = wire.ToEndPoint().Address;
                    // Duplicates are dropped, so each private address appears once however often
                    // it was declared.
                    if (LocalAddresses.IsPrivate(address) && !kept.Contains(wire))
                    {
                        kept.Add(wire);
                    }
                }
            }
            return kept.ToArray();
        }

        private void Refuse(HostLink link, ErrorCode code, string detail)
        {
            // The refusal is sent before Close, which flushes the peer so it goes out ahead of the
            // disconnect.
            Send(link, new HostRegistered { Code = code, Detail = detail, ListedRoomId = 0, Public = WireEndPoint.From(link.EndPoint) });
            log.Info($"host link {link.EndPoint} refused: {code} {LogText.Clean(detail, 400)}");
            Close(link, Reasons.Make("busy", detail));
        }

        // ---------------------------------------------------------------- introductions

        /// <summary>
        /// Brokers one join: a punch key to the host and the joiner, and — when a relay is free — a relay for the
        /// host to talk through too.
        /// </summary>
        public ErrorCode Introduce(Session joiner, ushort id, ushort seq, bool asSpectator)
        {
            HostLink link = FindListed(id);
            if (link == null)
            {
                return ErrorCode.RoomNotFound;
            }

            // Intro ids are checked against nothing, only non-zero; relay ids are also unique
            // among open relays.
            uint introId = NewId(null);
            var joinerEndPoint = new IPEndPoint(joiner.Connection.EndPoint.Address, joiner.Connection.EndPoint.Port);
            // Zero when no relay could be made; the join still goes ahead, punching only.
            uint relayId = MakeRelay(link, joinerEndPoint);

            Send(link, new JoinerIntro { IntroId = introId, RelayId = relayId, Joiner = WireEndPoint.From(joinerEndPoint) });
            peer.Send(joiner.Connection, MessageCodec.Encode(new HostIntro
            {
                Seq = seq,
                RoomId = id,
                IntroId = introId,
                RelayId = relayId,
                HostName = link.Name,
                Host = WireEndPoint.From(link.EndPoint),
                LanEndPoints = link.Lan,
            }), Delivery.ReliableOrdered);

            stats.Introductions++;
            log.Info($"introduced {joiner} to hosted game {id} ({link.EndPoint}){(relayId != 0 ? ", relay ready" : ", no relay")}{(asSpectator ? " as a spectator" : "")}");
            return ErrorCode.None;
        }

        private uint MakeRelay(HostLink link, IPEndPoint joiner)
        {
            // A zero or negative server-wide byte rate turns relays off completely.
            if (relays.Count >= MaxRelays || link.Relays >= MaxRelaysPerGame || config.RelayServerBytesPerSecond <= 0)
            {
                stats.RelaysRefused++;
                return 0;
            }
            double now = clock.Now;
            uint id = NewId(relays);
            relays[id] = new RelayEntry
            {
                Id = id,
                Link = link,
                Host = link.EndPoint,
                Joiner = joiner,
                ToHost = new ByteBudget(config.RelayBytesPerSecond, now),
                ToJoiner = new ByteBudget(config.RelayBytesPerSecond, now),
                CreatedAt = now,
                LastUsed = now,
            };
            link.Relays++;
            stats.RelaysMade++;
            stats.Relays = relays.Count;
            return id;
        }

        private void DropRelay(uint id)
        {
            if (!relays.TryGetValue(id, out RelayEntry relay))
            {
                return;
            }
            relays.Remove(id);
            // Keeps the per-game count in step, so MaxRelaysPerGame frees a slot when a relay
            // goes.
            relay.Link.Relays--;
            stats.Relays = relays.Count;
        }

        /// <summary>A fresh, non-zero id from the cryptographic generator, so it can't be guessed.</summary>
        private uint NewId(Dictionary<uint, RelayEntry> taken)
        {
            uint id;
            do
            {
                random.GetBytes(randomBytes);
                id = BitConverter.ToUInt32(randomBytes, 0);
            } while (id == 0 || (taken != null && taken.ContainsKey(id)));
            return id;
        }

        // ---------------------------------------------------------------- the room list

        /// <summary>The hosted rows, for <see cref="DirectoryService"/>'s commit.</summary>
        public void AddRows(List<RoomSummary> rows)
        {
            foreach (HostLink link in links)
            {
                if (link.Listed)
                {
                    rows.Add(link.Room);
                }
            }
        }

        /// <summary>True when <paramref name="id"/> is a game a player's server listed.</summary>
        public bool IsListed(ushort id) => FindListed(id) != null;

        /// <summary>
        /// The first listed game that is open, unlocked and has room, and — when <paramref name="skipScripted"/> —
        /// runs no scripts. Zero when there is none.
        /// </summary>
        public ushort FirstOpen(bool skipScripted)
        {
            // First match in link order, i.e. oldest listed link first.
            foreach (HostLink link in links)
            {
                if (!link.Listed)
                {
                    continue;
                }
                RoomSummary room = link.Room;
                if (room.Phase == RoomPhase.Lobby && !room.HasPassword && room.Players < room.MaxPlayers &&
                    (!skipScripted || !room.GameTypeHasScripts))
                {
                    return link.ListedId;
                }
            }
            return 0;
        }

        // ---------------------------------------------------------------- plumbing

        /// <summary>
        /// A token bucket at the registration rate: a host registers once per change, never per frame, and the
        /// window count is what catches a connection that floods.
        /// </summary>
        private static bool Admit(HostLink link, double now)
        {
            // Flood window is a fixed one-second window, separate from the bucket that decides
            // admission.
            if (now - link.WindowStart >= 1.0)
            {
                link.WindowStart = now;
                link.MessagesInWindow = 0;
            }
            link.MessagesInWindow++;
            // Refills at 4 per second, capped at 4: a burst of 4, then one every 0.25 s. Example:
            // tokens 0, 0.5 s later refill gives 2.
            link.MessageTokens = Math.Min(LinkMessagesPerSecond, link.MessageTokens + (now - link.TokensAt) * LinkMessagesPerSecond);
            link.TokensAt = now;
            if (link.MessageTokens < 1)
            {
                return false;
            }
            link.MessageTokens -= 1;
            return true;
        }

        private HostLink FindByKey(PlayerKey key)
        {
            foreach (HostLink link in links)
            {
                if (link.Key == key)
                {
                    return link;
                }
            }
            return null;
        }

        private HostLink FindListed(ushort id)
        {
            if (id == 0)
            {
                return null;
            }
            foreach (HostLink link in links)
            {
                if (link.ListedId == id)
                {
                    return link;
                }
            }
            return null;
        }

        private void Send<T>(HostLink link, in T message) where T : struct, INetMessage
        {
            peer.Send(link.Connection, MessageCodec.Encode(in message), MessageInfo.Get(message.Type).Delivery);
        }

        // ---------------------------------------------------------------- closing

        private void Close(HostLink link, string reason)
        {
            peer.Flush();
            peer.Disconnect(link.Connection, reason);
            Remove(link, reason);
        }

        /// <summary>Forgets a host link: its listing, its number and its relays.</summary>
        private void Remove(HostLink link, string reason)
        {
            // Returns early if already removed, so Close followed by the engine's Closed report
            // does not free the number twice.
            if (!links.Remove(link))
            {
                return;
            }
            byConnection.Remove(link.Connection);
            if (link.Listed)
            {
                directory.FreeListedId(link.ListedId);
                stats.HostedRooms--;
            }
            // Reuses the shared expired list; safe because Tick's own expiry loop never calls
            // Remove.
            expired.Clear();
            foreach (KeyValuePair<uint, RelayEntry> pair in relays)
            {
                if (ReferenceEquals(pair.Value.Link, link))
                {
                    expired.Add(pair.Key);
                }
            }
            foreach (uint id in expired)
            {
                DropRelay(id);
            }
            stats.HostLinks = links.Count;
            log.Info($"host link {link.EndPoint} ({LogText.Clean(link.Name, 400)}) closed: {LogText.Clean(reason, 200)}");
        }

        private sealed class HostLink
        {
            public NetConnection Connection;
            public IPEndPoint EndPoint;
            public PlayerKey Key;
            public string Name;
            public double OpenedAt;
            public ushort ListedId;
            public RoomSummary Room;
            public WireEndPoint[] Lan = Array.Empty<WireEndPoint>();
            public ByteBudget RelayBudget;
            public int Relays;

            /// <summary>The messages/second window (<see cref="RendezvousService.Admit"/>).</summary>
            public double WindowStart;
            public int MessagesInWindow;
            public double MessageTokens;
            public double TokensAt;

            /// <summary>
            /// Zero is never a valid listed number, so it doubles as "not yet listed".
            /// </summary>
            public bool Listed => ListedId != 0;
        }

        /// <summary>One introduction's relay: which pair it carries, and what either is still allowed to send.</summary>
        private sealed class RelayEntry
        {
            public uint Id;
            public HostLink Link;
            public IPEndPoint Host;
            public IPEndPoint Joiner;
            public ByteBudget ToHost;
            public ByteBudget ToJoiner;
            public double CreatedAt;
            public double LastUsed;
            public bool Used;
        }

        /// <summary>A token bucket of bytes per second, full at the start.</summary>
        private struct ByteBudget
        {
            private readonly double rate;
            private double tokens;
            private double at;

            public ByteBudget(double bytesPerSecond, double now)
            {
                rate = Math.Max(0.0, bytesPerSecond);
                tokens = rate;
                at = now;
            }

            public bool Has(int bytes, double now)
            {
                // Only moves forward in time; a clock that steps back leaves the bucket as it was.
                if (now > at)
                {
                    // Refill capped at one second's worth. Example: rate 1000, 200 left, 0.5 s
                    // later gives 700.
                    tokens = Math.Min(rate, tokens + (now - at) * rate);
                    at = now;
                }
                // Has only looks; the caller must Take separately, and Take can drive tokens below
                // zero.
                return tokens >= bytes;
            }

            public void Take(int bytes)
            {
                tokens -= bytes;
            }
        }
    }
}
