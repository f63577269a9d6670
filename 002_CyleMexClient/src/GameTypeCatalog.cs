using System.Collections.Generic;
using GameCommons.CustomContent;
using CyleMex.Net;

namespace CyleMex.Client
{
    /// <summary>
    /// The server's accepted game types, as the picker paints them: a list naming each type, fetched page by page
    /// only when asked, and each type's full description kept as the player looks it up.
    /// </summary>
    public sealed class GameTypeCatalog
    {
        /// <summary>The most type descriptions a player keeps at a time; the oldest is asked again if it comes up once more.</summary>
        public const int MaxDescriptions = 64;
        private readonly ClientSession session;
        private readonly PagedRows<GameTypeRef> pages =
            new PagedRows<GameTypeRef>(type => type.ContentHash);
        private readonly Dictionary<Hash32, GameTypeInfo> infos = new Dictionary<Hash32, GameTypeInfo>();
        private readonly Queue<Hash32> infoOrder = new Queue<Hash32>();

        internal GameTypeCatalog(ClientSession session) => this.session = session;

        /// <summary>Everything requested so far, server order.</summary>
        public IReadOnlyList<GameTypeRef> Types => pages.Rows;

        /// <summary>How many types the server currently lists; the tail disclosure carries the player past <see cref="Types"/>.</summary>
        public int Total => pages.Total;

        public bool HasMore => pages.HasMore;
        public bool Loading => pages.Loading;

        /// <summary>True once a first page has arrived.</summary>
        public bool Loaded => pages.UpdatedAt >= 0;

        /// <summary>True while the type is in the requested list.</summary>
        public bool Lists(Hash32 contentHash)
        {
            foreach (var type in pages.Rows)
            {
                if (type.ContentHash == contentHash) return true;
            }
            return false;
        }

        /// <summary>Asks the first page again, from its top. Returns false when the server refuses the command.</summary>
        public bool Refresh() => Ask(0);

        /// <summary>Asks the next page, if there is more.</summary>
        public bool More() => pages.HasMore && !pages.Loading && Ask(pages.NextCursor);

        /// <summary>A type's description from an earlier lookup, if that has happened this sitting.</summary>
        public bool TryGetDescription(Hash32 contentHash, out string description)
        {
            bool found = infos.TryGetValue(contentHash, out var info);
            description = found ? info.Description : null;
            return found;
        }

        /// <summary>A type's full entry from an earlier lookup, if that has happened this sitting.</summary>
        public bool TryGetInfo(Hash32 contentHash, out GameTypeInfo info) => infos.TryGetValue(contentHash, out info);

        internal bool Apply(in GameTypeList page)
        {
            return pages.Apply(page.Cursor, page.NextCursor, page.Total, page.Types, session.Now);
        }

        internal void AddInfo(Hash32 hash, in GameTypeInfo info)
        {
            if (!infos.ContainsKey(hash))
            {
                infoOrder.Enqueue(hash);
                // Once the 65th distinct type arrives, the first-looked-up one is evicted from the
                // dictionary.
                while (infoOrder.Count > MaxDescriptions)
                    infos.Remove(infoOrder.Dequeue());
            }
            infos[hash] = info;
        }

        internal void Update(double now) => pages.Update(now);
        internal void Clear()
        {
            pages.Clear();
            infos.Clear();
            infoOrder.Clear();
        }

        private bool Ask(ushort cursor)
        {
            // Unlike the directory, a catalog refresh has no spacing; pages are marked asked only
            // after the session accepts.
            if (!session.RequestGameTypeList(cursor)) return false;
            pages.Asked(cursor, session.Now);
            return true;
        }
    }
}
