/*
 * Decides, before a request is tracked or given a seq, whether one of a given kind may go out now,
 * returning the player's text and an ErrorCode for a refusal. Checks run from general to specific,
 * so the first one that fails is the only one reported.
 */
using CyleMex.Net;

namespace CyleMex.Client {

    public sealed partial class ClientSession {

        // Why a request of this kind can't go out now, or null when it can.
        // Checked before a seq is taken, so a refusal never reaches the wire.
        string RefusalFor(RequestKind kind, out ErrorCode code) {
            // The code stays NotPermitted unless the throttle or the busy case sets it.
            code = ErrorCode.NotPermitted;
            if (!IsOnline) { return LobbyTexts.NotConnected; }
            // Requests of every kind count toward the cap, not just the kind being asked.
            if (requests.Count >= Config.MaxPendingRequests) {
                code = ErrorCode.Throttled;
                return LobbyTexts.SlowDown;
            }
            switch (kind) {
                case RequestKind.RoomCommand:
                    return Presence == RoomPresence.None ? LobbyTexts.NotInRoom : null;
                case RequestKind.Create:
                case RequestKind.Join:
                case RequestKind.QuickMatch:
                    if (Presence != RoomPresence.None) { return LobbyTexts.LeaveRoomFirst; }
                    // Any pending Create, Join or QuickMatch blocks another, so at most one join
                    // waits at a time.
                    if (requests.IsJoining) {
                        code = ErrorCode.Busy;
                        return LobbyTexts.StillWaiting;
                    }
                    // QuickMatch only works on a Hub server.
                    if (kind == RequestKind.QuickMatch && Welcome.ServerKind != ServerKind.Hub) {
                        return LobbyTexts.NeedsOnlineServer;
                    }
                    if (kind == RequestKind.Create && Welcome.ServerKind == ServerKind.Dedicated) {
                        return LobbyTexts.ListenServerRoom;
                    }
                    return null;
                default:
                    return null;
            }
        }
    }
}
