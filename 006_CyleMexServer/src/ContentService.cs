/*
 * Runs custom game type transfers between the server and its clients, and keeps the game types it
 * has loaded. Downloads are keyed by session. Offer or BeginLibraryDownload registers a
 * ContentProvider and sends its offer, Handle passes the client's requests, credits and done
 * messages back to it, and Pump sends chunks within a shared and a per-connection budget, retrying
 * a stalled transfer once. Uploads go from BeginUpload through the client's offer and chunks to
 * Received for local checks, then to the validation service, whose updates arrive in Validated.
 * Pump must be called regularly, because it also times uploads out, polls the store for blocked
 * types and sweeps the rate-limit logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameCommons;
using GameCommons.CustomContent;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    /// <summary>
    /// Custom content, in both directions, and how the server keeps what it has.
    ///
    /// Download: a member of a room needs a game type the server has. The server sends it through a
    /// provider with receive-window flow control. Until the member has it, the room shows the member as
    /// missing or downloading it. A library download sends a game type to a client's own library.
    /// A transfer that stalls is offered once more, then fails.
    ///
    /// Upload: a client may offer a game type, and the server takes it only when its policy is open.
    /// A package that passes a first check here goes to the validation service. The outcome comes back
    /// as updates, and an accepted type is then loaded and cached. Uploads are rate limited two ways
    /// (per address and per signed-in key), a few run at a time, and they stop if they stall or run too long.
    ///
    /// Moderation: a member can report a game type. A blocked type is dropped from the cache and
    /// announced through TypeBlocked.
    ///
    /// Nothing here touches the network directly except through RoomServices' outbox.
    /// </summary>
    public sealed partial class ContentService
    {
        /// <summary>A transfer that hasn't moved a chunk for this long stops.</summary>
        public const double StallSeconds = 15.0;
        /// <summary>An upload that hasn't finished (including validating) in this time stops.</summary>
        public const double UploadDeadlineSeconds = 60.0;
        /// <summary>
        /// Checked in BeginUpload against the uploads map, which also holds uploads still being
        /// validated, so these count against the limit too.
        /// </summary>
        public const int MaxConcurrentUploads = 4;
        /// <summary>
        /// Counted per address and, separately, per signed-in key over a sliding 3600-second
        /// window. Reaching the limit on either one refuses the upload.
        /// </summary>
        public const int UploadsPerHour = 10;
        /// <summary>
        /// Counted over a sliding 86400-second window, which is also how long upload timestamps are
        /// kept before UnderUploadRate prunes them.
        /// </summary>
        public const int UploadsPerDay = 30;
        /// <summary>Bytes of game type one address may be sent in an hour (library verification included).</summary>
        public const long DownloadBytesPerHourPerAddress = 64L << 20;
        /// <summary>Bytes a second, across all of this server's downloads.</summary>
        public const int ServerBytesPerSecond = 2 * 1024 * 1024;
        /// <summary>Bytes a second to one download.</summary>
        public const int ConnectionBytesPerSecond = 256 * 1024;
        /// <summary>Loaded game types kept around, to cache.</summary>
        public const int ContentCacheSize = 16;

        /// <summary>
        /// Supplies the clock (Now), the log, the outbox and the built-in content that the zero
        /// hash stands for.
        /// </summary>
        readonly RoomServices s;
        /// <summary>
        /// The base content source that game type packages are layered on when loading, summarizing
        /// and validating.
        /// </summary>
        readonly IContentSource baseSource;
        /// <summary>
        /// At most one download per session: Offer cancels the previous one, and
        /// BeginLibraryDownload refuses while one is running.
        /// </summary>
        readonly Dictionary<Session, Download> downloads = new Dictionary<Session, Download>();
        /// <summary>
        /// At most one upload per session. An entry stays here while it is being validated, so the
        /// count includes those.
        /// </summary>
        readonly Dictionary<Session, Upload> uploads = new Dictionary<Session, Upload>();
        /// <summary>
        /// Loaded game types by hash. cacheOrder holds the same keys, most recently used first, and
        /// the two must be changed together.
        /// </summary>
        readonly Dictionary<Hash32, GameTypeContent> contentCache = new Dictionary<Hash32, GameTypeContent>();
        /// <summary>
        /// Front is the most recently used, back is the next to be evicted once more than
        /// ContentCacheSize entries are held.
        /// </summary>
        readonly LinkedList<Hash32> cacheOrder = new LinkedList<Hash32>();
        /// <summary>
        /// Keyed by either an IP address or a session key (both as object), each with a list of
        /// upload start times in seconds.
        /// </summary>
        readonly Dictionary<object, List<double>> uploadTimes = new Dictionary<object, List<double>>();
        /// <summary>
        /// Per address, timestamped byte counts. Entries less than a second apart are merged by
        /// TakeDownloadBytes.
        /// </summary>
        readonly Dictionary<System.Net.IPAddress, List<(double at, long bytes)>> downloadBytes =
            new Dictionary<System.Net.IPAddress, List<(double, long)>>();
        /// <summary>
        /// Published packages waiting to be validated again. NextRenewal submits them one at a
        /// time.
        /// </summary>
        readonly Queue<PackageSnapshot> renewals = new Queue<PackageSnapshot>();
        /// <summary>
        /// True while one renewal is with the validation service. Renewed clears it when the final
        /// update arrives.
        /// </summary>
        bool renewing;
        /// <summary>
        /// Last transfer id handed out. Uploads and downloads share this counter.
        /// </summary>
        ushort lastTransferId;
        /// <summary>
        /// Next time the store is polled for blocked types. Starts at zero, so the first Pump polls
        /// at once.
        /// </summary>
        double nextBlockPollAt;
        /// <summary>
        /// Next time SweepBudgets runs. Starts at zero, so the first Pump sweeps.
        /// </summary>
        double nextSweepAt;

        /// <summary>
        /// Store and validation may be null. Every method that uses them checks for that, and
        /// treats a missing store as a server that only runs the built-in content.
        /// </summary>
        public ContentService(RoomServices services, IGameTypeStore store, IValidationService validation,
            IContentSource baseSource)
        {
            s = services;
            this.baseSource = baseSource;
            Store = store;
            Validation = validation;
        }

        public IGameTypeStore Store { get; }
        public IValidationService Validation { get; }
        public int ActiveUploads => uploads.Count;
        public int ActiveDownloads => downloads.Count;
        /// <summary>A game type some member is running got blocked: take it off every room.</summary>
        public event Action<Hash32> TypeBlocked;

        // ------------------------------------------------------------------
        // Serving and loading
        // ------------------------------------------------------------------

        /// <summary>The content a room for this game type runs, loading it if need be; null if it can't load.</summary>
        public GameTypeContent ContentFor(Hash32 hash)
        {
            // The zero hash means the built-in content, which is never cached here.
            if (hash.IsZero) return s.Content;
            // The store is asked first, even on a cache hit, so a type that is no longer Accepted
            // is not served from an old cache entry.
            if (Store == null || Store.Lookup(hash, out var stored) != StoredState.Accepted) return null;
            if (contentCache.TryGetValue(hash, out var cached))
            {
                // Moves the hit to the front, so it is the last to be evicted.
                cacheOrder.Remove(hash); cacheOrder.AddFirst(hash);
                return cached;
            }
            GameTypeContent content;
            try
            {
                // Strict mode, with the package layered over the base source. Any throw from
                // loading is logged and turns into a null result.
                var db = ContentDatabase.Load(new ContentLoadOptions
                {
                    Source = ContentSources.ForGameType(baseSource, stored.Package),
                    Mode = ContentLoadMode.Strict,
                    Log = new ServerLuaLog(s.Log, false)
                });
                // Uses the summary stored with the type when there is one, and otherwise builds it
                // from the package and base source.
                content = new GameTypeContent(db, stored.Package, stored.Summary ?? stored.Package.Summarize(baseSource));
            }
            catch (Exception ex)
            {
                s.Log.Error($"game type {hash.Short} would not load: {LogText.Clean(ex.Message, 400)}");
                return null;
            }
            // A database that loads without throwing can still report issues. Only the first three
            // go in the log line.
            if (!content.Database.Report.IsUsable)
            {
                s.Log.Error($"game type {hash.Short} has load errors: "
                    + $"{LogText.Clean(string.Join("; ", content.Database.Report.Issues.Take(3)), 400)}");
                return null;
            }
            // New entries go to the front. With 16 already cached, the 17th insert makes the loop
            // below drop the least recently used key from both collections.
            contentCache[hash] = content; cacheOrder.AddFirst(hash);
            while (cacheOrder.Count > ContentCacheSize)
            {
                var drop = cacheOrder.Last.Value;
                cacheOrder.RemoveLast(); contentCache.Remove(drop);
            }
            return content;
        }

        /// <summary>Whether a game type is usable from here, for setting a room up. (Code and detail are the refusal.)</summary>
        public ErrorCode CheckUsable(Hash32 hash, out string detail, out bool needsUpload)
        {
            // Out values are reset first, so every return leaves them defined: null detail and no
            // upload needed unless set below.
            needsUpload = false; detail = null;
            if (hash.IsZero) return ErrorCode.Ok;
            // The Standard policy, or no store at all, refuses every non-zero hash before the
            // store is looked up.
            if (Store == null || Store.Policy == GameTypePolicy.Standard)
            {
                detail = "This server only runs Standard.";
                return ErrorCode.ContentNotAvailable;
            }
            // States not matched here, such as Unknown, fall through to the policy checks below.
            switch (Store.Lookup(hash, out var stored))
            {
                case StoredState.Accepted:
                    return ErrorCode.Ok;
                case StoredState.Rejected:
                    detail = Clip("The server rejected this game type: " + stored.Report);
                    return ErrorCode.ContentRejected;
                case StoredState.Blocked:
                    detail = "This game type was removed from this server.";
                    return ErrorCode.ContentRejected;
                case StoredState.Held:
                    detail = "This game type is waiting for a moderator's review.";
                    return ErrorCode.ContentRejected;
            }
            // An unknown type is refused under OwnOnly, and under any other policy it is usable
            // once a client uploads it.
            if (Store.Policy == GameTypePolicy.OwnOnly)
            {
                detail = "This server only runs its own game types.";
                return ErrorCode.ContentNotAvailable;
            }
            needsUpload = true;
            return ErrorCode.Ok;
        }

        // ------------------------------------------------------------------
        // Starting a download for a member
        // ------------------------------------------------------------------

        public void Offer(Room room, RoomMember member)
        {
            // Bots get no content transfer and no content state.
            if (member.IsBot) return;
            var session = member.Session;
            // Any running download for this session is cancelled first (the client gets a
            // Cancelled done), so only one transfer per session exists.
            CancelDownload(session, ContentCode.Superseded);
            var package = room.Content;
            // The built-in content needs no transfer, so the member is marked Ready at 100 percent
            // right away.
            if (package.IsStandard)
            {
                room.SetMemberContent(member, MemberContent.Ready, 100);
                return;
            }
            // The provider keeps the archive and the current time as its starting progress point.
            // Pump measures stalls from that point.
            var archive = package.Package.ToArchive();
            var provider = new ContentProvider(NextTransferId(), package.PackageHash, archive,
                (ushort)package.Package.Manifest.LuaApi, s.Now);
            downloads[session] = new Download { Session = session, Room = room, Hash = package.PackageHash, Provider = provider };
            // Shown as Missing at 0 percent until the client's first request moves it to
            // Downloading.
            room.SetMemberContent(member, MemberContent.Missing, 0);
            s.Outbox.Send(session, provider.Offer);
        }

        /// <summary>
        /// Sends no upload cancel to the client. A download is cancelled with a message, like any
        /// superseded one.
        /// </summary>
        public void SessionLeft(Session session)
        {
            CancelDownload(session, ContentCode.Superseded);
            // An upload already with the validation service is left in place, because its callback
            // will still finish it. Any other upload is dropped and its caller told it was
            // cancelled.
            if (uploads.TryGetValue(session, out var u) && !u.Validating)
            {
                uploads.Remove(session);
                u.Done?.Invoke(UploadOutcome.Failed(ErrorCode.Cancelled, "The upload stopped."));
            }
        }

        /// <summary>
        /// Tells the client the transfer was cancelled but leaves the room's view of the member
        /// alone. Used when the member's transfer is replaced or no longer needed.
        /// </summary>
        void CancelDownload(Session session, ContentCode code)
        {
            if (!downloads.TryGetValue(session, out var d)) return;
            downloads.Remove(session);
            s.Outbox.Send(session, new ContentDone
            {
                TransferId = d.Provider.TransferId, Status = ContentStatus.Cancelled, Code = code, Detail = ""
            });
        }

        /// <summary>
        /// Ends a download with a Failed status and clipped text (120 characters at most). Library
        /// downloads are only logged.
        /// </summary>
        void FailDownload(Download d, ContentCode code, string text)
        {
            downloads.Remove(d.Session);
            s.Outbox.Send(d.Session, new ContentDone
            {
                TransferId = d.Provider.TransferId, Status = ContentStatus.Failed, Code = code, Detail = Clip(text)
            });
            if (d.ForLibrary)
            {
                s.Log.Info($"library download of {d.Hash.Short} to {d.Session} failed: {code}");
                return;
            }
            var member = d.Room.Find(d.Session);
            // The room is only told if the member is still in it, the room is open and it still
            // runs the same game type, so a failure from a replaced transfer doesn't mark the
            // member.
            if (member != null && !d.Room.IsClosed && d.Room.Content.PackageHash == d.Hash) d.Room.MemberContentFailed(member, text);
        }

        // ------------------------------------------------------------------
        // Starting an upload from a client
        // ------------------------------------------------------------------

        public ErrorCode BeginUpload(Session from, Hash32 hash, Action<UploadOutcome> done, out string detail)
        {
            // Each refusal below returns before anything is recorded, so only an accepted start
            // counts against the rate limits.
            detail = null;
            if (Store == null || Validation == null || Store.Policy != GameTypePolicy.Open)
            {
                detail = "This server doesn't take game types from players.";
                return ErrorCode.ContentNotAvailable;
            }
            if (Store.IsUploadBanned(from.Key, from.Address))
            {
                detail = "You can't upload game types to this server.";
                return ErrorCode.ContentNotAvailable;
            }
            if (uploads.ContainsKey(from))
            {
                detail = "An upload of yours is still running.";
                return ErrorCode.Busy;
            }
            if (uploads.Count >= MaxConcurrentUploads)
            {
                detail = "The server is busy taking other game types. Try again shortly.";
                return ErrorCode.ServerBusy;
            }
            var now = s.Now;
            // Both the address and the key must be under both the hourly and the daily counts. A
            // new key on the same address is still held back by the address count.
            if (!UnderUploadRate(from.Address, now) || !UnderUploadRate(from.Key, now))
            {
                detail = $"At most {UploadsPerHour} game type uploads an hour.";
                return ErrorCode.RateLimited;
            }
            // Recorded when the upload starts, so uploads that later fail or time out still count.
            NoteUpload(from.Address, now); NoteUpload(from.Key, now);
            var transfer = NextTransferId();
            // Needer stays null until the client answers with a ContentOffer. OfferFrom creates it
            // then.
            uploads[from] = new Upload
            {
                Session = from, Hash = hash, TransferId = transfer,
                StartedAt = now, LastProgressAt = now, Done = done
            };
            // Asks the client to send the package. The client's ContentOffer must carry this
            // transfer id and hash.
            s.Outbox.Send(from, new ContentWanted { TransferId = transfer, ContentHash = hash });
            s.Log.Info($"upload of {hash.Short} from {from} started");
            return ErrorCode.Ok;
        }

        /// <summary>
        /// Prunes entries older than a day in place, then counts. For example, 10 starts within the
        /// last hour refuse the next one even if the day has only 10, and 30 starts within the day
        /// refuse it even if none is in the last hour.
        /// </summary>
        bool UnderUploadRate(object who, double now)
        {
            if (!uploadTimes.TryGetValue(who, out var times)) return true;
            times.RemoveAll(t => now - t > 86400);
            return times.Count(t => now - t <= 3600) < UploadsPerHour && times.Count < UploadsPerDay;
        }

        /// <summary>
        /// Creates the list on first use. Times are appended in order, which SweepBudgets relies on
        /// when it reads the last entry as the newest.
        /// </summary>
        void NoteUpload(object who, double now)
        {
            if (!uploadTimes.TryGetValue(who, out var times)) uploadTimes[who] = times = new List<double>();
            times.Add(now);
        }

        /// <summary>A received upload reached both its own hashes: check it and act on the server's mode.</summary>
        void Received(Upload upload, byte[] blob)
        {
            // Captured once and passed to the store for reject, hold or accept records, so the
            // uploader is recorded even if the session goes away during validation.
            var who = new Uploader(upload.Session.Key, upload.Session.Address, upload.Session.Name);
            // The code treats a null blob from the needer as data that failed its verification.
            if (blob == null)
            {
                FinishUpload(upload, UploadOutcome.Failed(ErrorCode.ContentRejected, "The upload was damaged. Try again."),
                    ContentStatus.Failed, ContentCode.HashMismatch, "the data didn't match");
                return;
            }
            var problems = new List<string>();
            // Parsed against the store's limits. Problems are collected into the list rather than
            // thrown, and a null result means the archive couldn't be read.
            var package = PackageSnapshot.FromArchive(blob, Store.Limits, problems, false);
            if (package == null)
            {
                var text = "The game type can't be read: " + string.Join("; ", problems.Take(3));
                // Sorted by the problem text: any problem mentioning "over the" or "at most" is
                // reported as too large, and everything else as rejected.
                var code = problems.Any(p => p.Contains("over the") || p.Contains("at most"))
                    ? ErrorCode.ContentTooLarge : ErrorCode.ContentRejected;
                FinishUpload(upload, UploadOutcome.Failed(code, text), ContentStatus.Failed,
                    code == ErrorCode.ContentTooLarge ? ContentCode.TooLarge : ContentCode.Malformed, text);
                return;
            }
            // The parsed package's own hash must equal the hash the upload was started for, so a
            // client can't upload one type under another's name.
            if (package.Hash != upload.Hash)
            {
                FinishUpload(upload, UploadOutcome.Failed(ErrorCode.ContentRejected,
                    "The upload doesn't match the game type it was for."), ContentStatus.Failed,
                    ContentCode.HashMismatch, "PackageHash mismatch");
                return;
            }
            // The store checks the package hash and the hash of each image's bytes, so art that
            // was blocked by itself is refused inside any package.
            if (Store.IsBlocked(package.Hash, package.ImagePaths.Select(p =>
                PackageHash.OfBytes(package.GetBytes(p)))))
            {
                FinishUpload(upload, UploadOutcome.Failed(ErrorCode.ContentRejected,
                    "This game type, or art in it, was removed from this server."), ContentStatus.Failed,
                    ContentCode.Blocked, "removed by the moderators");
                return;
            }
            // A first check here, before the package goes to the validation queue.
            var check = GameTypeValidator.Validate(package, baseSource, ValidationLevel.Self,
                new ValidationOptions { Limits = Store.Limits, ParseLua = false, DecodeImages = true });
            // A failed first check is stored as rejected, with the report clipped to 2000
            // characters, and the client gets a Fail status before the upload ends.
            if (!check.Accepted)
            {
                var report = check.ToShortText(2000);
                Store.Reject(package, who, report);
                s.Outbox.Send(upload.Session, new ValidationStatus
                {
                    TransferId = upload.TransferId, State = ValidationState.Fail, Report = OneLine(report)
                });
                FinishUpload(upload, UploadOutcome.Failed(ErrorCode.ContentRejected,
                    "The server rejected the game type: " + FirstLine(report)), ContentStatus.Failed,
                    ContentCode.Rejected, FirstLine(report));
                return;
            }
            // Set before Submit, so that from here on Pump's timeouts, SessionLeft and chunk and
            // done messages leave this upload to the validation callback.
            upload.Validating = true;
            // Submit may refuse, with a reason, when the service can't take it. The upload then
            // ends as server busy, with that reason as its text.
            if (!Validation.Submit(package, update => Validated(upload, package, who, update), out var refusal))
                FinishUpload(upload, UploadOutcome.Failed(ErrorCode.ServerBusy, refusal), ContentStatus.Failed,
                    ContentCode.ServerBusy, refusal);
        }

        /// <summary>
        /// Called for each update from the validation service. Every update is forwarded to the
        /// client, and only the final one settles the store and the upload.
        /// </summary>
        void Validated(Upload upload, PackageSnapshot package, Uploader who, ValidationUpdate update)
        {
            // The queue position is clamped to 0 through 63: a position of 100 is sent as 63, and
            // -1 as 0. The report is sent only with the final update.
            s.Outbox.Send(upload.Session, new ValidationStatus
            {
                TransferId = upload.TransferId, State = update.State,
                QueuePosition = Math.Min(63, Math.Max(0, update.QueuePosition)),
                Report = update.IsFinal ? OneLine(update.Report) : ""
            });
            if (!update.IsFinal) return;
            if (update.State == ValidationState.Pass)
            {
                // Stored as accepted before loading, because ContentFor loads only types the store
                // reports as Accepted.
                Store.Accept(package, package.Summarize(baseSource), who, update.Report);
                var content = ContentFor(package.Hash);   // load and cache now, not on the first room's link
                if (content == null)
                {
                    FinishUpload(upload, UploadOutcome.Failed(ErrorCode.ContentRejected,
                        "The game type was accepted but won't load on this server."), ContentStatus.Failed,
                        ContentCode.LoadFailed, "load error");
                    return;
                }
                FinishUpload(upload, UploadOutcome.Ok(content), ContentStatus.Accepted, ContentCode.Ok, "");
                return;
            }
            // A held package waits for a moderator, and any other non-pass is stored as rejected.
            // Both end the upload as rejected, with different text.
            if (update.Held) Store.Hold(package, who, update.Report);
            else Store.Reject(package, who, update.Report);
            var detail = update.Held ? "The game type is waiting for a moderator's review."
                : "The server rejected the game type: " + FirstLine(update.Report);
            FinishUpload(upload, UploadOutcome.Failed(ErrorCode.ContentRejected, detail), ContentStatus.Failed,
                ContentCode.Rejected, FirstLine(update.Report));
        }

        /// <summary>Re-check everything still listed against the build, for when this build changes.</summary>
        public void RenewPublished()
        {
            // Without a store or a validation service there is nothing to renew, and the queue is
            // left as it is.
            if (Store == null || Validation == null) return;
            foreach (var package in Store.StalePublished()) renewals.Enqueue(package);
            if (renewals.Count > 0) s.Log.Info($"[GameTypes] validating {renewals.Count} published game types again for this build");
            // Starts the first renewal. Later ones are started from Renewed.
            NextRenewal();
        }

        /// <summary>Renewals still to finish.</summary>
        public int RenewalsLeft => renewals.Count + (renewing ? 1 : 0);

        /// <summary>
        /// Runs until one package is with the validation service or the queue is empty. Packages
        /// that fail the first check are renewed as failed without waiting. A package the service
        /// refuses is logged and dropped, and the loop moves on.
        /// </summary>
        void NextRenewal()
        {
            while (!renewing && renewals.Count > 0)
            {
                var package = renewals.Dequeue();
                var pre = GameTypeValidator.Validate(package, baseSource, ValidationLevel.Self,
                    new ValidationOptions { Limits = Store.Limits, ParseLua = false, DecodeImages = true });
                if (!pre.Accepted) { Store.Renew(package, null, false, pre.ToShortText(2000)); continue; }
                renewing = true;
                if (!Validation.Submit(package, update => Renewed(package, update), out var why))
                {
                    renewing = false;
                    s.Log.Info($"[GameTypes] {package.Hash.Short} not validated again: {why}");
                }
            }
        }

        /// <summary>
        /// Only the final update ends the renewal. A held result changes nothing in the store, and
        /// the next package starts either way.
        /// </summary>
        void Renewed(PackageSnapshot package, ValidationUpdate update)
        {
            if (!update.IsFinal) return;
            renewing = false;
            if (update.State == ValidationState.Pass) Store.Renew(package, package.Summarize(baseSource), true, update.Report);
            else if (!update.Held) Store.Renew(package, null, false, update.Report);
            NextRenewal();
        }

        /// <summary>A member may put a game type on the list. (Code and detail are the refusal.)</summary>
        public void Publish(Session from, Hash32 hash, Action<ErrorCode, string> answer)
        {
            // The built-in content can't be published.
            if (hash.IsZero) { answer(ErrorCode.Invalid, "Standard comes with the game."); return; }
            // A refusal from the usability check, such as a rejected, blocked or held type or a
            // policy that forbids it, is passed to the caller unchanged.
            var refused = CheckUsable(hash, out var detail, out var needsUpload);
            if (refused != ErrorCode.Ok) { answer(refused, detail); return; }
            // Publishing needs the Open policy even when the type is already Accepted on the
            // server.
            if (Store.Policy != GameTypePolicy.Open) { answer(ErrorCode.ContentNotAvailable, "This server only lists its own game types."); return; }
            if (Store.IsUploadBanned(from.Key, from.Address)) { answer(ErrorCode.ContentNotAvailable, "You can't publish game types on this server."); return; }
            var who = new Uploader(from.Key, from.Address, from.Name);
            // needsUpload is false here only for an Accepted type, which can be marked published
            // at once. Otherwise the type must be uploaded first.
            if (!needsUpload) { MarkPublished(hash, who, answer); return; }
            // answer runs either now with BeginUpload's refusal, or later with the upload's
            // outcome, and is marked published only if the outcome was accepted.
            refused = BeginUpload(from, hash, outcome => {
                if (outcome.Accepted) MarkPublished(hash, who, answer); else answer(outcome.Code, outcome.Detail);
            }, out detail);
            if (refused != ErrorCode.Ok) answer(refused, detail);
        }

        /// <summary>Send the client a game type for its library. Verified on the client before it's kept.</summary>
        public ErrorCode BeginLibraryDownload(Session session, Hash32 hash, IEnumerable<Hash32> visible,
            out string detail)
        {
            // Library downloads have no room. The Download entry's null Room is what marks them as
            // library downloads.
            detail = null;
            if (hash.IsZero) { detail = "Standard comes with the game."; return ErrorCode.Invalid; }
            // Refuses rather than replaces, unlike Offer, so a library download can't cut off a
            // running room download.
            if (downloads.ContainsKey(session)) { detail = "A download of yours is still running."; return ErrorCode.Busy; }
            // Only a type the member can see, or one this server lists, is offered.
            if (Store == null || ((visible == null || !visible.Contains(hash))
                && !Store.Listed.Any(t => t.Hash == hash))
                || Store.Lookup(hash, out var stored) != StoredState.Accepted || stored.Package == null)
            { detail = "That game type isn't on this server."; return ErrorCode.ContentNotFound; }
            // The whole archive is counted against this address's hourly byte budget before the
            // transfer starts. Pump then charges each chunk as it is sent.
            var size = stored.Package.ToArchive().Length;
            if (DownloadedLastHour(session.Address, s.Now) + size > DownloadBytesPerHourPerAddress)
            {
                detail = "You downloaded too much from this server in the last hour.";
                return ErrorCode.RateLimited;
            }
            OfferToLibrary(session, hash, stored.Package, 0);
            s.Log.Info($"library download of {hash.Short} ({PackageArchive.Kb(size)}) to {session} started");
            return ErrorCode.Ok;
        }

        /// <summary>
        /// Also used for the stall retry. That overwrites the old entry with a new transfer id and
        /// sends no cancel for the old one.
        /// </summary>
        void OfferToLibrary(Session session, Hash32 hash, PackageSnapshot package, int retries)
        {
            // Builds a fresh archive from the kept package, so a retry doesn't depend on the old
            // provider.
            var provider = new ContentProvider(NextTransferId(), hash, package.ToArchive(),
                (ushort)package.Manifest.LuaApi, s.Now);
            downloads[session] = new Download { Session = session, Hash = hash, Provider = provider,
                Retries = retries, Package = package };
            s.Outbox.Send(session, provider.Offer);
        }

        // ------------------------------------------------------------------
        // Messages
        // ------------------------------------------------------------------

        /// <summary>Content messages. Returns false on a protocol violation (error supplied).</summary>
        public bool Handle(Session from, in Envelope m, out string error)
        {
            // Messages for an unknown or old transfer id are ignored and return true, so stale
            // traffic doesn't end the session.
            error = null;
            var now = s.Now;
            switch (m.Type)
            {
                case MsgType.ContentRequest:
                    // The first valid request moves the member from Missing to Downloading at 0
                    // percent.
                    if (downloads.TryGetValue(from, out var d) && d.Provider.TransferId == m.ContentRequest.TransferId)
                    {
                        error = d.Provider.OnRequest(m.ContentRequest, now);
                        if (error == null) SetDownloading(d, 0);
                    }
                    return error == null;
                case MsgType.ContentCredit:
                    // A credit opens the provider's receive window. The chunks themselves are sent
                    // only from Pump.
                    if (downloads.TryGetValue(from, out d) && d.Provider.TransferId == m.ContentCredit.TransferId)
                        error = d.Provider.OnCredit(m.ContentCredit, now);
                    return error == null;
                case MsgType.ContentDone:
                    DoneFrom(from, m.ContentDone);
                    return true;
                case MsgType.ContentOffer:
                    return OfferFrom(from, m.ContentOffer, now, out error);
                case MsgType.ContentChunk:
                    // Chunks count only after OfferFrom has created the needer, and only until the
                    // upload goes to validation.
                    if (uploads.TryGetValue(from, out var u) && u.Needer != null
                        && u.TransferId == m.ContentChunk.TransferId && !u.Validating)
                    {
                        ContentCredit? credit = null;
                        error = u.Needer.OnChunk(m.ContentChunk, now, out credit);
                        // Returning false here skips the credit and the progress update.
                        if (error != null) return false;   // a protocol violation: the session ends
                        u.LastProgressAt = now;
                        if (credit.HasValue) s.Outbox.Send(from, credit.Value);
                        // Received is called once, on the chunk that completes the upload. After
                        // that the Validating flag or the upload's end stops further chunks from
                        // reaching it.
                        if (u.Needer.Complete) Received(u, u.Needer.VerifiedBlob());
                    }
                    return true;
            }
            return true;
        }

        /// <summary>
        /// A done message is matched first against this session's download, then against its
        /// upload, by transfer id.
        /// </summary>
        void DoneFrom(Session from, in ContentDone done)
        {
            if (downloads.TryGetValue(from, out var d) && d.Provider.TransferId == done.TransferId)
            {
                downloads.Remove(from);
                if (d.ForLibrary)
                {
                    s.Log.Info($"library download of {d.Hash.Short} to {from}: {done.Status}"
                        + (done.Status == ContentStatus.Failed ? $" {done.Code} {LogText.Clean(done.Detail, 120)}" : ""));
                    return;
                }
                var member = d.Room.Find(from);
                // The done message still ends the transfer, but the room is left alone if the
                // member left, the room closed or the room's game type changed.
                if (member == null || d.Room.IsClosed || d.Room.Content.PackageHash != d.Hash) return;
                // AlreadyHave counts as success: the client had the type already and needed no
                // data.
                if (done.Status == ContentStatus.Accepted || done.Status == ContentStatus.AlreadyHave)
                {
                    d.Room.SetMemberContent(member, MemberContent.Ready, 100);
                    return;
                }
                // Uses the client's detail text when there is one, and otherwise its code.
                var text = string.IsNullOrEmpty(done.Detail)
                    ? "Your game couldn't download the game type (" + done.Code + ")."
                    : "Your game couldn't use the game type: " + done.Detail;
                d.Room.MemberContentFailed(member, text);
                return;
            }
            // A done message from the uploading client stops an upload that isn't validating yet.
            // Once validating, the upload is left to the validation callback.
            if (uploads.TryGetValue(from, out var u) && u.TransferId == done.TransferId && !u.Validating)
                FinishUpload(u, UploadOutcome.Failed(ErrorCode.ContentRejected,
                    "The upload stopped: " + (string.IsNullOrEmpty(done.Detail) ? done.Code.ToString() : done.Detail)),
                    ContentStatus.Cancelled, ContentCode.Superseded, "");
        }

        /// <summary>An upload's package offer: check it, then start taking chunks.</summary>
        bool OfferFrom(Session from, in ContentOffer offer, double now, out string error)
        {
            error = null;
            // Offers for an upload that has ended or been replaced are ignored rather than treated
            // as a violation.
            if (!uploads.TryGetValue(from, out var u) || u.TransferId != offer.TransferId) return true;   // a spent transfer
            // Two offers, or an offer for another hash, end the session. A size or API problem
            // only ends the upload.
            if (u.Needer != null) { error = "a second ContentOffer for one upload"; return false; }
            if (offer.ContentHash != u.Hash) { error = "the upload's offer names another game type"; return false; }
            // Refused from the declared size before any chunk is taken.
            if (offer.BlobSize > Store.Limits.MaxArchiveBytes)
            {
                var text = $"'{u.Hash.Short}' is {PackageArchive.Kb(offer.BlobSize)}; this server takes at most {PackageArchive.Kb(Store.Limits.MaxArchiveBytes)}.";
                FinishUpload(u, UploadOutcome.Failed(ErrorCode.ContentTooLarge, text), ContentStatus.Failed, ContentCode.TooLarge, text);
                return true;
            }
            // The server's Lua API level comes from its built-in content, or is 1 when there is
            // none. An offer needing a higher level is refused.
            var mine = s.Content?.Database.LuaApi ?? 1;
            if (offer.LuaApi > mine)
            {
                var text = $"The game type needs a newer CyleMex (Lua API {offer.LuaApi}; this server has {mine}).";
                FinishUpload(u, UploadOutcome.Failed(ErrorCode.ContentUnsupported, text), ContentStatus.Failed, ContentCode.UnsupportedApi, text);
                return true;
            }
            // The needer is built from the offer. Its first request goes out at once, and the
            // stall clock restarts from now.
            u.Needer = new ContentNeeder(offer, now);
            u.LastProgressAt = now;
            s.Outbox.Send(from, u.Needer.FirstRequest(32));
            return true;
        }

        // ------------------------------------------------------------------
        // The tick
        // ------------------------------------------------------------------

        public void Pump()
        {
            var now = s.Now;
            // Validation updates are delivered from this poll, so Validated and Renewed run from
            // within Pump.
            Validation?.Poll();

            // Downloads: one budget shared by all of them, and one of its own for each connection.
            var budget = ServerBytesPerSecond / 60;
            // Iterates over a copy, because cancelling, failing and retrying change the downloads
            // map inside the loop.
            foreach (var d in downloads.Values.ToList())
            {
                // Room downloads are cleaned up by SessionLeft, so only library downloads check
                // the connection here.
                if (d.ForLibrary && d.Session.State != SessionState.Connected)
                { CancelDownload(d.Session, ContentCode.Superseded); continue; }
                // A stall is measured from the provider's last progress, which starts when the
                // provider is created.
                if (now - d.Provider.LastProgressAt > StallSeconds) { RetryOrFail(d); continue; }
                var connectionBudget = ConnectionBytesPerSecond / 60;
                // The budgets are checked before a chunk is taken, not after, so the last chunk in
                // a call can take a budget below zero. Downloads that come earlier in the loop get
                // first use of the shared budget.
                while (budget > 0 && connectionBudget > 0 && d.Provider.TryNextChunk(out var chunk))
                {
                    // Each chunk is charged to the address's hourly budget before it is sent.
                    // Going over fails the download, which also removes it.
                    if (!TakeDownloadBytes(d.Session, chunk.Data.Length, now))
                    {
                        FailDownload(d, ContentCode.RateLimited, "You downloaded too much from this server in the last hour.");
                        break;
                    }
                    s.Outbox.Send(d.Session, chunk);
                    budget -= chunk.Data.Length;
                    connectionBudget -= chunk.Data.Length;
                }
                // Progress is updated only if the download is still registered, since FailDownload
                // or RetryOrFail may have removed it above.
                if (downloads.ContainsKey(d.Session))
                    SetDownloading(d, d.Provider.Percent);
            }

            // Uploads: stop those that stall or run too long.
            foreach (var u in uploads.Values.ToList())
            {
                // Only uploads still receiving data can time out: 60 seconds from start in all, or
                // 15 seconds without a chunk.
                if (u.Validating) continue;   // the validation service has it now; it gets an answer either way
                if (now - u.StartedAt > UploadDeadlineSeconds || now - u.LastProgressAt > StallSeconds)
                    FinishUpload(u, UploadOutcome.Failed(ErrorCode.ContentRejected, "The upload took too long. Try again."),
                        ContentStatus.Failed, ContentCode.Timeout, "timed out");
            }

            // Moderation: a game type some member is running got blocked.
            if (Store != null && now >= nextBlockPollAt)
            {
                nextBlockPollAt = now + 1.0;
                foreach (var hash in Store.PollBlocked(now))
                {
                    contentCache.Remove(hash); cacheOrder.Remove(hash);
                    TypeBlocked?.Invoke(hash);
                }
            }

            // The sweep runs every UploadDeadlineSeconds (60 seconds).
            if (now >= nextSweepAt)
            {
                nextSweepAt = now + UploadDeadlineSeconds;
                SweepBudgets(now);
            }
        }

        /// <summary>Drop rate-limit bookkeeping back to nothing once it can't count anything any more, so a
        /// busy server doesn't slowly hold an entry for every address and key it has ever heard from.</summary>
        void SweepBudgets(double now)
        {
            // The last entry is the newest, because entries are only appended or merged into the
            // last one. An address whose newest entry is over an hour old has nothing left that
            // counts.
            var stale = downloadBytes.Where(kv => kv.Value.Count == 0 || now - kv.Value[kv.Value.Count - 1].at > 3600)
                                     .Select(kv => kv.Key).ToList();
            foreach (var address in stale) downloadBytes.Remove(address);
            // The same rule over the longest upload window: a key or address whose newest start is
            // over a day old is dropped.
            var staleUploaders = uploadTimes.Where(kv => kv.Value.Count == 0 || now - kv.Value[kv.Value.Count - 1] > 86400)
                               .Select(kv => kv.Key).ToList();
            foreach (var who in staleUploaders) uploadTimes.Remove(who);
        }

        /// <summary>
        /// Each download is retried at most once. The first stall sets Retries to 1 on a new
        /// transfer, and a second stall fails it.
        /// </summary>
        void RetryOrFail(Download d)
        {
            // A library retry re-offers the kept package with a new transfer id. Once Retries is
            // 1, a stall fails the download.
            if (d.ForLibrary) { if (d.Retries >= 1) FailDownload(d, ContentCode.Timeout, "The game type download stalled."); else OfferToLibrary(d.Session, d.Hash, d.Package, d.Retries + 1); return; }
            var member = d.Room.Find(d.Session);
            // A room download whose member, room or game type has gone away is dropped without any
            // message.
            if (member == null || d.Room.IsClosed || d.Room.Content.PackageHash != d.Hash)
            { downloads.Remove(d.Session); return; }
            if (d.Retries >= 1)
            {
                FailDownload(d, ContentCode.Timeout, "The game type download stalled.");
                return;
            }
            var retries = d.Retries + 1;
            // Offer cancels the stalled transfer (the client gets a Cancelled done) and registers
            // a new one with Retries 0, so the count is copied onto the new entry afterwards.
            Offer(d.Room, member);
            if (downloads.TryGetValue(d.Session, out var fresh)) fresh.Retries = retries;
        }

        /// <summary>
        /// Acts only when the percent changes. ShownPercent starts at -1, so the first 0 is always
        /// shown.
        /// </summary>
        void SetDownloading(Download d, int percent)
        {
            if (percent == d.ShownPercent) return;
            d.ShownPercent = percent;
            if (d.ForLibrary) return;
            var member = d.Room.Find(d.Session);
            // A member already Ready is never moved back to Downloading by a late progress report.
            if (member != null && member.Content != MemberContent.Ready)
                d.Room.SetMemberContent(member, MemberContent.Downloading, percent);
        }

        /// <summary>
        /// Call after DownloadedLastHour has run for this address: that call creates the list and
        /// prunes old entries, and the indexer below relies on the list existing.
        /// </summary>
        bool TakeDownloadBytes(Session session, int bytes, double now)
        {
            if (DownloadedLastHour(session.Address, now) + bytes > DownloadBytesPerHourPerAddress) return false;
            var log = downloadBytes[session.Address];
            // Chunks less than a second after the newest entry are merged into it. For example,
            // (10.0, 5000) and a 4000-byte chunk at 10.4 become (10.0, 9000), which keeps the list
            // short.
            if (log.Count > 0 && now - log[log.Count - 1].at < 1) log[log.Count - 1] = (log[log.Count - 1].at, log[log.Count - 1].bytes + bytes);
            else log.Add((now, bytes));
            return true;
        }

        /// <summary>
        /// Also creates an empty log for a new address, and removes entries older than an hour
        /// before summing.
        /// </summary>
        long DownloadedLastHour(System.Net.IPAddress address, double now)
        {
            if (!downloadBytes.TryGetValue(address, out var log)) downloadBytes[address] = log = new List<(double, long)>();
            log.RemoveAll(e => now - e.at > 3600);
            long sum = 0;
            foreach (var e in log) sum += e.bytes;
            return sum;
        }

        // ------------------------------------------------------------------
        // Moderation
        // ------------------------------------------------------------------

        /// <summary>A member reports a game type. Returns the answer code.</summary>
        public ErrorCode Report(Session from, in ReportGameType report, IEnumerable<Hash32> visible)
        {
            // Returns Ok without recording anything when there is no store, so reporters get the
            // same answer either way.
            var hash = report.ContentHash;
            if (hash.IsZero) return ErrorCode.Invalid;
            if (Store == null) return ErrorCode.Ok;
            // Resolved to the first visible non-zero hash with the same prefix. Only what the
            // reporter could see is matched, never the store's full list.
            if (hash.IsPrefixOnly)
            {
                // A member sends the short prefix; match it against what the reporter could see.
                var prefix = hash.Prefix;
                hash = visible.FirstOrDefault(v => !v.IsZero && v.Prefix == prefix);
                if (hash.IsZero) return ErrorCode.ContentNotFound;
            }
            else if (!visible.Contains(hash) && Store.Lookup(hash, out _) == StoredState.Unknown)
                return ErrorCode.ContentNotFound;
            // The warning is logged only when the store's Report returns true. The text is cleaned
            // to 256 characters for the store and to 200 for the log.
            if (Store.Report(hash, new Uploader(from.Key, from.Address, from.Name),
                (ReportReason)report.Reason, LogText.Clean(report.Text ?? "", 256)))
                s.Log.Warn($"report: {from} reported game type {hash.Short} ({(ReportReason)report.Reason}): {LogText.Clean(report.Text ?? "", 200)}");
            return ErrorCode.Ok;
        }

        /// <summary>
        /// Cycles through 1 to 65535 and never hands out 0: after 65535, 65535 % 65535 + 1 gives 1.
        /// </summary>
        ushort NextTransferId()
        {
            lastTransferId = (ushort)(lastTransferId % 65535 + 1);
            return lastTransferId;
        }

        /// <summary>
        /// A null report becomes empty. Newlines become " · " so the report fits one line, which is
        /// then clipped to 2000 characters.
        /// </summary>
        static string OneLine(string report) => Clip((report ?? "").Replace("\n", " · "), 2000);

        /// <summary>
        /// Returns the text before the first newline, or all of it if there is none. Null or empty
        /// gives "".
        /// </summary>
        static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var i = text.IndexOf('\n');
            return i < 0 ? text : text.Substring(0, i);
        }

        /// <summary>
        /// Never longer than max: a 130-character text with the default max of 120 becomes 119
        /// characters plus "…". Null or empty gives "".
        /// </summary>
        static string Clip(string text, int max = 120)
            => string.IsNullOrEmpty(text) ? "" : text.Length <= max ? text : text.Substring(0, max - 1) + "…";

        sealed class Download
        {
            public Session Session;
            public Room Room;                 // null: a library download (the device's work, not a member's)
            public bool ForLibrary => Room == null;
            public Hash32 Hash;
            /// <summary>
            /// Owns the archive and transfer state. Its TransferId is what incoming messages must
            /// match.
            /// </summary>
            public ContentProvider Provider;
            /// <summary>
            /// 0 on the first try and 1 after one retry. RetryOrFail fails the download at 1.
            /// </summary>
            public int Retries;
            public PackageSnapshot Package;   // library downloads: kept to re-offer on a stall
            public int ShownPercent = -1;
        }

        sealed class Upload
        {
            public Session Session;
            public Hash32 Hash;
            public ushort TransferId;
            /// <summary>
            /// Null until the client's ContentOffer arrives. A second offer while it is set ends
            /// the session.
            /// </summary>
            public ContentNeeder Needer;
            /// <summary>
            /// Seconds on the services' clock. LastProgressAt moves on the offer and on each
            /// accepted chunk, and drives the stall timeout.
            /// </summary>
            public double StartedAt, LastProgressAt;
            /// <summary>
            /// Once true, the upload ignores chunks, done messages, timeouts and the session
            /// leaving, and ends only through the validation callback.
            /// </summary>
            public bool Validating;
            /// <summary>
            /// Called with the final outcome. SessionLeft calls it directly, and it is also handed
            /// to FinishUpload.
            /// </summary>
            public Action<UploadOutcome> Done;
        }
    }
}
