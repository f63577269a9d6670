using System;
using System.Collections.Generic;
using GameCommons.CustomContent;
using CyleMex.Net;

namespace CyleMex.Client
{
    /// <summary>One request to the server, from sending until its answer, timeout or abandonment.</summary>
    public sealed class PendingRequest
    {
        /// <summary>0 for a request that never went out.</summary>
        public ushort Seq;
        public RequestKind Kind;
        public RoomCommandKind Command;
        public ushort RoomId;
        public Hash32 ContentHash;
        public double SentAt;
        public double Deadline;
        public RequestResult Result;

        public bool IsDone => Result != null;

        /// <summary>Answered by a room entry (GameJoined) or a host introduction.</summary>
        public bool IsJoin => Kind == RequestKind.Create || Kind == RequestKind.Join || Kind == RequestKind.QuickMatch;

        /// <summary>What to show while waiting, or null when nothing is.</summary>
        public string WaitingText => LobbyTexts.Waiting(Kind, Command);
    }

    /// <summary>How a request ended.</summary>
    public sealed class RequestResult
    {
        public PendingRequest Request { get; private set; }
        public bool Succeeded { get; private set; }
        public ErrorCode Code { get; private set; }
        /// <summary>The words for the player; null when there is nothing to say.</summary>
        public string Message { get; private set; }
        public GameTypeInfo Info { get; private set; }

        static RequestResult Make(PendingRequest request, bool ok, ErrorCode code, string message) =>
            new RequestResult { Request = request, Succeeded = ok, Code = code, Message = message };

        public static RequestResult NotSent(PendingRequest request, ErrorCode code, string message) =>
            Make(request, false, code, message);

        public static RequestResult Replied(PendingRequest request, ErrorCode code, string detail, GameTypePolicy policy) =>
            Make(request, code == ErrorCode.Ok, code, LobbyTexts.ForResult(request.Kind, code, detail, policy));

        public static RequestResult WithInfo(PendingRequest request, in GameTypeInfo info)
        {
            var result = Make(request, true, ErrorCode.Ok, null);
            result.Info = info;
            return result;
        }

        public static RequestResult JoinedRoom(PendingRequest request, in GameJoined joined) =>
            Make(request, true, ErrorCode.Ok, null);

        /// <summary>The join goes on as a hop to the host the server introduced.</summary>
        public static RequestResult Introduced(PendingRequest request, in HostIntro intro) =>
            Make(request, true, ErrorCode.Ok, null);

        public static RequestResult TimedOut(PendingRequest request) =>
            Make(request, false, ErrorCode.None, LobbyTexts.NoAnswer);

        /// <summary>The room or the connection ended first; that end is announced on its own.</summary>
        public static RequestResult Abandoned(PendingRequest request) =>
            Make(request, false, ErrorCode.Cancelled, null);
    }

    /// <summary>The requests waiting for an answer, by seq.</summary>
    public sealed class RequestTracker
    {
        readonly List<PendingRequest> pending = new List<PendingRequest>();
        ushort lastSeq;

        public IReadOnlyList<PendingRequest> Pending => pending;
        public int Count => pending.Count;

        public bool IsJoining
        {
            get
            {
                foreach (var request in pending) { if (request.IsJoin) return true; }
                return false;
            }
        }

        public PendingRequest Begin(RequestKind kind, RoomCommandKind command, ushort roomId,
                                    Hash32 contentHash, double now, double timeoutSeconds)
        {
            var request = Unsent(kind, command, roomId, contentHash, now);
            request.Seq = NextSeq();
            request.Deadline = now + timeoutSeconds;
            pending.Add(request);
            return request;
        }

        /// <summary>A request that never went out: seq 0, not tracked.</summary>
        public static PendingRequest Unsent(RequestKind kind, RoomCommandKind command, ushort roomId,
                                            Hash32 contentHash, double now) =>
            new PendingRequest {
                Kind = kind, Command = command, RoomId = roomId, ContentHash = contentHash,
                SentAt = now, Deadline = now,
            };

        /// <summary>Removes and returns the request with this seq when it matches; null otherwise.</summary>
        public PendingRequest Take(ushort seq, Func<PendingRequest, bool> match)
        {
            for (int i = 0; i < pending.Count; i++)
            {
                var request = pending[i];
                if (request.Seq != seq) continue;
                if (match != null && !match(request)) return null;
                pending.RemoveAt(i);
                return request;
            }
            return null;
        }

        public List<PendingRequest> TakeExpired(double now) => TakeWhere(r => now > r.Deadline);

        public List<PendingRequest> TakeRoomCommands(ushort roomId) =>
            TakeWhere(r => r.Kind == RequestKind.RoomCommand && r.RoomId == roomId);

        public List<PendingRequest> TakeAll() => TakeWhere(r => true);

        List<PendingRequest> TakeWhere(Predicate<PendingRequest> match)
        {
            var taken = pending.FindAll(match);
            pending.RemoveAll(match);
            return taken;
        }

        // Seqs wrap around, skipping 0 and any still waiting.
        ushort NextSeq()
        {
            do { lastSeq++; } while (lastSeq == 0 || pending.Exists(r => r.Seq == lastSeq));
            return lastSeq;
        }
    }
}
