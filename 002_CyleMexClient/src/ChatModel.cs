using System.Collections.Generic;
using CyleMex.Net;

namespace CyleMex.Client
{
    /// <summary>What chat shows - the General and Game logs, and who's muted. Cleared when you connect to another server.</summary>
    public sealed class ChatModel
    {
        readonly HashSet<ushort> muted = new HashSet<ushort>();

        /// <summary>The server's General log - private messages land here too, as seen from this player.</summary>
        public ClientChatLog General { get; } = new ClientChatLog(ChatChannel.General);
        public ClientChatLog Game { get; } = new ClientChatLog(ChatChannel.Game);

        public ClientChatLog Log(ChatChannel channel)
        {
            // Every channel other than Game, private messages included, goes to General.
            return channel == ChatChannel.Game ? Game : General;
        }

        /// <summary>Whether this player's speech is muted. Player 0 is never muted.</summary>
        public bool IsMuted(ushort playerId)
        {
            return muted.Contains(playerId);
        }

        public IReadOnlyCollection<ushort> Muted { get { return muted; } }

        internal void SetMuted(ushort playerId, bool mute)
        {
            // Player 0 is never added, which keeps IsMuted false for it. Its lines may be server
            // or system lines.
            if (playerId == 0) return;
            if (mute) muted.Add(playerId);
            else muted.Remove(playerId);
        }

        /// <summary>Adds what arrived, leaving out muted speech. Returns false when there was nothing to show.</summary>
        internal bool Add(ChatChannel channel, IReadOnlyList<ChatLine> received)
        {
            if (received == null) return false;
            ClientChatLog log = Log(channel);
            bool any = false;
            foreach (ChatLine line in received)
            {
                // Only player speech is filtered. System lines from a muted player's id still
                // show.
                if (line.Kind == ChatLineKind.Player && muted.Contains(line.FromPlayerId)) continue;
                log.Add(in line);
                any = true;
            }
            // False as well when received is empty or every line was muted.
            return any;
        }

        internal void StartConnection()
        {
            General.Clear();
            Game.Clear();
            // Player ids belong to a server, so mutes are dropped along with the logs when a new
            // connection starts.
            muted.Clear();
        }
    }
}
