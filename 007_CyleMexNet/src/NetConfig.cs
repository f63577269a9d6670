using System;
using System.Net;

namespace CyleMex.Net
{
    /// <summary>The settings of one <see cref="NetPeer"/>; set before the peer is made.</summary>
    public sealed class NetConfig
    {
        public bool AcceptConnections;
        public bool AnswerDiscovery;
        public int Port;
        public IPAddress BindAddress;
        public int MaxConnections = 128;
        public byte ProtocolVersion = Protocol.WireVersion;
        /// <summary>Seconds; null means a stopwatch started with the peer.</summary>
        public Func<double> Clock;
        public int Mtu = 1200;
        /// <summary>Null picks InboundLimits.Server() for a peer that accepts connections, Client() otherwise.</summary>
        public InboundLimits Inbound;
        public string AppId = "CyleMex";
        public IDatagramLink Link;
        public Action<NetPeer> Created;
        /// <summary>Where DiscoverLocal sends its probe besides loopback: the LAN broadcast address unless a run points it elsewhere.</summary>
        public IPAddress DiscoveryAddress = IPAddress.Broadcast;

        public double HandshakeWindowSeconds = 10;
        public double KeepAliveSeconds = 1;
        public double ConnectTimeoutSeconds = 10;
        public double HandshakeResendSeconds = 0.5;
        public double TimeoutSeconds = 15;
        public int MaxHandshakesPerSource = 20;
        public int MaxConnectionsPerSource = 8;

        public double SimulatedLoss;
        public double SimulatedLatency;
        public double SimulatedJitter;
    }

    /// <summary>What one connection may send us: a byte and a packet budget, each a rate with a burst.</summary>
    public sealed class InboundLimits
    {
        public double BytesPerSecond;
        public double BurstBytes;
        public double PacketsPerSecond;
        public double BurstPackets;

        /// <summary>A server hears input, requests and uploads from each client.</summary>
        public static InboundLimits Server() => new InboundLimits
        {
            BytesPerSecond = 512 * 1024, BurstBytes = 1024 * 1024, PacketsPerSecond = 2000, BurstPackets = 4000,
        };

        /// <summary>A client hears snapshots and downloads from its server.</summary>
        public static InboundLimits Client() => new InboundLimits
        {
            BytesPerSecond = 8 * 1024 * 1024, BurstBytes = 16 * 1024 * 1024, PacketsPerSecond = 20000, BurstPackets = 40000,
        };
    }
}
