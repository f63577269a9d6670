/*
 * Holds three server helpers: the standard game type built from base content alone, per-address
 * rate limits, and a check for names that imitate staff or the server. IpLimits creates an entry
 * with two token buckets the first time it sees an address and touches that entry on every query.
 * Prune drops an entry once it has been idle long enough that a new entry would start in the same
 * full state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using GameCommons.Lua;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    /// <summary>The standard game type: the base content with no package.</summary>
    public sealed class StandardContent : GameTypeContent
    {
        public StandardContent(ContentDatabase database) : base(database) { }

        /// <summary>
        /// Passes a null package to GameTypeContent.Load, and the cast throws unless Load returns a
        /// StandardContent in that case.
        /// </summary>
        public static StandardContent Load(IContentSource baseSource, ILuaLog log = null)
            => (StandardContent)GameTypeContent.Load(baseSource, null, log);
    }

    /// <summary>Per-address limits shared by every session from one address: chat lines, joins and room creation.</summary>
    public sealed class IpLimits
    {
        private sealed class Entry
        {
            public TokenBucket Chat, Joins;
            public double LastCreate = double.NegativeInfinity, LastUsed;
        }

        private readonly ServerConfig config;
        private readonly Dictionary<IPAddress, Entry> entries = new Dictionary<IPAddress, Entry>();

        public IpLimits(ServerConfig config) => this.config = config;

        public bool TryChat(IPAddress address, double now) => TryTake(For(address, now).Chat, now);

        public bool TryJoin(IPAddress address, double now) => TryTake(For(address, now).Joins, now);

        /// <summary>
        /// LastCreate starts at negative infinity, so an address's first create is always allowed;
        /// each later one needs CreateGameSeconds since the last Created call.
        /// </summary>
        public bool CanCreate(IPAddress address, double now) => now - For(address, now).LastCreate >= config.CreateGameSeconds;

        public void Created(IPAddress address, double now) => For(address, now).LastCreate = now;

        /// <summary>Forgets addresses unused for longer than any limit remembers.</summary>
        public void Prune(double now)
        {
            // The chat bucket refills fully in ChatWindowSeconds and the three join tokens in
            // three JoinGameSeconds, so an entry idle past the longest of these is no different
            // from a fresh one. For example, windows of 20, 60 and 10 seconds keep entries for 60
            // seconds.
            var keep = Math.Max(Math.Max(config.ChatWindowSeconds, config.CreateGameSeconds), config.JoinGameSeconds * 3);
            var old = new List<IPAddress>();
            foreach (var item in entries) if (now - item.Value.LastUsed > keep) old.Add(item.Key);
            foreach (var address in old) entries.Remove(address);
        }

        private Entry For(IPAddress address, double now)
        {
            if (!entries.TryGetValue(address, out var entry))
            {
                // Chat allows ChatLinesPerIp lines at once, refilled over the window; 10 lines in
                // 20 seconds is 0.5 a second. Joins allow three at once, then one per
                // JoinGameSeconds, and the 0.001 floor keeps a zero setting from dividing by zero.
                entries[address] = entry = new Entry
                {
                    Chat = new TokenBucket(config.ChatLinesPerIp / config.ChatWindowSeconds, config.ChatLinesPerIp, now),
                    Joins = new TokenBucket(1 / Math.Max(0.001, config.JoinGameSeconds), 3, now),
                };
            }
            entry.LastUsed = now;
            return entry;
        }

        private static bool TryTake(TokenBucket bucket, double now)
        {
            // Take only after Has, because TokenBucket.Take does not check the balance.
            if (!bucket.Has(1, now)) return false;
            bucket.Take(1);
            return true;
        }
    }

    /// <summary>Names only the server may wear.</summary>
    public static class Identity
    {
        private static readonly string[] Reserved = { "admin", "administrator", "moderator", "mod", "server", "system", "staff", "official" };
        private static readonly string[] ReservedStarts = { "admin", "moderator", "cylemex" };

        /// <summary>Judged on the letters alone, with look-alike digits read as letters ("4dm1n" is "admin").</summary>
        public static bool LooksReserved(string name)
        {
            var letters = new StringBuilder();
            // A null name counts as empty, has no letters and so never matches.
            foreach (var c in (name ?? "").ToLowerInvariant())
            {
                // Digits become the letters they resemble and everything outside a to z is
                // dropped, so "Mod_3rator" reads as "moderator".
                var l = c switch { '0' => 'o', '1' => 'i', '3' => 'e', '4' => 'a', '5' => 's', '7' => 't', _ => c };
                if (l >= 'a' && l <= 'z') letters.Append(l);
            }
            var text = letters.ToString();
            foreach (var word in Reserved) if (text == word) return true;
            // The prefix list also catches longer names: "CyleMex Fan" becomes "cylemexfan" and
            // matches.
            foreach (var start in ReservedStarts) if (text.StartsWith(start, StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
