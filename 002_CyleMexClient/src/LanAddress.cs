using System;
using System.Net;

namespace CyleMex.Client
{
    /// <summary>
    /// -nq-lan-address ADDRESS: where this run's LAN discovery probes go instead of the broadcast
    /// address, and where a host's LAN endpoints are punched.
    /// </summary>
    public static class LanAddress
    {
        const string Flag = "-nq-lan-address";

        /// <summary>The run's address, or null when the flag is absent or not an IPv4 address.</summary>
        public static IPAddress Override { get; } = Read(Environment.GetCommandLineArgs());

        /// <summary>A LAN endpoint as this run reaches it: the override's address on the same port.</summary>
        public static IPEndPoint Point(IPEndPoint lan) => Override == null || lan == null ? lan : new IPEndPoint(Override, lan.Port);

        static IPAddress Read(string[] args)
        {
            int at = Array.IndexOf(args, Flag);
            return at >= 0 && at + 1 < args.Length && IPAddress.TryParse(args[at + 1], out var address)
                && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? address : null;
        }
    }
}
