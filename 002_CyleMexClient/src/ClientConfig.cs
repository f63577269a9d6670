using System.IO;
using Newtonsoft.Json.Linq;
using GameCommons.CustomContent;

namespace CyleMex.Client
{
    /// <summary>
    /// Client-side options: the server this build connects to, read from the `server` entry of a
    /// json file. Unspecified or unreadable values fall back to the defaults below.
    /// </summary>
    public sealed class ClientConfig
    {
        public const string DefaultHost = "play.server.example";
        public const int DefaultPort = 8088;

        public string Host = "play.server.example";
        public int    Port = 8088;

        // The endpoint as the player would read it out.
        public string ServerLabel => Host + ":" + Port;

        /// <summary>
        /// The server packed into this build, or the default value for a plain build.
        /// </summary>
        public Hash32 BaseHash;

        /// <summary>
        /// Hook that adjusts the transport options this client build uses.
        /// </summary>
        public System.Action<Net.NetConfig> TuneNet;

        /// <summary>Reads <c>server</c>; a missing entry keeps the default.</summary>
        public static ClientConfig Load(string jsonPath, out string problem)
        {
            var settings = new ClientConfig();
            problem = null;
            try
            {
                // A missing path or file is not a problem. Defaults are returned and problem stays
                // null.
                if (string.IsNullOrEmpty(jsonPath) || !File.Exists(jsonPath)) return settings;
                var root = JObject.Parse(File.ReadAllText(jsonPath));
                // A non-string `server` value throws here, and the catch reports it as a problem
                // with defaults kept.
                string server = (string)root["server"];
                if (server == null) return settings; // absent = defaults
                if (TryParseAddress(server, out string host, out int port))
                {
                    settings.Host = host;
                    settings.Port = port;
                }
                else problem = "'" + server + "' is not a server address (host or host:port)";
            }
            catch (System.Exception e) { problem = jsonPath + ": " + e.Message; }
            return settings;
        }

        /// <summary>
        /// Splits "host" or "host:port" into a normalized host name and port.
        /// </summary>
        public static bool TryParseAddress(string text, out string host, out int port)
        {
            host = null;
            // Without an explicit ":port", the default port is returned.
            port = DefaultPort;
            text = (text ?? "").Trim();
            if (text.Length == 0) return false;
            int colon = text.LastIndexOf(':');
            if (colon >= 0)
            {
                // More than one colon (such as an IPv6 literal) is refused.
                if (colon != text.IndexOf(':')) return false;
                if (!int.TryParse(text.Substring(colon + 1), out port)) return false;
                // Port 0 and values above 65535 are refused, even though int.TryParse accepts
                // them.
                if (port < 1 || port > 65535) return false;
                text = text.Substring(0, colon).Trim();
            }
            // 253 is the longest DNS name in text form. An empty host such as ":8088" is refused.
            if (text.Length == 0 || text.Length > 253) return false;
            // ASCII label-ish characters only. IdnMapping is not used: its validation
            // differs between .NET Framework and modern .NET, and a punycode round-trip
            // would silently change the string the player sees in the config file.
            foreach (char c in text)
                if (!char.IsLetterOrDigit(c) || c >= 128)
                    if (c != '.' && c != '-') return false;
            // Lowercasing is invariant, so the host compares the same under any culture.
            host = text.ToLowerInvariant();
            return true;
        }
        public string BuildId = "";
        public double WelcomeTimeoutSeconds = 10;
        public double ResolveTimeoutSeconds = 10;

        // The client rejoins on its own when the server drops away.
        public bool AutoReconnect = true;

        /// <summary>
        /// How long a join must last before the server is judged healthy again.
        /// </summary>
        public double StableSeconds = 10;

        public double RequestTimeoutSeconds = 15;
        public int MaxPendingRequests = 16;

        // The system resolver (IPv4 and IPv6); replaceable, e.g. in tests.
        public System.Func<string, System.Threading.Tasks.Task<System.Net.IPAddress[]>> Resolve
            = System.Net.Dns.GetHostAddressesAsync;
    }
}
