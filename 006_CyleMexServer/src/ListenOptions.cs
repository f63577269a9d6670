using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    public sealed class ListenOptions
    {
        /// <summary>
        /// Empty means the room has no password.
        /// </summary>
        public string Password = "";
        public string ServerVersion = "";
        public string HostName;
        public byte[] HostSecret;
        public BadWords BadWords = BadWords.None;
        public StandardContent Content;
        public RoomSettings Settings;
        /// <summary>The typed game type this process runs. Null plays Standard.</summary>
        public PackageSnapshot GameType;
        /// <summary>The base layer under Lua-only code.</summary>
        public IContentSource BaseSource;
        /// <summary>Persistent save data for typed content. Null won't save.</summary>
        public SaveStore Saves;
        public ListenMode Mode;
        /// <summary>
        /// Port 8088 is tried first, then the fallbacks in order.
        /// </summary>
        public int PreferredPort = 8088;
        public int[] FallbackPorts = new[] { 8089, 8090, 8091 };
        public IMatchRunnerFactory Runners;
        public IServerLog Log;
        public IServerClock Clock;
        /// <summary>Applies Listen-only policy to the server configuration.</summary>
        public System.Action<ServerConfig> Tune;
        public RendezvousSetup Rendezvous;
    }
}
