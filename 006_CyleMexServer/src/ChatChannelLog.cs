using System;
using System.Collections.Generic;
using CyleMex.Net;

namespace CyleMex.Server
{
    /// <summary>
    /// One chat channel: the scrollback for new joiners, plus the lines that happened since the last flush.
    /// This includes the <i>X has connected</i> and <i>X has disconnected</i> lines, which are queued here just like chat.
    /// Every flush sends each client that channel's pending lines, in pages of up to twenty lines, and then folds them into
    /// the scrollback.
    /// </summary>
    public sealed class ChatChannelLog
    {
        private readonly int historyLines;
        private readonly List<ChatLine> history = new List<ChatLine>();
        private readonly List<ChatLine> pending = new List<ChatLine>();

        public ChatChannelLog(ChatChannel channel, int historyLines)
        {
            Channel = channel;
            this.historyLines = historyLines;
        }

        public ChatChannel Channel { get; }

        public IReadOnlyList<ChatLine> History => history;

        public bool HasPending => pending.Count > 0;

        public void Queue(in ChatLine line)
        {
            pending.Add(line);
        }

        public void SendHistory(Outbox outbox, Session to)
        {
            for (int start = 0; start < history.Count; start += 20)
                outbox.Send(to, Page(history, start));
        }

        public void Flush(Outbox outbox, IReadOnlyList<Session> to)
        {
            // Pages hold up to twenty lines each, so 45 pending lines go out as pages of 20, 20
            // and 5, in queue order.
            for (int start = 0; start < pending.Count; start += 20)
                outbox.Broadcast(to, Page(pending, start));
            foreach (ChatLine line in pending)
                history.Add(line);
            // Only the newest historyLines lines are kept; with 50 allowed and 63 held, the oldest
            // 13 go. A historyLines of zero or less keeps nothing.
            if (history.Count > historyLines) history.RemoveRange(0, history.Count - historyLines);
            // Cleared only after broadcast and folding, so a line queued during Flush is never
            // sent without reaching history.
            pending.Clear();
        }

        private ChatLines Page(List<ChatLine> lines, int start)
        {
            return new ChatLines
            {
                Channel = Channel, Lines = lines.GetRange(start, Math.Min(20, lines.Count - start)).ToArray(),
            };
        }
    }
}
