using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace CyleMex.Net {
  // One double-ended endpoint bound to a UDP port. Server and client are the same type: a
  // game that can host simply creates a listening peer and connects itself. NAT punching
  // and relayed routes are offered, but only ever on the game's request.
  //
  // Single-threaded by design. Every packet and every tick runs on the thread that calls
  // Update(), so connections, reliable channels and game state need no locks.
  public sealed class NetPeer : IDisposable {
    internal enum Kind : byte {
      ConnectRequest = 1,
      ConnectAccept = 2,
      ConnectDeny = 3,
      Data = 4,
      Disconnect = 5,
      DiscoveryRequest = 6,
      DiscoveryResponse = 7,
      ConnectChallenge = 8,
      // NAT traversal and relay forwarding. Neither is accepted from inside a relayed
      // datagram, so a relay cannot be turned back against the process that uses it.
      Punch = 9,
      Relay = 10
    }

    // 'NQ' on the wire. Anything else is not ours and is ignored silently.
    private const ushort Magic = 0x514E;

    // Every Connect Request, including the second one carrying the cookie, is padded to
    // this size before it is sent or accepted. A peer that cannot send this much to an
    // address is not authenticating that address, and the whole handshake is amplification.
    internal const int MinConnectRequestBytes = 256;
    /// <summary>
    /// Requests shorter than this are not answered. Requests are sent padded to
    /// DiscoveryRequestBytes.
    /// </summary>
    internal const int MinDiscoveryRequestBytes = 512;

    // The largest LAN discovery advertisement. An editor or game advertisement is a short
    // UTF-8 string; a larger callback result is ignored before it can become a packet.
    internal const int MaxAdvertisementBytes = 512;

    // The header of a Discovery Response: magic, kind and app hash.
    private const int DiscoveryResponseHeaderBytes = 1 + 2 + 4;

    // The size a discovery request is padded to: the largest advertisement plus its header,
    // so an answer is never a larger packet than the probe that prompted it.
    internal const int DiscoveryRequestBytes = 519;

    // A hail longer than this is not a connection.
    public const int MaxHailBytes = 1024;
    public const int MaxReasonBytes = 128;

    // An ACK is a few bytes. If one has not come back in this long the acceptance that
    // prompted it is repeated, so a lost Accept can never strand a connection.
    internal const double FirstAckTimeoutSeconds = 3;
    internal const double MinAcceptRepeatSeconds = 0.25;

    // A client answers at most this many challenges at once; after that only its
    // retransmit timer sends.
    internal const int MaxImmediateChallengeAnswers = 4;

    private const double DiscoveryAdvertCacheSeconds = 1;
    private const double DiscoveryReplySeconds = 1;
    private const int MaxDiscoverySources = 1024;
    private const double DiscoveryListenSeconds = 5;
    private const int MaxDiscoveryAnswers = 64;
    private const int MaxDatagramsPerUpdate = 4096;
    private const int MaxPacketsPerFlush = 64;
    private const int PartHeaderRoom = 64;

    // Set on a Punch that answers another one.
    private const byte PunchAnswerFlag = 1;
    private const int MaxPunchIntros = 64;
    private const double PunchesPerSecond = 20;
    private const int MaxRelayRoutes = 64;
    private const double RelayRouteIdleSeconds = 60;

    public readonly NetConfig Config;
    public IRelayForwarder Relay;

    // When set, every datagram sent goes here instead of to the socket or the link.
    internal Action<IPEndPoint, byte[], int> SendHook;

    // null once Link is supplied; Link is then the sole datagram source and transmit sink.
    private readonly Socket socket;
    private readonly IDatagramLink link;
    private readonly Func<double> clock;
    private readonly uint appHash;
    private readonly InboundLimits inbound;
    private readonly ConnectCookies cookies;
    private readonly SecureRandom secureRandom;
    private readonly SourceTable sources;
    private readonly ReplyLimiter discoveryReplies;
    private readonly Random simulationRandom;

    private readonly List<NetConnection> connections = new List<NetConnection>();
    private readonly Dictionary<IPEndPoint, NetConnection> byEndPoint =
      new Dictionary<IPEndPoint, NetConnection>();
    private readonly Queue<NetEvent> events = new Queue<NetEvent>();
    private readonly List<(byte[], Delivery)> delivered = new List<(byte[], Delivery)>();

    // Simulation queue. Empty unless latency or jitter is simulated, which costs nothing.
    private readonly List<DelayedPacket> delayedPackets = new List<DelayedPacket>();
    private struct DelayedPacket { public double Due; public IPEndPoint To; public byte[] Data; }

    private readonly byte[] receiveBuffer = new byte[65536];
    private readonly byte[] cookieScratch = new byte[ConnectCookies.Length];
    private readonly BitWriter writer = new BitWriter(2048);
    private readonly BitReader reader = new BitReader(Array.Empty<byte>(), 0, -1);
    // Boxed once: ReceiveFrom takes an EndPoint and would otherwise box a fresh IPEndPoint
    // on every datagram, which is the only allocation on the hot path.
    private EndPoint receiveFrom = new IPEndPoint(IPAddress.Any, 0);

    // Discovery state. The advertisement is rebuilt at most once a second so that flooding
    // requests is no more expensive to answer than listening to them.
    private double advertBuiltAt = double.NegativeInfinity;
    private int discoveryAnswersLeft;
    private double lastDiscoveryRequest = double.NegativeInfinity;
    private double lastSourcePrune;
    public Func<IPEndPoint, byte[], Approval> Approve =
      (_, _) => Approval.Accept(null);

    public Func<byte[]> DiscoveryAdvertisement = () => Array.Empty<byte>();

    // Introductions this process is willing to answer or follow. Keyed by the introduction
    // id, which the relay delivers and a stranger can neither see nor guess.
    private readonly Dictionary<uint, PunchIntro> punchIntros = new Dictionary<uint, PunchIntro>();

    // One per relay id this process knows. The virtual endpoint is what `Connections` and
    // the game see; the real one is only ever written to the wire by TransmitRelayed.
    private readonly Dictionary<uint, RelayRoute> relayRoutes = new Dictionary<uint, RelayRoute>();
    private readonly Dictionary<IPEndPoint, RelayRoute> relayByVirtual =
      new Dictionary<IPEndPoint, RelayRoute>();

    // Reused while pruning, so expiring is not an allocation either.
    private readonly List<uint> expiredIds = new List<uint>();

    public NetStats Stats { get; } = new NetStats();

    // The connection the current datagram has authenticated as, if any. A datagram that
    // then fails to decode drops that connection.
    private NetConnection authenticated;

    private byte[] advertPacket;

    public IReadOnlyList<NetConnection> Connections => connections;

    /// <summary>
    /// With a Link there is no socket, and the port reads as 0.
    /// </summary>
    public int LocalPort => socket == null ? 0 : ((IPEndPoint)socket.LocalEndPoint).Port;

    public double Now => clock();

    internal uint AppHash => appHash;

    internal int TrackedSourceCount => sources.Count;

    internal InboundLimits InboundLimits => inbound;

    public NetPeer(NetConfig config) {
      Config = config ?? throw new ArgumentNullException("config");
      // The lower bound makes sure a padded Connect Request always fits in one datagram.
      if (config.Mtu < MinConnectRequestBytes || config.Mtu > 65000)
        throw new ArgumentOutOfRangeException("config",
          $"Mtu {config.Mtu} is outside 256..65000");

      if (config.Clock != null) {
        clock = config.Clock;
      } else {
        var stopwatch = Stopwatch.StartNew();
        clock = () => stopwatch.Elapsed.TotalSeconds;
      }

      // Peers with different AppId strings ignore each other's handshake and discovery.
      appHash = Fnv1a(config.AppId);
      inbound = config.Inbound ?? (config.AcceptConnections
        ? InboundLimits.Server()
        : InboundLimits.Client());
      secureRandom = new SecureRandom();
      cookies = new ConnectCookies(secureRandom);
      sources = new SourceTable(config.HandshakeWindowSeconds);
      discoveryReplies = new ReplyLimiter(DiscoveryReplySeconds, MaxDiscoverySources);
      simulationRandom = new Random();

      link = config.Link;
      if (link == null) {
        socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Non-blocking, so Update never waits for a packet and there is no thread per peer.
        socket.Blocking = false;
        // Allowed rather than required: discovery needs it on some platforms and a server
        // that is never discovered still needs to send its answers somewhere.
        socket.EnableBroadcast = true;
        // A datagram to nowhere returns an ICMP "port unreachable", and on Windows that
        // is reported by the next receive as a SocketException rather than being dropped.
        // This turns that reporting off where the platform allows it.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
          try { socket.IOControl(unchecked((int)0x9800000C), new byte[] { 0 }, null); }
          catch (Exception) { }
        socket.Bind(new IPEndPoint(config.BindAddress ?? IPAddress.Any, config.Port));
      }

      // The peer is fully built, socket bound, before this callback sees it.
      config.Created?.Invoke(this);
    }

    public void Dispose() {
      if (disposed)
        return;
      // The loop runs backwards because Disconnect removes each connection from the list.
      for (int a = connections.Count - 1; a >= 0; a--)
        Disconnect(connections[a], "shutting down");
      // Flush has to come before disposed is set: once disposed is true, SendNow returns without
      // sending, and the goodbyes would be lost.
      Flush();
      disposed = true;
      socket?.Dispose();
      cookies.Dispose();
      secureRandom.Dispose();
    }
    /// <summary>
    /// This field is checked by Dispose and SendNow. A second Dispose does nothing.
    /// </summary>
    private bool disposed;

    // -------- Connecting --------

    // Opens an outgoing connection. The instance is returned immediately, in the
    // Connecting state, and Connected or Disconnected is reported by Update. The hail is
    // the connecting party's greeting - a name and a password, say - and the other side's
    // Approval callback is shown it before accepting. Connecting twice to the same address
    // abandons the first attempt.
    public NetConnection Connect(IPEndPoint server, byte[] hail) {
      if (server == null) throw new ArgumentNullException("server");
      if (server.AddressFamily != AddressFamily.InterNetwork)
        throw new ArgumentException("the transport is IPv4 only", "server");
      hail ??= Array.Empty<byte>();
      if (hail.Length > MaxHailBytes)
        throw new ArgumentException($"hail of {hail.Length} bytes is over {MaxHailBytes}", "hail");

      // The old attempt is dropped without an event, and its map entry is replaced by the new
      // connection.
      if (byEndPoint.TryGetValue(server, out NetConnection replaced))
        Disconnect(replaced, "reconnecting");

      // A copied endpoint, never a caller-owned mutable aggregate key.
      var c = AddConnection(new IPEndPoint(server.Address, server.Port), Now);
      c.Hail = hail;
      // This nonce is what the server echoes in Challenge, Accept and Deny, and those replies are
      // matched against it.
      c.Nonce = secureRandom.NextUInt();
      SendConnectRequest(c);
      return c;
    }

    // -------- Discovery --------

    // Asks for servers on this machine and the local network. Each one that exists answers
    // with its Config.DiscoveryAdvertisement; nothing about where is configured here.
    // Answers arrive as NetEventType.DiscoveryResponse.
    public void DiscoverLocal(int port) {
      lastDiscoveryRequest = Now;
      discoveryAnswersLeft = MaxDiscoveryAnswers;

      writer.Reset();
      WriteHeader(Kind.DiscoveryRequest);
      writer.WriteBits(appHash, 32);
      writer.PadToBytes(DiscoveryRequestBytes);
      // The probe's address is a setting (the LAN broadcast address by default), so a run can keep it on loopback.
      IPAddress target = Config.DiscoveryAddress ?? IPAddress.Broadcast;
      TransmitWriter(new IPEndPoint(target, port));
      if (!IPAddress.IsLoopback(target))
        TransmitWriter(new IPEndPoint(IPAddress.Loopback, port));
    }

    // -------- NAT traversal --------

    // Tells this process it should expect to be introduced to `introId`, and should keep
    // answering Punch messages for it for `seconds`. An introduction only exists on
    // request, so a process that never asks cannot be sent one.
    public void ExpectPunches(uint introId, double seconds) {
      // Zero is refused here. ForgetSoonestIntro's starting value of 0 is only used when the table
      // is non-empty.
      if (introId == 0) throw new ArgumentOutOfRangeException(nameof(introId), "introduction ids are never 0");
      double now = Now;
      if (!punchIntros.TryGetValue(introId, out PunchIntro intro)) {
        if (punchIntros.Count >= MaxPunchIntros)
          ForgetSoonestIntro();
        intro = new PunchIntro { Budget = new TokenBucket(PunchesPerSecond, PunchesPerSecond, now) };
        punchIntros.Add(introId, intro);
      }
      // Until only ever moves later. A negative seconds value counts as zero.
      intro.Until = Math.Max(intro.Until, now + Math.Max(0, seconds));
    }

    public void ForgetPunches(uint introId) { punchIntros.Remove(introId); }

    // One Punch message toward a real endpoint a rendezvous told us about. A virtual
    // endpoint has no NAT in front of it to open, so it is ignored.
    public void SendPunch(IPEndPoint to, uint introId) {
      if (to == null) throw new ArgumentNullException(nameof(to));
      if (NatWire.IsVirtual(to))
        return;
      SendPunchPacket(to, introId, answer: false);
    }

    // Makes a relayed address usable. The game keeps this endpoint rather than the relay's
    // real one, and may store it in anything it likes: the virtual range is IANA private use,
    // so it cannot be confused with anywhere a peer really lives. The same relay may carry
    // several peers, so the address names a relay id, never the relay itself.
    public IPEndPoint AddRelayRoute(uint relayId, IPEndPoint relayServer) {
      if (relayId == 0) throw new ArgumentOutOfRangeException(nameof(relayId), "relay ids are never 0");
      if (relayServer == null) throw new ArgumentNullException(nameof(relayServer));
      if (NatWire.IsVirtual(relayServer))
        throw new ArgumentException("a relay server must be a real endpoint", nameof(relayServer));

      if (relayRoutes.TryGetValue(relayId, out RelayRoute existing)) {
        // A known id keeps its virtual endpoint and only moves to the new server.
        existing.Server = new IPEndPoint(relayServer.Address, relayServer.Port);
        existing.LastUsed = Now;
        return existing.Virtual;
      }
      if (relayRoutes.Count >= MaxRelayRoutes)
        ForgetIdlestRoute();

      // The bound copy, not the caller's mutable endpoint.
      var route = new RelayRoute {
        RelayId = relayId,
        Server = new IPEndPoint(relayServer.Address, relayServer.Port),
        Virtual = NatWire.VirtualEndPoint(relayId),
        LastUsed = Now
      };
      relayRoutes.Add(relayId, route);
      // The indexer is used rather than Add, so a virtual endpoint that is already mapped is
      // overwritten instead of throwing.
      relayByVirtual[route.Virtual] = route;
      return route.Virtual;
    }

    public void RemoveRelayRoute(uint relayId) {
      if (!relayRoutes.TryGetValue(relayId, out RelayRoute route))
        return;
      relayRoutes.Remove(relayId);
      // Only the mapping that belongs to this route is removed, so an entry that another route has
      // since taken over stays in place.
      if (relayByVirtual.TryGetValue(route.Virtual, out RelayRoute found) && found == route)
        relayByVirtual.Remove(route.Virtual);
    }

    public int RelayRouteCount => relayRoutes.Count;

    // -------- Sending --------

    // `message` must stay unchanged until it is acknowledged if it is Reliable or Sequenced;
    // Unreliable messages are copied into the send pool, so they only need to outlive the
    // Update call that flushes them.
    public void Send(NetConnection c, byte[] message, Delivery delivery) {
      if (message == null) throw new ArgumentNullException("message");
      if (message.Length == 0)
        throw new ArgumentException("empty messages are not sent", "message");
      // Sending to a connection that is not connected or is already doomed is silently ignored,
      // not an error.
      if (c == null || c.State != ConnectionState.Connected || c.PendingDropReason != null)
        return;
      // PartHeaderRoom bytes of the MTU are kept for per-part framing. A full queue dooms the
      // connection at the next CheckConnected, not right away.
      if (!c.Enqueue(message, delivery, Config.Mtu - PartHeaderRoom))
        c.PendingDropReason = "send queue full: the peer stopped acknowledging";
    }

    public void Disconnect(NetConnection c, string reason) {
      if (c == null || c.State == ConnectionState.Disconnected)
        return;
      // A goodbye is only sent to a peer that has a token. A connection still connecting just
      // disappears on this side.
      if (c.State == ConnectionState.Connected)
        for (int i = 0; i < 3; i++)
          SendGoodbye(c, reason);
      Drop(c, reason, raiseEvent: false);
    }

    // -------- Events --------

    // Returns false once the queue is empty. Events come out in the order Update
    // produced them.
    public bool Poll(out NetEvent e) {
      if (events.Count > 0) {
        e = events.Dequeue();
        return true;
      }
      e = default;
      return false;
    }

    // -------- The tick --------

    // Reads every datagram waiting on the socket, times connections out and flushes
    // everything the game queued, whether or not Flush was called. Call it every frame or
    // on a timer; it never blocks.
    public void Update() {
      // Receive comes first, so timeouts see this tick's packets before they judge a peer silent.
      Receive();
      double now = Now;
      CheckConnections(now);
      PruneSources(now);
      Flush();
    }

    // Sends without reading. Useful when a game ticks its simulation at 30 Hz but wants
    // packets out as soon as it has them. Harmless to call and to skip.
    public void Flush() {
      double now = Now;
      // Flush may call Drop indirectly? No: only Connected connections are written here, and
      // nothing in this loop changes the list.
      foreach (var c in connections) {
        if (c.State != ConnectionState.Connected)
          continue;
        c.BeginFlush();
        // At most MaxPacketsPerFlush datagrams per connection in one flush.
        for (int packets = 0;
          packets < MaxPacketsPerFlush && c.HasSomethingToSend(now, Config.KeepAliveSeconds);
          packets++) {
          writer.Reset();
          WriteHeader(Kind.Data);
          writer.WriteBits(c.Token, 32);
          c.WriteDataPacket(writer, now, Config.Mtu);
          TransmitWriter(c.EndPoint);
        }
      }
      // Delayed packets go out on every flush, so simulated latency has a resolution of one Update
      // or Flush.
      SendDelayedPackets(now);
    }

    // -------- Inside the tick --------

    private void CheckConnections(double now) {
      // The loop runs backwards because Drop removes entries from connections.
      for (int i = connections.Count - 1; i >= 0; i--) {
        var c = connections[i];
        string reason = c.State == ConnectionState.Connecting
                          ? CheckConnecting(c, now)
                          : CheckConnected(c, now);
        if (reason != null) {
          // Only a connected peer has a token to sign a goodbye with.
          if (c.State == ConnectionState.Connected)
            SendGoodbye(c, reason);
          Drop(c, reason, raiseEvent: true);
        }
      }
    }

    // The server has not answered yet. Nothing at all usually means the server is down
    // or unreachable.
    private string CheckConnecting(NetConnection c, double now) {
      if (now - c.CreatedTime > Config.ConnectTimeoutSeconds)
        return "connection timed out";
      // Each resend also updates LastHandshakeSend, so this fires at most once per interval.
      if (now - c.LastHandshakeSend >= Config.HandshakeResendSeconds)
        SendConnectRequest(c);
      return null;
    }

    // UDP has no disconnection. A peer is gone when it has not said anything for
    // TimeoutSeconds, or when it is never going to acknowledge what we sent it.
    private string CheckConnected(NetConnection c, double now) {
      if (c.PendingDropReason != null)
        return c.PendingDropReason;
      if (now - c.LastReceiveTime > Config.TimeoutSeconds)
        return "timed out";

      // The cheap end: a peer that accepted us and then sent nothing at all is not
      // listening, and a floodable tracked-connection table must not hold it forever.
      if (!c.AnyAcked && now - c.AcceptedTime > FirstAckTimeoutSeconds)
        return "timed out: nothing acknowledged";

      if (c.ReliableAssemblyStalled(now))
        return "protocol error: reliable message incomplete";
      c.ExpireUnreliableAssemblies(now);
      return null;
    }

    // -------- Receiving --------

    private void PruneSources(double now) {
      // Pruning runs at most once a second. lastSourcePrune starts at 0.
      if (now - lastSourcePrune < 1)
        return;
      lastSourcePrune = now;
      sources.Prune(now);
      discoveryReplies.Prune(now);
      PruneNat(now);
    }

    // Both tables only grow when the game asks, and both are bounded. Expiring the ids is
    // what keeps a client that exits without tidying up from keeping a route open forever.
    private void PruneNat(double now) {
      if (punchIntros.Count > 0) {
        expiredIds.Clear();
        // Expired keys are gathered first because removing from a Dictionary while enumerating it
        // throws.
        foreach (var kv in punchIntros)
          if (now > kv.Value.Until) expiredIds.Add(kv.Key);
        foreach (uint id in expiredIds) punchIntros.Remove(id);
      }
      if (relayRoutes.Count > 0) {
        expiredIds.Clear();
        foreach (var kv in relayRoutes)
          if (now - kv.Value.LastUsed > RelayRouteIdleSeconds) expiredIds.Add(kv.Key);
        // RemoveRelayRoute also cleans up relayByVirtual, which a plain Remove on relayRoutes
        // would leave stale.
        foreach (uint id in expiredIds) RemoveRelayRoute(id);
      }
    }

    private void ForgetSoonestIntro() {
      uint oldest = 0;
      double soonest = double.PositiveInfinity;
      foreach (var kv in punchIntros)
        if (kv.Value.Until < soonest) { soonest = kv.Value.Until; oldest = kv.Key; }
      punchIntros.Remove(oldest);
    }

    private void ForgetIdlestRoute() {
      RelayRoute idlest = null;
      foreach (var route in relayRoutes.Values)
        if (idlest == null || route.LastUsed < idlest.LastUsed) idlest = route;
      if (idlest != null) RemoveRelayRoute(idlest.RelayId);
    }

    private void Receive() {
      if (link != null) {
        // The cap bounds one Update under flood. Anything left waits for the next tick.
        for (int count = 0; count < MaxDatagramsPerUpdate && link.Receive(receiveBuffer, out int length, out IPEndPoint from); count++)
          ProcessDatagram(from, receiveBuffer, length);
        return;
      }

      for (int count = 0; count < MaxDatagramsPerUpdate; count++) {
        int length;
        try {
          // Poll() instead of an exception per empty read: an empty socket is the steady
          // state of an idle peer.
          if (!socket.Poll(0, SelectMode.SelectRead))
            break;
          // receiveFrom is reused for every datagram, so anything that keeps an endpoint past this
          // call must copy it.
          length = socket.ReceiveFrom(receiveBuffer, ref receiveFrom);
        } catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock) {
          break;  // Nothing more waiting. The whole point of not blocking.
        } catch (SocketException e) when (
            e.SocketErrorCode == SocketError.ConnectionReset ||       // Windows
            e.SocketErrorCode == SocketError.MessageSize) {           // oversized to us
          // An unreachable report still counts toward MaxDatagramsPerUpdate, so a burst of them
          // cannot spin forever.
          continue;  // A datagram came back as unreachable. Nothing is wrong with the socket.
        } catch (SocketException) {
          // Any other socket error ends this tick's reading; the next Update tries again.
          break;
        }
        ProcessDatagram((IPEndPoint)receiveFrom, receiveBuffer, length);
      }
    }

    // One datagram, dispatched. Kept separate so a simulated transport or a fuzz harness
    // can feed packets in without a socket. The handshake messages are read here; the
    // authenticated ones are delegated to NetConnection once the source is known.
    internal void ProcessDatagram(IPEndPoint from, byte[] data, int length) {
      Stats.DatagramsReceived++;
      Stats.BytesReceived += length;
      // Cleared before and after, so a connection from an earlier datagram can never be blamed for
      // this one's decode failure.
      authenticated = null;
      try {
        HandleDatagram(from, data, 0, length, false);
      } catch (Exception e) {
        // Bytes that do not decode. For an authenticated source that is a protocol error
        // worth dropping the connection for; anything else is just counted.
        Stats.Malformed++;
        NetConnection c = authenticated;
        if (c != null && c.State != ConnectionState.Disconnected) {
          // Exceptions that are not protocol errors also drop an authenticated connection, with a
          // different prefix.
          string reason = e is NetProtocolException ? "protocol error: " + e.Message
                        : "internal error: " + e.Message;
          if (c.State == ConnectionState.Connected)
            SendGoodbye(c, reason);
          Drop(c, reason, raiseEvent: true);
        }
      }
      authenticated = null;
    }

    // One decoded datagram. `relayed` is true only when it came out of a Relay and its
    // `from` is the route's virtual endpoint. Discovery, punches and relays are then
    // ignored; everything else gets the source check exactly as a direct datagram does,
    // because NetConnection never asks how an endpoint was reached, only whether it is the
    // one that authenticated.
    private void HandleDatagram(IPEndPoint from, byte[] data, int offset, int length, bool relayed) {
      if (length < 3)
        return;
      reader.Reset(data, offset, length);
      if (reader.ReadUShort() != Magic)
        return;

      var kind = (Kind)reader.ReadByte();
      double now = Now;

      switch (kind) {
        case Kind.ConnectRequest: HandleConnectRequest(from, length, now); break;
        case Kind.ConnectChallenge: HandleChallenge(from); break;
        case Kind.ConnectAccept: HandleAccept(from, now); break;
        case Kind.ConnectDeny: HandleDeny(from); break;
        case Kind.Data: HandleData(from, length, now); break;
        case Kind.Disconnect: HandleDisconnect(from); break;
        case Kind.DiscoveryRequest: if (!relayed) HandleDiscoveryRequest(from, length, now); break;
        case Kind.DiscoveryResponse: if (!relayed) HandleDiscoveryResponse(from, now); break;
        case Kind.Punch: if (!relayed) HandlePunch(from, length, now); break;
        case Kind.Relay: if (!relayed) HandleRelay(from, data, offset, length, now); break;
      }
    }

    private void HandleData(IPEndPoint from, int length, double now) {
      if (!byEndPoint.TryGetValue(from, out var c) || c.State != ConnectionState.Connected)
        return;
      // The token is what the other end authenticated a connection with, so knowing an
      // address is not enough to misfile one of its packets.
      if (reader.ReadBits(32) != c.Token)
        return;
      // The rate check comes before authenticated is set, so traffic over budget is never treated
      // as malformed.
      if (!c.AdmitInbound(length, now)) {
        // Over the inbound budget: the packet is dropped as if it had been lost, and
        // reliable traffic recovers from it as from any other loss.
        Stats.RateLimited++;
        return;
      }

      // Set before decoding, so a payload that fails to decode drops this connection.
      authenticated = c;

      delivered.Clear();
      c.ReadDataPacket(reader, now, delivered);
      // delivered is reused across datagrams, so only the message arrays themselves reach the
      // events.
      foreach (var (message, delivery) in delivered)
        events.Enqueue(new NetEvent {
          Type = NetEventType.Data,
          Connection = c,
          EndPoint = c.EndPoint,
          Data = message,
          Delivery = delivery
        });
    }

    private void HandleDisconnect(IPEndPoint from) {
      if (!byEndPoint.TryGetValue(from, out var c) || c.State != ConnectionState.Connected)
        return;
      // A goodbye forged from a spoofed address would disconnect its victim, so it is only
      // believed with the right token.
      if (reader.ReadBits(32) != c.Token)
        return;
      authenticated = c;
      string reason = reader.ReadString(MaxReasonBytes);
      // An empty or missing reason becomes "disconnected".
      Drop(c, string.IsNullOrEmpty(reason) ? "disconnected" : reason, raiseEvent: true);
    }

    // -------- The handshake, client side --------

    // Resent every HandshakeResendSeconds until answered. Carries the cookie of the last
    // challenge once one has arrived, and zeros in its place before that.
    private void SendConnectRequest(NetConnection c) {
      writer.Reset();
      WriteHeader(Kind.ConnectRequest);
      writer.WriteBits(appHash, 32);
      writer.WriteByte(Config.ProtocolVersion);
      writer.WriteBits(c.Nonce, 32);

      if (c.Cookie != null) {
        writer.WriteBytes(c.Cookie, 0, ConnectCookies.Length);
      } else {
        // Zero bytes in the cookie slot are what the server treats as "no cookie yet", so the
        // first request keeps the same layout as later ones.
        writer.PadToBytes(writer.ByteLength + ConnectCookies.Length);
      }
      // The hail length is a ushort, which is enough because MaxHailBytes is 1024.
      writer.WriteUShort((ushort)c.Hail.Length);
      writer.WriteBytes(c.Hail, 0, c.Hail.Length);

      // One datagram, not a datagram pair: the peer must either receive the whole of this
      // or have verified possession of the address with a cookie first.
      writer.PadToBytes(MinConnectRequestBytes);
      TransmitWriter(c.EndPoint);
      c.LastHandshakeSend = Now;
    }

    // A challenge carries the nonce we sent and the cookie to echo in the next request.
    private void HandleChallenge(IPEndPoint from) {
      if (!byEndPoint.TryGetValue(from, out var c) || c.State != ConnectionState.Connecting)
        return;
      // A challenge that does not echo our nonce is a guess at somebody else's attempt, and
      // following it would send the cookie to an address chosen by an attacker.
      if (reader.ReadBits(32) != c.Nonce)
        return;
      // Cookie copied into its own buffer because the next write to the shared writer
      // would otherwise overwrite the bytes it is compared against.
      reader.ReadBytes(cookieScratch, 0, ConnectCookies.Length);
      // A challenge carrying the cookie we already hold is ignored outright.
      if (c.Cookie != null && SameBytes(c.Cookie, cookieScratch))
        // Echoing it back would be a packet identical to the one we sent, and would draw
        // the identical challenge, forever.
        return;

      c.Cookie ??= new byte[ConnectCookies.Length];
      Buffer.BlockCopy(cookieScratch, 0, c.Cookie, 0, ConnectCookies.Length);
      // The retransmit timer sends at most one of these per interval on its own; answering
      // at once is limited so a stream of challenges cannot turn this into a sender.
      if (c.ChallengesAnswered++ < MaxImmediateChallengeAnswers)
        SendConnectRequest(c);
    }

    private void HandleAccept(IPEndPoint from, double now) {
      if (!byEndPoint.TryGetValue(from, out var c) || c.State != ConnectionState.Connecting)
        return;
      if (reader.ReadBits(32) != c.Nonce)
        return;

      authenticated = c;
      c.Token = reader.ReadBits(32);
      // Everything after the token is the acceptance payload.
      byte[] payload = reader.ReadBytes(reader.BitsRemaining / 8);

      MarkConnected(c, now);
      events.Enqueue(new NetEvent {
        Type = NetEventType.Connected,
        Connection = c,
        EndPoint = c.EndPoint,
        Data = payload
      });
    }

    private void HandleDeny(IPEndPoint from) {
      if (!byEndPoint.TryGetValue(from, out var c) || c.State != ConnectionState.Connecting)
        return;
      if (reader.ReadBits(32) != c.Nonce)
        return;

      authenticated = c;
      string reason = reader.ReadString(MaxReasonBytes);
      Drop(c, string.IsNullOrEmpty(reason) ? "refused" : reason, raiseEvent: true);
    }

    // -------- The handshake, server side --------

    private void HandleConnectRequest(IPEndPoint from, int length, double now) {
      if (!Config.AcceptConnections)
        return;
      // This is the datagram length, so padding counts and a short request cannot be padded by the
      // sender's claim.
      if (length < MinConnectRequestBytes)
        // Too small to be a request a real client ever sends. Silence, so this is not a
        // better amplifier than the one it was meant to be a defence against.
        return;
      if (reader.ReadBits(32) != appHash)
        return;

      byte version = reader.ReadByte();
      uint nonce = reader.ReadBits(32);
      // The cookie is read into scratch so it can be verified before anything is allocated.
      reader.ReadBytes(cookieScratch, 0, ConnectCookies.Length);

      uint address = IPv4.Key(from.Address);
      // An all-zero cookie is never sent to Verify. It always draws a fresh challenge.
      if (IsZero(cookieScratch) || !cookies.Verify(cookieScratch, address, from.Port, nonce, now)) {
        // No cookie, or one that does not verify or has expired: round-trip proof first.
        // The version, hail and identity are not read and nothing is retained until this
        // address has provably answered from here.
        SendChallenge(from, address, nonce, now);
        return;
      }

      HandleVerifiedRequest(from, address, version, nonce, now);
    }

    // A Connection Request from a source that has just proven it is listening to this
    // machine.
    private void HandleVerifiedRequest(IPEndPoint from, uint address, byte version,
                                       uint nonce, double now) {
      if (byEndPoint.TryGetValue(from, out var existing)) {
        // A matching nonce means the same attempt. A different nonce from the same address falls
        // through and replaces the old connection.
        if (existing.Nonce == nonce) {
          // The client's retry of a connection we already have, or one we have accepted
          // and whose answer was lost. Repeat our side and say nothing to the game twice.
          if (existing.State != ConnectionState.Connected || existing.AcceptPayload == null)
            return;
          existing.LastReceiveTime = now;
          if (now - existing.LastAcceptSent < MinAcceptRepeatSeconds)
            return;  // One Accept is plenty; let the back-off timer repeat it.
          // Only until something is acknowledged: the cheap end of the handshake must
          // never become a stream of packets to an address chosen by an attacker.
          if (!existing.AnyAcked)
            existing.AcceptedTime = now;
          SendAccept(existing, now);
          return;
        }
        // A new Connection Request from an address we still think is connected replaces
        // the old connection.
        Drop(existing, "replaced by a new connection from the same address",
             raiseEvent: true);
      }

      // A client that has proven its address has also proven it exists now, so it is
      // measured: one that sends far past what a client sends is refused even though it
      // answers challenges. The counters belong to real addresses only, so loopback
      // neither walks the table nor shares one bucket across every local peer.
      SourceTable.Source source = null;
      // Loopback sources get no SourceTable entry, so Source stays null and none of the per-source
      // limits apply.
      if (!IPv4.IsLoopback(address)) {
        source = sources.GetOrAdd(address, now);
        // GetOrAdd returns null when the table is full of live sources. The request is then
        // dropped without a reply.
        if (source == null)
          return;  // The table is full of live sources. New ones wait.
        string limitReason = CheckSourceLimits(source, now);
        if (limitReason != null) {
          Refuse(from, source, nonce, limitReason, now);
          return;
        }
      }

      // The version is judged only after source limits, so mismatched clients still use up their
      // handshake budget.
      if (version != Config.ProtocolVersion) {
        Refuse(from, source, nonce,
               $"version: version mismatch (server {Config.ProtocolVersion}, client {version})" +
               " - update your game", now);
        return;
      }
      if (connections.Count >= Config.MaxConnections) {
        Refuse(from, source, nonce, "full: the server is full", now);
        return;
      }

      byte[] hail = ReadHail();
      // Approve sees a hail that has been read and size-checked, but not the connection, which
      // does not exist yet.
      Approval answer = Approve(from, hail);
      if (!answer.Accepted) {
        Refuse(from, source, nonce, string.IsNullOrEmpty(answer.Reason) ? "refused" : answer.Reason, now);
        return;
      }
      // A null approval payload is sent as an empty one.
      AcceptConnection(from, source, nonce, hail, answer.Payload ?? Array.Empty<byte>(), now);
    }

    // Returns the refusal reason, or null if the source may connect.
    private string CheckSourceLimits(SourceTable.Source source, double now) {
      if (!sources.TryCountHandshake(source, now, Config.MaxHandshakesPerSource))
        return "busy: too many connection attempts from your address, try again in a few seconds";
      if (source.LiveConnections >= Config.MaxConnectionsPerSource)
        return "busy: too many connections from your address";
      return null;
    }

    // The hail is read only once the cheaper checks have passed, so a peer that is refused
    // anyway costs no allocation for it.
    private byte[] ReadHail() {
      int length = reader.ReadUShort();
      if (length > MaxHailBytes)
        throw new NetProtocolException("hail over the size limit");
      return reader.ReadBytes(length);
    }

    private void AcceptConnection(IPEndPoint from, SourceTable.Source source, uint nonce,
                                  byte[] hail, byte[] payload, double now) {
      // The approval payload is limited to 1024 bytes. A larger one throws before any connection
      // is created.
      if (payload.Length > 1024)
        throw new InvalidOperationException(
          $"approval payload of {payload.Length} bytes is over {1024}");

      // A copy, not the endpoint passed in: `from` can be the reused ReceiveFrom endpoint
      // or a Link endpoint, and the lookup key must not alias either.
      var c = AddConnection(new IPEndPoint(from.Address, from.Port), now);
      c.Nonce = nonce;
      // The token is never zero.
      c.Token = secureRandom.NextNonZeroUInt();
      c.AcceptPayload = payload;
      c.Source = source;
      // A null source means loopback, so there is nothing to count.
      if (source != null)
        source.LiveConnections++;

      MarkConnected(c, now);
      // MarkConnected has to run first, because SendAccept and later duplicate handling expect a
      // Connected state.
      SendAccept(c, now);

      // Raised last, once the connection is fully set up.
      events.Enqueue(new NetEvent {
        Type = NetEventType.Connected,
        Connection = c,
        EndPoint = c.EndPoint,
        Data = hail
      });
    }

    private void Refuse(IPEndPoint to, SourceTable.Source source, uint nonce, string reason,
                        double now) {
      Stats.ConnectsRefused++;
      // When TryDeny refuses, the refusal is still counted in Stats but no Deny packet is sent.
      if (source != null && !SourceTable.TryDeny(source, now))
        return;

      writer.Reset();
      WriteHeader(Kind.ConnectDeny);
      writer.WriteBits(nonce, 32);
      WriteReason(reason);
      TransmitWriter(to);
    }

    // Stateless: the cookie proves the address on the next request, and nothing is kept
    // about the requester until then.
    private void SendChallenge(IPEndPoint to, uint address, uint nonce, double now) {
      writer.Reset();
      WriteHeader(Kind.ConnectChallenge);
      writer.WriteBits(nonce, 32);   // Echoed so the client can tell this is its attempt.
      // The cookie binds the address, port and nonce at time now. A later request is accepted only
      // if all of these verify.
      cookies.Write(writer, address, to.Port, nonce, now);
      Stats.ChallengesSent++;
      TransmitWriter(to);
    }

    private void SendAccept(NetConnection c, double now) {
      // This timestamp gates repeats through MinAcceptRepeatSeconds.
      c.LastAcceptSent = now;
      writer.Reset();
      WriteHeader(Kind.ConnectAccept);
      writer.WriteBits(c.Nonce, 32);
      writer.WriteBits(c.Token, 32);
      writer.WriteBytes(c.AcceptPayload, 0, c.AcceptPayload.Length);
      TransmitWriter(c.EndPoint);
    }

    // -------- Discovery --------

    private void HandleDiscoveryRequest(IPEndPoint from, int length, double now) {
      if (!Config.AnswerDiscovery || length < MinDiscoveryRequestBytes)
        return;
      if (reader.ReadBits(32) != appHash)
        return;

      // Only neighbours get an answer. A server visible to the whole internet is a
      // reflection and amplification tool, and discovery is a LAN convenience.
      uint address = IPv4.Key(from.Address);
      if (!IPv4.IsPrivateOrLoopback(address))
        return;
      // At most one reply per second to the same address.
      if (!discoveryReplies.TryReply(address, now))
        return;

      byte[] packet = BuildDiscoveryAnswer(now); // null if the advertisement is too large
      // This check covers requests between MinDiscoveryRequestBytes and a full-size probe. An
      // answer that would be larger than the request that prompted it is not sent.
      if (packet == null || packet.Length > length)
        return;
      // The answer goes to the requester's own address, not to a broadcast address.
      Transmit(from, packet, packet.Length);    // never larger than the request
    }

    // Rebuilt at most once a second, so a flood of requests does not call the game's
    // advertisement callback once per packet.
    private byte[] BuildDiscoveryAnswer(double now) {
      if (now - advertBuiltAt < DiscoveryAdvertCacheSeconds)
        return advertPacket;
      advertBuiltAt = now;

      // DiscoveryAdvertisement may be null for a server that advertises nothing.
      byte[] advert = DiscoveryAdvertisement?.Invoke() ?? Array.Empty<byte>();
      if (advert.Length > MaxAdvertisementBytes) {
        advertPacket = null;
        return null;
      }

      writer.Reset();
      WriteHeader(Kind.DiscoveryResponse);
      writer.WriteBits(appHash, 32);
      writer.WriteBytes(advert, 0, advert.Length);
      // ToArray makes a copy, so the cached packet survives the next Reset of the shared writer.
      advertPacket = writer.ToArray();
      return advertPacket;
    }

    private void HandleDiscoveryResponse(IPEndPoint from, double now) {
      // DiscoverLocal resets both the time and the count. Answers that arrive before any call are
      // dropped, because lastDiscoveryRequest starts at negative infinity.
      if (now - lastDiscoveryRequest > DiscoveryListenSeconds || discoveryAnswersLeft <= 0)
        return;  // only within five seconds of asking, and only so many answers per sweep
      if (reader.ReadBits(32) != appHash)
        return;

      // Everything after the app hash is the advertisement. Any trailing partial byte is ignored.
      int advertLength = reader.BitsRemaining / 8;
      if (advertLength > MaxAdvertisementBytes)
        return;

      discoveryAnswersLeft--;
      events.Enqueue(new NetEvent {
        Type = NetEventType.DiscoveryResponse,
        EndPoint = new IPEndPoint(from.Address, from.Port),  // never `from`: its ReceiveFrom buffer is reused
        Data = reader.ReadBytes(advertLength)
      });
    }

    // -------- NAT traversal handlers --------

    private void HandlePunch(IPEndPoint from, int length, double now) {
      // Magic, kind, introduction id and flags, and nothing else.
      if (length != 8)
        return;
      uint introId = reader.ReadBits(32);
      byte flags = reader.ReadByte();

      // An introduction can stay in the table past Until until the next prune, so the time is
      // checked here as well.
      if (!punchIntros.TryGetValue(introId, out PunchIntro intro) || now > intro.Until)
        return;
      // Per introduction, not per sender: a punch can arrive from any address.
      if (!intro.Budget.Has(1, now)) return;
      intro.Budget.Take(1);

      if ((flags & PunchAnswerFlag) == 0) {
        // A first punch is answered once; an answer is not answered again, or two peers
        // would keep punching each other forever.
        Stats.PunchesAnswered++;
        SendPunchPacket(from, introId, answer: true);
      }
      events.Enqueue(new NetEvent {
        Type = NetEventType.Punched,
        EndPoint = new IPEndPoint(from.Address, from.Port),  // the reader and receiveFrom are both reused
        Tag = introId
      });
    }

    private void SendPunchPacket(IPEndPoint to, uint introId, bool answer) {
      writer.Reset();
      WriteHeader(Kind.Punch);
      writer.WriteBits(introId, 32);
      writer.WriteByte(answer ? PunchAnswerFlag : (byte)0);
      Stats.PunchesSent++;
      TransmitWriter(to);
    }

    private void HandleRelay(IPEndPoint from, byte[] data, int offset, int length, double now) {
      // A relay server forwards by id. A process that uses a relay unwraps datagrams from a
      // route it knows and handles the inner one as if it came from the route's virtual
      // endpoint. The 7-byte header must be followed by at least an inner header.
      if (length < 10)
        return;
      uint relayId = reader.ReadBits(32);

      if (Relay != null) {
        // With a forwarder set, this process acts as the relay server, and Relay datagrams are
        // never unwrapped for itself. The forwarder's answer is the only thing that picks the
        // target; null means drop.
        IPEndPoint target = Relay.Forward(from, relayId, length, now);
        if (target == null) {
          Stats.RelayDropped++;
          return;
        }
        Stats.RelayForwarded++;
        // Transmit always sends from index 0. A datagram at offset 0 can go out as it is, while
        // one nested at an offset must first be copied to the start of its own array.
        if (offset == 0) {
          Transmit(target, data, length);
          return;
        }
        byte[] copy = new byte[length];
        Buffer.BlockCopy(data, offset, copy, 0, length);
        Transmit(target, copy, length);
        return;
      }

      // The id alone is not enough: the datagram must also come from the server this route was
      // registered with.
      if (!relayRoutes.TryGetValue(relayId, out RelayRoute route) || !route.Server.Equals(from))
        return;
      route.LastUsed = now;
      Stats.RelayedIn++;
      // The inner datagram keeps its offset rather than being copied out: a peer's whole
      // defence is written against packets addressed to it directly.
      HandleDatagram(route.Virtual, data, offset + 7, length - 7, relayed: true);
    }

    private void TransmitRelayed(IPEndPoint to, byte[] data, int length) {
      if (!relayByVirtual.TryGetValue(to, out RelayRoute route))
        return;
      route.LastUsed = Now;

      // Magic, the Relay kind and the relay id, then the datagram itself.
      byte[] packet = new byte[7 + length];
      // The magic goes low byte first, then the high byte.
      packet[0] = (byte)(Magic & 0xFF);
      packet[1] = (byte)(Magic >> 8);
      packet[2] = (byte)Kind.Relay;
      // The relay id is written low byte first, four bytes in all.
      for (int i = 0; i < 4; i++)
        packet[3 + i] = (byte)(route.RelayId >> (8 * i));
      Buffer.BlockCopy(data, 0, packet, 7, length);
      Stats.RelayedOut++;
      Transmit(route.Server, packet, packet.Length);
    }

    // -------- Helpers --------

    private NetConnection AddConnection(IPEndPoint endPoint, double now) {
      var c = new NetConnection(endPoint, now, inbound);
      // The indexer overwrites any earlier mapping for the endpoint. Drop then removes only its
      // own entry.
      byEndPoint[endPoint] = c;
      connections.Add(c);
      return c;
    }

    private static void MarkConnected(NetConnection c, double now) {
      c.State = ConnectionState.Connected;
      c.AcceptedTime = now;
      c.LastReceiveTime = now;
    }

    private void Drop(NetConnection c, string reason, bool raiseEvent) {
      if (c.State == ConnectionState.Disconnected)
        return;
      c.State = ConnectionState.Disconnected;
      c.DisconnectReason = reason;
      connections.Remove(c);
      // The endpoint key may already belong to a newer connection, which must stay mapped.
      if (byEndPoint.TryGetValue(c.EndPoint, out var mapped) && mapped == c)
        byEndPoint.Remove(c.EndPoint);
      if (c.Source != null) {
        c.Source.LiveConnections--;
        // Stamping the source keeps it from being pruned straight after its last connection
        // closes.
        c.Source.LastUsed = Now;
        c.Source = null;
      }
      if (raiseEvent)
        events.Enqueue(new NetEvent {
          Type = NetEventType.Disconnected,
          Connection = c,
          EndPoint = c.EndPoint,
          Reason = reason
        });
    }

    // Sent three times by Disconnect. A goodbye that is lost otherwise costs the other end
    // a full TimeoutSeconds to find out about.
    private void SendGoodbye(NetConnection c, string reason) {
      writer.Reset();
      WriteHeader(Kind.Disconnect);
      writer.WriteBits(c.Token, 32);
      WriteReason(reason);
      TransmitWriter(c.EndPoint);
    }

    private void WriteHeader(Kind kind) {
      writer.WriteUShort(Magic);
      writer.WriteByte((byte)kind);
    }

    // UTF-8, at most MaxReasonBytes, and never cut mid code point.
    private void WriteReason(string reason) {
      byte[] bytes = Encoding.UTF8.GetBytes(reason ?? "");
      // The length is capped at MaxReasonBytes. A reason that fits keeps its full length, and the
      // loop below then does nothing.
      int length = Math.Min(bytes.Length, MaxReasonBytes);
      // Back up to a character boundary.
      while (length > 0 && length < bytes.Length && (bytes[length] & 0xC0) == 0x80)
        length--;
      // The count written is the byte length plus one. For example, a 5-byte reason is written as
      // 6.
      writer.WriteVarUInt((uint)(length + 1));
      writer.WriteBytes(bytes, 0, length);
    }

    private void TransmitWriter(IPEndPoint to) {
      Transmit(to, writer.Buffer, writer.ByteLength);
    }

    // Every packet out goes through here, which is the single place the simulation hooks
    // in. The production path is one counter increment and one send.
    private void Transmit(IPEndPoint to, byte[] data, int length) {
      // Virtual endpoints are wrapped and resent to the relay server. Loss and latency are then
      // applied to the real packet inside that second Transmit.
      if (NatWire.IsVirtual(to)) {
        TransmitRelayed(to, data, length);
        return;
      }
      // Loss is rolled before delay, so a dropped packet is never queued.
      if (Config.SimulatedLoss > 0 && simulationRandom.NextDouble() < Config.SimulatedLoss)
        return;
      double delay = Config.SimulatedLatency +
                     (Config.SimulatedJitter > 0 ? simulationRandom.NextDouble() * Config.SimulatedJitter : 0);
      if (delay > 0) {
        // A copy is needed because data is usually the shared writer buffer, which is reset by the
        // next send.
        byte[] copy = new byte[length];
        Buffer.BlockCopy(data, 0, copy, 0, length);
        delayedPackets.Add(new DelayedPacket {
          Due = Now + delay, To = new IPEndPoint(to.Address, to.Port), Data = copy
        });
        return;
      }
      SendNow(to, data, length);
    }

    private void SendDelayedPackets(double now) {
      for (int i = delayedPackets.Count - 1; i >= 0; i--) {
        var p = delayedPackets[i];
        if (p.Due > now)
          continue;
        // Swap-with-last removal. Order is not kept, so packets due together may leave in any
        // order. Walking backwards means the element moved into slot i was already examined.
        delayedPackets[i] = delayedPackets[delayedPackets.Count - 1];
        delayedPackets.RemoveAt(delayedPackets.Count - 1);
        SendNow(p.To, p.Data, p.Data.Length);
      }
    }

    private void SendNow(IPEndPoint to, byte[] data, int length) {
      Stats.DatagramsSent++;
      Stats.BytesSent += length;

      // The hook runs even after Dispose, and it takes the place of any socket or link send.
      if (SendHook != null) {
        SendHook(to, data, length);
        return;
      }
      // After Dispose, packets whose delay falls due are discarded here.
      if (disposed)
        return;
      if (link != null) {
        link.Send(to, data, length);
        return;
      }

      try {
        // to may be the reused receive endpoint. SendTo only reads it during the call.
        socket.SendTo(data, 0, length, SocketFlags.None, to);
      } catch (SocketException) {
        // Most often ECONNREFUSED surfacing late, or an unreachable network - there is no
        // route to the address in the packet, which on its own says nothing about whether
        // anyone is listening. Connect times out.
      }
    }

    // -------- Small byte helpers --------

    private static bool IsZero(byte[] bytes) {
      foreach (byte b in bytes)
        if (b != 0)
          return false;
      return true;
    }

    private static bool SameBytes(byte[] a, byte[] b) {
      if (a.Length != b.Length)
        return false;
      for (int i = 0; i < a.Length; i++)
        if (a[i] != b[i])
          return false;
      return true;
    }

    private static uint Fnv1a(string s) {
      // 0x811C9DC5 and 0x01000193 are the standard 32-bit FNV-1a offset basis and prime. The
      // multiply wraps modulo 2^32.
      uint hash = 0x811C9DC5;
      foreach (char c in s) {
        // The hash runs over UTF-16 code units, not UTF-8 bytes, so both ends must hash the same
        // string the same way.
        hash ^= c;
        hash *= 0x01000193;
      }
      return hash;
    }

    private sealed class PunchIntro {
      public double Until;
      public TokenBucket Budget;
    }

    private sealed class RelayRoute {
      public uint RelayId;
      public IPEndPoint Server;
      public IPEndPoint Virtual;
      public double LastUsed;
    }
  }
}
