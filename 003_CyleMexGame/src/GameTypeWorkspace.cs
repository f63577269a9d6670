/*
 * Sits between the game-type screen and the library: it tracks the selected entry, raises Changed
 * whenever the list or a job's state moves, and caches per-hash summaries, tuning patches, mode
 * tables and arena lists built from the base content overlaid with a type's package. Validation
 * and loading share one Job slot: a Start method takes a package snapshot on the calling thread,
 * stores the job and runs the work on a background thread. The screen must keep calling Update on
 * the main thread, which takes a finished job and turns it into Validated, PracticeReady,
 * RoomReady or Failed. Setting BaseContent empties the arena and mode caches, which are built from
 * the base.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GameCommons;
using GameCommons.CustomContent;
using GameCommons.Lua;
using GameCommons.Unity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyleMex.Model;
using CyleMex.Scripting;
using ValidationLevel = CyleMex.Scripting.ValidationLevel;
using ValidationOptions = CyleMex.Scripting.ValidationOptions;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Game
{
    /// <summary>
    /// Everything the game-type screen does that needs the engine rather than
    /// the window: the library, validation, and loading a type into an engine.
    /// Work that takes seconds runs on a background thread and is polled,
    /// because a validation can run a type's scripts.
    /// </summary>
    public sealed class GameTypeWorkspace
    {
        /// <summary>
        /// Library and base source are required, but base content may be null, since the readers
        /// below fall back through BaseContent?. wherever they use it; a null author becomes a
        /// function returning an empty name.
        /// </summary>
        public GameTypeWorkspace(GameTypeLibrary library, IContentSource baseSource, ContentDatabase baseContent, Func<string> author)
        {
            Library = library ?? throw new ArgumentNullException(nameof(library));
            this.baseSource = baseSource ?? throw new ArgumentNullException(nameof(baseSource));
            this.baseContent = baseContent;
            this.author = author ?? (() => "");
            Selected = library.Standard;
        }

        public GameTypeLibrary Library { get; }
        public IContentSource BaseSource => baseSource;
        private readonly IContentSource baseSource;
        private readonly Func<string> author;
        private ContentDatabase baseContent;

        /// <summary>Set when the base in use changes: the cached arena lists draw on the base.</summary>
        public ContentDatabase BaseContent
        {
            get => baseContent;
            // Only the arena and mode caches are emptied here; the summary and tuning caches keep
            // their entries.
            set { baseContent = value; typeArenas.Clear(); typeModes.Clear(); }
        }
        /// <summary>
        /// Null when idle, and at most one job exists at a time: StartValidate and StartRoomLoad
        /// refuse while it is set, and StartPractice refuses through WhyNotPractice.
        /// </summary>
        private GameTypeWorkspace.Job job;
        private readonly Dictionary<Hash32, GameTypeSummary> summaries = new Dictionary<Hash32, GameTypeSummary>();
        private readonly Dictionary<Hash32, List<ArenaChoice>> typeArenas = new Dictionary<Hash32, List<ArenaChoice>>();
        private readonly Dictionary<Hash32, Dictionary<string, ModeJson>> typeModes = new Dictionary<Hash32, Dictionary<string, ModeJson>>();
        private readonly Dictionary<Hash32, JObject> typeTuning = new Dictionary<Hash32, JObject>();

        // --- the list -----------------------------------------------------

        public GameTypeEntry Selected { get; private set; }
        public IEnumerable<GameTypeEntry> Entries => Library.All;

        public event Action Changed;
        public event Action<GameTypeEntry, ValidationReport> Validated;
        public event Action<GameTypeEntry, ContentDatabase, PackageSnapshot> PracticeReady;
        public event Action<PackageSnapshot, ContentDatabase> RoomReady;
        public event Action<string, string> Failed;

        /// <summary>
        /// The running job's label, or null when nothing runs, so the screen can show progress and
        /// disable actions.
        /// </summary>
        public string Busy => job?.Label;

        public void Refresh()
        {
            // Location and hash are read before the library refresh, because the refresh can
            // replace the entry objects.
            string where = Selected?.Location;
            Hash32 hash = Selected?.Hash ?? default;
            Library.Refresh();
            Maps?.Refresh();
            // The old selection is found again by folder or file location (case-insensitive)
            // first, then by hash, then the standard type; a type whose files changed keeps a
            // different hash but the same location, so it stays selected.
            Selected = (where != null ? Library.All.FirstOrDefault(e => string.Equals(e.Location, where, StringComparison.OrdinalIgnoreCase)) : null)
                       ?? Library.Find(hash) ?? Library.Standard;
            Changed?.Invoke();
        }

        public MapLibrary Maps => Library.Maps;

        public void Select(GameTypeEntry entry)
        {
            if (entry == null || entry == Selected) return;
            Selected = entry;
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns "!" for a non-standard type with problems or an unreadable (zero) hash, "●" for
        /// a locally saved type with no recorded validation, "!" when its last validation was
        /// rejected, and "" otherwise.
        /// </summary>
        public string Mark(GameTypeEntry entry)
        {
            if (entry == null || entry.IsStandard) return "";
            if (entry.Problems.Count > 0 || entry.Hash.IsZero) return "!";
            if (entry.Origin != GameTypeOrigin.SavedLocally) return "";
            var last = Library.LastValidation(entry.Hash);
            if (last == null) return "●";
            return last.Value.Accepted ? "" : "!";
        }

        public string StatusLine(GameTypeEntry entry)
        {
            if (entry == null || entry.IsStandard) return "The game as it ships.";
            if (entry.Problems.Count > 0) return "Can't be used: " + entry.Problems[0];
            if (entry.Origin == GameTypeOrigin.Downloaded) return "Downloaded: the server checked it before anyone got it.";
            var last = Library.LastValidation(entry.Hash);
            if (last == null) return "Not validated since it last changed.";
            // The recorded time is subtracted from UtcNow, so a check 90 minutes ago reads
            // "checked 1 h ago".
            string when = Ago(DateTime.UtcNow - last.Value.At);
            return last.Value.Accepted ? "Valid (checked " + when + ")."
                                       : "Failed its check (" + when + "): " + FirstLine(last.Value.Summary);
        }

        /// <summary>What the type changes, or what it needs to change: cached.</summary>
        public GameTypeSummary SummaryOf(GameTypeEntry entry)
        {
            // No summary for the standard type or an unreadable one; a null result from an
            // unreadable snapshot is cached as well, so it is not retried until the cache empties.
            if (entry == null || entry.IsStandard || entry.Hash.IsZero) return null;
            if (summaries.TryGetValue(entry.Hash, out var summary)) return summary;
            summary = Library.Snapshot(entry, new List<string>())?.Summarize(baseSource);
            // The cache is emptied whole once it passes 64 entries instead of evicting single
            // items.
            if (summaries.Count > 64) summaries.Clear();
            summaries[entry.Hash] = summary;
            return summary;
        }

        public GameTypeManifest ManifestOf(GameTypeEntry entry) =>
            entry != null && !entry.IsStandard ? Library.ReadManifest(entry) : null;

        public string SaveDetails(GameTypeEntry entry, string name, string version, string description)
        {
            // Non-editable locally saved entries are single .nqgt files; anything else not
            // editable is someone else's type.
            if (entry == null || !entry.IsEditable)
                return entry != null && entry.Origin == GameTypeOrigin.SavedLocally
                    ? "A .nqgt file can't be changed here: duplicate it to edit your own copy."
                    : "Only your own game types can be changed.";
            var manifest = Library.ReadManifest(entry);
            if (manifest == null) return "Its gametype.json can't be read.";
            // The manifest is changed only in memory here; nothing is written unless Check reports
            // no problems.
            manifest.Name = (name ?? "").Trim();
            manifest.Version = (version ?? "").Trim();
            manifest.Description = (description ?? "").Trim();
            var problems = new List<string>();
            // Uses Lua API 1 when no base content is set; only the first list is read back here.
            manifest.Check(BaseContent?.LuaApi ?? 1, problems, new List<string>());
            if (problems.Count > 0) return problems[0];
            try { Library.SaveManifest(entry, manifest); }
            catch (Exception ex) { return ex.Message; }
            // Refresh reloads the list so the new details show; null means success, any string is
            // the message to display.
            Refresh();
            return null;
        }

        public GameTypeEntry CreateNew(string name, GameTypeEntry from = null)
        {
            try
            {
                // Any failure is reported through Failed and yields null, leaving the selection
                // unchanged.
                var entry = Library.CreateNew(name, author(), from);
                Selected = entry;
                Changed?.Invoke();
                return entry;
            }
            catch (Exception ex) { Failed?.Invoke("New game type", ex.Message); return null; }
        }

        public GameTypeEntry Duplicate(GameTypeEntry from)
        {
            if (from == null) return null;
            // A copy of the standard type gets a fixed name; any other copy gets its name plus "
            // copy".
            return CreateNew(from.IsStandard ? "My Game Type" : from.Name + " copy", from);
        }

        public void Delete(GameTypeEntry entry)
        {
            if (entry == null || entry.IsStandard) return;
            // Selected is reset to the standard type first, so the Refresh that follows re-selects
            // it rather than looking for the deleted entry.
            try { Library.Delete(entry); Selected = Library.Standard; Refresh(); }
            catch (Exception ex) { Failed?.Invoke("Delete", ex.Message); }
        }

        public string Export(GameTypeEntry entry)
        {
            if (entry == null || entry.IsStandard) return null;
            // Returns whatever the library's export produces, or null after reporting the failure.
            try { return Library.Export(entry); }
            catch (Exception ex) { Failed?.Invoke("Export", ex.Message); return null; }
        }

        public void OpenFolder(GameTypeEntry entry = null)
        {
            // Uses the entry's folder, else the folder holding its single file, else the library
            // root when no entry is given or the entry has neither.
            string folder = entry?.Folder ?? (entry != null && entry.File != null ? Path.GetDirectoryName(entry.File) : Library.Root);
            OpenPath(folder);
        }
        /// <summary>
        /// With no map library the maps folder is taken to be "Maps" under the library root.
        /// </summary>
        public void OpenMapsFolder() => OpenPath(Maps?.Folder ?? Path.Combine(Library.Root, "Maps"));

        private void OpenPath(string folder)
        {
            try { UnityContentFolders.Open(folder); }
            catch (Exception ex) { Failed?.Invoke("Open folder", ex.Message); }
        }

        // --- what someone edits -------------------------------------------

        /// <summary>A number from the type's own tuning.patch.json, falling back to the base.</summary>
        public double? TuningNumberOf(GameTypeEntry type, string section, string key)
        {
            // A null type gives the default (zero) hash, which skips straight to the base value.
            Hash32 hash = type?.Hash ?? default;
            if (!hash.IsZero)
            {
                if (!typeTuning.TryGetValue(hash, out var patch))
                {
                    // A missing or unparseable patch is cached as null, so it is not reread on
                    // every lookup; parse errors are swallowed.
                    patch = null;
                    var package = Library.Snapshot(type, new List<string>());
                    if (package != null && package.Paths.Contains("system/tuning.patch.json"))
                    {
                        try { patch = JObject.Parse(package.GetText("system/tuning.patch.json")); } catch (Exception) { }
                    }
                    // Same whole-cache reset as the summaries, here past 32 entries.
                    if (typeTuning.Count > 32) typeTuning.Clear();
                    typeTuning[hash] = patch;
                }
                // Only integer or float tokens under an object section count; a string such as "5"
                // or a missing key falls through to the base.
                if (patch?[section] is JObject sec && sec[key] is JToken token &&
                    (token.Type == JTokenType.Integer || token.Type == JTokenType.Float))
                    return token.Value<double>();
            }
            // Null when no base content is set or the base has no such number.
            return BaseContent?.TunedNumber(section, key);
        }

        /// <summary>
        /// The setting's default is resolved with this type's own tuning, falling back to the base
        /// number by number.
        /// </summary>
        public int SettingDefaultOf(GameTypeEntry type, ModeSettingJson setting) =>
            ContentDatabase.SettingDefault(setting, (section, key) => TuningNumberOf(type, section, key));

        /// <summary>The type's own modes plus the base's.</summary>
        public IReadOnlyDictionary<string, ModeJson> ModesOf(GameTypeEntry type)
        {
            // A null type uses the default hash as its cache key, which gives the base-only table.
            Hash32 hash = type?.Hash ?? default;
            if (typeModes.TryGetValue(hash, out var cached)) return cached;
            var modes = new Dictionary<string, ModeJson>(StringComparer.OrdinalIgnoreCase);
            // Order matters: base modes go in first, then removals, then the package's files, so a
            // package file replaces a base mode of the same id, compared case-insensitively.
            foreach (ModeJson mode in this.BaseContent?.Modes.AllJson ?? Enumerable.Empty<ModeJson>())
                modes[mode.id] = mode;
            var package = hash.IsZero ? null : Library.Snapshot(type, new List<string>());
            if (package != null)
            {
                // A removal of "modes/duel.json" drops the base mode "duel"; removals outside
                // "modes/" are ignored here.
                foreach (string removed in package.Removed)
                    if (removed.StartsWith("modes/", StringComparison.Ordinal))
                        modes.Remove(Path.GetFileNameWithoutExtension(removed));
                foreach (string path in package.Paths.Where(p => p.StartsWith("modes/", StringComparison.Ordinal) && p.EndsWith(".json", StringComparison.Ordinal)))
                {
                    try
                    {
                        var mode = JsonConvert.DeserializeObject<ModeJson>(package.GetText(path));
                        if (mode == null) continue;
                        // The id always comes from the file name, whatever id the JSON itself
                        // holds.
                        mode.id = Path.GetFileNameWithoutExtension(path);
                        modes[mode.id] = mode;
                    }
                    catch (Exception) { }
                }
            }
            if (typeModes.Count > 32) typeModes.Clear();
            // The cached dictionary instance itself is returned, so every caller for this hash
            // shares the same object.
            return typeModes[hash] = modes;
        }

        public List<ArenaChoice> ArenaChoices(GameTypeEntry type, bool withMaps)
        {
            // A new list is made so that map arenas are never added to the cached per-type list.
            var list = new List<ArenaChoice>(TypeArenas(type));
            // Map arenas come from usable maps only and are not filtered on Selectable, which
            // stays at its default true.
            if (withMaps && Maps != null)
                foreach (MapEntry map in Maps.All.Where(m => m.Usable))
                    foreach (MapArena arena in map.Arenas)
                        list.Add(new ArenaChoice { Id = arena.Id, Name = arena.Name, MenuOrder = arena.MenuOrder, Modes = arena.Modes, Map = map });
            return list;
        }

        private List<ArenaChoice> TypeArenas(GameTypeEntry type)
        {
            Hash32 hash = type?.Hash ?? default;
            if (typeArenas.TryGetValue(hash, out var cached)) return cached;
            var all = new Dictionary<string, ArenaChoice>(StringComparer.OrdinalIgnoreCase);
            foreach (ArenaJson arena in BaseContent?.Arenas.All ?? Enumerable.Empty<ArenaJson>())
                all[arena.id] = new ArenaChoice { Id = arena.id, Name = arena.displayName ?? arena.id,
                                                  MenuOrder = arena.menuOrder, Selectable = arena.selectable, Modes = arena.modes };
            var package = hash.IsZero ? null : Library.Snapshot(type, new List<string>());
            if (package != null)
            {
                // Here removals are matched by file name alone, from any folder, and arena paths
                // are compared case-insensitively, unlike ModesOf.
                foreach (string removed in package.Removed) all.Remove(Path.GetFileNameWithoutExtension(removed));
                foreach (string path in package.Paths.Where(p => p.StartsWith("arenas/", StringComparison.OrdinalIgnoreCase) && p.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        var arena = JsonConvert.DeserializeObject<ArenaJson>(package.GetText(path));
                        string id = Path.GetFileNameWithoutExtension(path);
                        // A later file with the same id, in any case, replaces the earlier choice,
                        // as the dictionary ignores case.
                        if (arena != null) all[id] = new ArenaChoice { Id = id, Name = arena.displayName ?? id, MenuOrder = arena.menuOrder, Selectable = arena.selectable, Modes = arena.modes };
                    }
                    catch (Exception) { }
                }
            }
            // Unselectable arenas are dropped, the rest sorted by MenuOrder then Id ordinally;
            // with equal order "A" comes before "b", since uppercase sorts first ordinally.
            var sorted = all.Values.Where(a => a.Selectable).OrderBy(a => a.MenuOrder).ThenBy(a => a.Id, StringComparer.Ordinal).ToList();
            if (typeArenas.Count > 32) typeArenas.Clear();
            return typeArenas[hash] = sorted;
        }

        // --- scripts the base ships, for customising ----------------------

        /// <summary>Every script file the base ships, for the Customize list.</summary>
        public List<string> BaseScripts()
        {
            var paths = new List<string>();
            // Lists .lua files in five base folders, passing true as the third argument only for
            // "actors".
            foreach (var (folder, fx) in new[] { ("classes", false), ("actors", true), ("statuses", false), ("bots", false), ("system", false) })
                paths.AddRange(baseSource.List(folder, ".lua", fx));
            return paths;
        }

        /// <summary>
        /// Copy the base version of a script into your type, where it overrides
        /// the rest. Returns a message saying where it landed or why not.
        /// </summary>
        public string CustomizeScript(GameTypeEntry own, string basePath)
        {
            if (own == null || !own.IsEditable)
                return "Only your own game types in a folder can be changed: duplicate this one first.";
            try
            {
                // False means the type already had its own copy and nothing was written; the
                // folder opens either way so the file can be edited.
                bool copied = Library.CopyBaseFile(own, basePath);
                Refresh();
                OpenFolder(own);
                return copied ? "Copied " + basePath + " into \"" + own.Name + "\". Edit it there, then Validate."
                              : "\"" + own.Name + "\" already has its own " + basePath + ".";
            }
            catch (Exception ex) { return "Couldn't copy it: " + ex.Message; }
        }

        // --- validation, on a background thread ---------------------------

        public bool StartValidate(GameTypeEntry entry)
        {
            // Only locally saved types are validated; a busy workspace or other origin returns
            // false without raising Failed.
            if (job != null || entry == null || entry.Origin != GameTypeOrigin.SavedLocally) return false;
            var problems = new List<string>();
            // The snapshot is taken here on the calling thread, so the check sees the files as
            // they were when it started.
            PackageSnapshot package = Library.Snapshot(entry, problems);
            if (package == null)
            {
                Failed?.Invoke("Validate", problems.Count > 0 ? problems[0] : "the type's files can't be read");
                return false;
            }
            // The job is stored before its thread starts, and Changed tells the screen that Busy
            // now has a value.
            var j = new GameTypeWorkspace.Job { Label = "Validating \"" + entry.Name + "\"…", Entry = entry, Package = package };
            job = j;
            Run(() =>
            {
                // Checks at the scripts-and-images level under protocol limits, parsing Lua and
                // decoding images; the Lua log is collected but not read here.
                j.Report = GameTypeValidator.Validate(package, baseSource, ValidationLevel.ScriptsImages, new ValidationOptions
                {
                    Limits = PackageLimits.Protocol, ParseLua = true, DecodeImages = true, Log = new CollectingLuaLog(),
                });
            }, j);
            Changed?.Invoke();
            return true;
        }

        // --- loading a type into the engine -------------------------------

        /// <summary>The reason a game type can't be practised, or null when it can.</summary>
        public string WhyNotPractice(GameTypeEntry entry)
        {
            if (entry == null) return "Pick a game type.";
            // The label minus its ellipsis is lower-cased whole, so "Loading \"Arena Pack\"…"
            // becomes "Wait for loading \"arena pack\" to finish."
            if (job != null) return "Wait for " + job.Label.TrimEnd('…').ToLowerInvariant() + " to finish.";
            // A non-standard entry with a zero hash is one whose files could not be read.
            if (entry.Problems.Count > 0 || (!entry.IsStandard && entry.Hash.IsZero))
                return "Fix the game type first: " + (entry.Problems.Count > 0 ? entry.Problems[0] : "its files don't read");
            if (entry.Origin == GameTypeOrigin.Downloaded && entry.HasScripts)
                return "A downloaded game type's scripts only run on the server for now. Duplicate it to practice your own copy.";
            return null;
        }

        /// <summary>True when practising this type runs another author's scripts.</summary>
        public bool RunsOthersScripts(GameTypeEntry entry)
        {
            // True only for a locally saved type with scripts whose manifest names a parent hash
            // that parses and is either unknown locally or a downloaded type.
            if (entry == null || entry.Origin != GameTypeOrigin.SavedLocally || !entry.HasScripts) return false;
            var manifest = Library.ReadManifest(entry);
            if (manifest == null || string.IsNullOrEmpty(manifest.ParentHash)) return false;
            if (!Hash32.TryParseHex(manifest.ParentHash, out Hash32 parent)) return false;   // bad parent: the validator's worry
            var download = Library.Find(parent);
            return download == null || download.Origin == GameTypeOrigin.Downloaded;
        }

        public bool StartPractice(GameTypeEntry entry)
        {
            // WhyNotPractice accepts the standard type, but it is refused here, so this returns
            // false for it.
            if (WhyNotPractice(entry) != null || entry.IsStandard) return false;
            var problems = new List<string>();
            PackageSnapshot package = Library.Snapshot(entry, problems);
            if (package == null)
            {
                Failed?.Invoke("Practice", problems.Count > 0 ? problems[0] : "the type's files can't be read");
                return false;
            }
            // Local types, or packages without scripts, load in Preview mode, which runs Lua; any
            // other package loads as data only.
            Load(new GameTypeWorkspace.Job { Label = "Loading \"" + entry.Name + "\"…", Entry = entry, Package = package, ForPractice = true },
                 entry.Origin == GameTypeOrigin.SavedLocally || !package.HasScripts);
            return true;
        }

        /// <summary>Load a downloaded game type to build a room from it.</summary>
        public bool StartRoomLoad(PackageSnapshot package)
        {
            if (package == null || job != null) return false;
            // Room loads always use Preview mode and take their label from the package manifest's
            // name.
            Load(new GameTypeWorkspace.Job { Label = "Loading \"" + package.Manifest.Name + "\"…", Package = package, ForRoom = true }, true);
            return true;
        }

        private void Load(GameTypeWorkspace.Job j, bool runsLua)
        {
            job = j;
            PackageSnapshot package = j.Package;
            Run(() =>
            {
                // The engine loads the base and the package as one combined source.
                ContentDatabase db = ContentDatabase.Load(new ContentLoadOptions
                {
                    Source = ContentSources.ForGameType(baseSource, package),
                    Mode = runsLua ? ContentLoadMode.Preview : ContentLoadMode.DataOnly,
                    Log = new CollectingLuaLog(),
                });
                // An unusable load leaves Database null, which Update treats as failure; the
                // message is the first error issue, or a stock phrase when none is listed.
                if (!db.Report.IsUsable) { j.Error = db.Report.Issues.FirstOrDefault(i => i.Severity == IssueSeverity.Error)?.Message ?? "it doesn't load"; return; }
                j.Database = db;
            }, j);
            Changed?.Invoke();
        }

        /// <summary>Main thread: finish a job whose thread has returned, or raise its error.</summary>
        public void Update()
        {
            // The job is read once into a local; Done is volatile and set last by the worker, so
            // Report, Database and Error are settled once it reads true.
            GameTypeWorkspace.Job j = job;
            if (j == null || !j.Done) return;
            // The slot is cleared before events fire, so a handler can start the next job at once.
            job = null;
            if (j.ForRoom)
            {
                if (j.Database == null) Failed?.Invoke("Create Game", "\"" + j.Package.Manifest.Name + "\" doesn't load: " + j.Error);
                else RoomReady?.Invoke(j.Package, j.Database);
            }
            else if (j.ForPractice)
            {
                if (j.Database == null) Failed?.Invoke("Practice", "\"" + j.Entry.Name + "\" doesn't load: " + j.Error);
                else PracticeReady?.Invoke(j.Entry, j.Database, j.Package);
            }
            else if (j.Report == null) Failed?.Invoke("Validate", "\"" + j.Entry.Name + "\" couldn't be checked: " + j.Error);
            else
            {
                // The result is recorded against the snapshot's hash, with the full report text
                // when accepted and the short form, given 2000, when rejected.
                Library.RecordValidation(j.Package.Hash, j.Report.Accepted, j.Report.Accepted ? j.Report.ToText() : j.Report.ToShortText(2000));
                Validated?.Invoke(j.Entry, j.Report);
            }
            Changed?.Invoke();
        }

        private static void Run(Action body, GameTypeWorkspace.Job j)
        {
            // Runs on a background thread with a 16 MiB stack; any exception becomes Error, and
            // Done is set in finally so Update always sees the job end.
            var thread = new Thread(() => { try { body(); } catch (Exception ex) { j.Error = ex.Message; } finally { j.Done = true; } },
                                    16 * 1024 * 1024)
            { IsBackground = true, Name = "NQ game type job" };
            thread.Start();
        }

        /// <summary>
        /// Counts are truncated: 59 seconds is "just now", 90 minutes "1 h ago", 47 hours "1 days
        /// ago".
        /// </summary>
        private static string Ago(TimeSpan t)
        {
            if (t.TotalMinutes < 1) return "just now";
            if (t.TotalHours < 1) return ((int)t.TotalMinutes) + " min ago";
            if (t.TotalDays < 1) return ((int)t.TotalHours) + " h ago";
            return ((int)t.TotalDays) + " days ago";
        }

        /// <summary>
        /// Keeps text up to its first newline, or all of it when there is none; null or empty gives
        /// "".
        /// </summary>
        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            int line = text.IndexOf('\n');
            return line < 0 ? text : text.Substring(0, line);
        }

        /// <summary>
        /// Written by the worker thread and read by Update on the main thread only after Done turns
        /// true.
        /// </summary>
        private sealed class Job
        {
            public string Label;
            public GameTypeEntry Entry;
            public bool ForPractice;
            public bool ForRoom;
            public volatile bool Done;
            public PackageSnapshot Package;
            public ValidationReport Report;
            public ContentDatabase Database;
            public string Error;
        }
    }

    /// <summary>One arena a room can play: from the game type's own list or from a map.</summary>
    public sealed class ArenaChoice
    {
        public string Id;
        public string Name;
        public int MenuOrder;
        /// <summary>
        /// True unless the arena's JSON says otherwise; map arenas keep this default.
        /// </summary>
        public bool Selectable = true;
        public string[] Modes;
        public MapEntry Map;                       // set when the arena comes from a map

        /// <summary>
        /// Built-in match types come first in the order the arena's mode list yields them; then
        /// custom ids found in the given table, sorted by MenuOrder then Id, follow as Custom
        /// modes.
        /// </summary>
        public List<RoomMode> RoomModes(IReadOnlyDictionary<string, ModeJson> modes)
        {
            // A temporary ArenaJson is made only to reuse its reading of the mode list.
            var arena = new ArenaJson { modes = Modes };
            var list = new List<RoomMode>();
            foreach (MatchType match in arena.RoomModes()) list.Add(new RoomMode(match, null));
            var custom = new List<ModeDef>();
            foreach (string id in arena.CustomModes())
            {
                ModeJson json;
                // A custom id missing from the table, or a null table, is skipped, as is a mode
                // that Describe returns null for.
                if (modes == null || !modes.TryGetValue(id, out json)) continue;
                ModeDef def = ContentDatabase.ModeLoader.Describe(json);
                if (def != null) custom.Add(def);
            }
            custom.Sort((a, b) => a.MenuOrder != b.MenuOrder ? a.MenuOrder.CompareTo(b.MenuOrder) : string.CompareOrdinal(a.Id, b.Id));
            foreach (var mode in custom) list.Add(new RoomMode(MatchType.Custom, mode));
            return list;
        }
        /// <summary>
        /// The default hash when the arena is not from a map.
        /// </summary>
        public Hash32 MapHash => Map?.Hash ?? default;
        /// <summary>
        /// A one-arena map "Dock" shows as "Dock (map)"; an arena "Dock" in a two-arena map
        /// "Harbor" shows as "Dock (Harbor)".
        /// </summary>
        public string Label => Map == null ? Name : (Map.Arenas.Count <= 1 ? Name + " (map)" : Name + " (" + Map.Name + ")");
    }
}
