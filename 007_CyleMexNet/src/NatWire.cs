using System.Net;

namespace CyleMex.Net
{
    /// <summary>
    /// Sizes on the wire for hole punching and relaying, and the endpoints that stand for
    /// relayed peers: each relay session gets an address in 240.0.0.0/8, which no real
    /// datagram comes from, so a relayed peer never collides with a directly reached one.
    /// </summary>
    public static class NatWire
    {
        /// <summary>The length of a hole-punch datagram.</summary>
        public const int PunchBytes = 8;

        public const int RelayHeaderBytes = 7;

        public const int MinRelayedBytes = 3;

        /// <summary>
        /// Whether an endpoint is one the client assigned to a relayed peer rather than one
        /// the network reported.
        /// </summary>
        public static bool IsVirtual(IPEndPoint endPoint)
        {
            // Top octet 240.
            return endPoint != null && (IPv4.Key(endPoint.Address) & 0xFF000000u) == 0xF0000000u;
        }

        /// <summary>
        /// The endpoint for a relayed peer, purely deterministic so every translator agrees:
        /// the relay id's low byte picks the port, the rest the address.
        /// </summary>
        public static IPEndPoint VirtualEndPoint(uint relayId)
        {
            var key = 0xF0000000u | (relayId >> 8);
            return new IPEndPoint(new IPAddress(new[]
            {
                (byte)(key >> 24), (byte)(key >> 16), (byte)(key >> 8), (byte)key
            }), 1024 + (int)(relayId & 0xFF));
        }
    }
}
