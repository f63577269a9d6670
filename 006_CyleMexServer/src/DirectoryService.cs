/*
 * Keeps this process's rooms and answers the lobby's requests: the browser list, game-type
 * listing, info, publish and download, room creation, joining and quick match. Most handlers check
 * the session's state first and report a refusal through Reply, a CommandResult carrying the
 * request's Seq. Rooms sit in one list with ids from an IdAllocator. A closed room stays in that
 * list until DropClosedRooms frees its id and removes it, which runs after ticks, shutdowns and
 * blocked game types, and before listing or flushing. Opening or dropping rooms invalidates the
 * cached browser pages. When Hosted is set, its rows are listed after the local rooms, and joins
 * reach it only when no local room matches.
 */
using System;
using System.Collections.Generic;
using GameCommons.CustomContent;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    /// <summary>
    /// Lobby, rooms, and quick match.
    /// </summary>
    public sealed class DirectoryService
    {
        /// <summary>
        /// Shared services used by every handler: outbox, log, clock (Now), stats, config, Standard
        /// content and the optional game-type store.
        /// </summary>
        private readonly RoomServices s;
        /// <summary>
        /// Per-address limits checked before creating and joining.
        /// </summary>
        private readonly IpLimits ipLimits;
        /// <summary>
        /// Also holds closed rooms until DropClosedRooms removes them.
        /// </summary>
        private readonly List<Room> rooms = new List<Room>();
        /// <summary>
        /// Hands out room ids and, through AllocateListedId, the listener's own ids, so LiveCount
        /// counts both kinds.
        /// </summary>
        private readonly IdAllocator roomIds = new IdAllocator();
        private readonly GamePages pages = new GamePages();
        /// <summary>
        /// A reusable buffer that BrowserRows refills on each build, so the list it returns is
        /// overwritten by the next build.
        /// </summary>
        private readonly List<RoomSummary> rows = new List<RoomSummary>();

        public DirectoryService(RoomServices services, IpLimits ipLimits)
        {
            s = services;
            this.ipLimits = ipLimits;
            // Without a store nothing can be blocked, so the handler is only subscribed when
            // GameTypes exists.
            if (s.GameTypes != null) s.GameTypes.TypeBlocked += CloseRoomsOf;
        }

        /// <summary>
        /// Matches rooms by package hash and shuts them down, then DropClosedRooms frees their ids
        /// and removes them from the list.
        /// </summary>
        private void CloseRoomsOf(Hash32 hash)
        {
            // A taken-down game type can no longer start or restart a match in
            // the rooms that host it, so those rooms are closed.
            foreach (Room room in rooms)
            {
                // Rooms that are already closed are skipped, so they are not shut down or logged a
                // second time.
                if (!room.IsClosed && room.Content.PackageHash == hash)
                {
                    room.ShutDown(GameLeftReason.ServerLimit,
                        "This game type was removed by the server's moderators.");
                    s.Log.Warn($"room {room.Id} closed: its game type {hash.Short} was taken down");
                }
            }
            DropClosedRooms();
        }

        /// <summary>The rendezvous service, wired by the listener. Null for direct-only use.</summary>
        public RendezvousService Hosted { get; set; }

        /// <summary>
        /// Rooms that are closed but not yet dropped are still in this list.
        /// </summary>
        public IReadOnlyList<Room> Rooms => rooms;

        /// <summary>An id for a room, also used for the listener's own ids.</summary>
        internal ushort AllocateListedId()
        {
            // Returns 0 instead of allocating once 65535 ids are live, so callers must treat 0 as
            // "no id".
            return roomIds.LiveCount >= 65535 ? (ushort)0 : roomIds.Allocate();
        }

        internal void FreeListedId(ushort id)
        {
            roomIds.Free(id);
            // Invalidated so the next browser request rebuilds its pages.
            pages.Invalidate();
        }

        /// <summary>The hosted rooms were re-registered on another server.</summary>
        internal void HostedChanged() => pages.Invalidate();

        internal int LiveRoomIds => roomIds.LiveCount;

        /// <summary>Whether any room is in a match.</summary>
        public bool AnyMatchRunning
        {
            get
            {
                foreach (Room room in rooms)
                    if (room.Phase == RoomPhase.InMatch) return true;
                return false;
            }
        }

        public Room Find(ushort roomId)
        {
            // A linear scan; a room that is closed but not yet dropped is reported as not found.
            foreach (Room room in rooms)
                if (room.Id == roomId && !room.IsClosed) return room;
            return null;
        }

        // ---- lobby -------------------------------------------------------

        /// <summary>
        /// Answers a browser request with one page of the game list. The rows
        /// are only sampled when the page has to be built.
        /// </summary>
        public void ListGames(Session from, in ListGames request)
        {
            // A session that is not browsing gets no reply at all, unlike the handlers that answer
            // InMatch.
            if (from.State != SessionState.Browsing) return;     // lobby only
            // Dropping first removes closed rooms from the rows and invalidates the pages before
            // the cache is consulted.
            DropClosedRooms();
            // BrowserRows is passed as a delegate, so the rows are only gathered when GamePages
            // actually builds a page.
            s.Outbox.SendBytes(from, pages.Page(request.Cursor, BrowserRows, s.Now), Delivery.ReliableOrdered);
        }

        private IReadOnlyList<RoomSummary> BrowserRows()
        {
            // `rooms` plus the rendezvous's hosted rows.
            rows.Clear();
            // Local rooms come first, so cursors count the local rooms before any rendezvous rows.
            foreach (Room room in rooms) rows.Add(room.Summary());
            Hosted?.AddRows(rows);
            return rows;
        }

        // ---- game types ----------------------------------------------------

        public void ListGameTypes(Session from, in ListGameTypes request)
        {
            if (from.State != SessionState.Browsing) return;
            // The Standard type, when this server has content, comes first, followed by the
            // store's listed types in their order.
            var types = new List<GameTypeRef>();
            if (s.Content != null) types.Add(s.Content.GameType);
            if (s.GameTypes?.Store != null)
                foreach (StoredGameType type in s.GameTypes.Store.Listed) types.Add(type.Ref);

            // Pages of 32: with 70 types, cursor 32 gives offset 32, take 32, next 64; cursor 64
            // gives take 6, next 0. A cursor past the end is clamped to an empty page.
            int offset = Math.Min(types.Count, (int)request.Cursor);
            int take = Math.Min(32, types.Count - offset);
            var page = types.GetRange(offset, take).ToArray();
            // A NextCursor of 0 marks the last page.
            ushort next = (ushort)(offset + take < types.Count ? offset + take : 0);
            s.Outbox.Send(from, new GameTypeList
            {
                Cursor = request.Cursor,
                NextCursor = next,
                Total = (ushort)Math.Min(ushort.MaxValue, types.Count),
                Types = page,
            });
        }

        public void GetGameTypeInfo(Session from, in GetGameTypeInfo request)
        {
            // Only an in-match session is refused; every other state may ask.
            if (from.State == SessionState.InMatch)
            { Reply(from, request.Seq, ErrorCode.InMatch); return; }

            // A full hash or only its Prefix, which a client holding several
            // copies of one game type needs once.
            Hash32 asked = request.ContentHash;
            // Zero hashes are excluded from prefix matches.
            bool Matches(Hash32 hash) => asked.IsPrefixOnly ? !hash.IsZero && hash.Prefix == asked.Prefix : hash == asked;

            // Standard is compared with == rather than Matches, so a prefix-only request never
            // resolves to it.
            if (s.Content != null && asked == s.Content.GameType.ContentHash)
            {
                s.Outbox.Send(from, new GameTypeInfo { Seq = request.Seq,
                    GameType = s.Content.GameType,
                    Description = "The standard CyleMex rules and classes." });
                return;
            }

            // Open rooms are searched before the store, and the first match answers.
            foreach (Room room in rooms)
            {
                if (room.IsClosed || !Matches(room.GameType.ContentHash)) continue;
                s.Outbox.Send(from, new GameTypeInfo { Seq = request.Seq,
                    GameType = room.GameType,
                    Description = GameTypeRefs.Description(room.Content.Package) });
                return;
            }

            if (s.GameTypes?.Store != null)
            {
                foreach (StoredGameType type in s.GameTypes.Store.Listed)
                {
                    if (!Matches(type.Hash)) continue;
                    s.Outbox.Send(from, new GameTypeInfo { Seq = request.Seq,
                        GameType = type.Ref, Description = type.Description ?? "" });
                    return;
                }
            }
            // Not served here.
            Reply(from, request.Seq, ErrorCode.NotFound);
        }

        public void PublishGameType(Session from, in PublishGameType request)
        {
            // The Seq is copied to a local because a lambda cannot capture an `in` parameter.
            ushort seq = request.Seq;
            if (from.State != SessionState.Browsing)
            { Reply(from, seq, ErrorCode.InMatch); return; }
            if (s.GameTypes == null)
            { Reply(from, seq, ErrorCode.ContentUnavailable, "This server only runs Standard."); return; }
            // The store answers through the callback, which may run after this method returns.
            s.GameTypes.Publish(from, request.ContentHash,
                (code, detail) => Reply(from, seq, code, detail));
        }

        public void DownloadGameType(Session from, in DownloadGameType request)
        {
            if (from.State != SessionState.Browsing)
            { Reply(from, request.Seq, ErrorCode.InMatch); return; }
            if (s.GameTypes == null)
            { Reply(from, request.Seq, ErrorCode.NotFound, "This server has no game types to download."); return; }
            var carried = new List<Hash32>();
            // The package hashes of the open rooms are handed to the store together with the
            // download request.
            foreach (Room room in rooms) if (!room.IsClosed) carried.Add(room.Content.PackageHash);
            ErrorCode code = s.GameTypes.BeginLibraryDownload(from, request.ContentHash, carried, out string detail);
            Reply(from, request.Seq, code, detail);
        }

        // ---- create ------------------------------------------------------

        public void CreateGame(Session from, in CreateGame request)
        {
            // A copy is taken because CheckCreate normalizes the settings by ref, and the `in`
            // request cannot be passed that way.
            RoomSettings settings = request.Settings;
            ErrorCode pre = CheckCreate(from, ref settings, out string detail);
            if (pre != ErrorCode.None) { Reply(from, request.Seq, pre, detail); return; }
            // Recorded only after every pre-check passes, so a refused create does not count
            // against the address, though a later failed upload still does.
            ipLimits.Created(from.Address, s.Now);

            // A zero game type means Standard, whose settings CheckCreate has already normalized.
            if (settings.GameType.IsZero)
            {
                OpenRoom(from, settings, request.Password, s.Content, request.Seq);
                return;
            }

            // The store is consulted FIRST.
            ErrorCode storeCode = s.GameTypes.CheckUsable(settings.GameType, out detail, out bool needsUpload);
            if (storeCode != ErrorCode.None) { Reply(from, request.Seq, storeCode, detail); return; }
            // The content is already on this server, so the room opens at once.
            if (!needsUpload)
            {
                OpenTyped(from, settings, request.Password, request.Seq, s.GameTypes.ContentFor(settings.GameType));
                return;
            }

            // These locals exist for the upload callback, which cannot capture the `in` request.
            ushort seq = request.Seq;
            string password = request.Password;
            RoomSettings wanted = settings;
            storeCode = s.GameTypes.BeginUpload(from, settings.GameType, outcome =>
            {
                // The upload may finish after the session has ended or left the lobby; in that
                // case nothing is sent.
                if (from.Ended || from.State != SessionState.Browsing) return;
                if (!outcome.Accepted) { Reply(from, seq, outcome.Code, outcome.Detail); return; }
                // Re-checked: the server may have filled while the upload ran.
                ErrorCode roomCheck = CheckRoomLimits(from, out string roomDetail);
                if (roomCheck != ErrorCode.None) { Reply(from, seq, roomCheck, roomDetail); return; }
                OpenTyped(from, wanted, password, seq, outcome.Content);
            }, out detail);
            // BeginUpload refused straight away, so its callback will not answer.
            if (storeCode != ErrorCode.None) Reply(from, request.Seq, storeCode, detail);
        }

        /// <summary>
        /// Normalizes a typed room's settings against its content and opens it.
        /// </summary>
        private void OpenTyped(Session from, RoomSettings settings, string password,
                               ushort seq, GameTypeContent content)
        {
            if (content == null)
            { Reply(from, seq, ErrorCode.ContentInvalid, "That game type can't be loaded on this server."); return; }
            // Normalize returns null when it accepts the settings, and otherwise the text
            // explaining the rejection.
            string rejected = RoomSettingsRules.Normalize(ref settings, content, s.Config.BadWords);
            if (rejected != null) { Reply(from, seq, ErrorCode.RoomSettings, rejected); return; }
            OpenRoom(from, settings, password, content, seq);
        }

        /// <summary>
        /// Creates one of this process's own rooms and seats its host. Callers
        /// own the checks that can refuse.
        /// </summary>
        internal ushort OpenRoom(Session host, RoomSettings settings, string password,
                                 GameTypeContent content, ushort seq = 0)
        {
            ushort id = roomIds.Allocate();
            var room = new Room(id, s, host, settings, password, content);
            rooms.Add(room);
            s.Stats.RoomsCreated++;
            s.Stats.Rooms = rooms.Count;
            s.Stats.PeakRooms = Math.Max(s.Stats.PeakRooms, rooms.Count);
            pages.Invalidate();

            // Seq defaults to 0 when the room is opened without a client request, as
            // OpenListenRoom does.
            s.Outbox.Send(host, new GameJoined
            {
                Seq = seq, RoomId = id, IsHost = true, GameType = content.GameType,
            });
            s.Log.Info($"room {id} '{LogText.Clean(settings.Name)}' created by {host} on {settings.ArenaId}" +
                       (content.IsStandard ? "" : $", game type '{LogText.Clean(content.GameType.Name)}' {content.PackageHash.Short}"));
            return id;
        }

        /// <summary>
        /// A Listen room: a place for the host's own game, opened with the
        /// host's configuration.
        /// </summary>
        public Room OpenListenRoom(Session host, ref RoomSettings settings, string password, out string problem)
        {
            // A zero game type uses Standard content; otherwise the store's content, or null when
            // there is no store or the content is unavailable.
            GameTypeContent content = settings.GameType.IsZero ? s.Content : s.GameTypes?.ContentFor(settings.GameType);
            problem = content == null
                ? (settings.GameType.IsZero ? "no content to host" : "the game type isn't available on this host")
                : RoomSettingsRules.Normalize(ref settings, content, s.Config.BadWords);
            if (problem != null) return null;
            ushort id = OpenRoom(host, settings, password, content);
            // OpenRoom returns only the id, so the Room object is looked up again.
            return Find(id);
        }

        private ErrorCode CheckCreate(Session from, ref RoomSettings settings, out string detail)
        {
            detail = null;
            // The order of the checks decides which error the client sees: state, draining,
            // hosting, rate, room limits, then settings.
            if (from.State != SessionState.Browsing) return ErrorCode.InMatch;
            if (s.Draining) return ErrorCode.ServerBusy;
            // A rendezvous's session rides this service too; it creates no rooms.
            if (s.Content == null) { detail = "This server doesn't host games."; return ErrorCode.HostingDisabled; }
            // CanCreate only checks the limit; CreateGame records the create once every check has
            // passed.
            if (!ipLimits.CanCreate(from.Address, s.Now)) return ErrorCode.RateLimited;
            ErrorCode limit = CheckRoomLimits(from, out detail);
            if (limit != ErrorCode.None) return limit;

            if (settings.GameType.IsZero)
            {
                detail = RoomSettingsRules.Normalize(ref settings, s.Content, s.Config.BadWords);
                return detail == null ? ErrorCode.None : ErrorCode.RoomSettings;
            }
            if (s.GameTypes == null)
            { detail = "This server only runs Standard."; return ErrorCode.ContentUnavailable; }
            // Typed settings are normalized once the content is here; only the
            // name is checked now.
            if (settings.Name == null || settings.Name.Trim().Length == 0) return ErrorCode.RoomSettings;
            return ErrorCode.None;
        }

        private ErrorCode CheckRoomLimits(Session from, out string detail)
        {
            detail = null;
            if (s.Draining) return ErrorCode.ServerBusy;
            // A room counts toward a session when its host's session has an equal address.
            if (RoomsHostedFrom(from) >= s.Config.RoomsPerIp) return ErrorCode.TooManyRooms;
            // Refuses when MaxRooms is reached or when the id space is exhausted, with 65535 ids
            // live across rooms and listener ids.
            if (rooms.Count >= s.Config.MaxRooms || roomIds.LiveCount >= 65535) return ErrorCode.ServerFull;
            return ErrorCode.None;
        }

        private int RoomsHostedFrom(Session from)
        {
            int n = 0;
            foreach (Room room in rooms)
                if (room.Host != null && room.Host.Session.Address.Equals(from.Address)) n++;
            return n;
        }

        // ---- join --------------------------------------------------------

        public void JoinGame(Session from, in JoinGame request)
        {
            if (from.State != SessionState.Browsing)
            { Reply(from, request.Seq, ErrorCode.InMatch); return; }
            if (!ipLimits.TryJoin(from.Address, s.Now))
            { Reply(from, request.Seq, ErrorCode.RateLimited); return; }
            Room room = Find(request.RoomId);
            // The rendezvous's games. Only once the local server has been ruled
            // out, so a room this process hosts is never referred elsewhere.
            if (room == null && Hosted != null && Hosted.IsListed(request.RoomId))
            {
                ErrorCode forwarded = Hosted.Introduce(from, request.RoomId, request.Seq, request.AsSpectator);
                if (forwarded != ErrorCode.None) Reply(from, request.Seq, forwarded);
                return;
            }
            // CheckJoin decides on the password, spectating and capacity rules.
            ErrorCode code = room == null ? ErrorCode.NotFound
                                          : room.CheckJoin(from, request.Password, request.AsSpectator);
            if (code != ErrorCode.None) { Reply(from, request.Seq, code); return; }
            Enter(from, room, request.Seq, request.AsSpectator);
        }

        public void QuickMatch(Session from, in QuickMatch request)
        {
            if (from.State != SessionState.Browsing)
            { Reply(from, request.Seq, ErrorCode.InMatch); return; }
            if (!ipLimits.TryJoin(from.Address, s.Now))
            { Reply(from, request.Seq, ErrorCode.RateLimited); return; }
            // Local rooms are tried first, in list order, which is the order they were opened.
            foreach (Room room in rooms)
                if (room.IsOpenForQuickMatch(from, request.SkipScripted)) { Enter(from, room, request.Seq, false); return; }
            // 0 stands for "none" here.
            ushort id = Hosted == null ? (ushort)0 : Hosted.FirstOpen(request.SkipScripted);
            // If the introduction fails, no other hosted room is tried and the reply is
            // NoGameFound.
            if (id != 0 && Hosted.Introduce(from, id, request.Seq, false) == ErrorCode.None) return;
            Reply(from, request.Seq, ErrorCode.NoGameFound);
        }

        private void Enter(Session from, Room room, ushort seq, bool asSpectator)
        {
            // GameJoined goes first, so the client knows the room before its chat history and join
            // traffic arrive.
            s.Outbox.Send(from, new GameJoined
            {
                Seq = seq, RoomId = room.Id, IsHost = false, GameType = room.GameType,
            });
            room.SendChatHistory(from);
            room.Join(from, asSpectator);
        }

        /// <summary>
        /// A session with no room leaves nothing.
        /// </summary>
        public void LeaveGame(Session from) => from.Room?.Leave(from, Room.LeaveCause.Left);

        public void SessionEnded(Session session) => session.Room?.Leave(session, Room.LeaveCause.Disconnected);

        // ---- in-room routing --------------------------------------------

        public void RoomCommand(Session from, in RoomCommand command)
        {
            // A session with no room gets an InMatch error code.
            if (from.Room == null)
            { Reply(from, command.Seq, ErrorCode.InMatch); return; }
            from.Room.Command(from, command);
        }

        public bool Input(Session from, in MatchPacket packet, out string error)
        {
            error = null;
            if (from.Room != null) return from.Room.Input(from, packet, out error);
            // Returning true keeps the caller from treating the late packet as an error.
            s.Stats.StaleInputs++;          // a race, not a violation
            return true;
        }

        public void PredictionFault(Session from, in PredictionFault fault)
        {
            from.Room?.PredictionFault(from, fault);
        }

        public void ModeCommand(Session from, in ModeCommand command)
        {
            from.Room?.ModeCommand(from, command);
        }

        public void ReportGameType(Session from, in ReportGameType report)
        {
            // Without a store, the report is acknowledged with None.
            if (s.GameTypes == null) { Reply(from, report.Seq, ErrorCode.None); return; }
            // Only what is actually running may be hidden by a relay.
            var running = new List<Hash32>();
            // Only the package hashes of open rooms are passed on.
            foreach (Room room in rooms) if (!room.IsClosed) running.Add(room.Content.PackageHash);
            Reply(from, report.Seq, s.GameTypes.Report(from, report, running));
        }

        // ---- tick --------------------------------------------------------

        public void Tick(uint tick)
        {
            // Indexed: a room opened during this pass is ticked in it too.
            for (int i = 0; i < rooms.Count; i++)
            {
                Room room = rooms[i];
                // An exception marks only that room as failed; closed rooms are removed after the
                // loop, so the indices stay valid during it.
                try { room.Tick(tick); }
                // One room's scripted behaviour has failed; the rest of the
                // server must not.
                catch (Exception e) { room.Fail(e); }
            }
            DropClosedRooms();
        }

        public void Flush()
        {
            // Dropping first means closed rooms are not flushed.
            DropClosedRooms();
            foreach (Room room in rooms)
            {
                // The pages are invalidated whenever Flush reports true or throws.
                try { if (room.Flush()) pages.Invalidate(); }
                catch (Exception e) { room.Fail(e); pages.Invalidate(); }
            }
        }

        /// <summary>For Drain. Lobby countdowns are cancelled.</summary>
        public void BeginDrain()
        {
            // Every room in the list is told, closed or not.
            foreach (Room room in rooms)
                room.CancelCountdown("the server is restarting");
        }

        public void ShutDownAll() => ShutDownAll(GameLeftReason.ServerShutdown, "The server is restarting.");

        public void ShutDownAll(GameLeftReason reason, string text)
        {
            foreach (Room room in rooms)
            {
                // A room that fails to shut down is logged, and the loop goes on to the rest.
                try { room.ShutDown(reason, text); }
                catch (Exception e) { s.Log.Error($"room {room.Id} failed to shut down: {LogText.Clean(e.Message)}"); }
            }
            DropClosedRooms();
        }

        private void DropClosedRooms()
        {
            int was = rooms.Count;
            // Walking backwards lets RemoveAt run without shifting the rooms still to be visited.
            for (int i = rooms.Count - 1; i >= 0; i--)
                if (rooms[i].IsClosed) { roomIds.Free(rooms[i].Id); rooms.RemoveAt(i); }
            // Nothing was dropped, so the stats and the cached pages are left as they are.
            if (rooms.Count == was) return;
            s.Stats.Rooms = rooms.Count;
            // The page a dropped game belonged on would otherwise be served stale.
            pages.Invalidate();
        }

        private void Reply(Session to, ushort seq, ErrorCode code, string detail = null)
        {
            // A null detail is sent as an empty string.
            s.Outbox.Send(to, new CommandResult { Seq = seq, Code = code, Detail = detail ?? "" });
        }
    }
}
