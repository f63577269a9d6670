using System.Collections.Generic;
using CyleMex.Net;

namespace CyleMex.Server
{
    /// <summary>
    /// The encoded browser pages, rebuilt as the games change.
    ///
    /// Pages aligned to 32 are cached by cursor and rebuilt only when the
    /// game list has changed and the cached page is older than MaxAgeSeconds;
    /// other cursors are built on every request.
    /// </summary>
    public sealed class GamePages
    {
        /// <summary>
        /// Bumped on every change; a cached page built at an older version is stale.
        /// </summary>
        private int version;

        public void Invalidate() => version++;

        /// <summary>`rows` is sampled only when the page is actually built.</summary>
        public byte[] Page(ushort cursor, System.Func<IReadOnlyList<RoomSummary>> rows, double now)
        {
            // Unaligned cursors are never cached, so each request builds its page again.
            if (cursor % 32 != 0) return Build(cursor, rows());

            if (cache.TryGetValue(cursor, out CachedPage cached)
                && (cached.Version == version || now - cached.BuiltAt < MaxAgeSeconds))
                return cached.Bytes;
            IReadOnlyList<RoomSummary> all = rows();
            cached = new CachedPage { Bytes = Build(cursor, all), Version = version, BuiltAt = now };
            // Only cursors inside the list are kept, which bounds the cache; cursor 0 is kept even
            // when the list is empty.
            if (cursor < all.Count || cursor == 0) cache[cursor] = cached;   // 0 is Total == 0
            return cached.Bytes;
        }

        private static byte[] Build(ushort cursor, IReadOnlyList<RoomSummary> all)
        {
            // The total is capped at 65535 to fit the ushort fields.
            int total = System.Math.Min(all.Count, 65535);
            // Clamped at 0 so a cursor past the end gives an empty page; with 70 rows, cursor 64
            // takes 6 and next is 0.
            int take = System.Math.Max(0, System.Math.Min(32, total - cursor));
            var page = new RoomSummary[take];
            for (int i = 0; i < take; i++) page[i] = all[cursor + i];
            int end = cursor + take;
            return MessageCodec.Encode(new GameList
            {
                Cursor = cursor, NextCursor = (ushort)(end < total ? end : 0),
                Total = (ushort)total, Rooms = page,
            });
        }

        // By cursor: pages are 32-aligned, and only cursors inside the list are kept.
        private readonly Dictionary<ushort, CachedPage> cache = new Dictionary<ushort, CachedPage>();

        private sealed class CachedPage

        {
            public byte[] Bytes;
            public int Version;
            public double BuiltAt;
        }
        public const double MaxAgeSeconds = 1;
    }
}
