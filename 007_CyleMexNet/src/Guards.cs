/*
 * Provides the pieces for guarding the handshake: IPv4 keys, cryptographic randomness, stateless
 * connect cookies, per-address handshake counts, per-address reply spacing and a token bucket.
 * ConnectCookies, SourceTable and ReplyLimiter all take addresses as the 32-bit keys that IPv4.Key
 * makes. SourceTable and ReplyLimiter cap how many addresses they track and remove idle ones only
 * when full or when Prune is called.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace CyleMex.Net
{
    /// <summary>IPv4 addresses as 32-bit keys, first octet highest.</summary>
    public static class IPv4
    {
        public static uint Key(IPAddress address)
        {
            // Null and non-IPv4 addresses all give key 0, and an IPv4-mapped IPv6 address gives
            // the same key as the plain IPv4 address.
            if (address == null) return 0;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            if (address.AddressFamily != AddressFamily.InterNetwork) return 0;
            byte[] b = address.GetAddressBytes();
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }

        public static bool IsLoopback(uint key) => (key >> 24) == 127;

        public static bool IsPrivateOrLoopback(uint key)
        {
            return IsLoopback(key)
                || (key & 0xFF000000u) == 0x0A000000u
                || (key & 0xFFF00000u) == 0xAC100000u
                || (key & 0xFFFF0000u) == 0xC0A80000u;
        }
    }

    /// <summary>Cryptographic randomness for nonces, tokens and keys.</summary>
    public sealed class SecureRandom : IDisposable
    {
        private readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
        private readonly byte[] four = new byte[4];

        public uint NextUInt()
        {
            rng.GetBytes(four);
            return BitConverter.ToUInt32(four, 0);
        }

        public uint NextNonZeroUInt()
        {
            uint value;
            // Draws again on zero, so the result is never zero.
            do { value = NextUInt(); } while (value == 0);
            return value;
        }

        public void NextBytes(byte[] into) => rng.GetBytes(into);

        /// <summary>
        /// Returns a value from 0 to int.MaxValue - 1 and needs no instance.
        /// </summary>
        public static int NextInt() => RandomNumberGenerator.GetInt32(int.MaxValue);

        public void Dispose() => rng.Dispose();
    }

    /// <summary>
    /// Stateless connect cookies: a time stamp and a MAC over the address, port, nonce and stamp,
    /// so a request that echoes one proves the sender hears this machine at that address.
    /// </summary>
    public sealed class ConnectCookies : IDisposable
    {
        public const int Length = 16;
        /// <summary>
        /// A cookie is the 4-byte stamp followed by the first 12 of the 32 HMAC bytes.
        /// </summary>
        private const int MacBytes = Length - 4;
        private const double LifetimeSeconds = 10;

        private readonly HMACSHA256 mac;
        private readonly byte[] input = new byte[14];

        public ConnectCookies(SecureRandom random)
        {
            var key = new byte[32];
            random.NextBytes(key);
            mac = new HMACSHA256(key);
        }

        public void Write(BitWriter w, uint address, int port, uint nonce, double now)
        {
            uint stamp = (uint)Math.Max(0, Math.Floor(now));
            // WriteBits puts the stamp low byte first, which is the order Verify's
            // BitConverter.ToUInt32 reads on little-endian hardware.
            w.WriteBits(stamp, 32);
            byte[] sum = Sign(address, port, nonce, stamp);
            w.WriteBytes(sum, 0, MacBytes);
        }

        public bool Verify(byte[] cookie, uint address, int port, uint nonce, double now)
        {
            if (cookie == null || cookie.Length < Length) return false;
            uint stamp = BitConverter.ToUInt32(cookie, 0);
            // Stamps more than 1 second ahead or more than 10 seconds old fail before any hashing;
            // at now 100.5, a stamp of 90 is 10.5 seconds old and fails.
            if (stamp > now + 1 || now - stamp > LifetimeSeconds) return false;
            byte[] sum = Sign(address, port, nonce, stamp);
            int diff = 0;
            // Every byte is compared and the differences are ORed, so the time taken does not
            // depend on where the first mismatch is.
            for (int i = 0; i < MacBytes; i++) diff |= sum[i] ^ cookie[4 + i];
            return diff == 0;
        }

        private byte[] Sign(uint address, int port, uint nonce, uint stamp)
        {
            // The 14 input bytes are the address, the port cut to 16 bits, the nonce and the
            // stamp.
            BitConverter.TryWriteBytes(new Span<byte>(input, 0, 4), address);
            BitConverter.TryWriteBytes(new Span<byte>(input, 4, 2), (ushort)port);
            BitConverter.TryWriteBytes(new Span<byte>(input, 6, 4), nonce);
            BitConverter.TryWriteBytes(new Span<byte>(input, 10, 4), stamp);
            return mac.ComputeHash(input);
        }

        public void Dispose() => mac.Dispose();
    }

    /// <summary>The handshake bookkeeping per remote address: attempts in the current window, live connections.</summary>
    public sealed class SourceTable
    {
        public sealed class Source
        {
            /// <summary>
            /// Kept up to date by callers; Prune keeps a source while this is above zero.
            /// </summary>
            public int LiveConnections;
            public double LastUsed;
            internal double WindowStart;
            internal int Handshakes;
            internal double LastDeny = double.NegativeInfinity;
        }

        private const int MaxSources = 4096;
        private const double DenySeconds = 0.25;

        private readonly double windowSeconds;
        private readonly Dictionary<uint, Source> sources = new Dictionary<uint, Source>();
        private readonly List<uint> expired = new List<uint>();

        public SourceTable(double windowSeconds)
        {
            this.windowSeconds = Math.Max(1, windowSeconds);
        }

        public int Count => sources.Count;

        /// <summary>Null when the table is full of sources that are still in use.</summary>
        public Source GetOrAdd(uint address, double now)
        {
            if (sources.TryGetValue(address, out var source))
            {
                source.LastUsed = now;
                return source;
            }
            if (sources.Count >= MaxSources)
            {
                Prune(now);
                // A null result tells the caller that this address cannot be tracked.
                if (sources.Count >= MaxSources) return null;
            }
            source = new Source { LastUsed = now, WindowStart = now };
            sources.Add(address, source);
            return source;
        }

        public bool TryCountHandshake(Source source, double now, int max)
        {
            // The window restarts only once it has run out. A count over the limit still
            // increments, so with max 3 a fourth try in the same window fails, as does every later
            // try until the window restarts.
            if (now - source.WindowStart > windowSeconds)
            {
                source.WindowStart = now;
                source.Handshakes = 0;
            }
            source.LastUsed = now;
            return ++source.Handshakes <= max;
        }

        /// <summary>Whether a refusal may be sent to this source now: a few a second at most.</summary>
        public static bool TryDeny(Source source, double now)
        {
            // With 0.25 seconds between refusals, a source gets at most four a second; the first
            // refusal always passes because LastDeny starts at negative infinity.
            if (now - source.LastDeny < DenySeconds) return false;
            source.LastDeny = now;
            return true;
        }

        public void Prune(double now)
        {
            // Only idle sources with no live connections are removed; one idle past the window
            // would get a fresh window anyway.
            expired.Clear();
            foreach (var kv in sources)
                if (kv.Value.LiveConnections <= 0 && now - kv.Value.LastUsed > windowSeconds) expired.Add(kv.Key);
            foreach (uint key in expired) sources.Remove(key);
        }
    }

    /// <summary>At most one reply per address per interval, for a bounded number of addresses.</summary>
    public sealed class ReplyLimiter
    {
        private readonly double seconds;
        private readonly int maxSources;
        private readonly Dictionary<uint, double> last = new Dictionary<uint, double>();
        private readonly List<uint> expired = new List<uint>();

        public ReplyLimiter(double seconds, int maxSources)
        {
            this.seconds = seconds;
            this.maxSources = maxSources;
        }

        public bool TryReply(uint address, double now)
        {
            if (last.TryGetValue(address, out double at))
            {
                // A known address inside its interval is refused without its time being updated,
                // so the interval runs from the last reply actually sent.
                if (now - at < seconds) return false;
            }
            else if (last.Count >= maxSources)
            {
                Prune(now);
                // New addresses are refused while the table is still full after pruning.
                if (last.Count >= maxSources) return false;
            }
            last[address] = now;
            return true;
        }

        public void Prune(double now)
        {
            // Entries whose interval has passed would be allowed anyway, so removing them changes
            // no answer.
            expired.Clear();
            foreach (var kv in last)
                if (now - kv.Value >= seconds) expired.Add(kv.Key);
            foreach (uint key in expired) last.Remove(key);
        }
    }

    /// <summary>
    /// Starts full and refills lazily in Has at rate tokens per second, up to burst. With rate 0.5
    /// and burst 3, an emptied bucket gets one token back after 2 seconds.
    /// </summary>
    public sealed class TokenBucket
    {
        private readonly double rate, burst;
        private double tokens, at;

        public TokenBucket(double rate, double burst, double now)
        {
            this.rate = rate;
            this.burst = burst;
            tokens = burst;
            at = now;
        }

        public bool Has(double n, double now)
        {
            // Only forward time refills; an earlier now leaves both the balance and the timestamp
            // unchanged.
            if (now > at)
            {
                tokens = Math.Min(burst, tokens + (now - at) * rate);
                at = now;
            }
            return tokens >= n;
        }

        /// <summary>
        /// Does not check the balance, so callers test Has first.
        /// </summary>
        public void Take(double n) => tokens -= n;
    }
}
