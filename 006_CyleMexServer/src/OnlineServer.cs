using System;
using System.Globalization;
using System.IO;
using System.Net;
using GameCommons.Lua;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    /// <summary>
    /// The online server as its start (006_CyleMexServer/start) runs it: a ServerHost of the online kind
    /// (rooms, chat, game types, hosted-game listings and relays) on one port, ticked by a ServerRunner.
    /// </summary>
    public sealed class OnlineServer
    {
        private OnlineServer(ServerHost host, ServerRunner runner)
        {
            Host = host;
            Runner = runner;
        }

        public ServerHost Host { get; }
        public ServerRunner Runner { get; }

        /// <summary>
        /// Arguments: PORT BIND-ADDRESS [DATA-FOLDER [GAME-TYPE-FOLDER [GAME-TYPE-POLICY]]]. Port 0 takes a free
        /// port; the data folder defaults to StreamingAssets/Data beside the program, game types to GameTypes/
        /// beside it; the policy (Open, Curated or Off) defaults to ServerConfig's. The chat, names and room
        /// names are filtered by the data folder's System/badWords.xml, as the game filters them.
        /// </summary>
        public static OnlineServer Start(string[] args, IServerLog log)
        {
            var port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8088;
            var bind = IPAddress.Parse(args.Length > 1 ? args[1] : "127.0.0.1");
            var data = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "Data");
            var gameTypes = args.Length > 3 ? args[3] : Path.Combine(AppContext.BaseDirectory, "GameTypes");
            var clock = new StopwatchClock();
            LuaTypes.RegisterOnce();
            var baseSource = ContentSources.LoadBase(data);
            var content = StandardContent.Load(baseSource, new DebugLuaLog());
            var config = new ServerConfig { Kind = ServerKind.Online, Port = port, BindAddress = bind, BaseHash = content.BaseHash };
            if (args.Length > 4) config.GameTypePolicy = Enum.Parse<GameTypePolicy>(args[4], ignoreCase: true);
            var badWords = Path.Combine(data, "System", "badWords.xml");
            try { config.BadWords = File.Exists(badWords) ? BadWords.Load(badWords) : BadWords.None; }
            catch (Exception e) { log.Warn("word list " + badWords + ": " + e.Message); }
            var store = new DiskGameTypeStore(gameTypes, config.GameTypePolicy, null, content.BaseHash, config.ServerVersion, log);
            var runners = new MatchRunnerFactory(_ => new MatchRunner(baseSource, new MatchRunnerOptions { AllowPrediction = true, Log = log }));
            var services = new ServerServices(clock, log, content, runners, store, new InProcessValidationService(baseSource), baseSource);
            var host = new ServerHost(config, services);
            host.Start();
            return new OnlineServer(host, ServerRunner.Start(host, clock, 30, log, "CyleMex server"));
        }
    }
}
