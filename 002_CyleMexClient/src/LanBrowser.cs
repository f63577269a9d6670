using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using CyleMex.Net;

namespace CyleMex.Client
{
    /// <summary>
    /// Games that other copies answer for on this network.
    ///
    /// Every known game port is probed, one datagram per port, only while the browser is running, so several games
    /// sharing a machine are all found.
    /// </summary>
    public sealed class LanBrowser : IDisposable
    {
        /// <summary>Every UDP game port this build can bind, in the order games are given ports.</summary>
        public static readonly int[] Ports = { 8088, 8089, 8090, 8091 };

        /// <summary>How often the list is asked about again while it stays open.</summary>
        public const double AskSeconds = 2;

        /// <summary>A game that stops answering is dropped from the list after this.</summary>
        public const double ForgetSeconds = 7;

        /// <summary>One game found on this network: where it answered from, what it said, and when.</summary>
        public sealed class LanGame
        {
            internal LanGame(IPEndPoint endPoint, in LanAdvert advert, double seenAt)
            {
                EndPoint = endPoint;
                Advert = advert;
                SeenAt = seenAt;
            }
            public IPEndPoint EndPoint { get; }
            public LanAdvert Advert { get; internal set; }
            public double SeenAt { get; internal set; }
            /// <summary>
            /// Only adverts at wire version 25, the same number the scanner's config uses, are
            /// joinable.
            /// </summary>
            public bool Compatible => Advert.WireVersion == 25;
            public string Address => EndPoint.Address + ":" + EndPoint.Port;
        }

        private readonly Func<double> clock;
        private readonly Action<NetConfig> tune;
        private readonly int[] ports;
        private NetPeer peer;
        private double nextAskAt;
        private bool changed;
        private readonly Dictionary<IPEndPoint, LanGame> games = new Dictionary<IPEndPoint, LanGame>();
        private readonly List<LanGame> rows = new List<LanGame>();
        private readonly List<IPEndPoint> gone = new List<IPEndPoint>();

        /// <summary>This machine's own addresses as they stood when scanning started, kept so the listing can recognise a
        /// loopback twin of a game (see <see cref="HasLanTwin"/>); refreshed on every <see cref="Start"/>.</summary>
        private List<IPAddress> ownAddresses = new List<IPAddress>();

        /// <param name="clock">
        /// A monotonic seconds clock. Left null for a stopwatch; tests pass one of their own.
        /// </param>
        /// <param name="tune">
        /// Optionally adjusts the networking configuration the scanner uses.
        /// </param>
        /// <param name="ports">
        /// The ports to probe; null for <see cref="Ports"/>.
        /// </param>
        public LanBrowser(Func<double> clock = null, Action<NetConfig> tune = null, int[] ports = null)
        {
            this.ports = ports ?? Ports;
            // The stopwatch starts when the browser is built, so the clock counts from
            // construction, not from Start.
            if (clock == null)
            {
                var watch = Stopwatch.StartNew();
                clock = () => watch.Elapsed.TotalSeconds;
            }
            this.clock = clock;
            this.tune = tune;
        }

        public bool Active => peer != null;

        /// <summary>What is on the network now, sorted by room name and then address so the list keeps still while games come and go.</summary>
        public IReadOnlyList<LanGame> Games => rows;

        /// <summary>Why the browser could not look: there is no usable network here. Null while it can.</summary>
        public string Problem { get; private set; }

        /// <summary>Looks a listed game up by where it answered from.</summary>
        public bool TryGet(IPEndPoint endPoint, out LanGame game)
        {
            foreach (LanGame candidate in rows)
            {
                if (candidate.EndPoint.Equals(endPoint)) { game = candidate; return true; }
            }
            game = null;
            return false;
        }

        public void Start()
        {
            if (peer != null) return;
            try
            {
                // The same protocol number as Compatible's check; changing one without the other
                // marks every game incompatible.
                var config = new NetConfig { ProtocolVersion = 25, Clock = clock };
                config.DiscoveryAddress = LanAddress.Override ?? config.DiscoveryAddress;
                tune?.Invoke(config);
                peer = new NetPeer(config);
                Problem = null;
                // Taken after the peer is made, so a failed start keeps the previous addresses.
                ownAddresses = LocalAddresses.PrivateIPv4();
            }
            catch (Exception exception)
            {
                peer = null;
                Problem = "Can't look for games on your network: " + exception.Message;
            }
            // Reached even after a failure, so a later Start with a working network asks at once.
            nextAskAt = clock();
        }

        public void Stop()
        {
            peer?.Dispose();
            // Found games are kept through a stop and age out on later Updates past seven seconds.
            peer = null;
        }

        public void Dispose() => Stop();

        /// <summary>Looks again now rather than waiting out the next interval.</summary>
        public void Refresh() => nextAskAt = clock();

        /// <summary>Asks again when due, reads the answers, forgets games that went quiet.
        /// Returns true when the list itself changed.</summary>
        public bool Update()
        {
            double now = clock();
            if (peer != null)
            {
                // Scheduling from now rather than from the old due time means a late Update never
                // fires several asks in a row.
                if (now >= nextAskAt) { nextAskAt = now + AskSeconds; Ask(); }
                try { peer.Update(); }
                catch (Exception) { /* one bad datagram must not close the screen */ }
                // Only datagrams are read; other events are drained and ignored so they do not
                // build up.
                while (peer.Poll(out var received))
                {
                    if (received.Type == NetEventType.Datagram) Answer(received.EndPoint, received.Data, now);
                }
            }
            // Expired keys are gathered first because a dictionary cannot lose entries while being
            // enumerated. This still runs when stopped, so the list empties within seven seconds.
            gone.Clear();
            foreach (var pair in games)
                if (now - pair.Value.SeenAt > ForgetSeconds) gone.Add(pair.Key);
            foreach (var endPoint in gone) games.Remove(endPoint);
            if (gone.Count > 0) changed = true;
            // Rebuild runs only on a change, so the sorted list keeps its order between real
            // changes.
            if (!changed) return false;
            changed = false;
            Rebuild();
            return true;
        }

        /// <summary>Sends a discovery probe to every game port.</summary>
        private void Ask()
        {
            try
            {
                foreach (int port in ports) peer.DiscoverLocal(port);
            }
            catch (Exception)
            {
                // A network that cannot be scanned is tried again on the next round, not reported as fatal.
            }
        }

        private void Answer(IPEndPoint from, byte[] data, double now)
        {
            if (from == null || !MessageCodec.TryDecodeLanAdvert(data, out var advert, out _))
                return;

            // An advert names the port its game plays from, and a probe is always sent to that same port, so a remote
            // answer from a different port was not aimed at a game this machine could join. Loopback answers are exempt.
            if (advert.Port != from.Port && !IPAddress.IsLoopback(from.Address)) return;

            // A fresh endpoint is made for the key so a reused or changed received endpoint cannot
            // alter a stored key.
            var key = new IPEndPoint(from.Address, from.Port);
            if (games.TryGetValue(key, out var game))
            {
                // Only fields shown in a row count as a change; a new SeenAt alone keeps the list
                // from being rebuilt.
                if (!SameRow(game.Advert, advert)) changed = true;
                game.Advert = advert;
                game.SeenAt = now;
                return;
            }
            games[key] = new LanGame(key, advert, now);
            changed = true;
        }

        private static bool SameRow(in LanAdvert a, in LanAdvert b) =>
            a.WireVersion == b.WireVersion
            && a.ServerName == b.ServerName
            && a.Room.Name == b.Room.Name
            && a.Room.HostName == b.Room.HostName
            && a.Room.Phase == b.Room.Phase
            && a.Room.Players == b.Room.Players
            && a.Room.MaxPlayers == b.Room.MaxPlayers
            && a.Room.MatchType == b.Room.MatchType
            && a.Room.ModeName == b.Room.ModeName
            && a.Room.ArenaName == b.Room.ArenaName
            && a.Room.HasPassword == b.Room.HasPassword
            && a.Room.AllowSpectators == b.Room.AllowSpectators;

        /// <summary>
        /// The games worth showing: what the scanner found on the network, minus a loopback answer whose game this machine
        /// also answered for on one of its own addresses (see <see cref="HasLanTwin"/>).
        /// </summary>
        private void Rebuild()
        {
            rows.Clear();
            foreach (var game in games.Values)
            {
                // A loopback answer is hidden only when the same game also answered from one of
                // this machine's listed addresses, so one game is not shown twice.
                if (IPAddress.IsLoopback(game.EndPoint.Address) && HasLanTwin(game)) continue;
                rows.Add(game);
            }
            rows.Sort((a, b) =>
            {
                // Name ties fall back to the address text so equal names keep a fixed order
                // between rebuilds.
                int byName = string.Compare(a.Advert.Room.Name, b.Advert.Room.Name, StringComparison.OrdinalIgnoreCase);
                return byName != 0 ? byName : string.CompareOrdinal(a.Address, b.Address);
            });
        }

        /// <summary>
        /// True when the list also carries an answer from one of this machine's own addresses on the same port, with the
        /// same server name and room name.
        /// </summary>
        private bool HasLanTwin(LanGame local)
        {
            foreach (var other in games.Values)
            {
                if (other == local) continue;
                // Own addresses are only the private IPv4 ones found at Start; a twin on any other
                // address is not recognised.
                if (!ownAddresses.Contains(other.EndPoint.Address)) continue;
                if (other.EndPoint.Port != local.EndPoint.Port) continue;
                if (other.Advert.ServerName != local.Advert.ServerName) continue;
                if (other.Advert.Room.Name != local.Advert.Room.Name) continue;
                return true;
            }
            return false;
        }
    }
}
