using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    /// <summary>A game host's own in-process server: a <see cref="ServerHost"/> on its loop thread,
    /// with one fixed room and the packages in RAM.</summary>
    public sealed class ListenHost : IDisposable
    {
        /// <summary>
        /// Room for the host and up to seventeen others; BuildConfig copies this into the server
        /// config, where Validate accepts 1..4096.
        /// </summary>
        public const int MaxConnections = 18;

        readonly ServerHost host;
        readonly ServerRunner runner;
        readonly MemoryGameTypeStore store;
        readonly IContentSource baseSource;
        bool stopped;

        ListenHost(ServerHost host, ServerRunner runner, ListenMode mode, IReadOnlyList<IPAddress> lan, MemoryGameTypeStore store, IContentSource baseSource)
        {
            this.host = host; this.runner = runner; this.store = store; this.baseSource = baseSource;
            Mode = mode; LanAddresses = lan;
        }

        public ListenMode Mode { get; }
        public int Port => host.Port;
        public IReadOnlyList<IPAddress> LanAddresses { get; }
        public bool IsRunning => runner.IsRunning;
        public Exception Crash => runner.Crash;

        /// <summary>The rendezvous link's last verdict, or null when this isn't a public host.</summary>
        public RendezvousStatus Rendezvous => host.RendezvousLink?.Current;

        /// <summary>The loop host.</summary>
        internal ServerHost Host => host;

        /// <summary>
        /// Offers a finished custom game's package for the room about to be opened, pinned in the
        /// store. True when there's nothing to pin; false when there's no store or no base.
        /// </summary>
        public bool Pin(PackageSnapshot gameType)
        {
            // No custom game means nothing needs pinning, so that counts as success.
            if (gameType == null) return true;
            // A store exists only when a base source was given, so both checks fail together when
            // the host has no base.
            if (store == null || baseSource == null) return false;
            store.Pin(gameType, gameType.Summarize(baseSource));
            return true;
        }

        /// <summary>Binds the port up front (so "port in use" surfaces here, on the host's thread),
        /// then runs the loop on its own thread.</summary>
        public static ListenHost Start(ListenOptions options, out string error)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (options.Content == null) throw new ArgumentException("a listen host needs its content", nameof(options));
            // The secret seeds the host's player-key below; fewer than 16 bytes is refused before
            // any socket is opened.
            if (options.HostSecret == null || options.HostSecret.Length < 16) throw new ArgumentException("a listen host needs the host's install secret", nameof(options));
            var settings = options.Settings;
            // The packages this host serves, in RAM: the base game always; a hosted custom game's
            // package once it is added or pinned.
            var store = options.BaseSource != null ? StoreFor(null, options.BaseSource) : null;
            GameTypeContent content = options.Content;
            // A zero hash means the base game, which needs no package of its own.
            if (!settings.GameType.IsZero)
            {
                // A missing package, a hash mismatch or no base means the room's type isn't here.
                if (options.GameType == null || options.GameType.Hash != settings.GameType || options.BaseSource == null)
                {
                    error = "That game type isn't available on this PC.";
                    return null;
                }

                // The room runs on the custom game's content, while each ServerHost below still
                // gets options.Content.
                content = GameTypeContent.Load(options.BaseSource, options.GameType, null);
                if (!content.Database.Report.IsUsable)
                {
                    error = "That game type doesn't load: " +
                            (content.Database.Report.Issues.FirstOrDefault(i => i.Severity == IssueSeverity.Error)?.Message ?? "it has errors");
                    return null;
                }

                // The store is non-null here, since the check above already returned when
                // BaseSource was null.
                store.AddCurated(options.GameType, options.GameType.Summarize(options.BaseSource));
            }

            // Normalize may rewrite the settings in place; the adjusted copy is what goes into
            // every config built below.
            error = RoomSettingsRules.Normalize(ref settings, content, options.BadWords ?? BadWords.None, 0);
            if (error != null) return null;

            var clock = options.Clock ?? new StopwatchClock();
            var log = options.Log ?? NullServerLog.Instance;
            var lan = options.Mode == ListenMode.Lan ? LocalAddresses.PrivateIPv4() : new List<IPAddress>();
            // Only an empty list is filled, so LAN addresses the caller set already are kept as
            // given.
            if (options.Rendezvous != null && options.Rendezvous.LanAddresses.Count == 0)
                options.Rendezvous.LanAddresses.AddRange(lan);

            // Try the preferred port, then the fallbacks.
            var candidates = new List<int> { options.PreferredPort };
            // The preferred port is always tried first; duplicates in the fallbacks are tried
            // again.
            if (options.FallbackPorts != null) candidates.AddRange(options.FallbackPorts);

            string lastError = null;
            foreach (var port in candidates)
            {
                // Each attempt builds a fresh config, so Tune runs once per port tried.
                var config = BuildConfig(options, settings, port);
                var server = new ServerHost(config, new ServerServices(clock, log, options.Content, options.Runners, store, null, options.BaseSource));
                // Only a socket error moves on to the next port; any other exception from Start
                // leaves this method.
                try { server.Start(); }
                catch (System.Net.Sockets.SocketException e) { lastError = $"UDP {port}: {e.Message}"; continue; }

                // The host's own player-key, from its install secret and the bound port.
                config.ListenRoom.HostKey = PlayerKey.Derive(options.HostSecret, IPAddress.Loopback.ToString(), server.Port);

                log.Info($"listen host on {config.BindAddress}:{server.Port} ({options.Mode}{(options.Rendezvous != null ? ", listed online" : "")})");
                // Once the loop thread owns the server, the ServerHost should be reached only
                // through ListenHost.
                var runner = ServerRunner.Start(server, clock, 0, log, "NQ listen server");
                return new ListenHost(server, runner, options.Mode, lan, store, options.BaseSource);
            }

            // Only the last socket error is reported; with ports 7777 and 7778 tried, the text
            // lists "7777, 7778".
            error = "No free port for the game (tried UDP " + string.Join(", ", candidates) + "). " + lastError;
            return null;
        }

        /// <summary>One content entry over the base - for a game's host, or a room's own package
        /// the host pinned.</summary>
        public static MemoryGameTypeStore StoreFor(PackageSnapshot gameType, IContentSource baseSource)
        {
            // Curated-only here, while the server itself allows official and curated types.
            var store = new MemoryGameTypeStore(GameTypePolicy.CuratedOnly, PackageLimits.Protocol);
            if (gameType != null) store.AddCurated(gameType, gameType.Summarize(baseSource));
            return store;
        }

        internal static ServerConfig BuildConfig(ListenOptions options, RoomSettings settings, int port)
        {
            var lan = options.Mode == ListenMode.Lan;
            var config = new ServerConfig
            {
                Kind = ServerKind.ListenServer,
                Port = port,
                BindAddress = lan ? IPAddress.Any : IPAddress.Loopback,
                MaxConnections = MaxConnections,
                ServerName = string.IsNullOrWhiteSpace(options.HostName) ? "A player's PC" : options.HostName + "'s PC",
                ServerVersion = options.ServerVersion ?? "",
                BaseHash = options.Content.BaseHash,
                GameTypePolicy = GameTypePolicy.OfficialAndCurated,
                MaxRooms = 1,
                FullEvery = lan && options.Rendezvous == null ? 1 : 2,
                AnswerDiscovery = lan,
                ListenRoom = new ListenRoomSetup { Settings = settings, Password = options.Password ?? "" },
                Rendezvous = lan ? options.Rendezvous : null,
                BadWords = options.BadWords ?? BadWords.None,
                MaxHostedRooms = 0,
                Saves = options.Saves,
            };
            // Tune runs last, so it can override any value set above.
            options.Tune?.Invoke(config);
            return config;
        }

        public void Stop()
        {
            // A second Stop or Dispose does nothing.
            if (stopped) return;
            stopped = true;
            runner.Abort();
            // The host is disposed only once the loop thread has ended.
            if (runner.Join(TimeSpan.FromSeconds(2))) host.Dispose();
        }

        public void Dispose() => Stop();
    }
}
