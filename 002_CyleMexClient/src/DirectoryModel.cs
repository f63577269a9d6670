using System.Collections.Generic;
using CyleMex.Net;

namespace CyleMex.Client
{
    /// <summary>
    /// Online games, as the server lists them. Pages are fetched only when asked: a refresh, the list's tail
    /// disclosure, or the poll that keeps the first page fresh while its screen is visible.
    /// </summary>
    public sealed class DirectoryModel
    {
        /// <summary>How often the screen's current page is asked again while polling.</summary>
        public const double PollSeconds = 5;

        /// <summary>The least time between two asks that start the list over at its top. Back-to-back asks
        /// then coalesce into one server command.</summary>
        public const double MinAskSeconds = 1;

        private readonly ClientSession session;
        private readonly PagedRows<RoomSummary> pages =
            new PagedRows<RoomSummary>(row => row.RoomId);
        private double nextPollAt;
        /// <summary>
        /// Negative infinity makes the very first start-over ask pass the spacing check.
        /// </summary>
        private double lastAskAt = double.NegativeInfinity;

        internal DirectoryModel(ClientSession session) => this.session = session;

        /// <summary>The games fetched so far: the first page plus each tail disclosure.</summary>
        public IReadOnlyList<RoomSummary> Rows => pages.Rows;

        /// <summary>How many games the server currently lists; anything past <see cref="Rows"/> is still to come.</summary>
        public int Total => pages.Total;

        public bool HasMore => pages.HasMore;
        public bool Loading => pages.Loading;
        public BackendStatus Status => pages.UpdatedAt >= 0 ? BackendStatus.Ready : pages.Loading ? BackendStatus.Loading : BackendStatus.Offline;

        /// <summary>Clock value of the newest applied page, or negative while nothing has loaded.</summary>
        public double UpdatedAt => pages.UpdatedAt;

        /// <summary>True while the first page is being asked again on a poll interval.</summary>
        public bool Polling { get; private set; }

        /// <summary>Looks a listed game up by its game number.</summary>
        public bool TryGet(ushort roomId, out RoomSummary row)
        {
            foreach (var candidate in pages.Rows)
            {
                if (candidate.RoomId == roomId) { row = candidate; return true; }
            }
            row = default;
            return false;
        }

        /// <summary>Asks the first page again. Asks that start over are at least <see cref="MinAskSeconds"/> apart,
        /// so back-to-back clicks make one server command. Returns false when it is too soon or the session refuses
        /// the command.</summary>
        public bool Refresh() => Ask(0);

        /// <summary>Asks the next page, if there is more.</summary>
        public bool More() => pages.HasMore && Ask(pages.NextCursor);

        /// <summary>Keeps the first page fresh while its screen is visible.</summary>
        public void StartPolling()
        {
            Polling = true;
            // Set to now so the next Update asks at once instead of after a full poll interval.
            nextPollAt = session.Now;
        }

        public void StopPolling() => Polling = false;

        /// <summary>Can this player join that game right now, as far as the list knows? The server checks again.</summary>
        public static bool CanJoin(in RoomSummary row, bool asSpectator, out string whyNot)
        {
            whyNot = null;
            if (asSpectator && !row.AllowSpectators) whyNot = "This game doesn't allow spectators.";
            else if (!asSpectator && row.Phase != RoomPhase.Lobby) whyNot = "That game has already started.";
            else if (!asSpectator && row.Players >= row.MaxPlayers) whyNot = "That game is full.";
            return whyNot == null;
        }
        /// <summary>
        /// Returns whatever PagedRows reports about applying the page, unchanged.
        /// </summary>
        internal bool Apply(in GameList page)
        {
            return pages.Apply(page.Cursor, page.NextCursor, page.Total, page.Rooms, session.Now);
        }

        internal void Update(double now)
        {
            pages.Update(now);
            // Polling skips a round when the session cannot use the directory; nextPollAt is then
            // left as it was, so it retries on the next Update.
            if (Polling && now >= nextPollAt && session.CanUseDirectory)
            {
                // A poll ask can itself be refused by the one-second spacing; the next poll is
                // still pushed five seconds on.
                Ask(0);
                nextPollAt = now + PollSeconds;
            }
        }
        internal void Clear()
        {
            pages.Clear();
            // Reset so the first refresh after clearing is never refused as too soon.
            lastAskAt = double.NegativeInfinity;
        }
        /// <summary>A fetch that starts over at the top is rate-limited to <see cref="MinAskSeconds"/>. A tail disclosure
        /// (<paramref name="cursor"/> non-zero) is not spaced, but waits while a page is loading.</summary>
        private bool Ask(ushort cursor)
        {
            double now = session.Now;
            bool start = cursor == 0;
            // Start-over asks are spaced but may overlap a loading page; tail asks are unspaced
            // but wait for loading. Example: asks at 10.0 and 10.6 make one command, one at 11.0
            // goes through.
            if (start ? now - lastAskAt < MinAskSeconds : pages.Loading) return false;
            if (!session.RequestGameList(cursor)) return false;
            // The spacing clock moves only when the session accepted the command, so a refused ask
            // can be retried straight away.
            if (start) lastAskAt = now;
            pages.Asked(cursor, now);
            return true;
        }
    }
}
