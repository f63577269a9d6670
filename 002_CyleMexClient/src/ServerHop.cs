using System;
using System.Net;
using CyleMex.Net;

namespace CyleMex.Client
{
    /// <summary>
    /// Moves a client from the server it started on to a game hosted on another machine.
    ///
    /// The ways in:
    ///   - Join by the menu (LAN) or by a typed host:port: connect directly.
    ///   - Join with an invite: punch toward the host's endpoints; the first one that answers is
    ///     joined directly, and if none do, the game is reached through the relay the invite named.
    ///   - Join your own hosted game: connect to this PC's own server.
    ///
    /// Leaving or losing the link ends the hop.
    /// </summary>
    public sealed class ServerHop : IDisposable
    {
        /// <summary>How long joining this PC's own game may take, in seconds.</summary>
        public const double JoinSeconds = 12;

        private readonly ClientSession session;
        private string playerName;
        private byte[] secret;
        private string password;
        private bool asSpectator;
        private PunchAttempt punch;
        private HostIntro intro;
        private IPEndPoint relayServer;
        private double deadline;
        private bool disposed;

        public ServerHop(ClientSession session)
        {
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            session.Welcomed += OnWelcomed;
            session.RoomJoined += OnRoomJoined;
            session.RoomLeft += OnRoomLeft;
            session.Disconnected += OnDisconnected;
            session.RequestCompleted += OnRequestCompleted;
            session.Punched += OnPunched;
        }

        public HopState State { get; private set; }
        public HopKind Kind { get; private set; }
        public bool Active => State != HopState.None;

        /// <summary>The server being linked up with, as shown in the join messages.</summary>
        public string Label { get; private set; } = "";
        public string Address { get; private set; } = "";

        public bool Relayed { get; private set; }

        public PendingRequest JoinRequest { get; private set; }

        /// <summary>Null when cancelled. Otherwise, text ready to be put in front of the player.</summary>
        public event Action<string> Ended;
        public event Action<HopState> Changed;

        public void JoinLan(IPEndPoint host, string label, string password, bool asSpectator, string playerName, byte[] secret)
        {
            if (host == null) { throw new ArgumentNullException(nameof(host)); }
            Begin(HopKind.Lan, label ?? host.ToString(), password, asSpectator, playerName, secret);
            Connect(host.Address.ToString(), host.Port, null);
        }

        public void JoinAddress(string host, int port, string password, bool asSpectator, string playerName, byte[] secret)
        {
            Begin(HopKind.Address, host + ":" + port, password, asSpectator, playerName, secret);
            Connect(host, port, null);
        }

        /// <summary>
        /// Punch toward the host's public and LAN endpoints. The first endpoint that answers is joined
        /// directly; if none answers before the punch window closes, the game is reached through the relay.
        /// </summary>
        public void JoinHosted(in HostIntro hostIntro, IPEndPoint relayServer, string password,
            bool asSpectator, string playerName, byte[] secret, double now)
        {
            Begin(HopKind.Match, HostedLabel(hostIntro.HostName), password, asSpectator, playerName, secret);
            intro = hostIntro;
            this.relayServer = relayServer;

            var endpoints = new System.Collections.Generic.List<IPEndPoint> { hostIntro.Host.ToEndPoint() };
            if (hostIntro.LanEndPoints != null)
            {
                foreach (WireEndPoint extra in hostIntro.LanEndPoints) { endpoints.Add(LanAddress.Point(extra.ToEndPoint())); }
            }
            // The host's public endpoint is tried first and its LAN endpoints after it; the
            // attempt starts counting from now.
            punch = new PunchAttempt(hostIntro.IntroId, endpoints, now, 3, 0.2);

            // Remember the id so the host's punches are accepted.
            session.ExpectPunches(hostIntro.IntroId, 20);

            SetState(HopState.Punching);
            // Update runs at once so the first punches go out in this call rather than on the next
            // frame.
            Update(now);
        }

        /// <summary>
        /// Join the game this same process is hosting, on its own port. No join request is sent: the hop
        /// waits for the room to be joined, and gives up after <see cref="JoinSeconds"/>.
        /// </summary>
        public void JoinOwnHost(int port, string playerName, byte[] secret, double now)
        {
            Begin(HopKind.OwnHost, "This PC", "", false, playerName, secret);
            // With now at 100, a join still unfinished after 112 ends the hop.
            deadline = now + JoinSeconds;
            Connect(IPAddress.Loopback.ToString(), port, null);
        }

        private void Begin(HopKind kind, string label, string password, bool asSpectator, string playerName, byte[] secret)
        {
            Kind = kind;
            Label = label ?? "";
            this.password = password ?? "";
            this.asSpectator = asSpectator;
            this.playerName = playerName;
            this.secret = secret;
            // Every join clears the punch, intro, relay, request and address, so nothing from an
            // earlier hop carries into this one.
            punch = null;
            intro = default;
            relayServer = null;
            Relayed = false;
            JoinRequest = null;
            Address = "";
            // An infinite deadline means Update never times the hop out; only JoinOwnHost sets a
            // finite one.
            deadline = double.PositiveInfinity;
        }

        private void Connect(string host, int port, string label)
        {
            Address = host + ":" + port;
            SetState(HopState.Connecting);
            session.ConnectOnce(host, port, playerName, secret, label);
        }

        /// <summary>
        /// Resends punches and finds out when the game can be joined. Until <see cref="Active"/> turns
        /// false again, keep calling this after every frame of inbound traffic.
        /// </summary>
        public void Update(double now)
        {
            // After Dispose, Update does nothing.
            if (disposed) { return; }

            // While punching, Update returns early, so the deadline check below never applies to
            // this state.
            if (State == HopState.Punching && punch != null)
            {
                foreach (IPEndPoint target in punch.Due(now))
                {
                    session.SendPunch(target, punch.IntroId);
                }

                // The outcome is checked after sending, so a direct answer or a failed attempt
                // moves the hop on in the same call.
                if (punch.State == PunchState.Direct) { ConnectDirect(); }
                else if (punch.State == PunchState.Failed) { ConnectRelayed(); }
                return;
            }

            if ((State == HopState.Connecting || State == HopState.Joining) && now > deadline)
            {
                End(Kind == HopKind.OwnHost
                    ? "The game on this PC did not start."
                    : Label + " did not answer.");
            }
        }

        public void Cancel()
        {
            // Cancelling hands Ended a null message, which marks a cancel rather than a failure.
            if (Active) { End(null); }
        }

        public void Dispose()
        {
            // The handlers attached in the constructor are removed once; a second Dispose does
            // nothing.
            if (disposed) { return; }
            disposed = true;
            session.Welcomed -= OnWelcomed;
            session.RoomJoined -= OnRoomJoined;
            session.RoomLeft -= OnRoomLeft;
            session.Disconnected -= OnDisconnected;
            session.RequestCompleted -= OnRequestCompleted;
            session.Punched -= OnPunched;
        }

        /// <summary>
        /// The host replied to a punch: connect to the endpoint that answered.
        /// </summary>
        private void ConnectDirect()
        {
            // Found is read before the attempt is dropped.
            IPEndPoint target = punch.Found;
            punch = null;
            Connect(target.Address.ToString(), target.Port, Label);
        }

        /// <summary>
        /// Reaches the game through the online server's relay. If the host named no relay or the route
        /// cannot be added, the game cannot be joined.
        /// </summary>
        private void ConnectRelayed()
        {
            punch = null;
            // A RelayId of 0 or no relay server means no relay route is tried, and the hop ends
            // below.
            IPEndPoint target = intro.RelayId != 0 && relayServer != null ? session.AddRelayRoute(intro.RelayId, relayServer) : null;
            if (target == null)
            {
                End("Couldn't reach " + Label + ": its network blocks the connection, and the online server can't relay it right now.");
                return;
            }

            Relayed = true;
            Connect(target.Address.ToString(), target.Port, Label + " (through the online server)");
        }

        private void OnPunched(IPEndPoint from, uint introId)
        {
            // Punches are ignored unless they answer the attempt under way.
            if (State == HopState.Punching && punch != null && punch.Heard(from, introId))
            {
                ConnectDirect();
            }
        }

        private void OnWelcomed(ServerWelcome welcome)
        {
            // Welcomes matter only while this hop is connecting; any other time they are ignored.
            if (State != HopState.Connecting) { return; }

            if (welcome.ServerKind != ServerKind.Host)
            {
                End(Address + " is a CyleMex server, not a game on a player's PC: pick it in Options → Server to play there.");
                return;
            }

            SetState(HopState.Joining);
            // The own-host hop sends no join request; OnRoomJoined or the deadline finishes it.
            if (Kind == HopKind.OwnHost) { return; }

            // A ListenRoomId of 0 means the host has no room to join yet.
            if (welcome.ListenRoomId == 0)
            {
                End("The game on " + Label + " isn't open yet.");
                return;
            }

            JoinRequest = session.JoinGame(welcome.ListenRoomId, password, asSpectator);

            // A request that fails at once ends the hop here.
            if (JoinRequest.IsDone && !JoinRequest.Result.Succeeded && State == HopState.Joining)
            {
                End(JoinRequest.Result.Message ?? "Couldn't join the game on " + Label + ".");
            }
        }

        private void OnRoomJoined(GameJoined joined)
        {
            if (State == HopState.Joining) { SetState(HopState.InRoom); }
        }

        private void OnRequestCompleted(RequestResult result)
        {
            // Only this hop's own join request is handled here.
            if (JoinRequest == null || !ReferenceEquals(result.Request, JoinRequest)) { return; }
            if (State != HopState.Joining) { return; }
            if (result.Succeeded) { return; } // OnRoomJoined moves the hop on.

            End(result.Message ?? "Couldn't join the game on " + Label + ".");
        }

        private void OnRoomLeft(RoomExit exit)
        {
            if (State != HopState.InRoom && State != HopState.Joining) { return; }

            // Only an exit the server sent ends the hop here.
            if (!exit.FromServer) { return; }
            End(exit.Message);
        }

        private void OnDisconnected(DisconnectInfo info)
        {
            // A disconnect during punching does not end the hop; the punch attempt decides its
            // outcome.
            if (!Active || State == HopState.Punching) { return; }
            End(info.Message ?? "Lost the connection to " + Label + ".");
        }

        /// <summary>
        /// The state is set to None before Ended runs, so its handlers already see Active as false.
        /// </summary>
        private void End(string message)
        {
            punch = null;
            SetState(HopState.None);
            Ended?.Invoke(message);
        }

        private void SetState(HopState state)
        {
            // Setting the same state again raises no Changed event.
            if (State == state) { return; }
            State = state;
            Changed?.Invoke(state);
        }

        private static string HostedLabel(string hostName)
        {
            // " Ann " gives "Ann's PC"; a blank or null name gives "the host's PC".
            return string.IsNullOrWhiteSpace(hostName) ? "the host's PC" : hostName.Trim() + "'s PC";
        }
    }
}
