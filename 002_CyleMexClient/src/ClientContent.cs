/*
 * Fetches the room's game type, checks it and loads it, downloads one for the Game Types store,
 * and uploads one the server asks for. Server messages come in through Handle, which routes each
 * one by transfer id to the Game Types download, the room download or the upload. A finished
 * download is checked and loaded by Load on a background thread, and the result is applied on the
 * main thread by Update. Generation counters make Update drop a result that was started before a
 * reset. State changes are reported through the ProgressChanged, LibraryChanged and UploadChanged
 * events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GameCommons.CustomContent;
using GameCommons.Lua;
using MoonSharp.Interpreter;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Client
{
    /// <summary>Gets the room's game type from the server, checks it, makes the content out of it, and uploads a custom one the server needs validated.</summary>
    public sealed class ClientContent
    {
        /// <summary>
        /// Upload pace in bytes per second. PumpUpload moves uploadBudgetAt forward by each chunk's
        /// length divided by this, so an 8192-byte chunk uses 8192 / 262144 = 0.03125 s of budget.
        /// </summary>
        public const int UploadBytesPerSecond = 256 * 1024;

        /// <summary>
        /// The session supplies the clock (Now), sends content messages, tells whether the player
        /// is in a room, and holds its requests open during an upload.
        /// </summary>
        readonly ClientSession session;
        /// <summary>
        /// The room's download in progress, or null when there is none. Its TransferId decides
        /// which incoming chunks and ContentDone messages belong to the room.
        /// </summary>
        ContentNeeder needer;
        /// <summary>
        /// The hash the room download was offered under, kept beside it because StartLoad needs it
        /// once the needer finishes.
        /// </summary>
        Hash32 neederHash;
        /// <summary>
        /// The upload in progress, or null. OnWanted sets it, and a final ContentDone or
        /// ConnectionEnded clears it.
        /// </summary>
        ContentProvider provider;
        /// <summary>
        /// The only hash OnWanted will upload. A ContentWanted for any other hash is declined.
        /// </summary>
        Hash32 expectedUpload;
        /// <summary>
        /// The clock time at which the next upload chunk may be sent. It runs ahead of Now while
        /// the upload is sending at full pace.
        /// </summary>
        double uploadBudgetAt;
        /// <summary>
        /// Bumped by ResetDownload. A room load job that carries an older value is dropped in
        /// Update, so a load finishing after the room changed is never applied.
        /// </summary>
        int loadGeneration;
        /// <summary>
        /// The room's background load or check, read and cleared by Update once Done is set.
        /// </summary>
        LoadJob job;

        /// <summary>
        /// Game Types download fields, parallel to the room ones. libraryGeneration is bumped by
        /// every ResetLibrary, and libraryOffered records whether the server actually offered the
        /// download.
        /// </summary>
        ContentNeeder libraryNeeder;
        LoadJob libraryJob;
        int libraryGeneration;
        bool libraryOffered;
        /// <summary>
        /// -1 so that the first chunk always raises LibraryChanged, whatever its percent.
        /// </summary>
        int shownLibraryPercent = -1;

        /// <summary>
        /// Copied into a local before a worker starts, so a background job keeps the limits it
        /// began with.
        /// </summary>
        public PackageLimits Limits { get; set; } = PackageLimits.Protocol;

        internal ClientContent(ClientSession session) { this.session = session; }

        // --- wiring (the game) ------------------------------------------------------

        /// <summary>The game type store. Nothing downloads a game type without one.</summary>
        public GameTypeLibrary Library { get; set; }
        /// <summary>What the game's own Lua reads from - base content masters and prefabs.</summary>
        public IContentSource BaseSource { get; set; }
        /// <summary>The content a game with CyleMex's own artwork loaded - a custom game type uses this for what it doesn't change.</summary>
        public ContentDatabase StandardPresentation { get; set; }

        // --- the room ---------------------------------------------------------------

        public Hash32 RoomHash { get; private set; }
        /// <summary>
        /// Changed only through SetState, which raises ProgressChanged only when the value really
        /// changes.
        /// </summary>
        public RoomContentState State { get; private set; }

        /// <summary>
        /// True while either background job has not set Done: the room load or the Game Types
        /// check.
        /// </summary>
        internal bool LoadRunning
        {
            get { return (job != null && !job.Done) || (libraryJob != null && !libraryJob.Done); }
        }

        /// <summary>How much of the room's game type has arrived, 0 - 100 (when it's downloading).</summary>
        public int Percent
        {
            // StartLoad clears the needer, so this reads 0 during Loading and reaches 100 only at
            // Ready.
            get { return needer != null ? needer.Percent : (State == RoomContentState.Ready ? 100 : 0); }
        }

        /// <summary>
        /// Set by Fail, FinishLoad and a failed ContentDone. Only RoomType clears it back to null,
        /// when it takes a new hash.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>The content to play the room with - the standard one when the room has no custom game type. Null until ready.</summary>
        public ContentDatabase RoomPresentation { get; private set; }

        /// <summary>The room's verified package, once it has loaded. Null for the standard one, or before.</summary>
        public PackageSnapshot RoomPackage { get; private set; }

        /// <summary>Fires once when the room has its content - the game starts playing then.</summary>
        public event Action<ContentDatabase> RoomContentReady;
        /// <summary>Fires when the room's game type couldn't be got or checked.</summary>
        public event Action<string> RoomContentFailed;
        /// <summary>Download, loading, or upload progress changed.</summary>
        public event Action ProgressChanged;

        // --- uploads ------------------------------------------------------------------

        public UploadState Upload { get; private set; }
        /// <summary>How much of an upload has been sent, 0 - 100.</summary>
        public int UploadPercent
        {
            // ChunksSent over ChunkCount in whole percent, computed in long. For example, 3 of 8
            // chunks gives 300 / 8 = 37. Math.Max keeps a zero chunk count from dividing by zero.
            get { return provider != null ? (provider.AllSent ? 100 : (int)(100L * provider.ChunksSent / Math.Max(1, provider.ChunkCount))) : 0; }
        }
        /// <summary>How many uploads the server is validating, ahead of it. 0 when it has started.</summary>
        public int UploadQueuePosition { get; private set; }
        /// <summary>
        /// The server's reason for a rejection. A report from ValidationStatus is kept, and a later
        /// ContentDone detail fills it only if it is still empty.
        /// </summary>
        public string UploadReport { get; private set; }

        /// <summary>The upload, for showing: what's happening on the server, and why a type was rejected.</summary>
        public string UploadStatusText
        {
            get
            {
                switch (Upload)
                {
                    case UploadState.Offering: return "Uploading game type…";
                    case UploadState.Sending: return "Uploading game type… " + UploadPercent + "%";
                    // A queue position of 0 means validation has started, so no count is shown.
                    case UploadState.Validating: return UploadQueuePosition > 0 ? "Validating on the server… (" + UploadQueuePosition + " ahead)" : "Validating on the server…";
                    case UploadState.Accepted: return "The server accepted the game type.";
                    case UploadState.Rejected: return "The server rejected the game type.";
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Raised on every SetUpload, and after each PumpUpload call that sent at least one chunk.
        /// </summary>
        public event Action UploadChanged;

        /// <summary>The game type about to be uploaded (play now) - the server asks for it by this hash, and that's what arrives.</summary>
        public void ExpectUpload(Hash32 hash)
        {
            // A zero hash is stored as well. Touch is skipped in that case and when there is no
            // library.
            expectedUpload = hash;
            if (!hash.IsZero && Library != null) Library.Touch(hash);
        }

        // --- downloading one from Game Types ------------------------------------------

        /// <summary>The hash being downloaded from Game Types.</summary>
        public Hash32 LibraryHash { get; private set; }
        /// <summary>
        /// Asking, then Downloading, then Checking, and finally Done or Failed. Each change goes
        /// through SetLibrary, which always raises LibraryChanged.
        /// </summary>
        public LibraryDownloadState LibraryState { get; private set; }
        public bool LibraryBusy
        {
            // The three states in which a Game Types download is still in flight.
            get { return LibraryState == LibraryDownloadState.Asking || LibraryState == LibraryDownloadState.Downloading || LibraryState == LibraryDownloadState.Checking; }
        }
        public int LibraryPercent
        {
            // While downloading this is the needer's percent. Once the needer is gone it reads 100
            // for Checking and Done, and 0 for the other states.
            get { return libraryNeeder != null ? libraryNeeder.Percent : (LibraryState == LibraryDownloadState.Checking || LibraryState == LibraryDownloadState.Done ? 100 : 0); }
        }
        public string LibraryError { get; private set; }
        public string LibraryStatusText
        {
            get
            {
                switch (LibraryState)
                {
                    case LibraryDownloadState.Asking: return "Asking the server…";
                    case LibraryDownloadState.Downloading: return "Downloading… " + LibraryPercent + "%";
                    case LibraryDownloadState.Checking: return "Checking the game type…";
                    case LibraryDownloadState.Done: return "In your game types.";
                    case LibraryDownloadState.Failed: return LibraryError;
                    default: return null;
                }
            }
        }
        public event Action LibraryChanged;
        /// <summary>A download the server offered ended - whatever ended it.</summary>
        public event Action<Hash32, bool, string> LibraryDownloadEnded;

        /// <summary>
        /// ResetLibrary raises the generation, so a check still running for an earlier download is
        /// dropped. libraryOffered is false until an offer arrives, so a refusal at this stage does
        /// not raise LibraryDownloadEnded.
        /// </summary>
        internal void ExpectLibraryDownload(Hash32 hash)
        {
            ResetLibrary();
            libraryOffered = false;
            LibraryHash = hash;
            LibraryError = null;
            SetLibrary(LibraryDownloadState.Asking);
        }

        /// <summary>The server had no game type for that hash. The Game Types screen keeps what it has.</summary>
        internal void LibraryDownloadRefused(Hash32 hash, string message)
        {
            // A refusal counts only while this hash is still being asked for. A late or mismatched
            // one is ignored.
            if (hash != LibraryHash || LibraryState != LibraryDownloadState.Asking) return;
            EndLibrary(false, string.IsNullOrEmpty(message) ? "The server didn't send the game type." : message);
        }

        /// <summary>The server offers the game type asked for from the Game Types screen.</summary>
        void OnLibraryOffer(in ContentOffer offer)
        {
            // Clears any earlier library needer or job before the new one starts. libraryOffered
            // then makes EndLibrary report the outcome.
            ResetLibrary();
            libraryOffered = true;

            // Without a standard presentation the supported Lua API is taken as 1, so an offer for
            // API 2 or higher fails.
            int luaApi = StandardPresentation != null ? StandardPresentation.LuaApi : 1;
            if (offer.LuaApi > luaApi) { FailLibrary(offer.TransferId, ContentCode.UnsupportedLuaApi, "it needs a newer CyleMex. Update from the launcher."); return; }
            if (offer.BlobSize > Limits.MaxArchiveBytes) { FailLibrary(offer.TransferId, ContentCode.TooLarge, "it is " + PackageArchive.Kb(offer.BlobSize) + ", more than a game type may be."); return; }
            if (Library == null || BaseSource == null) { FailLibrary(offer.TransferId, ContentCode.Declined, "this game can't keep game types."); return; }

            // Already stored, so no bytes are needed. The server is told AlreadyHave and the
            // download ends as a success.
            if (Library.Find(offer.ContentHash) != null)
            {
                session.SendContent(MessageCodec.Encode(new ContentDone { TransferId = offer.TransferId, Status = ContentStatus.AlreadyHave, Code = ContentCode.None, Detail = "" }));
                EndLibrary(true, null);
                return;
            }

            // The needer starts timing from Now. Its first request is what asks the server to
            // begin sending chunks.
            libraryNeeder = new ContentNeeder(in offer, session.Now);
            SetLibrary(LibraryDownloadState.Downloading);
            session.SendContent(MessageCodec.Encode(libraryNeeder.FirstRequest()));
        }

        /// <summary>Bytes of the game type - and when the download's all here, checked on a worker, then saved.</summary>
        bool OnLibraryChunk(in ContentChunk chunk, out string error)
        {
            ContentCredit? give;
            // An error from the needer makes Handle return false, which drops the connection. A
            // credit the needer hands back is sent on to the server.
            error = libraryNeeder.OnChunk(in chunk, session.Now, out give);
            if (error != null) return false;
            if (give.HasValue) session.SendContent(MessageCodec.Encode(give.Value));

            if (!libraryNeeder.Complete)
            {
                // LibraryChanged fires only when the whole percent changes, not on every chunk.
                if (libraryNeeder.Percent != shownLibraryPercent)
                {
                    shownLibraryPercent = libraryNeeder.Percent;
                    if (LibraryChanged != null) LibraryChanged();
                }
                return true;
            }

            // The check job records the current libraryGeneration. CheckOnly makes Load stop after
            // validation, without building a ContentDatabase.
            var check = new LoadJob { Generation = libraryGeneration, TransferId = libraryNeeder.TransferId, Hash = LibraryHash, CheckOnly = true };
            byte[] blob = libraryNeeder.VerifiedBlob();
            // With the needer cleared, any later chunk with this transfer id goes to the room path
            // in Handle, which ignores it.
            libraryNeeder = null;
            libraryJob = check;
            SetLibrary(LibraryDownloadState.Checking);
            // The live properties are copied into locals, so the worker keeps the values it
            // started with even if they are changed later.
            IContentSource baseSource = BaseSource;
            PackageLimits limits = Limits;
            // 16 MB stack, as everywhere a game type is checked.
            StartWorker(() => Load(check, blob, baseSource, limits), "NQ game type check");
            return true;
        }

        void FinishLibraryCheck(LoadJob j)
        {
            // A failed check has no Package. Its code and error are passed on to the server.
            if (j.Package == null) { FailLibrary(j.TransferId, j.Code, j.Error); return; }
            // A store failure is reported to the server as StoreFailed, with the exception message
            // as detail.
            try { Library.StoreDownloaded(j.Package); }
            catch (Exception ex) { FailLibrary(j.TransferId, ContentCode.StoreFailed, "it couldn't be saved: " + ex.Message); return; }
            session.SendContent(MessageCodec.Encode(new ContentDone { TransferId = j.TransferId, Status = ContentStatus.Completed, Code = ContentCode.None, Detail = "" }));
            EndLibrary(true, null);
        }

        /// <summary>
        /// Tells the server the transfer failed, then ends the download locally with a message for
        /// the screen.
        /// </summary>
        void FailLibrary(ushort transferId, ContentCode code, string detail)
        {
            session.SendContent(MessageCodec.Encode(new ContentDone { TransferId = transferId, Status = ContentStatus.Failed, Code = code, Detail = detail ?? "" }));
            EndLibrary(false, "The game type couldn't be downloaded: " + detail);
        }

        /// <summary>
        /// The order matters. Everything is reset and the error and state are set before
        /// LibraryDownloadEnded fires, so handlers see the final values.
        /// </summary>
        void EndLibrary(bool ok, string error)
        {
            ResetLibrary();
            LibraryError = ok ? null : error;
            SetLibrary(ok ? LibraryDownloadState.Done : LibraryDownloadState.Failed);
            if (libraryOffered && LibraryDownloadEnded != null) LibraryDownloadEnded(LibraryHash, ok, LibraryError);
            libraryOffered = false;
        }

        void ResetLibrary()
        {
            libraryNeeder = null;
            libraryJob = null;
            libraryGeneration++;
            shownLibraryPercent = -1;
        }

        void SetLibrary(LibraryDownloadState state)
        {
            LibraryState = state;
            if (LibraryChanged != null) LibraryChanged();
        }

        // --- receiving ----------------------------------------------------------------

        internal void RoomType(in GameTypeRef type)
        {
            // A repeat of the current hash is ignored unless the state is None. A download or load
            // in progress therefore survives a repeated room-type message.
            if (type.ContentHash == RoomHash && State != RoomContentState.None) return;
            ResetDownload();
            RoomHash = type.ContentHash;
            Error = null;
            RoomPackage = null;

            // A zero hash means the standard game type. It is ready at once, with no offer and no
            // download.
            if (RoomHash.IsZero)
            {
                RoomPresentation = StandardPresentation;
                SetState(RoomContentState.Ready);
                if (RoomContentReady != null) RoomContentReady(RoomPresentation);
                return;
            }
            RoomPresentation = null;
            // A custom type waits here until the server sends its ContentOffer.
            SetState(RoomContentState.Waiting);
        }

        internal void RoomLeft()
        {
            // ResetDownload bumps the generation, so a load still running for the room that was
            // left is discarded when it finishes.
            ResetDownload();
            RoomHash = default(Hash32);
            RoomPresentation = null;
            RoomPackage = null;
            SetState(RoomContentState.None);
        }

        /// <summary>
        /// A Game Types download in Checking is not ended here. Its check still finishes through
        /// Update.
        /// </summary>
        internal void ConnectionEnded()
        {
            RoomLeft();
            provider = null;
            Upload = UploadState.None;
            if (LibraryState == LibraryDownloadState.Asking || LibraryState == LibraryDownloadState.Downloading)
                EndLibrary(false, "The connection to the server ended. Download it again once you're back online.");
        }

        /// <summary>
        /// Dropping the job and bumping the generation is what makes a worker's late result
        /// harmless.
        /// </summary>
        void ResetDownload()
        {
            needer = null;
            loadGeneration++;
            job = null;
        }

        /// <summary>Returns false when the connection must be dropped for a protocol violation.</summary>
        internal bool Handle(in Envelope m, out string error)
        {
            // Every branch returns true except a needer or provider error. Unknown message types
            // are accepted and ignored.
            error = null;
            switch (m.Type)
            {
                case MsgType.ContentOffer:
                    return OnOffer(in m.ContentOffer, out error);

                case MsgType.ContentChunk:
                    // The Game Types download is checked first, so a chunk is routed to it
                    // whenever its transfer id matches.
                    if (libraryNeeder != null && libraryNeeder.TransferId == m.ContentChunk.TransferId)
                        return OnLibraryChunk(in m.ContentChunk, out error);
                    if (needer == null || needer.TransferId != m.ContentChunk.TransferId)
                        return true;      // a chunk that arrives after everything needed has gone - ignore
                    ContentCredit? give;
                    // A needer error drops the connection. A credit the needer hands back is sent,
                    // and ProgressChanged is raised for every accepted chunk.
                    error = needer.OnChunk(in m.ContentChunk, session.Now, out give);
                    if (error != null) return false;
                    if (give.HasValue) session.SendContent(MessageCodec.Encode(give.Value));
                    if (ProgressChanged != null) ProgressChanged();
                    // Once every chunk is in, the verified bytes go to a background load under the
                    // hash of the offer.
                    if (needer.Complete)
                        StartLoad(needer.TransferId, neederHash, needer.VerifiedBlob(), null);
                    return true;

                case MsgType.ContentDone:
                    OnDone(in m.ContentDone);
                    return true;

                case MsgType.ContentWanted:
                    OnWanted(in m.ContentWanted);
                    return true;

                case MsgType.ContentRequest:
                    // A request only counts for the current upload's transfer id. It moves the
                    // upload from Offering to Sending.
                    if (provider != null && provider.TransferId == m.ContentRequest.TransferId)
                    {
                        error = provider.OnRequest(in m.ContentRequest, session.Now);
                        if (error != null) return false;
                        SetUpload(UploadState.Sending);
                    }
                    return true;

                case MsgType.ContentCredit:
                    if (provider != null && provider.TransferId == m.ContentCredit.TransferId)
                    {
                        // A credit only counts for the current upload. A provider error drops the
                        // connection.
                        error = provider.OnCredit(in m.ContentCredit, session.Now);
                        if (error != null) return false;
                    }
                    return true;

                case MsgType.ValidationStatus:
                    OnValidation(in m.ValidationStatus);
                    return true;
            }
            return true;
        }

        /// <summary>Called every frame: sends up to the upload pace, and finishes a downloaded content on the main thread.</summary>
        internal void Update()
        {
            // Uploads are paced every frame, whether or not a job is running.
            PumpUpload();

            var lib = libraryJob;
            if (lib != null && lib.Done)
            {
                libraryJob = null;
                // The job is cleared first, and then applied only if no ResetLibrary happened
                // while it ran.
                if (lib.Generation == libraryGeneration) FinishLibraryCheck(lib);
            }

            LoadJob j = job;
            if (j == null || !j.Done) return;
            job = null;
            // The job is already cleared, so a stale result is simply dropped.
            if (j.Generation != loadGeneration) return;
            FinishLoad(j);
        }

        // --- the room's game type ------------------------------------------------------

        bool OnOffer(in ContentOffer offer, out string error)
        {
            error = null;
            // Outside a room, an offer is accepted only when it matches the hash a Game Types
            // download is waiting for. Any other offer is declined with NotInRoom.
            if (!session.InRoom)
            {
                // A download asked for from the Game Types screen
                if (LibraryState == LibraryDownloadState.Asking || LibraryState == LibraryDownloadState.Downloading)
                {
                    if (offer.ContentHash == LibraryHash) { OnLibraryOffer(in offer); return true; }
                }
                session.SendContent(MessageCodec.Encode(new ContentDone
                {
                    TransferId = offer.TransferId, Status = ContentStatus.Declined,
                    Code = ContentCode.NotInRoom, Detail = "not in a room",
                }));
                return true;
            }
            // An offer in a room replaces any room download or load. Error is not cleared here.
            ResetDownload();
            RoomHash = offer.ContentHash;
            RoomPresentation = null;
            RoomPackage = null;

            int luaApi = StandardPresentation != null ? StandardPresentation.LuaApi : 1;
            if (offer.LuaApi > luaApi)
            {
                Fail(offer.TransferId, ContentCode.UnsupportedLuaApi, "This game type needs a newer CyleMex. Update from the launcher.");
                return true;
            }
            if (offer.BlobSize > Limits.MaxArchiveBytes)
            {
                Fail(offer.TransferId, ContentCode.TooLarge, "The game type is " + PackageArchive.Kb(offer.BlobSize) + ", more than a game type may be.");
                return true;
            }
            if (Library == null || BaseSource == null)
            {
                Fail(offer.TransferId, ContentCode.Declined, "This game can't load game types.");
                return true;
            }

            // Already kept - no bytes, straight to load
            PackageSnapshot cached = Library.Has(offer.ContentHash) ? Library.Snapshot(offer.ContentHash) : null;
            if (cached != null)
            {
                session.SendContent(MessageCodec.Encode(new ContentDone { TransferId = offer.TransferId, Status = ContentStatus.AlreadyHave, Code = ContentCode.None, Detail = "" }));
                StartLoad(offer.TransferId, offer.ContentHash, null, cached);
                return true;
            }

            // Starts the room download. The offer's hash is kept beside the needer for StartLoad.
            needer = new ContentNeeder(in offer, session.Now);
            neederHash = offer.ContentHash;
            SetState(RoomContentState.Downloading);
            session.SendContent(MessageCodec.Encode(needer.FirstRequest()));
            return true;
        }

        void OnDone(in ContentDone done)
        {
            // A ContentDone is matched in this order: Game Types download, room download, upload.
            // Only the first match is handled.
            if (libraryNeeder != null && libraryNeeder.TransferId == done.TransferId)
            {
                // A Cancelled status gets its own message. Otherwise the detail is shown, or the
                // code's name when the detail is empty.
                EndLibrary(false, done.Status == ContentStatus.Cancelled
                    ? "The download stopped when you joined a game. Download it again from Game Types."
                    : "The download failed: " + ((done.Detail != null && done.Detail.Length > 0) ? done.Detail : done.Code.ToString()));
                return;
            }
            if (needer != null && needer.TransferId == done.TransferId)
            {
                // The room download stops here. Error is set only for Failed, and State is left as
                // it is.
                needer = null;
                if (done.Status == ContentStatus.Failed)
                    Error = "The game type download failed: " + done.Detail;
                return;
            }
            if (provider != null && provider.TransferId == done.TransferId)
            {
                // Any status other than Completed counts as a rejection.
                if (done.Status == ContentStatus.Completed) SetUpload(UploadState.Accepted);
                else
                {
                    if (string.IsNullOrEmpty(UploadReport)) UploadReport = done.Detail;
                    SetUpload(UploadState.Rejected);
                }
                provider = null;
            }
        }

        /// <summary>
        /// blob is null when cached is set. The job records loadGeneration as it is now, and Update
        /// compares against that.
        /// </summary>
        void StartLoad(ushort transferId, Hash32 hash, byte[] blob, PackageSnapshot cached)
        {
            needer = null;
            SetState(RoomContentState.Loading);
            var j = new LoadJob { Generation = loadGeneration, TransferId = transferId, Hash = hash, FromLibrary = cached != null, Package = cached };
            job = j;
            IContentSource baseSource = BaseSource;
            PackageLimits limits = Limits;
            // Runs on a worker with a 16 MB stack, as every game type load and check does.
            StartWorker(() => Load(j, blob, baseSource, limits), "NQ game type load");
        }

        internal static void StartWorker(Action work, string name)
        {
            // A background thread with a 16 MB stack, so it does not keep the process alive.
            var thread = new Thread(() => work(), 16 * 1024 * 1024) { IsBackground = true, Name = name };
            // Where threads can't be started, the work runs on the calling thread. Done is then
            // already set when Update next looks.
            try { thread.Start(); }
            catch (PlatformNotSupportedException) { work(); }
        }

        /// <summary>
        /// Runs on the worker. It fills in j and never touches ClientContent, and Update reads the
        /// results only after Done.
        /// </summary>
        static void Load(LoadJob j, byte[] blob, IContentSource baseSource, PackageLimits limits)
        {
            try
            {
                PackageSnapshot package = j.Package;
                if (package == null)
                {
                    // With no snapshot and no bytes, the job is reported as Corrupt.
                    if (blob == null) { j.Code = ContentCode.Corrupt; j.Error = "the download didn't match what the server offered"; return; }
                    var reasons = new List<string>();
                    package = PackageSnapshot.FromArchive(blob, limits, reasons, false);
                    if (package == null) { j.Code = ContentCode.Invalid; j.Error = string.Join("; ", reasons); return; }
                    // A package that unpacks correctly but whose hash differs from the offered one
                    // is still rejected as Corrupt.
                    if (package.Hash != j.Hash) { j.Code = ContentCode.Corrupt; j.Error = "the download isn't the game type the server named"; return; }
                }

                // Client-level validation decodes images but does not parse Lua. Only the first
                // reported error is kept.
                ValidationReport report = GameTypeValidator.Validate(package, baseSource, ValidationLevel.Client,
                    new ValidationOptions { Limits = limits, ParseLua = false, DecodeImages = true });
                if (!report.Accepted)
                {
                    j.Code = ContentCode.FailedValidation;
                    j.Error = report.Errors.Count > 0 ? report.Errors[0] : "it breaks the game type rules";
                    return;
                }

                // A Game Types check ends here with just the package set. Database stays null.
                if (j.CheckOnly) { j.Package = package; return; }

                // The game type is layered over the base source and loaded in client mode. Lua
                // output goes to a collecting log.
                ContentDatabase database = ContentDatabase.Load(new ContentLoadOptions
                {
                    Source = ContentSources.ForGameType(baseSource, package),
                    Mode = ContentLoadMode.Client,
                    Log = new CollectingLuaLog(),
                });
                if (!database.Report.IsUsable)
                {
                    j.Code = ContentCode.InternalError;
                    // The first Error-severity issue becomes the message. Without one, the message
                    // is "it doesn't load".
                    j.Error = database.Report.Issues.FirstOrDefault(i => i.Severity == IssueSeverity.Error)?.Message ?? "it doesn't load";
                    return;
                }

                j.Package = package;
                j.Database = database;
            }
            catch (Exception ex)
            {
                j.Code = ContentCode.InternalError;
                j.Error = ex.Message;
            }
            finally { j.Done = true; }
        }

        void FinishLoad(LoadJob j)
        {
            // A null Database means the load failed. j.Code and j.Error say why.
            if (j.Database == null)
            {
                // The server was already told AlreadyHave for a saved copy, so no Failed message
                // is sent. The failure is only reported locally.
                if (j.FromLibrary)
                {
                    // A saved copy that no longer loads
                    Error = "The game type couldn't be loaded: " + j.Error;
                    SetState(RoomContentState.Failed);
                    if (RoomContentFailed != null) RoomContentFailed(Error);
                    return;
                }
                Fail(j.TransferId, j.Code, j.Error);
                return;
            }
            if (!j.FromLibrary)
            {
                // A freshly downloaded package is saved before Completed is sent. A save error is
                // swallowed, so the room still starts.
                try { Library.StoreDownloaded(j.Package); }
                catch (Exception) { }   // a failed save doesn't stop the game
                session.SendContent(MessageCodec.Encode(new ContentDone { TransferId = j.TransferId, Status = ContentStatus.Completed, Code = ContentCode.None, Detail = "" }));
            }
            // Library may be null here. The ?. skips the touch in that case.
            Library?.Touch(j.Hash);
            RoomPackage = j.Package;
            RoomPresentation = j.Database;
            SetState(RoomContentState.Ready);
            if (RoomContentReady != null) RoomContentReady(RoomPresentation);
        }

        void Fail(ushort transferId, ContentCode code, string detail)
        {
            // Ends the download locally, records the error, tells the server Failed, and then
            // raises RoomContentFailed.
            needer = null;
            Error = "The game type couldn't be downloaded: " + detail;
            SetState(RoomContentState.Failed);
            session.SendContent(MessageCodec.Encode(new ContentDone { TransferId = transferId, Status = ContentStatus.Failed, Code = code, Detail = detail ?? "" }));
            if (RoomContentFailed != null) RoomContentFailed(Error);
        }

        void SetState(RoomContentState state)
        {
            // Setting the same state again raises no event.
            if (State == state) return;
            State = state;
            if (ProgressChanged != null) ProgressChanged();
        }

        // --- uploads -----------------------------------------------------------------

        void OnWanted(in ContentWanted wanted)
        {
            // Only the expected hash is served, and only when the library can give a snapshot of
            // it. Anything else is declined as NotAvailable.
            PackageSnapshot package = wanted.ContentHash == expectedUpload && Library != null ? Library.Snapshot(wanted.ContentHash) : null;
            if (package == null)
            {
                session.SendContent(MessageCodec.Encode(new ContentDone { TransferId = wanted.TransferId, Status = ContentStatus.Declined, Code = ContentCode.NotAvailable, Detail = "this game doesn't have that game type" }));
                return;
            }
            // The provider is built from the package's archive and its manifest's Lua API. The
            // report, queue position and pacing clock are reset for the new upload.
            provider = new ContentProvider(wanted.TransferId, wanted.ContentHash, package.ToArchive(), (ushort)package.Manifest.LuaApi, session.Now);
            UploadReport = null;
            UploadQueuePosition = 0;
            uploadBudgetAt = session.Now;
            // An upload takes a while - keep the session's requests waiting meanwhile
            session.KeepRequestsWaiting(180f);
            SetUpload(UploadState.Offering);
            session.SendContent(MessageCodec.Encode(provider.Offer));
        }

        /// <summary>Sends chunks up to the upload pace, at most 64 a call.</summary>
        void PumpUpload()
        {
            // Nothing is sent before the provider can send, so nothing goes out until the server's
            // request arrives.
            if (provider == null || !provider.CanSend) return;
            double now = session.Now;
            // Unused budget carries over for at most a quarter second
            uploadBudgetAt = Math.Max(uploadBudgetAt, now - 0.25);
            // The loop stops at the first of these: budget past Now, 64 chunks, or no chunk ready.
            // For example, after a 2 s stall the budget starts at now - 0.25, so about 65536 bytes
            // go out in this burst.
            int sent = 0;
            ContentChunk chunk;
            while (provider.CanSend && uploadBudgetAt <= now && sent < 64 && provider.TryNextChunk(out chunk))
            {
                session.SendContent(MessageCodec.Encode(chunk));
                // Each chunk moves the budget forward by its own length at the fixed pace.
                uploadBudgetAt += chunk.Data.Length / (double)UploadBytesPerSecond;
                sent++;
            }
            // The session's request wait is extended only while chunks are actually moving.
            if (sent > 0)
            {
                session.KeepRequestsWaiting(180f);
                if (UploadChanged != null) UploadChanged();
            }
        }

        void OnValidation(in ValidationStatus status)
        {
            // Only status for the current upload counts.
            if (provider == null || provider.TransferId != status.TransferId) return;
            // The position is shown only while Queued. Any other state reads 0.
            UploadQueuePosition = status.State == ValidationState.Queued ? status.QueuePosition : 0;
            if (status.State == ValidationState.Failed) UploadReport = status.Report;
            session.KeepRequestsWaiting(180f);
            // Passed maps to Accepted and Failed to Rejected. Every other state shows as
            // Validating.
            SetUpload(status.State == ValidationState.Passed ? UploadState.Accepted
                : status.State == ValidationState.Failed ? UploadState.Rejected : UploadState.Validating);
        }

        void SetUpload(UploadState state)
        {
            Upload = state;
            if (UploadChanged != null) UploadChanged();
        }

        /// <summary>
        /// Shared between a worker and the main thread. Done is volatile and is written last, and
        /// the main thread reads the other fields only after seeing it set.
        /// </summary>
        sealed class LoadJob
        {
            public int Generation;
            public ushort TransferId;
            public Hash32 Hash;
            public bool FromLibrary;
            public bool CheckOnly;
            public volatile bool Done;
            public PackageSnapshot Package;
            public ContentDatabase Database;
            public ContentCode Code;
            public string Error;
        }
    }
}
