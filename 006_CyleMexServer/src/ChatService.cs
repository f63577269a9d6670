using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using CyleMex.Net;

namespace CyleMex.Server
{
    /// <summary>
    /// Chat on the server: which channels exist, who may speak in which, the join/leave announcements, and the profanity filter.
    /// </summary>
    public sealed class ChatService
    {
        /// <summary>The longest run of combining marks in a row that gets through; the rest of the run is dropped.</summary>
        private const int MaxMarksInARow = 3;

        private readonly ServerConfig config;
        private readonly SessionTable sessions;
        private readonly IpLimits ipLimits;
        private readonly Outbox outbox;
        private readonly IServerClock clock;
        private readonly IServerLog log;
        private readonly ServerStats stats;
        private readonly ChatChannelLog general;

        /// <summary>When each player's <i>has connected</i> line was last shown — a transport that keeps them away for a few seconds doesn't say it twice.</summary>
        private readonly Dictionary<PlayerKey, double> lastJoinLine = new Dictionary<PlayerKey, double>();

        /// <summary>When each player's <i>has disconnected</i> line was last shown, so a player who keeps dropping and rejoining doesn't flood <c>General</c>.</summary>
        private readonly Dictionary<PlayerKey, double> lastLeaveLine = new Dictionary<PlayerKey, double>();

        public ChatService(ServerConfig config, SessionTable sessions, IpLimits ipLimits, Outbox outbox, IServerClock clock, IServerLog log, ServerStats stats)
        {
            this.config = config;
            this.sessions = sessions;
            this.ipLimits = ipLimits;
            this.outbox = outbox;
            this.clock = clock;
            this.log = log;
            this.stats = stats;
            general = new ChatChannelLog(ChatChannel.General, config.ChatHistoryLines);
        }

        public IReadOnlyList<ChatLine> History => general.History;

        internal int TrackedJoinLeaveKeys => lastJoinLine.Count + lastLeaveLine.Count;

        public void SendHistory(Session to)
        {
            general.SendHistory(outbox, to);
        }

        /// <summary><c>ChatSend</c>. A game chat message goes only to the players in that game.</summary>
        public void Say(Session from, in ChatSend message)
        {
            Room room = from.Room;
            // Checked before rate limiting, so a game message sent outside a game uses up no chat
            // allowance.
            if (message.Channel == ChatChannel.Game && room == null)
            {
                Reject(from, "You're not in a game.");
                return;
            }

            string text = CheckLine(from, message.Text);
            if (text == null) return;

            ChatLine line = NewLine(ChatLineKind.Chat, from.PlayerId, from.Name, text);
            if (message.Channel == ChatChannel.Game)
                room.Chat.Queue(line);
            else
                general.Queue(line);
            // Only a game room notes activity; a General message still counts for the sender's
            // room if they are in one.
            room?.NoteActivity(from);
            log.Info($"chat {message.Channel} {from.Name} (#{from.Id}): {LogText.Clean(text, 400)}");
        }

        /// <summary>A player has just arrived.</summary>
        public void PlayerJoined(Session session)
        {
            if (ShownRecently(lastJoinLine, session.Key)) return;
            Announce(session.Name + " has connected");
        }

        /// <summary>A player has gone again.</summary>
        public void PlayerLeft(Session session)
        {
            if (ShownRecently(lastLeaveLine, session.Key)) return;
            Announce(session.Name + " has disconnected");
        }

        /// <summary>A line in <c>General</c> from no player — announcements and the like.</summary>
        public void Announce(string text)
        {
            // Announcements carry player id 0 and an empty name, and go through the same pending
            // queue as chat.
            general.Queue(NewLine(ChatLineKind.Join, 0, "", text));
        }

        /// <summary>Send this tick's lines to everyone, and fold them into the scrollback.</summary>
        public void Flush()
        {
            general.Flush(outbox, sessions.All);
        }

        /// <summary>Drop the join/leave times that are too old to matter any more, so a player who keeps reconnecting isn't remembered forever.</summary>
        public void Prune()
        {
            PruneTimes(lastJoinLine);
            PruneTimes(lastLeaveLine);
        }

        private string CheckLine(Session from, string raw)
        {
            string text = raw.Trim();
            if (text.Length == 0) return null;

            double now = clock.Now;
            // The session limit is checked first; because of the short-circuit, a message it
            // refuses never reaches the per-address limit.
            if (!from.Limits.TryChat(now) || !ipLimits.TryChat(from.Address, now))
            {
                Reject(from, "Slow down a little.");
                return null;
            }

            // The filter may rewrite text in place; a false result refuses the whole message.
            if (!config.BadWords.TryFilter(text, out text))
            {
                Reject(from, "That message couldn't be sent.");
                return null;
            }
            // Marks are capped before WireText.Clean, so its length limits apply to the already
            // shortened text.
            text = LimitMarks(text);
            text = WireText.Clean(text, 480, 160).Trim();
            // Cleaning can empty a line that was not empty after the first trim; such a line is
            // dropped silently, without an error reply.
            return text.Length == 0 ? null : text;
        }

        private ChatLine NewLine(ChatLineKind kind, ushort fromPlayerId, string name, string text)
        {
            stats.ChatLines++;
            return new ChatLine { UnixTime = clock.UnixTime, Kind = kind, FromPlayerId = fromPlayerId, Name = name, Text = text };
        }

        private void Reject(Session to, string text)
        {
            stats.ChatRejected++;
            double now = clock.Now;
            // Error replies are throttled to one per second per session; rejects past that are
            // counted but not sent.
            if (now < to.NextErrorLineAt) return;
            to.NextErrorLineAt = now + 1.0;

            // An error line isn't anyone's chat: it comes from the server itself, to this one client only.
            ChatLine line = new ChatLine { UnixTime = clock.UnixTime, Kind = ChatLineKind.Error, Name = "", Text = text };
            outbox.Send(to, new ChatLines { Channel = ChatChannel.General, Lines = new[] { line } });
        }

        /// <summary>
        /// Cap the run of marks (accents, diacritics — the combining characters) in a row: in any run, the marks past the first
        /// <see cref="MaxMarksInARow"/> are dropped, so nobody can stack a tower of marks on one letter.
        /// </summary>
        internal static string LimitMarks(string text)
        {
            StringBuilder result = new StringBuilder(text.Length);
            int markRun = 0;
            for (int i = 0; i < text.Length;)
            {
                // Surrogate pairs are read as one code point, so a mark outside the BMP counts
                // once and is never split.
                int length = char.IsSurrogatePair(text, i) ? 2 : 1;
                bool mark = CharUnicodeInfo.GetUnicodeCategory(text, i) == UnicodeCategory.NonSpacingMark
                    || CharUnicodeInfo.GetUnicodeCategory(text, i) == UnicodeCategory.EnclosingMark;
                // Any non-mark resets the run, so with a limit of 3 the letter plus marks m1..m5
                // keeps the letter, m1, m2 and m3.
                markRun = mark ? markRun + 1 : 0;
                if (markRun <= MaxMarksInARow) result.Append(text, i, length);
                i += length;
            }
            return result.ToString();
        }

        private bool ShownRecently(Dictionary<PlayerKey, double> times, PlayerKey key)
        {
            double now = clock.Now;
            // A repeat within JoinLeaveRepeatSeconds is suppressed without refreshing the time, so
            // the window runs from the last line actually shown.
            if (times.TryGetValue(key, out double lastShown) && now - lastShown < config.JoinLeaveRepeatSeconds)
                return true;
            times[key] = now;
            return false;
        }

        private void PruneTimes(Dictionary<PlayerKey, double> times)
        {
            double now = clock.Now;
            List<PlayerKey> stale = new List<PlayerKey>();
            foreach (KeyValuePair<PlayerKey, double> entry in times)
                if (now - entry.Value >= config.JoinLeaveRepeatSeconds) stale.Add(entry.Key);
            foreach (PlayerKey key in stale) times.Remove(key);
        }
    }
}
