/*
 * Keeps a bounded on-disk store of game type archives under one root folder, with an index.json of
 * per-type entries, a small parsed cache, and operator JSON files that are re-read when their
 * write time changes. Uploads enter through Accept, which writes the archive, records the entry,
 * saves the index and then evicts old unused types. Use and crash reports update the entry, and a
 * third crash takes the type down. The static take-down, ban and approve methods edit the files
 * under a root directly, so a running store picks their changes up through PollBlocked or its next
 * forced re-read. Any change that can alter the join list clears the cached list so it is rebuilt
 * on next read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using GameCommons.CustomContent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    /// <summary>
    /// The server's disk, bounded and disposable: everything under the root is a cache or an
    /// operator file. Published and curated types aren't evicted. Layout:
    /// packages/&lt;hash&gt;.nqgt, curated/ (shipped, untouchable), preserved/ (takedowns),
    /// quarantine/ (rejected uploads, 7 days, with a report beside each), index.json,
    /// audit.jsonl, and the operator files blocklist.json / bans.json /
    /// approved.json, which need no restart.
    /// </summary>
    public sealed partial class DiskGameTypeStore : IGameTypeStore
    {
        /// <summary>
        /// Evict trims once the accepted entries exceed either limit: more than 500 packages, or
        /// more than 200L &lt;&lt; 20 = 209,715,200 bytes in total.
        /// </summary>
        public const int MaxPackages = 500;
        public const long MaxBytes = 200L << 20;
        public const int UnusedDays = 30;
        public const int QuarantineDays = 7;
        public const int FaultsToBlock = 3;

        /// <summary>
        /// One index.json row per uploaded type, serialized through its public fields; its field
        /// names are also the keys TakeDown and BanUploader read back from the file.
        /// </summary>
        private sealed class Entry
        {
            /// <summary>
            /// Evict only counts and removes entries whose State is exactly "accepted".
            /// </summary>
            public string State = "accepted";
            public string Name = "", Author = "", Version = "";
            public long Bytes;
            public DateTime UploadedAt, LastUsedAt;
            public int Uses, Faults;
            public string UploaderKey = "", UploaderAddress = "", UploaderName = "";
            public string Report = "";
            public string ValidatedBase = "", ValidatedVersion = "";
            public bool Published;                            // protected from eviction
            public DateTime PublishedAt;
            public string PublisherKey = "", PublisherAddress = "", PublisherName = "";
            /// <summary>
            /// Saved with the entry so the published row can be rebuilt from the index alone.
            /// </summary>
            public Listing Listing;                           // the derived facts behind the published row
        }

        /// <summary>What the join list needs to know about one type, derived once at publish and
        /// saved in the index: rebuilding means tearing archives apart and reading every script
        /// back, which is too much to do every time someone runs the server list.</summary>
        private sealed class Listing
        {
            public string Name = "", Author = "", Version = "", Description = "";
            public long Bytes;
            public bool Scripts;
            public int Tuning, Lua, Json, Removed, Images, Views;

            /// <summary>
            /// Copies the counts from the package's GameTypeRef and the stored description,
            /// replacing null strings with "" so the saved index never holds nulls.
            /// </summary>
            public static Listing Of(StoredGameType stored)
            {
                GameTypeRef r = stored.Ref;
                return new Listing
                {
                    Name = r.Name ?? "", Author = r.Author ?? "", Version = r.Version ?? "",
                    Bytes = r.ArchiveBytes, Scripts = r.HasScripts,
                    Tuning = r.TuningChanges, Lua = r.LuaFiles, Json = r.JsonFiles,
                    Removed = r.Removed, Images = r.SpriteFiles, Views = (int)r.Views,
                    Description = stored.Description ?? ""
                };
            }

            /// <summary>
            /// Narrows the saved ints back to the wire field widths by clamping, not by wrapping:
            /// Tuning 70000 becomes 65535, Lua 300 becomes 255, a negative Bytes becomes 0, and
            /// Views is held to 0..2 before the cast to GameTypeViews.
            /// </summary>
            public GameTypeRef ToRef(Hash32 hash) => new GameTypeRef
            {
                ContentHash = hash, Name = Name ?? "", Author = Author ?? "", Version = Version ?? "",
                ArchiveBytes = (uint)Math.Max(0, Math.Min(uint.MaxValue, Bytes)),
                HasScripts = Scripts,
                TuningChanges = (ushort)Clamp(Tuning, 65535), LuaFiles = (byte)Clamp(Lua, 255),
                JsonFiles = (byte)Clamp(Json, 255), Removed = (byte)Clamp(Removed, 255),
                SpriteFiles = (byte)Clamp(Images, 255), Views = (GameTypeViews)(byte)Clamp(Views, 2)
            };

            private static int Clamp(int value, int max) => Math.Max(0, Math.Min(max, value));
        }

        private readonly string root;
        private readonly Hash32 baseHash;
        private readonly string serverVersion;
        private readonly IServerLog log;
        /// <summary>
        /// Keyed by the hash's hex string, the same string used for the archive file name under
        /// packages/.
        /// </summary>
        private readonly Dictionary<string, Entry> index = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Cleared whole once it holds more than 64 entries, so it is emptied rather than trimmed
        /// one entry at a time.
        /// </summary>
        private readonly Dictionary<Hash32, StoredGameType> loaded = new Dictionary<Hash32, StoredGameType>();   // bounded parsed cache of cache files
        private readonly List<StoredGameType> curated = new List<StoredGameType>();                              // shipped with the server: the white list
        private readonly Dictionary<Hash32, HashSet<string>> reporters = new Dictionary<Hash32, HashSet<string>>();
        /// <summary>
        /// Null means stale; every change that can alter the join list sets it back to null and
        /// Listed rebuilds it.
        /// </summary>
        private List<StoredGameType> listed;
        private HashSet<Hash32> blockedPackages = new HashSet<Hash32>();   // from blocklist.json
        private HashSet<Hash32> blockedImages = new HashSet<Hash32>();
        private HashSet<string> bannedKeys = new HashSet<string>(StringComparer.Ordinal);     // from bans.json
        private HashSet<string> bannedAddresses = new HashSet<string>(StringComparer.Ordinal);
        private HashSet<Hash32> approved = new HashSet<Hash32>();          // from approved.json
        /// <summary>
        /// Last write time seen for each operator file, which is what Changed compares against.
        /// </summary>
        private readonly Dictionary<string, DateTime> seenWrites = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private DateTime lastPublishedAt = DateTime.MinValue;

        /// <summary>
        /// Setup runs in order: folders first so every later read and write has its directory, then
        /// the index and curated types, then a forced read of the operator files that also records
        /// their write times as the baseline for polling, and last the sweep of old quarantine
        /// files.
        /// </summary>
        public DiskGameTypeStore(string root, GameTypePolicy policy, PackageLimits limits, Hash32 baseHash, string serverVersion, IServerLog log)
        {
            this.root = Path.GetFullPath(root);
            Policy = policy;
            Limits = limits ?? PackageLimits.ServerDefault;
            this.baseHash = baseHash;
            this.serverVersion = serverVersion ?? "";
            this.log = log ?? NullServerLog.Instance;
            foreach (string c in new[] { "packages", "curated", "quarantine", "preserved", "tmp" })
                Directory.CreateDirectory(Path.Combine(this.root, c));
            LoadIndex();
            LoadCurated();
            ReadOperatorFiles(force: true);
            CleanQuarantine();
        }

        public GameTypePolicy Policy { get; }
        public PackageLimits Limits { get; }
        public string TmpDir => Path.Combine(root, "tmp");

        // Built once per set of changes — joining runs this, it doesn't rebuild the world.
        public IReadOnlyList<StoredGameType> Listed => listed ?? (listed = BuildListed());

        /// <summary>
        /// Returns the cached copy when there is one; otherwise it reads the archive from the
        /// folder and accepts it only if its content hash equals the hash in its file name, logging
        /// and returning null for a mismatch, an unreadable archive or a missing file.
        /// </summary>
        private StoredGameType Load(Hash32 hash, string folder)
        {
            if (loaded.TryGetValue(hash, out StoredGameType c)) return c;
            string file = Path.Combine(root, folder, hash.ToHex() + ".nqgt");
            if (!File.Exists(file)) return null;
            List<string> problems = new List<string>();
            PackageSnapshot snapshot = PackageSnapshot.FromArchive(File.ReadAllBytes(file),
                PackageLimits.Protocol, problems, allowWrapperFolder: false);
            if (snapshot == null || snapshot.Hash != hash)
            {
                log.Error("stored game type " + hash.Short + " doesn't read back: " + string.Join("; ", problems));
                return null;
            }
            var stored = new StoredGameType { Package = snapshot, State = StoredState.Accepted };
            if (loaded.Count > 64) loaded.Clear();
            loaded[hash] = stored;
            return stored;
        }

        /// <summary>
        /// Files are read in ordinal name order so the curated list comes out in the same order on
        /// every start; an archive that fails to read is logged and skipped, and the others still
        /// load.
        /// </summary>
        private void LoadCurated()
        {
            foreach (string file in Directory.GetFiles(Path.Combine(root, "curated"), "*.nqgt").OrderBy(f => f, StringComparer.Ordinal))
            {
                List<string> problems = new List<string>();
                PackageSnapshot snapshot = PackageSnapshot.FromArchive(File.ReadAllBytes(file), PackageLimits.Protocol, problems, allowWrapperFolder: false);
                if (snapshot == null)
                {
                    log.Error("curated game type " + Path.GetFileName(file) + " doesn't read: " + string.Join("; ", problems));
                    continue;
                }
                curated.Add(new StoredGameType { Package = snapshot, State = StoredState.Accepted, Curated = true }.WithListing());
            }
        }

        /// <summary>
        /// A type shipped with the game, registered alongside the curated ones.
        /// White-listed: it can't be evicted.
        /// </summary>
        public void AddBundled(PackageSnapshot package)
        {
            // A null package or one whose hash is already curated is ignored, so adding the same
            // bundle twice registers it once.
            if (package == null || curated.Any(c => c.Hash == package.Hash)) return;
            curated.Add(new StoredGameType { Package = package, State = StoredState.Accepted, Curated = true }.WithListing());
            listed = null;
        }

        /// <summary>
        /// A type whose hash is on the blocklist is dropped before anything is written. Otherwise
        /// the archive goes to packages/ before the entry is recorded, and the index is saved
        /// before Evict runs so the new entry is on disk even if eviction later removes older ones.
        /// </summary>
        public void Accept(PackageSnapshot package, GameTypeSummary summary, Uploader uploader, string report)
        {
            if (blockedPackages.Contains(package.Hash)) return;       // taken down while this validation was running: stays down
            string hex = package.Hash.ToHex();
            AtomicWrite(Path.Combine(root, "packages", hex + ".nqgt"), package.ToArchive());
            var stored = new StoredGameType { Package = package, Summary = summary, State = StoredState.Accepted, Report = report ?? "" }.WithListing();
            Entry e = EntryFor(package, uploader, "accepted", report);
            // The listing is derived once here and kept in the entry, so the join list needn't
            // reopen the archive.
            e.Listing = Listing.Of(stored);
            // The publish fields are copied from the entry so the in-memory object agrees with
            // what the index records.
            stored.Published = e.Published;
            stored.PublishedAt = e.PublishedAt;
            stored.PublisherName = e.PublisherName;
            index[hex] = e;
            loaded[package.Hash] = stored;
            listed = null;
            SaveIndex();
            Audit("accepted", package.Hash, e.UploaderKey, e.UploaderAddress, package.Manifest.Name);
            Evict();
        }

        /// <summary>
        /// Writes the rejected archive and its report side by side under the same hex name;
        /// CleanQuarantine later deletes each of the two files once it is older than
        /// QuarantineDays.
        /// </summary>
        private void Quarantine(PackageSnapshot package, string report)
        {
            string hex = package.Hash.ToHex();
            AtomicWrite(Path.Combine(root, "quarantine", hex + ".nqgt"), package.ToArchive());
            File.WriteAllText(Path.Combine(root, "quarantine", hex + ".report.txt"), report ?? "");
        }

        /// <summary>
        /// Hashes with no index entry, such as curated or bundled types, are ignored. Each call
        /// rewrites the whole index file.
        /// </summary>
        public void Used(Hash32 hash)
        {
            if (!index.TryGetValue(hash.ToHex(), out Entry e)) return;
            e.LastUsedAt = DateTime.UtcNow;
            e.Uses++;
            SaveIndex();
        }

        /// <summary>
        /// The fault count is saved before any take-down so it survives a failure there. From the
        /// third fault on, each call runs TakeDown without banning the uploader and then forces a
        /// re-read, so the blocklist just written applies now instead of at the next poll.
        /// </summary>
        public void Faulted(Hash32 hash, string text)
        {
            if (!index.TryGetValue(hash.ToHex(), out Entry e)) return;
            e.Faults++;
            SaveIndex();
            if (e.Faults >= FaultsToBlock)
            {
                log.Warn(string.Format("game type {0} faulted {1} times: blocked on this server", hash.Short, e.Faults));
                TakeDown(root, hash, string.Format("disabled on this server after {0} crashes: {1}", e.Faults, text), false, log);
                ReadOperatorFiles(force: true);
            }
        }

        /// <summary>
        /// Both checks compare string forms, so the key's and address's ToString output must match
        /// what bans.json holds.
        /// </summary>
        public bool IsUploadBanned(PlayerKey key, IPAddress address)
            => bannedKeys.Contains(key.ToString()) || (address != null && bannedAddresses.Contains(address.ToString()));

        /// <summary>Re-reads the operator files when they've changed and reports anything newly
        /// blocked.</summary>
        public IReadOnlyList<Hash32> PollBlocked(double now)
        {
            // ReadOperatorFiles replaces the set rather than changing it, so this reference keeps
            // the old contents to diff against.
            HashSet<Hash32> before = blockedPackages;
            if (!ReadOperatorFiles(force: false)) return Array.Empty<Hash32>();
            List<Hash32> newly = blockedPackages.Where(h => !before.Contains(h)).ToList();
            foreach (Hash32 h in newly)
            {
                // Dropping the parsed copy from the cache means the blocked type can't be served
                // from memory.
                loaded.Remove(h);
                log.Warn("game type " + h.Short + " was taken down by an operator");
            }
            return newly;
        }

        /// <summary>
        /// Each file is checked on its own: a missing or unparsable file yields null and therefore
        /// empty sets, which lifts every block, ban or approval that file held.
        /// </summary>
        private bool ReadOperatorFiles(bool force)
        {
            bool changed = false;
            if (Changed("blocklist.json", force))
            {
                JObject doc = ReadJson("blocklist.json");
                blockedPackages = Hashes(doc?["packages"]);
                blockedImages = Hashes(doc?["images"]);
                changed = true;
            }
            if (Changed("bans.json", force))
            {
                JObject doc = ReadJson("bans.json");
                bannedKeys = new HashSet<string>(Strings(doc?["keys"]), StringComparer.Ordinal);
                bannedAddresses = new HashSet<string>(Strings(doc?["addresses"]), StringComparer.Ordinal);
                changed = true;
            }
            if (Changed("approved.json", force))
            {
                approved = Hashes(ReadJson("approved.json")?["packages"]);
                changed = true;
            }
            if (changed) listed = null;   // a block, a ban or an approval ahead of it can change the join list
            return changed;
        }

        /// <summary>
        /// A missing file is given DateTime.MinValue, so deleting a file counts as one change and
        /// then stays unchanged until it reappears. A forced check still records the time, so the
        /// next unforced poll starts from it.
        /// </summary>
        private bool Changed(string name, bool force)
        {
            string file = Path.Combine(root, name);
            DateTime time = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue;
            if (!force && seenWrites.TryGetValue(name, out DateTime old) && old == time) return false;
            seenWrites[name] = time;
            return true;
        }

        /// <summary>
        /// Filters on the package blocklist only.
        /// </summary>
        private bool NotBlocked(StoredGameType c) => !blockedPackages.Contains(c.Hash);

        // =========================================================================
        // Adjudication: the operator's acts on a running server, which need no restart.
        //
        // Take-down moves the type out of reach and writes it down; banning names the
        // uploader's key (the join key, not the chosen name) and his IP address.
        //
        // The acts live on the DATA, not on a server instance: they work on the data
        // directory without a running server, and a server already running picks
        // the edits up on its next poll.
        // =========================================================================
        public static string TakeDown(string root, Hash32 hash, string reason, bool banUploader, IServerLog log = null)
        {
            // Every path is resolved against the given root, so the method works on a data folder
            // whether or not a server is running on it.
            root = Path.GetFullPath(root);
            Directory.CreateDirectory(Path.Combine(root, "preserved"));
            string hex = hash.ToHex();

            // Every image the type could put on a client's screen is hashed BEFORE the
            // bytes move, so the blocklist can name those images too. The preserved copy
            // is written beside its index entry.
            var blockedImages = new List<string>();
            string preserved = Path.Combine(root, "preserved", hex + ".nqgt");
            // The first copy found, in this folder order, is moved into preserved/; any later
            // copy, or every copy once a preserved file exists, is deleted, and image hashes are
            // collected from every copy that parses.
            foreach (string folder in new[] { "packages", "quarantine", "curated" })
            {
                string file = Path.Combine(root, folder, hex + ".nqgt");
                if (!File.Exists(file)) continue;
                PackageSnapshot package = PackageSnapshot.FromArchive(File.ReadAllBytes(file), PackageLimits.Protocol, new List<string>(), allowWrapperFolder: false);
                if (package != null)
                    foreach (string image in package.ImagePaths)
                        blockedImages.Add(PackageHash.OfBytes(package.GetBytes(image)).ToHex());
                if (!File.Exists(preserved)) File.Move(file, preserved); else File.Delete(file);
            }
            // The entry is read from index.json on disk, not from any store's memory; it is null
            // when the type was never uploaded, and then no uploader is known to ban.
            JObject entry = (ReadIndexFile(root)?["types"]?[hex]) as JObject;
            File.WriteAllText(Path.Combine(root, "preserved", hex + ".json"), new JObject
            {
                ["hash"] = hex, ["takenDownAt"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), ["reason"] = reason ?? "", ["entry"] = entry
            }.ToString(Formatting.Indented).ToString());

            JObject doc = ReadJsonFile(Path.Combine(root, "blocklist.json")) ?? new JObject();
            // AddAll merges into the existing lists, so hashes already blocked stay and duplicate
            // image hashes are stored once.
            AddAll(doc, "packages", new[] { hex });
            AddAll(doc, "images", blockedImages);
            AtomicWriteText(Path.Combine(root, "blocklist.json"), doc.ToString(Formatting.Indented));

            // These keys match the Entry field names as SaveIndex serializes them.
            string uploaderKey = (string)entry?["UploaderKey"] ?? "";
            string address = (string)entry?["UploaderAddress"] ?? "";
            if (banUploader && uploaderKey.Length > 0) Ban(root, uploaderKey, address);
            AppendLineTo(root, "audit.jsonl", AuditLine("takedown", hex, uploaderKey, address, reason));
            string line = string.Format("took down {0}: {1} image(s) blocked, files preserved in {2}",
                hex, blockedImages.Count, Path.Combine(root, "preserved")) +
                (banUploader && uploaderKey.Length > 0 ? ", uploader " + uploaderKey + " banned" : "");
            if (log != null) log.Warn(line);
            return line;
        }

        /// <summary>Ban the uploader of a game type, by its hash or by his key. The ban
        /// file is the whole mechanism: a running server re-reads it on its own.</summary>
        public static string BanUploader(string root, string hashOrKey)
        {
            root = Path.GetFullPath(root);
            string key = hashOrKey, address = "";
            // Any argument that parses as a hash is treated as one and resolved through
            // index.json; anything else is used as the uploader key itself, with no address.
            if (Hash32.TryParseHex(hashOrKey, out Hash32 hash))
            {
                var entry = ReadIndexFile(root)?["types"]?[hash.ToHex()] as JObject;
                if (entry == null) return "no uploaded game type " + hashOrKey;
                key = (string)entry["UploaderKey"] ?? "";
                address = (string)entry["UploaderAddress"] ?? "";
            }
            // Returns a message rather than writing a ban with an empty key.
            if (string.IsNullOrEmpty(key)) return "no uploader key";
            Ban(root, key, address);
            AppendLineTo(root, "audit.jsonl", AuditLine("ban", "", key, address, "banned from uploading"));
            return "banned " + key + (address.Length > 0 ? " and " + address : "");
        }

        public static string Approve(string root, Hash32 hash)
        {
            root = Path.GetFullPath(root);
            // Only approved.json changes; a running server sees it through its change check.
            JObject doc = ReadJsonFile(Path.Combine(root, "approved.json")) ?? new JObject();
            AddAll(doc, "packages", new[] { hash.ToHex() });
            AtomicWriteText(Path.Combine(root, "approved.json"), doc.ToString(Formatting.Indented));
            return "approved " + hash.ToHex();
        }

        /// <summary>What the players said: every report on the server, grouped by type,
        /// with the blocked ones marked.</summary>
        public static string Reports(string root)
        {
            // Reads reports.jsonl as JSON lines and silently skips lines that don't parse. Groups
            // are ordered by report count, most first, and show at most ten reports each, with the
            // taken-down mark taken from the current blocklist.
            root = Path.GetFullPath(root);
            string file = Path.Combine(root, "reports.jsonl");
            if (!File.Exists(file)) return "no reports";
            var rows = File.ReadAllLines(file).Select(l =>
            {
                try { return JObject.Parse(l); } catch (Exception) { return (JObject)null; }
            }).Where(o => o != null).ToList();
            HashSet<Hash32> blocked = Hashes(ReadJsonFile(Path.Combine(root, "blocklist.json"))?["packages"]);
            var text = new System.Text.StringBuilder();
            foreach (var group in rows.GroupBy(o => (string)o["hash"]).OrderByDescending(g => g.Count()))
            {
                var first = group.First();
                Hash32.TryParseHex(group.Key, out Hash32 h);
                text.AppendLine(string.Format("{0}  '{1}'  {2} report(s){3}  uploader {4}",
                    group.Key, (string)first["type"], group.Count(),
                    blocked.Contains(h) ? "  [taken down]" : "", (string)first["uploaderKey"]));
                foreach (var r in group.Take(10))
                    text.AppendLine("    " + (string)r["time"] + "  " + (string)r["reason"] + "  by " + (string)r["reporterName"] +
                        " (" + (string)r["reporterKey"] + "): " + (string)r["text"]);
            }
            return text.ToString();
        }

        /// <summary>
        /// The key is always added; the address only when one is known, so a ban by key alone
        /// leaves the address list as it was.
        /// </summary>
        private static void Ban(string root, string key, string address)
        {
            JObject doc = ReadJsonFile(Path.Combine(root, "bans.json")) ?? new JObject();
            AddAll(doc, "keys", new[] { key });
            if (!string.IsNullOrEmpty(address)) AddAll(doc, "addresses", new[] { address });
            AtomicWriteText(Path.Combine(root, "bans.json"), doc.ToString(Formatting.Indented));
        }

        // ------------------------------------------------------------------ maintenance

        private void LoadIndex()
        {
            // Each entry is converted separately, so one malformed row is skipped without losing
            // the rest; a missing or broken index file leaves the index empty.
            var types = ReadIndexFile(root)?["types"] as JObject;
            if (types == null) return;
            foreach (var p in types.Properties())
                try { index[p.Name] = p.Value.ToObject<Entry>(); }
                catch (Exception) { /* a bad entry is a miss */ }
        }

        /// <summary>
        /// Rows are written in ordinal key order, so saving an unchanged index yields the same file
        /// text.
        /// </summary>
        private void SaveIndex()
        {
            var doc = new JObject();
            foreach (var kv in index.OrderBy(k => k.Key, StringComparer.Ordinal))
                doc[kv.Key] = JObject.FromObject(kv.Value);
            AtomicWriteText(Path.Combine(root, "index.json"), new JObject { ["types"] = doc }.ToString(Formatting.Indented));
        }

        private static JObject ReadIndexFile(string root) => ReadJsonFile(Path.Combine(root, "index.json"));

        /// <summary>Missing and broken files both read as null.</summary>
        private JObject ReadJson(string name) => ReadJsonFile(Path.Combine(root, name));

        /// <summary>
        /// Any read or parse failure returns null, the same as a missing file, so callers fall back
        /// to empty documents.
        /// </summary>
        private static JObject ReadJsonFile(string file)
        {
            try { return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Skipped published types stay in count and total, so they still take up room under the
        /// limits. Example: 520 accepted unpublished types, all idle for over 30 days, lose their
        /// 20 oldest.
        /// </summary>
        private void Evict()
        {
            // Least recently used first. Published types never go; neither do types
            // used within the last UnusedDays.
            var candidates = index.Where(kv => kv.Value.State == "accepted").OrderBy(kv => kv.Value.LastUsedAt).ToList();
            long total = candidates.Sum(kv => kv.Value.Bytes);
            int count = candidates.Count;
            foreach (var kv in candidates)
            {
                if (count <= MaxPackages && total <= MaxBytes) break;
                if (kv.Value.Published) continue;
                // Stopping here can leave the store above its limits, since everything after this
                // entry is newer still.
                if (DateTime.UtcNow - kv.Value.LastUsedAt < TimeSpan.FromDays(UnusedDays)) break;
                TryDelete(Path.Combine(root, "packages", kv.Key + ".nqgt"));
                index.Remove(kv.Key);
                count--;
                total -= kv.Value.Bytes;
            }
            SaveIndex();
        }

        /// <summary>
        /// Age is measured by each file's last write time, so an archive and its report are judged
        /// separately.
        /// </summary>
        private void CleanQuarantine()
        {
            foreach (string file in Directory.GetFiles(Path.Combine(root, "quarantine")))
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > TimeSpan.FromDays(QuarantineDays))
                    TryDelete(file);
        }

        private void Audit(string what, Hash32 hash, string key, string address, string detail)
            => AppendLine("audit.jsonl", AuditLine(what, hash.ToHex(), key, address, detail));

        /// <summary>
        /// Every value falls back to "" for null, and detail is cut to its first 500 characters.
        /// </summary>
        private static JObject AuditLine(string what, string hash, string key, string address, string detail) => new JObject
        {
            ["time"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), ["event"] = what, ["hash"] = hash ?? "",
            ["key"] = key ?? "", ["address"] = address ?? "", ["detail"] = Clip(detail, 500)
        };

        private void AppendLine(string name, JObject line) => AppendLineTo(root, name, line);

        /// <summary>
        /// A failed append is swallowed, so audit and report logging can't interrupt the caller.
        /// </summary>
        private static void AppendLineTo(string root, string name, JObject line)
        {
            try { File.AppendAllText(Path.Combine(root, name), line.ToString(Formatting.None) + "\n"); }
            catch (Exception) { /* diagnostics never break serving */ }
        }

        /// <summary>
        /// The bytes are written in full to a side file before the target is replaced, so a failure
        /// during the write leaves the existing file as it was.
        /// </summary>
        private static void AtomicWrite(string file, byte[] bytes)
        {
            string temp = file + ".tmp";
            File.WriteAllBytes(temp, bytes);
            if (File.Exists(file)) File.Delete(file);
            File.Move(temp, file);
        }

        private static void AtomicWriteText(string file, string text)
        {
            // The random suffix gives each call its own temp file, so a server and an operator
            // command writing the same file at once don't write into one temp file.
            string temp = file + "." + Guid.NewGuid().ToString("N").Substring(0, 6) + ".tmp";
            File.WriteAllText(temp, text);
            if (File.Exists(file)) File.Delete(file);
            File.Move(temp, file);
        }

        /// <summary>
        /// Unions the existing string values with the new ones into an ordinal-sorted set, so the
        /// stored array has no duplicates and a stable order; non-string items in the old array are
        /// dropped.
        /// </summary>
        private static void AddAll(JObject doc, string key, IEnumerable<string> values)
        {
            var set = new SortedSet<string>(Strings(doc[key]), StringComparer.Ordinal);
            foreach (string v in values) set.Add(v);
            doc[key] = new JArray(set.Cast<object>().ToArray());
        }

        /// <summary>
        /// Anything other than a JSON array, including null, yields no strings.
        /// </summary>
        private static IEnumerable<string> Strings(JToken t)
            => (t as JArray)?.Where(x => x.Type == JTokenType.String).Select(x => x.Value<string>()) ?? Enumerable.Empty<string>();

        /// <summary>
        /// Strings that don't parse as a hash are skipped without error.
        /// </summary>
        private static HashSet<Hash32> Hashes(JToken t)
        {
            var set = new HashSet<Hash32>();
            foreach (string s in Strings(t)) if (Hash32.TryParseHex(s, out Hash32 h)) set.Add(h);
            return set;
        }

        /// <summary>
        /// A file that can't be deleted is left in place, and the caller goes on.
        /// </summary>
        private static void TryDelete(string file)
        {
            try { if (File.Exists(file)) File.Delete(file); }
            catch (Exception) { /* ACLs, read-only media: the file is only garbage if it's deletable */ }
        }

        /// <summary>
        /// Returns the text before the first '\n', the whole text when there is none, and "" for
        /// null or empty input.
        /// </summary>
        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            int nl = text.IndexOf('\n');
            return nl < 0 ? text : text.Substring(0, nl);
        }

        /// <summary>
        /// Returns "" for null or empty text, and otherwise at most the first max characters.
        /// </summary>
        private static string Clip(string text, int max)
            => string.IsNullOrEmpty(text) ? "" : (text.Length <= max ? text : text.Substring(0, max));
    }
}
