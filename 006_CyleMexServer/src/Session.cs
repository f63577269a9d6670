/*
 * Session holds one welcomed connection's identity, address, state, room and message budgets.
 * SessionLimits meters that session's traffic with token buckets and a one-second flood counter.
 * SessionTable indexes live sessions by connection and by player key, and IdAllocator hands out
 * their ushort player ids. A player id is allocated from PlayerIds before the session is added,
 * and Remove returns it to the pool.
 */
using System.Collections.Generic;
using System.Net;
using CyleMex.Net;

namespace CyleMex.Server
{
    /// <summary>One welcomed player connection: who it is, where it is, and its message budgets.</summary>
    public sealed class Session
    {
        public Session(NetConnection connection, ushort playerId, string name, PlayerKey key, double now)
        {
            Connection = connection;
            PlayerId = playerId;
            Name = name;
            Key = key;
            Address = connection.EndPoint.Address;
            LastActivity = now;
            Limits = new SessionLimits(now);
        }

        public NetConnection Connection { get; }
        public ushort PlayerId { get; }
        public ushort Id => PlayerId;
        public string Name { get; }
        public PlayerKey Key { get; }
        public IPAddress Address { get; }
        public SessionState State { get; set; }
        public bool Ended => State == SessionState.Ended;
        public Room Room { get; set; }
        public SessionLimits Limits { get; }
        public double LastActivity { get; set; }
        /// <summary>
        /// RoundTrip in seconds becomes whole milliseconds, truncated: 0.0456 s reads as 45.
        /// </summary>
        public int PingMs => (int)(Connection.RoundTrip * 1000);
        /// <summary>The match serial a prediction fault was last reported for (one report per match).</summary>
        public ushort FaultReportedForMatch { get; set; }
        /// <summary>When the next chat error line may be sent to this player.</summary>
        public double NextErrorLineAt { get; set; }

        public override string ToString() => $"#{PlayerId} '{Name}' ({Address})";
    }

    /// <summary>A session's budgets (RateLimits): reliable messages, input, chat lines and mode commands.</summary>
    public sealed class SessionLimits
    {
        private readonly TokenBucket reliable, input, chat, modeCommands;
        private double floodWindowStart;
        private int floodReliable, floodInput;

        public SessionLimits(double now)
        {
            reliable = new TokenBucket(RateLimits.ReliablePerSecond, RateLimits.ReliableBurst, now);
            // The input burst equals its per-second rate, so at most one second of unused input
            // can be banked.
            input = new TokenBucket(RateLimits.InputPerSecond, RateLimits.InputPerSecond, now);
            chat = new TokenBucket(RateLimits.ChatLinesPerSession / RateLimits.ChatWindowSeconds, RateLimits.ChatLinesPerSession, now);
            // Mode commands use the reliable rate and burst in a bucket of their own, so commands
            // and other reliable messages never spend each other's budget.
            modeCommands = new TokenBucket(RateLimits.ReliablePerSecond, RateLimits.ReliableBurst, now);
            floodWindowStart = now;
        }

        /// <summary>Over the burst budget a message is dropped; sustained sending past the flood rate ends the session.</summary>
        public Admission Admit(double now, Delivery delivery)
        {
            // The flood window is fixed, not sliding. It restarts on the first message at least
            // one second after it began, and both counters reset together.
            if (now - floodWindowStart >= 1) { floodWindowStart = now; floodReliable = 0; floodInput = 0; }
            var isInput = delivery == Delivery.Input;
            // Every delivery other than Input counts as reliable. Counting happens before the
            // bucket check, so messages the bucket drops still move a sender toward Flood.
            if (isInput ? ++floodInput > RateLimits.InputFloodPerSecond : ++floodReliable > RateLimits.FloodPerSecond)
                return Admission.Flood;
            var bucket = isInput ? input : reliable;
            // Checking before taking means a refused message costs the bucket nothing.
            if (!bucket.Has(1, now)) return Admission.Drop;
            bucket.Take(1);
            return Admission.Ok;
        }

        public bool TryChat(double now) => TryTake(chat, now);

        public bool TryModeCommand(double now) => TryTake(modeCommands, now);

        private static bool TryTake(TokenBucket bucket, double now)
        {
            if (!bucket.Has(1, now)) return false;
            bucket.Take(1);
            return true;
        }
    }

    /// <summary>The live sessions, by connection and by player key, and the player-id pool they draw from.</summary>
    public sealed class SessionTable
    {
        private readonly List<Session> all = new List<Session>();
        private readonly Dictionary<NetConnection, Session> byConnection = new Dictionary<NetConnection, Session>();

        public IReadOnlyList<Session> All => all;
        public int Count => all.Count;
        /// <summary>Player ids for sessions and bots alike.</summary>
        public IdAllocator PlayerIds { get; } = new IdAllocator();
        public int LivePlayerIds => PlayerIds.LiveCount;

        public Session Find(NetConnection connection)
            => connection != null && byConnection.TryGetValue(connection, out var session) ? session : null;

        public Session FindByKey(PlayerKey key)
        {
            // This is a linear scan that returns the first session holding the key.
            foreach (var session in all) if (session.Key == key) return session;
            return null;
        }

        public void Add(Session session)
        {
            all.Add(session);
            byConnection[session.Connection] = session;
        }

        public void Remove(Session session)
        {
            // A session that is not in the list returns early, so removing it twice never frees
            // its id twice.
            if (!all.Remove(session)) return;
            byConnection.Remove(session.Connection);
            PlayerIds.Free(session.PlayerId);
        }
    }

    /// <summary>Ids 1..65535, lowest free first; 0 means none is free.</summary>
    public sealed class IdAllocator
    {
        private readonly SortedSet<ushort> freed = new SortedSet<ushort>();
        private readonly HashSet<ushort> live = new HashSet<ushort>();
        private int next = 1;

        public int LiveCount => live.Count;

        public ushort Allocate()
        {
            ushort id;
            // Freed ids are reused lowest first, before new ones. For example, after allocating 1,
            // 2 and 3 and freeing 2, the next calls return 2 and then 4.
            if (freed.Count > 0) { id = freed.Min; freed.Remove(id); }
            else if (next <= ushort.MaxValue) id = (ushort)next++;
            else return 0;
            live.Add(id);
            return id;
        }

        public void Free(ushort id)
        {
            // Ids that are not live, such as 0 or an id already freed, are ignored, so the freed
            // set never holds duplicates or foreign ids.
            if (live.Remove(id)) freed.Add(id);
        }
    }
}
