using System.Collections.Generic;
using CyleMex.Net;

namespace CyleMex.Client
{
    /// <summary>One chat channel's history on screen - the last lines, oldest first.</summary>
    public sealed class ClientChatLog
    {
        /// <summary>How much of a channel is kept - what a room sends when it joins, and what a player has been sent since.</summary>
        public const int MaxLines = 200;

        /// <summary>
        /// Trimmed in Add to the newest MaxLines entries, with the oldest at index 0.
        /// </summary>
        readonly List<ChatLine> lines = new List<ChatLine>();

        internal ClientChatLog(ChatChannel channel) { Channel = channel; }

        public ChatChannel Channel { get; }
        public IReadOnlyList<ChatLine> Lines { get { return lines; } }

        /// <summary>Lines added since this log was last reset - a screen that only shows new ones remembers how many it showed.</summary>
        public int Added { get; private set; }
        /// <summary>How many times the log has been cleared (a new connection) - a screen that started part-way through a log starts again when this changes.</summary>
        public int Resets { get; private set; }

        internal void Add(in ChatLine line)
        {
            lines.Add(line);
            // Trimming happens from the front, so indexes into Lines shift once the log is full.
            // Added keeps counting past MaxLines, which lets a screen spot new lines anyway.
            if (lines.Count > MaxLines) lines.RemoveRange(0, lines.Count - MaxLines);
            Added++;
        }

        internal void Clear()
        {
            lines.Clear();
            Added = 0;
            // Added goes back to 0 here. Resets tells a screen that a lower Added is a new log,
            // not lines lost.
            Resets++;
        }
    }
}
