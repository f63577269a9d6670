/*
 * Keeps the server's game types in memory and runs validation of uploaded packages off the main
 * thread. MemoryGameTypeStore records each package's state by hash, along with crash counts,
 * player reports, upload bans and blocks. Blocks made since the last PollBlocked are handed out
 * once. Two validation services share one pattern: Submit queues a job under a lock, a lazily
 * started worker thread validates jobs in order, and the main thread drains the resulting updates
 * through Poll. InProcessValidationService calls the validator directly. ValidationRunner scans
 * images and then launches a child process, and ValidatorChild is that child, which reports its
 * verdict through a file and its exit code.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using GameCommons.CustomContent;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    /// <summary>Who sent an upload or a report.</summary>
    public readonly struct Uploader
    {
        /// <summary>
        /// Report counts each key once per hash, and BanUploader bans by key.
        /// </summary>
        public readonly PlayerKey Key;
        /// <summary>
        /// May be null; both ban methods skip a null address.
        /// </summary>
        public readonly IPAddress Address;
        /// <summary>
        /// The constructor turns a null name into an empty string, but a default-constructed
        /// Uploader still holds null.
        /// </summary>
        public readonly string Name;
        public Uploader(PlayerKey key, IPAddress address, string name)
        { Key = key; Address = address; Name = name ?? ""; }
    }

    /// <summary>One game type as the store knows it.</summary>
    public sealed class StoredGameType
    {
        /// <summary>
        /// Null for an entry that Block created for a hash the store had never seen; Hash then
        /// falls back to Ref.ContentHash.
        /// </summary>
        public PackageSnapshot Package;
        public GameTypeSummary Summary;
        public StoredState State;
        /// <summary>
        /// Set only by AddCurated, which pins also go through; Listed puts these first, sorted by
        /// name.
        /// </summary>
        public bool Curated;
        /// <summary>
        /// Accept carries this, PublishedAt and the publisher fields over when a published type is
        /// accepted again, so its place in Listed is kept.
        /// </summary>
        public bool Published;
        public DateTime PublishedAt;
        public GameTypeRef Ref;
        /// <summary>
        /// The store's dictionary key for the entry, taken from the package when there is one.
        /// </summary>
        public Hash32 Hash => Package?.Hash ?? Ref.ContentHash;

        /// <summary>Fills in what the listing shows; without a package there is nothing to list.</summary>
        public StoredGameType WithListing()
        {
            // Rejected, held and placeholder blocked entries never get a Ref or Description from
            // here.
            if (Package is null) return this;
            // When no summary was supplied, the package summarizes itself with a null content
            // source.
            Ref = GameTypeRefs.From(Package, Summary ?? Package.Summarize((CyleMex.Scripting.IContentSource)null));
            Description = GameTypeRefs.Description(Package);
            return this;
        }

        /// <summary>
        /// The validator's report or the reason for a block or hold; every writer in the store
        /// turns null into an empty string.
        /// </summary>
        public string Report = "";
        public string PublisherName = "";
        public string PublisherKey = "";
        public string Description = "";
    }

    /// <summary>Keeps the server's game types in memory. Nothing is evicted.</summary>
    public sealed class MemoryGameTypeStore : IGameTypeStore
    {
        /// <summary>Crashes after which a game type is disabled on this server.</summary>
        public const int FaultsToBlock = 3;
        /// <summary>
        /// One entry per package hash; each Accept, Reject, Hold or AddCurated replaces the whole
        /// entry.
        /// </summary>
        private readonly Dictionary<Hash32, StoredGameType> types = new Dictionary<Hash32, StoredGameType>();
        private DateTime lastPublishedAt;
        /// <summary>
        /// Crash count per hash, compared against FaultsToBlock by Faulted.
        /// </summary>
        private readonly Dictionary<Hash32, int> faults = new Dictionary<Hash32, int>();
        /// <summary>
        /// Hashes of the raw bytes of every image in a package at the moment it is blocked.
        /// </summary>
        private readonly HashSet<Hash32> blockedImages = new HashSet<Hash32>();
        private readonly HashSet<PlayerKey> bannedKeys = new HashSet<PlayerKey>();
        private readonly HashSet<IPAddress> bannedAddresses = new HashSet<IPAddress>();
        /// <summary>
        /// Per game type, the set of player keys that have already reported it.
        /// </summary>
        private readonly Dictionary<Hash32, HashSet<PlayerKey>> reports = new Dictionary<Hash32, HashSet<PlayerKey>>();
        /// <summary>
        /// Hashes passed to Block since the last PollBlocked, in call order.
        /// </summary>
        private readonly List<Hash32> newlyBlocked = new List<Hash32>();
        /// <summary>
        /// The only concurrent collection in the store; the other collections are used only from
        /// the thread that calls the store's methods, and pins reach them through TakePins.
        /// </summary>
        private readonly ConcurrentQueue<(PackageSnapshot Package, GameTypeSummary Summary)> pins
            = new ConcurrentQueue<(PackageSnapshot, GameTypeSummary)>();
        /// <summary>Reports received so far.</summary>
        public readonly List<(Hash32 Hash, Uploader Reporter, ReportReason Reason, string Text)> Reports
            = new List<(Hash32 Hash, Uploader Reporter, ReportReason Reason, string Text)>();

        /// <summary>
        /// A null limits argument falls back to PackageLimits.ServerDefault.
        /// </summary>
        public MemoryGameTypeStore(GameTypePolicy policy = default, PackageLimits limits = null)
        {
            Policy = policy;
            Limits = limits ?? PackageLimits.ServerDefault;
        }

        public GameTypePolicy Policy { get; set; }
        public PackageLimits Limits { get; }

        /// <summary>
        /// Pins are drained first, so a pin queued on another thread is visible before the answer.
        /// A hash with no entry reports Unknown and leaves entry null.
        /// </summary>
        public StoredState Lookup(Hash32 hash, out StoredGameType entry)
        {
            TakePins();
            if (types.TryGetValue(hash, out entry)) return entry.State;
            return StoredState.Unknown;
        }

        /// <summary>Accepted curated types by name, then accepted published ones, newest first.</summary>
        public IReadOnlyList<StoredGameType> Listed
        {
            // Held, rejected and blocked entries never appear. Published types that are not
            // curated come after every curated one.
            get
            {
                // Drains pending pins so freshly pinned types are listed.
                TakePins();
                var accepted = types.Values.Where(t => t.State == StoredState.Accepted).ToList();
                // Curated names compare ordinal and case-insensitive, so "beta" and "Alpha" list
                // as Alpha, beta. Each curated entry came from AddCurated with a package, which
                // the name sort reads.
                return accepted.Where(t => t.Curated).OrderBy(t => t.Package.Manifest.Name, StringComparer.OrdinalIgnoreCase)
                    .Concat(accepted.Where(t => !t.Curated && t.Published).OrderByDescending(t => t.PublishedAt)).ToList();
            }
        }

        /// <summary>
        /// Overwrites any entry for the hash, even a blocked one; TakePins checks for a block
        /// before calling this.
        /// </summary>
        public void AddCurated(PackageSnapshot package, GameTypeSummary summary) =>
            types[package.Hash] = new StoredGameType
            { Package = package, Summary = summary, State = StoredState.Accepted, Curated = true }.WithListing();
        /// <summary>Pins may arrive on another thread; a blocked type stays blocked.</summary>
        public void Pin(PackageSnapshot package, GameTypeSummary summary)
        {
            // A null package is dropped here, so TakePins can read p.Package.Hash without a check.
            if (package != null) pins.Enqueue((package, summary));
        }
        private void TakePins()
        {
            // Runs on whichever thread calls Lookup or Listed; each queued pin is applied once, in
            // arrival order.
            while (pins.TryDequeue(out var p))
            {
                // A pin that arrives after a block is skipped, which keeps the block in place.
                if (types.TryGetValue(p.Package.Hash, out var e) && e.State == StoredState.Blocked) continue;
                AddCurated(p.Package, p.Summary);
            }
        }

        /// <summary>
        /// An existing blocked entry wins, so the accepted package is discarded. Otherwise a fresh
        /// entry replaces the old one, and the fields copied below keep a published type's
        /// publisher and publication time.
        /// </summary>
        public void Accept(PackageSnapshot package, GameTypeSummary summary, Uploader uploader, string report)
        {
            types.TryGetValue(package.Hash, out var previous);
            if (previous != null && previous.State == StoredState.Blocked) return;
            var stored = new StoredGameType
            { Package = package, Summary = summary, State = StoredState.Accepted, Report = report ?? "" }.WithListing();
            if (previous != null && previous.Published)
            {
                stored.Published = true;
                stored.PublishedAt = previous.PublishedAt;
                stored.PublisherName = previous.PublisherName;
                stored.PublisherKey = previous.PublisherKey;
            }
            types[package.Hash] = stored;
        }
        /// <summary>Nothing expires here: this store never evicts.</summary>
        public IReadOnlyList<PackageSnapshot> StalePublished() => Array.Empty<PackageSnapshot>();

        /// <summary>
        /// Only updates an entry that already exists. The stored summary is replaced only when the
        /// type is accepted and a new summary was supplied; otherwise the old one stays.
        /// </summary>
        public void Renew(PackageSnapshot package, GameTypeSummary summary, bool accepted, string report)
        {
            if (!types.TryGetValue(package.Hash, out var e)) return;
            e.State = accepted ? StoredState.Accepted : StoredState.Rejected;
            e.Report = report ?? "";
            if (accepted && summary != null) e.Summary = summary;
        }

        /// <summary>
        /// Blocked entries stay untouched. A new rejected entry has no summary and no listing.
        /// </summary>
        public void Reject(PackageSnapshot package, Uploader uploader, string report)
        {
            if (types.TryGetValue(package.Hash, out var e) && e.State == StoredState.Blocked) return;
            types[package.Hash] = new StoredGameType
            { Package = package, State = StoredState.Rejected, Report = report ?? "" };
        }
        /// <summary>
        /// Replaces the whole entry, dropping any earlier publication data for the hash.
        /// </summary>
        public void Hold(PackageSnapshot package, Uploader uploader, string reason)
            => types[package.Hash] = new StoredGameType { Package = package, State = StoredState.Held, Report = reason ?? "" };

        /// <summary>
        /// Deliberately empty: with no eviction there is no usage to track.
        /// </summary>
        public void Used(Hash32 hash) { }

        /// <summary>
        /// Counts crashes per hash. With FaultsToBlock at 3, the third call sees n = 3 and blocks
        /// the type, and every later call blocks it again, adding another entry to newlyBlocked.
        /// </summary>
        public void Faulted(Hash32 hash, string text)
        {
            faults.TryGetValue(hash, out var n);
            faults[hash] = ++n;
            if (n >= FaultsToBlock) Block(hash, $"disabled on this server after {n} crashes: {text}");
        }

        /// <summary>
        /// Returns true and records the report only for the first report from a given player key on
        /// a given hash. A repeat returns false and is not added to Reports. A null text is stored
        /// as an empty string.
        /// </summary>
        public bool Report(Hash32 hash, Uploader reporter, ReportReason reason, string text)
        {
            if (!reports.TryGetValue(hash, out var seen)) reports[hash] = seen = new HashSet<PlayerKey>();
            if (!seen.Add(reporter.Key)) return false;
            Reports.Add((hash, reporter, reason, text ?? ""));
            return true;
        }

        /// <summary>
        /// For a known entry with a package, the hash of every image's bytes is added to
        /// blockedImages before the state changes. An unknown hash gets a placeholder blocked
        /// entry, so a later Accept, Reject or pin for it is ignored.
        /// </summary>
        public void Block(Hash32 hash, string why)
        {
            if (types.TryGetValue(hash, out var e))
            {
                if (e.Package != null)
                    foreach (string name in e.Package.ImagePaths)
                        blockedImages.Add(PackageHash.OfBytes(e.Package.GetBytes(name)));
                e.State = StoredState.Blocked;
                e.Report = why ?? "";
            }
            else types[hash] = new StoredGameType { State = StoredState.Blocked, Report = why ?? "" };
            // Added on every call, so blocking the same hash twice puts it in the next PollBlocked
            // result twice.
            newlyBlocked.Add(hash);
        }

        /// <summary>
        /// The key is always banned; the address only when there is one.
        /// </summary>
        public void BanUploader(PlayerKey key, IPAddress address)
        {
            bannedKeys.Add(key);
            if (address is not null) bannedAddresses.Add(address);
        }
        public bool IsUploadBanned(PlayerKey key, IPAddress address)
            => bannedKeys.Contains(key) || (address is not null && bannedAddresses.Contains(address));

        /// <summary>
        /// Hands each block out once: the list is copied and then cleared, so the next call returns
        /// only blocks made after this one. The now argument is not read.
        /// </summary>
        public IReadOnlyList<Hash32> PollBlocked(double now)
        {
            if (newlyBlocked.Count == 0) return Array.Empty<Hash32>();
            var result = newlyBlocked.ToArray();
            newlyBlocked.Clear();
            return result;
        }
    }

    /// <summary>One step of validation, from the worker thread to wherever it has to be relayed.</summary>
    public readonly struct ValidationUpdate
    {
        public readonly ValidationState State;
        /// <summary>
        /// Set only on Queued updates, where it is the queue length right after the job was added;
        /// every other update carries 0.
        /// </summary>
        public readonly int QueuePosition;
        public readonly string Report;
        /// <summary>Rejected because the content itself was flagged.</summary>
        public readonly bool Held;
        public ValidationUpdate(ValidationState state, int queuePosition, string report, bool held = false)
        { State = state; QueuePosition = queuePosition; Report = report ?? ""; Held = held; }
        /// <summary>
        /// Queued and Validating are interim steps; an accepted or rejected update is the last one
        /// a job gets.
        /// </summary>
        public bool IsFinal => State == ValidationState.Accepted || State == ValidationState.Rejected;
    }

    /// <summary>Validation in this process, off the main thread. Jobs run one at a time, first come first
    /// served. Updates wait on the main thread's <see cref="Poll"/>.</summary>
    public sealed class InProcessValidationService : IValidationService, IDisposable
    {
        /// <summary>
        /// Counts jobs still waiting; the job being validated has already been dequeued, so up to
        /// 16 can wait while one runs.
        /// </summary>
        public const int MaxQueue = 16;
        private readonly CyleMex.Scripting.IContentSource baseSource;
        /// <summary>
        /// Called once per job, so each validation reads the current limits.
        /// </summary>
        private readonly Func<ValidationOptions> options;
        private Thread worker;
        /// <summary>
        /// Read and written only under gate; once set, the worker exits at its next check.
        /// </summary>
        private bool stopped;
        /// <summary>
        /// Jobs waiting for the worker, guarded by gate.
        /// </summary>
        private readonly Queue<(PackageSnapshot Package, Action<ValidationUpdate> Handler)> queue
            = new Queue<(PackageSnapshot, Action<ValidationUpdate>)>();
        /// <summary>
        /// Updates waiting for Poll, in the order they were produced, guarded by gate.
        /// </summary>
        private readonly Queue<(Action<ValidationUpdate> Handler, ValidationUpdate Update)> done
            = new Queue<(Action<ValidationUpdate>, ValidationUpdate)>();
        private readonly object gate = new object();

        /// <param name="options">fresh per job: the limits and the recheck may change while the daemon runs</param>
        public InProcessValidationService(CyleMex.Scripting.IContentSource baseSource, Func<ValidationOptions> options = null)
        { this.baseSource = baseSource; this.options = options ?? (() => new ValidationOptions()); }

        /// <summary>
        /// Queue position is counted after the enqueue, so the first waiting job reports 1. The
        /// Queued update enters done under the same lock, so it always comes before that job's
        /// Validating update. The worker thread is created on the first accepted submit.
        /// </summary>
        public bool Submit(PackageSnapshot package, Action<ValidationUpdate> onUpdate, out string refusal)
        {
            lock (gate)
            {
                if (queue.Count >= MaxQueue)
                { refusal = "The server is busy validating game types. Try again shortly."; return false; }
                queue.Enqueue((package, onUpdate));
                done.Enqueue((onUpdate, new ValidationUpdate(ValidationState.Queued, queue.Count, null)));
                if (worker == null)
                {
                    // Validation wants more stack than the default 1 MB.
                    worker = new Thread(Work, 16 * 1024 * 1024) { IsBackground = true, Name = "gametype validation" };
                    worker.Start();
                }
                // Wakes the worker if it is waiting in Work for a job.
                Monitor.PulseAll(gate);
            }
            refusal = null;
            return true;
        }

        /// <summary>Main thread. Updates strictly in the order the worker produced them.</summary>
        public void Poll()
        {
            // Each handler runs outside the lock, so the worker can keep adding updates while
            // handlers run; any exception a handler throws ends this Poll call.
            while (true)
            {
                Action<ValidationUpdate> handler; ValidationUpdate update;
                lock (gate)
                {
                    if (done.Count == 0) break;
                    (handler, update) = done.Dequeue();
                }
                handler(update);
            }
        }

        /// <summary>
        /// The worker loop. It sleeps until a job arrives or Dispose is called, and on stop it
        /// returns even if jobs are still queued.
        /// </summary>
        private void Work()
        {
            while (true)
            {
                PackageSnapshot package; Action<ValidationUpdate> handler;
                lock (gate)
                {
                    while (queue.Count == 0 && !stopped) Monitor.Wait(gate);
                    if (stopped) return;
                    (package, handler) = queue.Dequeue();
                    // Queued under the same lock as the dequeue, so Validating follows that job's
                    // Queued update in done.
                    done.Enqueue((handler, new ValidationUpdate(ValidationState.Validating, 0, null)));
                }
                ValidationUpdate update;
                try
                {
                    // Validates at the Instanced level against the base content, with the options
                    // fetched fresh for this job.
                    var outcome = CyleMex.Scripting.GameTypeValidator.Validate(package, baseSource,
                        ValidationLevel.Instanced, options());
                    update = new ValidationUpdate(outcome.Accepted ? ValidationState.Accepted : ValidationState.Rejected,
                        0, outcome.ToShortText(2000));
                }
                catch (Exception e)
                {
                    // Any exception from the validator becomes a rejection carrying the message,
                    // so the job still gets a final update.
                    update = new ValidationUpdate(ValidationState.Rejected, 0, "the validator failed: " + e.Message);
                }
                lock (gate) done.Enqueue((handler, update));
            }
        }

        public void Dispose()
        {
            // Only signals the worker: a running validation finishes and queues its result, and
            // then the loop exits. As a background thread, the worker does not keep the process
            // alive.
            lock (gate) { stopped = true; Monitor.PulseAll(gate); }
        }
    }

    /// <summary>Validation off the one loop that serves every player and runs every round.</summary>
    public sealed class ValidationRunner : IValidationService, IDisposable
    {
        public const int MaxQueue = 16;
        /// <summary>
        /// Applies separately to the validator process and to each image scan, so one job can wait
        /// for several timeouts.
        /// </summary>
        public const int TimeoutSeconds = 30;
        /// <summary>
        /// Builds the start info for the child from the archive path and the report path.
        /// </summary>
        private readonly Func<string, string, ProcessStartInfo> validatorCommand;
        /// <summary>
        /// Null when the configured command is blank, which turns scanning off.
        /// </summary>
        private readonly string scanCommand;
        private readonly string tmpDir;
        private readonly IServerLog log;
        private Thread worker;
        private bool stopped;
        private readonly Queue<(PackageSnapshot Package, Action<ValidationUpdate> Handler)> queue
            = new Queue<(PackageSnapshot, Action<ValidationUpdate>)>();
        private readonly Queue<(Action<ValidationUpdate> Handler, ValidationUpdate Update)> done
            = new Queue<(Action<ValidationUpdate>, ValidationUpdate)>();
        private readonly object gate = new object();
        /// <param name="validatorCommand">the game type archive, the report file, to the validating child process</param>
        /// <param name="tmpDir">writable: one packed archive at a time per validation</param>
        /// <param name="scanCommand">per PNG, exit 0 clean / 1 flagged / other for trouble; null: no scan</param>
        public ValidationRunner(Func<string, string, ProcessStartInfo> validatorCommand, string tmpDir,
            string scanCommand, IServerLog log)
        {
            this.validatorCommand = validatorCommand ?? throw new ArgumentNullException(nameof(validatorCommand));
            this.tmpDir = tmpDir;
            this.scanCommand = string.IsNullOrWhiteSpace(scanCommand) ? null : scanCommand;
            this.log = log ?? NullServerLog.Instance;
            // Created up front because every validation writes its temporary files here.
            Directory.CreateDirectory(tmpDir);
        }

        public bool Submit(PackageSnapshot package, Action<ValidationUpdate> onUpdate, out string refusal)
        {
            lock (gate)
            {
                if (queue.Count >= MaxQueue)
                { refusal = "The server is busy validating game types. Try again shortly."; return false; }
                queue.Enqueue((package, onUpdate));
                done.Enqueue((onUpdate, new ValidationUpdate(ValidationState.Queued, queue.Count, null)));
                if (worker == null)
                {
                    // The default stack size is enough here, since validation itself runs in the
                    // child process.
                    worker = new Thread(Work) { IsBackground = true, Name = "NQ validation" };
                    worker.Start();
                }
                Monitor.PulseAll(gate);
            }
            refusal = null;
            return true;
        }

        /// <summary>The main loop, per tick. Updates strictly in the order the worker produced them.</summary>
        public void Poll()
        {
            while (true)
            {
                Action<ValidationUpdate> handler; ValidationUpdate update;
                // Taking one update at a time under the lock keeps the worker free to add more
                // while handlers run.
                lock (gate)
                {
                    if (done.Count == 0) break;
                    (handler, update) = done.Dequeue();
                }
                // A failing handler is logged and does not stop the updates after it.
                try { handler(update); }
                catch (Exception e) { log.Error("validation update handler failed: " + LogText.Clean(e.ToString(), 2000)); }
            }
        }

        /// <summary>
        /// Same worker loop as in-process validation, except each job goes through Validate, which
        /// turns every failure into a rejection.
        /// </summary>
        private void Work()
        {
            while (true)
            {
                PackageSnapshot package; Action<ValidationUpdate> handler;
                lock (gate)
                {
                    while (queue.Count == 0 && !stopped) Monitor.Wait(gate);
                    if (stopped) return;
                    (package, handler) = queue.Dequeue();
                    done.Enqueue((handler, new ValidationUpdate(ValidationState.Validating, 0, null)));
                }
                var update = Validate(package);
                lock (gate) done.Enqueue((handler, update));
            }
        }

        /// <remarks>
        /// Scans the images first, then packs the archive and runs the validating child process on it with a
        /// capped heap and a timeout.
        /// </remarks>
        private ValidationUpdate Validate(PackageSnapshot package)
        {
            // The first 16 hex characters of the package hash plus 8 characters of a fresh GUID,
            // so two validations of the same package never share files.
            string stem = Path.Combine(tmpDir, $"{package.Hash.ToHex()[..16]}-{Guid.NewGuid().ToString("N")[..8]}");
            // Both files are removed in the finally block whatever the outcome; the scan's PNGs
            // are removed in Scan.
            string pack = stem + ".nqgt", report = stem + ".txt";
            try
            {
                string flagged = Scan(package, stem);
                // A flagged image rejects the type with Held set, and the validator child is never
                // started.
                if (flagged is not null) return new ValidationUpdate(ValidationState.Rejected, 0, flagged, true);
                File.WriteAllBytes(pack, package.ToArchive());
                var start = validatorCommand(pack, report);
                // Shell execution must be off for the redirects and environment variables below to
                // apply.
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                // The heap cap is not enforced for every kind of memory, so the timeout is the backstop.
                start.Environment["DOTNET_GCHeapHardLimit"] = "0x10000000"; // 256 MB
                start.Environment["DOTNET_gcServer"] = "0"; //               workstation GC
                using var process = Process.Start(start);
                if (process is null) return new ValidationUpdate(ValidationState.Rejected, 0,
                    "the validator did not start");
                // Empty handlers only drain the child's output; nothing from it is kept.
                process.OutputDataReceived += (_, args) => { };
                process.ErrorDataReceived += (_, args) => { };
                process.BeginOutputReadLine(); //       both drained, or a full pipe buffer
                process.BeginErrorReadLine(); //        blocks the child on a write
                // Waits 30 × 1000 = 30000 ms.
                if (!process.WaitForExit(TimeoutSeconds * 1000))
                {
                    // The child may already have exited, so a failing Kill is ignored.
                    try { process.Kill(); } catch (Exception) { }
                    return new ValidationUpdate(ValidationState.Rejected, 0,
                        $"the validator crashed: it ran longer than {TimeoutSeconds} s");
                }
                // The child writes its verdict text to the report file; a missing file leaves the
                // answer empty.
                string answer = File.Exists(report) ? File.ReadAllText(report) : "";
                // Codes 0 and 1 are ValidatorChild's accepted and rejected results; its code 3,
                // for an unwritten report, falls through to the crash message.
                switch (process.ExitCode)
                {
                    case 0: return new ValidationUpdate(ValidationState.Accepted, 0, answer);
                    case 1: return new ValidationUpdate(ValidationState.Rejected, 0, answer);
                    // Any other exit code is a crash of the child, not a judgement on the content.
                    default: return new ValidationUpdate(ValidationState.Rejected, 0,
                        $"the validator crashed (exit code {process.ExitCode})");
                }
            }
            catch (Exception e)
            {
                log.Error("validation of " + package.Hash.Short + " failed: " + LogText.Clean(e.Message, 400));
                // Exceptions from scanning, writing the archive or starting the process all end
                // here as a rejection.
                return new ValidationUpdate(ValidationState.Rejected, 0, "the validator crashed: " + e.Message);
            }
            finally { TryDelete(pack); TryDelete(report); }
        }

        /// <returns>the rejection to send, null: clean</returns>
        private string Scan(PackageSnapshot package, string stem)
        {
            // Returns null, meaning clean, when scanning is off or the package has no art.
            if (scanCommand is null || !package.HasArt) return null;
            int index = 0;
            foreach (string name in package.ImagePaths)
            {
                // Each image gets its own numbered file, for example stem-0.png and then
                // stem-1.png.
                string file = $"{stem}-{index++}.png";
                try
                {
                    File.WriteAllBytes(file, package.GetBytes(name));
                    var start = new ProcessStartInfo(scanCommand) { UseShellExecute = false, CreateNoWindow = true };
                    // The path is passed as a single argument, so its spaces or symbols are never
                    // interpreted.
                    start.ArgumentList.Add(file); //                    never a shell
                    using var process = Process.Start(start);
                    if (process is null) return "the image scan did not start";
                    if (!process.WaitForExit(TimeoutSeconds * 1000))
                    {
                        try { process.Kill(); } catch (Exception) { }
                        return "the image scan timed out";
                    }
                    // The first flagged or failing image ends the scan, and the images after it
                    // are not checked.
                    if (process.ExitCode == 1) return $"'{name}' was flagged by the image scan";
                    if (process.ExitCode != 0) return $"the image scan failed on '{name}' (exit code {process.ExitCode})";
                }
                finally { TryDelete(file); }
            }
            return null;
        }

        /// <summary>
        /// Ignores failures, so a file that cannot be deleted never changes a validation result.
        /// </summary>
        private static void TryDelete(string file) { try { if (File.Exists(file)) File.Delete(file); } catch (Exception) { } }

        public void Dispose()
        {
            lock (gate) { stopped = true; Monitor.PulseAll(gate); }
        }
    }

    /// <summary>The child process: validates one archive and writes the report. Exits <c>0</c> when the game
    /// type is accepted, <c>1</c> when it is rejected, one <c>error: </c> line per problem when the archive can't
    /// be read, and <c>3</c> when the report could not be written.</summary>
    public static class ValidatorChild
    {
        /// <param name="archivePath">a .nqgt archive on disk</param>
        /// <param name="dataDir">the game's <c>nq-data/</c>: the base content the game type is validated against</param>
        /// <param name="reportPath">where the report goes</param>
        /// <param name="limits">the parent's budget, not the archive's: each length prefix in it costs an allocation</param>
        public static int Run(string archivePath, string dataDir, string reportPath, PackageLimits limits)
        {
            MatchWorker.VolunteerForOom();
            string report;
            int code;
            try
            {
                var errors = new List<string>();
                // Returns null and fills errors when the archive cannot be read; the errors ["a",
                // "b"] become the report "error: a\nerror: b".
                var package = PackageSnapshot.FromArchive(File.ReadAllBytes(archivePath), limits, errors);
                if (package is null)
                {
                    report = "error: " + string.Join("\nerror: ", errors);
                    code = 1;
                }
                else
                {
                    // Base content is loaded from dataDir on every run. Lua is parsed, images are
                    // decoded, and NetcodeChecks runs as an extra check.
                    var outcome = GameTypeValidator.Validate(package, ContentSources.LoadBase(dataDir),
                        ValidationLevel.Instanced,
                        new ValidationOptions { Limits = limits, ParseLua = true, DecodeImages = true,
                            Log = new GameCommons.Lua.CollectingLuaLog(), ExtraChecks = NetcodeChecks });
                    // An accepted type gets the full report; a rejected one gets the short form,
                    // capped by the 2000 passed in.
                    report = outcome.Accepted ? outcome.ToText() : outcome.ToShortText(2000);
                    code = outcome.Accepted ? 0 : 1;
                }
            }
            catch (Exception e)
            {
                report = "error: the validator failed: " + e.Message;
                code = 1;
            }
            // If the report cannot be written, the process returns 3 whatever the verdict was.
            try { File.WriteAllText(reportPath, report); }
            catch (Exception) { return 3; }
            return code;
        }

        /// <summary>Checks that every arena and the content as a whole can be encoded for the network.</summary>
        public static IEnumerable<string> NetcodeChecks(ContentDatabase db)
        {
            // Collects every problem rather than stopping at the first one.
            var problems = new List<string>();
            foreach (var arena in db.Arenas.All)
            {
                // Errors are caught per arena, so one failing arena does not stop the others from
                // being checked.
                try
                {
                    var table = QuantTable.Build(arena, db);
                    // Every quantized field is checked; a field that needs 25 bits, for instance,
                    // adds a problem.
                    foreach (QuantField f in Enum.GetValues(typeof(QuantField)))
                        if (table[f].Bits > 24)
                            problems.Add($"arena '{arena.id}': {f} would need {table[f].Bits} bits " +
                                "(at most 24): the arena or a number is too big");
                }
                catch (Exception e) { problems.Add($"arena '{arena.id}' can't be sent over the network: {e.Message}"); }
            }
            // The built index is discarded; only whether building it throws matters here.
            try { ContentIndex.Build(db, null); }
            catch (Exception e) { problems.Add($"the content can't be indexed for the network: {e.Message}"); }
            return problems;
        }
    }
}
