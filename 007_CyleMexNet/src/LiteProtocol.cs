/*
 * Provides an accept-or-deny result for connection approval and a class of traffic counters.
 */
using System;

namespace CyleMex.Net
{
    public struct Approval
    {
        public bool Accepted;
        public byte[] Payload;
        public string Reason;

        public static Approval Accept(byte[] payload)
        {
            // A null payload becomes an empty array, so an Approval built by Accept never has a
            // null Payload. Deny leaves Payload null, and Accept leaves Reason null.
            return new Approval { Accepted = true, Payload = payload ?? Array.Empty<byte>() };
        }

        public static Approval Deny(string reason)
        {
            return new Approval { Accepted = false, Reason = reason };
        }
    }

    public sealed class NetStats
    {
        public long DatagramsReceived, BytesReceived;
        public long DatagramsSent, BytesSent;
        public long RateLimited, Malformed;
        public long ChallengesSent, ConnectsRefused;
        public long PunchesSent, PunchesAnswered;
        public long RelayedOut, RelayedIn, RelayForwarded, RelayDropped;
    }
}
