using System;
using System.Collections.Generic;
using System.Linq;
using GameCommons.CustomContent;
using CyleMex.Client;
using CyleMex.Net;
using CyleMex.Model;

namespace CyleMex.Game
{
    /// <summary>Lookups on a room's members.</summary>
    public static class RoomViews
    {
        /// <summary>
        /// Null when no member has that id.
        /// </summary>
        public static RoomMember Find(this IRoomView room, int id)
            => room.Members.FirstOrDefault(m => m.Id == id);
        public static IEnumerable<RoomMember> InSlot(this IRoomView room, int slot)
            => room.Members.Where(m => m.Slot == slot);
        /// <summary>
        /// Counts every member not in slot 1.
        /// </summary>
        public static int PlayerCount(this IRoomView room) => room.Members.Count(m => m.Slot != 1);
    }

    /// <summary>One line of a chat tab, already copied out of the client's records.</summary>
    public sealed class ChatEntry
    {
        public DateTime Time;
        public ChatLineKind Kind;
        public string Name;
        public string Text;
    }

    /// <summary>A chat channel plus its unread mark and the scrollback the screens print,
    /// capped at MaxLines.</summary>
    public sealed class ChatLog
    {
        public const int MaxLines = 200;
        public readonly ChatTab Channel;
        public readonly List<ChatEntry> Lines = new List<ChatEntry>();
        public bool Unread;
        /// <summary>Lines added since the last reset; what the screens compare to know there's
        /// something to print (Resets catches clears even when exactly as many arrive after).</summary>
        public int Added { get; private set; }
        public int Resets { get; private set; }

        public ChatLog(ChatTab channel) => Channel = channel;

        /// <summary>
        /// The oldest line is dropped past MaxLines, but Added keeps counting: after 250 adds Lines
        /// holds 200 and Added is 250.
        /// </summary>
        public void Add(ChatEntry e) { Lines.Add(e); if (Lines.Count > MaxLines) Lines.RemoveAt(0); Added++; }

        public void Clear()
        {
            Lines.Clear();
            // A screen that saw Added = 5, then a clear and five new lines, sees 5 again; the
            // bumped Resets is what tells it to reprint.
            Added = 0;
            Unread = false;
            Resets++;
        }
    }

    /// <summary>One awaiting decision; the one with the lowest Kind is shown first.</summary>
    public sealed class PopupRequest
    {
        public PopupKind Kind;
        public string Title;
        public string Message;
        public string Yes = "OK";
        public string No = "Cancel";
        /// <summary>Asks and report forms answer here (true = the yes button); null for alerts.</summary>
        public Action<bool> Answer;
        public bool Required;
        /// <summary>The pending request this popup is about, if any.</summary>
        public PendingRequest Request;
        public bool ForHop;
        public bool ForTypeLoad;
        public ReportReason Reason = ReportReason.Language;
        public string Note = "";
    }

    /// <summary>Everything the lobby screens draw; holds no UI widgets.</summary>
    public sealed class LobbyModel
    {
        public event Action<LobbyChange> Changed;

        public ContentScreen Screen;
        public ChatTab Tab;
        public readonly ChatLog General = new ChatLog(ChatTab.General);
        public readonly ChatLog Game = new ChatLog(ChatTab.Game);
        public readonly List<PopupRequest> Popups = new List<PopupRequest>();
        public IRoomView Room;
        public ServerStatus Connection;
        /// <summary>Why the connection was last lost.</summary>
        public string OfflineReason;
        /// <summary>Seconds to the next automatic try (menu "Reconnecting in Ns"); 0 when not offline.</summary>
        public int RetrySeconds;
        public string ConnectionKind = "Online";
        public string ServerAddress = "";
        public string ServerName = "";
        public string Motd = "";
        public int OnlineCount;
        public int PingMs;
        public string PlayerName = "";
        public string Version = "";

        public bool InRoom => Room != null;
        public bool Online => Connection == ServerStatus.Online;
        /// <summary>
        /// Any channel other than Game maps to General.
        /// </summary>
        public ChatLog Log(ChatTab channel) => channel == ChatTab.Game ? Game : General;
        public PopupRequest TopPopup
        {
            get
            {
                PopupRequest top = null;
                // Strict < keeps the earliest of equal Kinds. No popups gives null.
                foreach (var p in Popups) if (top == null || p.Kind < top.Kind) top = p;
                return top;
            }
        }

        /// <summary>
        /// None is never broadcast.
        /// </summary>
        public void Raise(LobbyChange change) { if (change != LobbyChange.None) Changed?.Invoke(change); }
    }

    /// <summary>A class as a room offers it, for the editing panel: its hash, display name,
    /// author and version, and whether it ships custom code or art.</summary>
    public sealed class RoomTypeInfo
    {
        public Hash32 Hash;
        public string Name = "";
        public string Author = "";
        public string Version = "";
        public bool HasScripts, HasArt;
        public bool ArtShown;
        /// <summary>
        /// Example: Name "Knight", no author, Version "2" gives "Knight · v2 · #" followed by
        /// Hash.Short.
        /// </summary>
        public string Label => Name + (string.IsNullOrEmpty(Author) ? "" : " · " + Author)
            + (string.IsNullOrEmpty(Version) ? "" : " · v" + Version)
            + " · #" + Hash.Short;
    }
}
