/*
 * Builds a fixed table, once, in the static constructor, that maps each message type to its route,
 * delivery, byte limit and match-traffic flag, and answers lookups from it. Add puts in one entry
 * per call. Because Dictionary.Add throws on a repeated key, a type listed twice makes the type
 * initializer fail. TryGet reports a missing type with false, while Get throws an
 * ArgumentException that names it. IsReceivedBy combines the entry's Route with the asking Side to
 * say whether that side should ever receive the message.
 */
using System.Collections.Generic;

namespace CyleMex.Net
{
    /// <summary>
    /// What the wire allows for each message type: who receives it, the one delivery it comes
    /// by, its largest encoding (opcode included), and whether it is match traffic (opcode, match
    /// serial, then a body read against the match's wire).
    /// </summary>
    public sealed class MessageInfo
    {
        public readonly MsgType Type;
        public readonly Route Route;
        public readonly Delivery Delivery;
        public readonly int MaxBytes;
        public readonly bool IsMatchTraffic;

        private MessageInfo(MsgType type, Route route, Delivery delivery, int maxBytes, bool match)
        {
            Type = type;
            Route = route;
            Delivery = delivery;
            MaxBytes = maxBytes;
            IsMatchTraffic = match;
        }

        /// <summary>
        /// A both-ways route passes for any side. Otherwise the Client side accepts only
        /// server-to-client messages, and any other side accepts only client-to-server ones. For
        /// example, Input (client-to-server) gives false for Client, and ContentOffer gives true
        /// for either side.
        /// </summary>
        public bool IsReceivedBy(Side side) =>
            Route == Route.BothWays || (side == Side.Client ? Route == Route.ServerToClient : Route == Route.ClientToServer);

        /// <summary>
        /// Written only while the static constructor runs. After that, TryGet and Get only read it.
        /// </summary>
        private static readonly Dictionary<MsgType, MessageInfo> table = new Dictionary<MsgType, MessageInfo>();

        private static void Add(MsgType type, Route route, Delivery delivery, int maxBytes, bool match = false) =>
            table.Add(type, new MessageInfo(type, route, delivery, maxBytes, match));

        static MessageInfo()
        {
            // Local aliases keep the list short. No entry below uses Delivery.Unreliable, so every
            // type in this table travels reliable or sequenced.
            const Route toClient = Route.ServerToClient, toServer = Route.ClientToServer, both = Route.BothWays;
            const Delivery reliable = Delivery.Reliable, sequenced = Delivery.Sequenced;
            Add(MsgType.ServerWelcome, toClient, reliable, 1024);
            Add(MsgType.ServerNotice, toClient, reliable, 512);
            Add(MsgType.CommandResult, toClient, reliable, 256);
            Add(MsgType.OnlineCount, toClient, reliable, 16);
            Add(MsgType.ListGames, toServer, reliable, 16);
            Add(MsgType.GameList, toClient, reliable, 16384);
            Add(MsgType.ListGameTypes, toServer, reliable, 16);
            Add(MsgType.GameTypeList, toClient, reliable, 16384);
            Add(MsgType.CreateGame, toServer, reliable, 1024);
            Add(MsgType.JoinGame, toServer, reliable, 256);
            Add(MsgType.QuickMatch, toServer, reliable, 16);
            Add(MsgType.LeaveGame, toServer, reliable, 8);
            Add(MsgType.GameJoined, toClient, reliable, 512);
            Add(MsgType.GameLeft, toClient, reliable, 256);
            Add(MsgType.RoomState, toClient, reliable, 8192);
            Add(MsgType.RoomCommand, toServer, reliable, 1024);
            Add(MsgType.GetGameTypeInfo, toServer, reliable, 64);
            Add(MsgType.GameTypeInfo, toClient, reliable, 2048);
            Add(MsgType.ReportGameType, toServer, reliable, 512);
            Add(MsgType.ChatSend, toServer, reliable, 512);
            Add(MsgType.ChatLines, toClient, reliable, 16384);
            Add(MsgType.ContentWanted, toClient, reliable, 64);
            Add(MsgType.ContentOffer, both, reliable, 128);
            Add(MsgType.ContentRequest, both, reliable, 256);
            // Limits derived from a Limits constant add 64 bytes on top of it. For ContentChunk, a
            // chunk of Limits.ContentChunkBytes still fits with room for the opcode and the
            // remaining fields.
            Add(MsgType.ContentChunk, both, reliable, Limits.ContentChunkBytes + 64);
            Add(MsgType.ContentCredit, both, reliable, 16);
            Add(MsgType.ContentDone, both, reliable, 512);
            Add(MsgType.ValidationStatus, toClient, reliable, Limits.ValidationReportBytes + 64);
            Add(MsgType.MatchStart, toClient, reliable, 8192);
            Add(MsgType.MatchEnd, toClient, reliable, 16);
            // The match-traffic entries are Input, SnapshotFull, SnapshotPose, PredictionState,
            // OwnState and MatchStatics. All of them are sequenced except MatchStatics, which is
            // reliable. PredictionFault sits among them but is neither sequenced nor marked as
            // match traffic.
            Add(MsgType.Input, toServer, sequenced, 128, match: true);
            Add(MsgType.SnapshotFull, toClient, sequenced, Limits.SnapshotBytes, match: true);
            Add(MsgType.SnapshotPose, toClient, sequenced, Limits.SnapshotBytes, match: true);
            Add(MsgType.PredictionState, toClient, sequenced, Limits.PredictionStateBytes, match: true);
            Add(MsgType.PredictionFault, toServer, reliable, 64);
            Add(MsgType.OwnState, toClient, sequenced, Limits.OwnStateBytes, match: true);
            Add(MsgType.MatchStatics, toClient, reliable, Limits.StaticsBytes, match: true);
            Add(MsgType.ModeUi, toClient, reliable, 8192);
            Add(MsgType.HostRegister, toServer, reliable, 1024);
            Add(MsgType.HostRegistered, toClient, reliable, 256);
            Add(MsgType.JoinerIntro, toClient, reliable, 64);
            Add(MsgType.HostIntro, toClient, reliable, 256);
            Add(MsgType.PublishGameType, toServer, reliable, 64);
            Add(MsgType.DownloadGameType, toServer, reliable, 64);
            Add(MsgType.ModeCommand, toServer, reliable, 128);
        }

        /// <summary>
        /// Gives false, with info left null, for a type that has no entry.
        /// </summary>
        public static bool TryGet(MsgType type, out MessageInfo info) => table.TryGetValue(type, out info);

        /// <summary>
        /// Used where a missing entry cannot be handled. The exception message carries the type's
        /// name.
        /// </summary>
        public static MessageInfo Get(MsgType type) =>
            table.TryGetValue(type, out var info) ? info : throw new System.ArgumentException($"no message type {type}");
    }
}
