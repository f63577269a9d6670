using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GameCommons.CustomContent;
using CyleMex.Model;
using Newtonsoft.Json;

namespace CyleMex.Scripting
{
    /// <summary>The player's game types: your own folders and .nqgt files under Custom, the ones a room handed
    /// you under Custom/Download, a memory of every type downloaded this session, the library state, and
    /// Export/Import/Delete - including moving your own types to Trash.</summary>
    public sealed class GameTypeLibrary
    {
        public const string Extension = ".nqgt";

        /// <summary>Folders that sit directly in Custom beside the game types: finished .nqgt files it wrote, your
        /// own game types you deleted, interrupted downloads, your own maps, tools for modders, what your types
        /// keep saved, and shared art. A folder with one of these names is never taken as a game type id.</summary>
        public const string ExportsFolder = "Exports";
        public const string TrashFolder = "Trash";
        public const string PartialFolder = "Partial";
        public const string MapsFolder = "Maps";
        public const string ToolsFolder = "Tools";
        public const string SavesFolder = "Saves";
        /// <summary>Pictures a game type shares with the game's other parts.</summary>
        public const string ArtFolder = "Art";
        public static readonly IReadOnlyList<string> ReservedFolders = new[]
        {
            ExportsFolder, TrashFolder, PartialFolder, MapsFolder, ToolsFolder, SavesFolder, ArtFolder,
        };

        /// <summary>Where the library state (last use, art choice, hiding, validation per game type hash) is kept.</summary>
        private const string StateFile = "library.json";

        /// <summary>How many bytes downloaded game types may take before the least recently used ones are removed.</summary>
        public const long MaxDownloadedBytes = 256L << 20;
        /// <summary>
        /// A download whose last use is more than this many days ago is removed by Evict, even when
        /// the size cap is not reached.
        /// </summary>
        public const int UnusedDays = 60;
        /// <summary>Names what Custom holds and how to make and edit game types - written next to
        /// them so a modder finds out what goes here first.</summary>
        public const string ReadmeFile = "README.txt";
        /// <summary>Says what the Custom folders hold and how to get your own types and maps into them.</summary>
        public const string Readme =
@"CyleMex custom content: game types and maps, like Warcraft III or StarCraft custom maps.

    Custom\                   your own game types: a folder you edit, or a .nqgt file you were given
    Custom\Download\          game types you got from rooms you joined or downloaded in Game Types
    Custom\Maps\              your own maps (.nqmap files or map folders)
    Custom\Maps\Download\    maps you got from rooms you joined
    Custom\Exports\           what Export writes (give these to other players)
    Custom\Trash\             own game types you deleted (move one back to restore it)
    Custom\Saves\             what game types that keep saves saved for you (and your guests) on this PC

Pick a game type and an arena on Create Custom Game. Everyone who joins your game gets them from you or the
server, so you can share a game type or a map just by hosting with it. Publish, in Game Types, puts one of
your game types on the server for everyone to download from there. The Open Folder buttons open these
folders; anything dropped in shows up the next time the screen opens.

A .nqgt or .nqmap file is a zip: open it with 7-Zip (or rename it .zip) to see inside. Game Types... on
Create Custom Game makes and edits game types; MODDING.md, here, explains how, and LUA_API.md describes every
file and script. Dungeon Delve.nqgt is an example that comes with the game (Duplicate it to change it), and
Tools\ holds tools for modders (a Blender exporter for 3D models).

A map is a folder or .nqmap holding map.json (""name"", ""author"", ""description""), one or more
arenas\<id>.json laid out like the game's own arenas, and its art as sprites\**.png.
";

        public string Root { get; }
        public string DownloadFolder => _shelf.DownloadFolder;
        public GameTypeEntry Standard { get; }
        public IReadOnlyList<GameTypeEntry> Mine => _mine;
        public IReadOnlyList<GameTypeEntry> Downloaded => _downloaded;
        public IEnumerable<GameTypeEntry> All => new[] { Standard }.Concat(_mine).Concat(_downloaded);
        public string PartialRoot => Dir(PartialFolder);

        public MapLibrary Maps { get; set; }

        private readonly List<GameTypeEntry> _mine = new List<GameTypeEntry>();
        private readonly List<GameTypeEntry> _downloaded = new List<GameTypeEntry>();
        private readonly Dictionary<Hash32, PackageSnapshot> _remembered = new Dictionary<Hash32, PackageSnapshot>();
        private readonly ContentShelf<TypeFacts> _shelf;
        private LibraryState _state = new LibraryState();
        private readonly Random _random = new Random();
        private readonly IContentSource _baseSource;
        private readonly PackageLimits _limits;

        public GameTypeLibrary(string root, IContentSource baseSource, PackageLimits limits = null)
        {
            // Root is made absolute so the path comparisons later, such as matching entry folders
            // after Refresh, compare like with like.
            Root = Path.GetFullPath(root);
            _baseSource = baseSource;
            _limits = limits ?? PackageLimits.Protocol;
            Standard = new GameTypeEntry { Origin = GameTypeOrigin.Standard,
                Description = "The standard CyleMex rules and classes." };
            _shelf = new ContentShelf<TypeFacts>(Root, Extension, ReadPackage,
                true, ReservedFolders.ToArray());
            // A readme that can't be written must not stop the library from loading.
            try { ContentRoot.EnsureReadme(Root, ReadmeFile, Readme); } catch (Exception) { }
            LoadState();
            Refresh();
        }

        /// <summary>Rescan Custom: your own folders before your own files, downloads most recently used first.</summary>
        public void Refresh()
        {
            _shelf.EnsureFolders();
            _shelf.Rescan();
            _mine.Clear();
            // OrderBy is stable, so folders come first and each group keeps the shelf's order.
            _mine.AddRange(_shelf.Own.OrderBy(i => i.IsFolder ? 0 : 1).Select(ToEntry));
            _downloaded.Clear();
            _downloaded.AddRange(_shelf.Downloaded.Select(ToEntry));
            // This sorts newest first. Entries never used have the default DateTime and sink to
            // the end.
            _downloaded.Sort((a, b) => b.LastUsedUtc.CompareTo(a.LastUsedUtc));
        }

        /// <summary>Read one folder or file for the shelf, checking everything; a folder that is nothing like a
        /// game type comes back as null.</summary>
        private ShelfRead<TypeFacts> ReadPackage(string path, bool isFolder)
        {
            // A folder that is neither a game type nor anything like one is not an invitation to report it as a broken type.
            if (isFolder
                && !File.Exists(Path.Combine(path, "gametype.json"))
                && !LooksLikeContent(path))
                return null;
            ShelfRead<TypeFacts> read = new ShelfRead<TypeFacts>();
            PackageSnapshot snapshot;
            if (isFolder)
                snapshot = PackageSnapshot.FromFolder(path, _limits, read.Problems);
            else
            {
                // An archive outside the download folder is your own, so it is read with
                // trustedLocally set. The same split appears in Snapshot, where only Mine origin
                // is trusted.
                bool local = !Path.GetDirectoryName(path).Equals(_shelf.DownloadFolder, StringComparison.OrdinalIgnoreCase);
                FileInfo sizeInfo = new FileInfo(path);
                // The size is checked before File.ReadAllBytes, so an oversized file is refused
                // without loading it into memory.
                snapshot = sizeInfo.Length > _limits.MaxArchiveBytes
                    ? Refused(read.Problems, "the file is "
                        + PackageArchive.Kb(sizeInfo.Length) + ", over the " + PackageArchive.Kb(_limits.MaxArchiveBytes) + " limit")
                    : PackageSnapshot.FromArchive(File.ReadAllBytes(path), _limits, read.Problems, allowWrapperFolder: local);
            }
            if (snapshot != null)
            {
                read.Data = new TypeFacts
                {
                    Manifest = snapshot.Manifest, HasScripts = snapshot.HasScripts, HasArt = snapshot.HasArt,
                    Bytes = isFolder ? 0 : (int)new FileInfo(path).Length,
                };
                read.Name = snapshot.Manifest.Name;
                read.Hash = snapshot.Hash;
            }
            else if (isFolder)
            {
                // A folder that failed the full check still gets whatever its manifest says. That
                // way the list can show it by name, with its problems beside it.
                GameTypeManifest manifest = ReadManifestFile(Path.Combine(path, "gametype.json"));
                read.Data = new TypeFacts { Manifest = manifest };
                read.Name = manifest != null ? manifest.Name : null;
            }
            // Every failed read carries at least one reason, even when the snapshot code added
            // none.
            if (read.Problems.Count == 0 && snapshot == null)
                read.Problems.Add("it can't be read");
            return read;
        }

        private static PackageSnapshot Refused(List<string> problems, string why)
        {
            problems.Add(why);
            return null;
        }

        /// <summary>True when a folder carries game type content but no manifest - one that forgot gametype.json is a
        /// broken game type, not a stray folder to ignore in silence.</summary>
        private static bool LooksLikeContent(string folder)
        {
            try
            {
                return Directory.EnumerateFiles(folder, "*.json", SearchOption.AllDirectories).Any()
                    || Directory.EnumerateFiles(folder, "*.lua", SearchOption.AllDirectories).Any();
            }
            catch (Exception) { return false; }
        }

        /// <summary>Small per-type facts carried through the shelf's snapshot.</summary>
        private sealed class TypeFacts
        {
            public GameTypeManifest Manifest;
            public bool HasScripts, HasArt;
            public int Bytes;
        }

        /// <summary>Rebuild the entry view from the shelf: its snapshot when the folder checks out, else whatever
        /// headers could be read, with the reason beside it.</summary>
        private GameTypeEntry ToEntry(ShelfItem<TypeFacts> item)
        {
            GameTypeManifest manifest = item.Data?.Manifest;
            GameTypeEntry entry = new GameTypeEntry
            {
                Origin = item.Origin == ShelfOrigin.Mine ? GameTypeOrigin.Mine : GameTypeOrigin.Downloaded,
                Folder = item.IsFolder ? item.Path : null,
                File = item.IsFolder ? null : item.Path,
            };
            // Without a manifest id, the file or folder name without its extension stands in as
            // the id.
            entry.Id = !string.IsNullOrEmpty(manifest?.Id) ? manifest.Id : Path.GetFileNameWithoutExtension(item.Path);
            entry.Name = item.Name;
            entry.Author = manifest?.Author ?? "";
            entry.Version = manifest?.Version ?? "";
            entry.Description = manifest?.Description ?? "";
            // An item that is not usable gets the zero hash. Find and Has treat the zero hash as
            // the standard type, so such an item is never matched by its own hash.
            entry.Hash = item.Usable ? item.Hash : default(Hash32);
            entry.Manifest = manifest;
            entry.Problems.AddRange(item.Problems);
            if (item.Data != null)
            {
                entry.HasScripts = item.Data.HasScripts;
                entry.HasArt = item.Data.HasArt;
                entry.ArchiveBytes = item.Data.Bytes;
            }
            entry.LastUsedUtc = _state.LastUsed(entry.Hash);
            return entry;
        }

        private static void Fill(GameTypeEntry entry, PackageSnapshot snapshot)
        {
            GameTypeManifest m = snapshot.Manifest;
            entry.Id = m.Id;
            entry.Name = m.Name;
            entry.Author = m.Author;
            entry.Version = m.Version;
            entry.Description = m.Description;
            entry.Hash = snapshot.Hash;
            entry.HasScripts = snapshot.HasScripts;
            entry.HasArt = snapshot.HasArt;
            entry.Manifest = m;
        }

        private static GameTypeManifest ReadManifestFile(string manifestFile)
        {
            try
            {
                return File.Exists(manifestFile)
                    ? GameTypeManifest.Parse(CanonicalText.Decode(File.ReadAllBytes(manifestFile), true), null, 32)
                    : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The kept copy of a type for its hash, your own copies checked before downloaded ones.</summary>
        public GameTypeEntry Find(Hash32 hash)
        {
            // The zero hash always means the standard rules.
            if (hash.IsZero) return Standard;
            return _mine.FirstOrDefault(e => e.Hash == hash) ?? _downloaded.FirstOrDefault(e => e.Hash == hash);
        }

        /// <summary>True when this session has the game type at hand - kept, or downloaded earlier this session.</summary>
        public bool Has(Hash32 hash)
        {
            // _remembered covers game types held only in memory this session, which have no entry
            // in either list.
            return hash.IsZero || Find(hash) != null || _remembered.ContainsKey(hash);
        }

        /// <summary>The full game type behind an entry, checked; null when it can't be read (the reason goes in problems).</summary>
        public PackageSnapshot Snapshot(GameTypeEntry entry, List<string> problems)
        {
            if (problems == null) problems = new List<string>();
            if (entry == null || entry.IsStandard) return null;
            // An entry with no folder or file exists only in memory. It can be served only from
            // what Remember stored, and is null otherwise.
            if (entry.Location == null)
                return _remembered.TryGetValue(entry.Hash, out PackageSnapshot remembered) ? remembered : null;
            PackageSnapshot snapshot;
            try
            {
                snapshot = entry.Folder != null
                    ? PackageSnapshot.FromFolder(entry.Folder, _limits, problems)
                    : PackageSnapshot.FromArchive(File.ReadAllBytes(entry.File), _limits, problems,
                        allowWrapperFolder: entry.Origin == GameTypeOrigin.Mine);
            }
            catch (IOException e) { problems.Add("it can't be read: " + e.Message); snapshot = null; }
            // Your own type is refilled from the fresh read, because its folder may have been
            // edited since the last Refresh.
            if (entry.Origin == GameTypeOrigin.Mine)
            {
                if (snapshot != null) Fill(entry, snapshot);
                return snapshot;
            }
            // a downloaded type must still hash to what the entry claims it is
            if (snapshot == null || snapshot.Hash != entry.Hash)
            {
                problems.Add("the downloaded copy was changed or damaged; it will be downloaded again");
                SafeFiles.TryDeleteFile(entry.File);
                _downloaded.Remove(entry);
                return null;
            }
            return snapshot;
        }

        public PackageSnapshot Snapshot(Hash32 hash)
        {
            // The in-memory copy wins over the disk, so a remembered download is never reread or
            // rehashed here.
            return _remembered.TryGetValue(hash, out PackageSnapshot remembered) ? remembered
                : Find(hash) is GameTypeEntry entry && !entry.IsStandard ? Snapshot(entry, null) : null;
        }

        public void Remember(PackageSnapshot package)
        {
            if (package != null) _remembered[package.Hash] = package;
        }

        // ---- own game types ---------------------------------------------------------

        /// <summary>True when an id names no reserved folder and nothing in Custom yet.</summary>
        private bool IsFreeId(string id)
        {
            // "Download" is blocked too, since it is the download folder. Both a folder and a file
            // of that name count as taken, whatever the case.
            return !ReservedFolders.Contains(id, StringComparer.OrdinalIgnoreCase)
                && !string.Equals(id, "Download", StringComparison.OrdinalIgnoreCase)
                && !Directory.Exists(Path.Combine(Root, id))
                && !File.Exists(Path.Combine(Root, id));
        }

        private string UniqueId(string name)
        {
            // After 100 random ids that are all taken, an IOException is thrown, and nothing has
            // been created yet.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                string id = GameTypeManifest.NewId(name, _random);
                if (IsFreeId(id)) return id;
            }
            throw new IOException("could not pick a free game type id");
        }

        /// <summary>A copy you can change: from the standard game type you get a starter folder with a readme;
        /// any other type is copied in full first, re-parented onto it.</summary>
        public GameTypeEntry CreateNew(string name, string author, GameTypeEntry from)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) name = "New Game Type";
            // Names are cut to 32 characters. "Standard" is refused as a name and becomes
            // "Standard Copy", so the standard type's name stays unique.
            if (name.Length > 32) name = name.Substring(0, 32);
            if (string.Equals(name, "Standard", StringComparison.OrdinalIgnoreCase)) name = name + " Copy";
            string id = UniqueId(name);
            string folder = ContentPath.Join(Root, id);
            Directory.CreateDirectory(folder);
            GameTypeManifest manifest;
            if (from == null || from.IsStandard)
            {
                manifest = new GameTypeManifest { Id = id, Name = name, Author = Clip(author, 24), Version = "1", ParentId = "standard" };
                WriteText(folder, "readme.md", TypeReadme(name));
            }
            else
            {
                // The source must be fully readable before anything is written into the new
                // folder; otherwise the throw leaves the folder empty.
                PackageSnapshot package = Snapshot(from, new List<string>())
                    ?? throw new InvalidOperationException("'" + from.Name + "' can't be read");
                foreach (string path in package.Paths)
                    if (path != "gametype.json") WriteBytes(folder, path, package.GetBytes(path));
                manifest = package.Manifest.Clone();
                manifest.Id = id;
                manifest.Name = name;
                manifest.Author = Clip(author, 24);
                // The parent id and the exact parent hash tie the copy to the version it was made
                // from.
                manifest.ParentId = package.Manifest.Id;
                manifest.ParentHash = package.Hash.ToHex();
            }
            WriteText(folder, "gametype.json", manifest.ToJson());
            Refresh();
            // First throws if the new folder is not among your types after the rescan.
            return _mine.First(e => string.Equals(e.Folder, folder, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Pull one base file into one of your customized game types (first time a modder edits it
        /// there). Returns false when there is nothing to pull or your copy already has the file.</summary>
        public bool CopyBaseFile(GameTypeEntry own, string basePath)
        {
            RequireEditable(own);
            string path = ContentPath.Normalize(basePath);
            // Only content files that the base actually has can be pulled. Anything else returns
            // false and writes nothing.
            if (PackageRules.KindOf(path) != PackageFileKind.Content || !_baseSource.Exists(path)) return false;
            // An existing copy is never overwritten, so edits a modder already made survive.
            if (File.Exists(ContentPath.Join(own.Folder, path))) return false;
            WriteText(own.Folder, path, _baseSource.ReadText(path));
            return true;
        }

        /// <summary>Put one byte blob into one of your custom game types (art, a 3D model, a Lua module),
        /// under the game type's own folder.</summary>
        public void WriteFile(GameTypeEntry own, string path, byte[] bytes)
        {
            RequireEditable(own);
            path = CheckedPath(path);
            WriteBytes(own.Folder, path, bytes ?? Array.Empty<byte>());
        }

        public void WriteTextFile(GameTypeEntry own, string path, string text)
        {
            RequireEditable(own);
            path = CheckedPath(path);
            WriteText(own.Folder, path, text ?? "");
        }

        /// <summary>Remove one file from one of your game types, plus any folders it leaves empty.</summary>
        public bool DeleteFile(GameTypeEntry own, string path)
        {
            RequireEditable(own);
            path = CheckedPath(path);
            string full = ContentPath.Join(own.Folder, path);
            if (!File.Exists(full)) return false;
            File.Delete(full);
            // The walk stops before the type's own folder, which is never removed even when it
            // ends up empty.
            for (string dir = Path.GetDirectoryName(full); dir != null && dir.Length > own.Folder.Length; dir = Path.GetDirectoryName(dir))
            {
                // The first folder that still holds anything ends the walk, because its parents
                // are then not empty either.
                if (Directory.EnumerateFileSystemEntries(dir).Any()) break;
                Directory.Delete(dir);
            }
            return true;
        }

        /// <summary>Read one file's bytes from a game type's folder; null when it doesn't exist there.</summary>
        public byte[] ReadFile(GameTypeEntry own, string path)
        {
            if (own == null || own.Folder == null) return null;
            string full = ContentPath.Join(own.Folder, ContentPath.Normalize(path));
            return File.Exists(full) ? File.ReadAllBytes(full) : null;
        }

        /// <summary>Every path written into a game type gates through PackageRules, so the editor cannot create
        /// a file the game type would later refuse; the manifest itself is written by <see cref="SaveManifest"/>.</summary>
        private static string CheckedPath(string path)
        {
            path = ContentPath.Normalize(path ?? "");
            string problem = path == "gametype.json"
                ? "the manifest is written by SaveManifest" : PackageRules.PathProblem(path);
            if (problem != null) throw new ArgumentException(problem);
            return path;
        }

        public void SaveTuningPatch(GameTypeEntry own, Newtonsoft.Json.Linq.JObject patch)
        {
            RequireEditable(own);
            string file = ContentPath.Join(own.Folder, "system/tuning.patch.json");
            // A null or empty patch removes the file rather than writing an empty one, so the type
            // keeps no patch at all.
            if (patch == null || !patch.HasValues)
            {
                if (File.Exists(file)) File.Delete(file);
                return;
            }
            WriteText(own.Folder, "system/tuning.patch.json", TuningPatch.Write(patch));
        }

        /// <summary>A type's current tuning patch (the Edit numbers screen starts from this); empty when it has none.</summary>
        public Newtonsoft.Json.Linq.JObject ReadTuningPatch(GameTypeEntry own)
        {
            string file = own == null || own.Folder == null ? null : ContentPath.Join(own.Folder, "system/tuning.patch.json");
            if (file == null || !File.Exists(file)) return new Newtonsoft.Json.Linq.JObject();
            try
            {
                return GameTypeManifest.ParseObject(CanonicalText.Decode(File.ReadAllBytes(file), true), 64);
            }
            catch (Exception) { return new Newtonsoft.Json.Linq.JObject(); }
        }

        public void SaveManifest(GameTypeEntry own, GameTypeManifest manifest)
        {
            RequireEditable(own);
            // The id always follows the folder name, whatever the caller put in the manifest.
            manifest.Id = Path.GetFileName(own.Folder);
            WriteText(own.Folder, "gametype.json", manifest.ToJson());
        }

        public GameTypeManifest ReadManifest(GameTypeEntry entry)
        {
            if (entry == null || entry.IsStandard) return null;
            if (entry.Folder != null) return ReadManifestFile(Path.Combine(entry.Folder, "gametype.json"));
            // A clone is handed out, so edits by the caller don't change the entry's own manifest.
            return entry.Manifest?.Clone();
        }

        // ---- downloads, export, import, delete --------------------------------------

        /// <summary>A game type the server handed over for the current room, verified and unpacked.</summary>
        public GameTypeEntry StoreDownloaded(PackageSnapshot verified)
        {
            // A hash already kept, whether yours or downloaded, is returned as is, and nothing is
            // saved twice.
            GameTypeEntry existing = Find(verified.Hash);
            if (existing != null) return existing;
            _shelf.SaveDownload(verified.Manifest.Name, verified.ToArchive());
            // The downloaded list is rebuilt from the shelf. Its order is not re-sorted, so only
            // the new entry is moved to the front.
            _downloaded.Clear();
            _downloaded.AddRange(_shelf.Downloaded.Select(ToEntry));
            GameTypeEntry fresh = _downloaded.FirstOrDefault(e => e.Hash == verified.Hash);
            if (fresh != null)
            {
                // Downloads show last-used-first.
                _downloaded.Remove(fresh);
                _downloaded.Insert(0, fresh);
            }
            Touch(verified.Hash);
            // A failure to keep the type's maps does not undo the game type download.
            try { Maps?.KeepFrom(verified); } catch (Exception) { }
            return fresh;
        }

        /// <summary>Write one game type to Custom\Exports as an .nqgt file.</summary>
        public string Export(GameTypeEntry entry)
        {
            PackageSnapshot package = Snapshot(entry, new List<string>())
                ?? throw new InvalidOperationException("'" + entry.Name + "' can't be read");
            // A manifest id that is not valid as a name falls back to "gametype". The short hash
            // keeps exports of different versions from overwriting each other.
            string name = GameTypeManifest.IsValidId(package.Manifest.Id) ? package.Manifest.Id : "gametype";
            string dir = Dir(ExportsFolder);
            string file = ContentPath.Join(dir, name + "-" + package.Hash.Short + Extension);
            // WriteAtomic writes the file in one step, so a half-written export is never left
            // under the final name.
            SafeFiles.WriteAtomic(file, package.ToArchive());
            return file;
        }

        /// <summary>Unpack an .nqgt file into a folder of your own. The type keeps its id when it is free,
        /// otherwise it gets a new one.</summary>
        public GameTypeEntry Import(string archivePath, List<string> problems)
        {
            if (problems == null) problems = new List<string>();
            FileInfo info = new FileInfo(archivePath);
            if (!info.Exists) { problems.Add("the file does not exist"); return null; }
            if (info.Length > _limits.MaxArchiveBytes)
            {
                problems.Add("the file is " + PackageArchive.Kb(info.Length) + ", over the " + PackageArchive.Kb(_limits.MaxArchiveBytes) + " limit");
                return null;
            }
            PackageSnapshot package = PackageSnapshot.FromArchive(File.ReadAllBytes(archivePath), _limits, problems, allowWrapperFolder: true);
            if (package == null) return null;
            GameTypeManifest manifest = package.Manifest.Clone();
            // The type keeps its own id only when the id is valid and free, as a folder, file or
            // reserved name. Otherwise a new id is made from its name.
            string id = GameTypeManifest.IsValidId(manifest.Id) && IsFreeId(manifest.Id) ? manifest.Id : UniqueId(manifest.Name);
            manifest.Id = id;
            string folder = ContentPath.Join(Root, id);
            Directory.CreateDirectory(folder);
            foreach (string path in package.Paths)
                if (path != "gametype.json") WriteBytes(folder, path, package.GetBytes(path));
            // The manifest is written last with the chosen id, replacing the packaged one that was
            // skipped above.
            WriteText(folder, "gametype.json", manifest.ToJson());
            Refresh();
            return _mine.FirstOrDefault(e => string.Equals(e.Folder, folder, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Delete a game type: downloads go for good, your own game types are moved whole to Custom\Trash
        /// where you can put them back.</summary>
        public void Delete(GameTypeEntry entry)
        {
            if (entry == null || entry.IsStandard) return;
            if (entry.Origin == GameTypeOrigin.Mine)
            {
                // The UTC stamp, to the second, keeps repeated deletes of the same id from
                // clashing in Trash.
                string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                if (entry.Folder != null)
                {
                    string trash = ContentPath.Join(Dir(TrashFolder),
                        Path.GetFileName(entry.Folder) + "-" + stamp);
                    // The move goes through WhileHeld, and the entry leaves the list only after
                    // the move returns.
                    SafeFiles.WhileHeld(() => Directory.Move(entry.Folder, trash));
                }
                else
                {
                    string trash = Path.Combine(Dir(TrashFolder),
                        Path.GetFileNameWithoutExtension(entry.File) + "-" + stamp + Extension);
                    SafeFiles.WhileHeld(() => File.Move(entry.File, trash));
                }
                _mine.Remove(entry);
                return;
            }
            // Downloads are deleted outright and are not moved to Trash.
            SafeFiles.TryDeleteFile(entry.File);
            _downloaded.Remove(entry);
        }

        // ---- state ------------------------------------------------------------------

        public void Touch(Hash32 hash)
        {
            // The standard type has no state to record.
            if (hash.IsZero) return;
            // A missing state is created. Every state setter here follows this pattern and saves
            // at once.
            _state.Types.TryGetValue(hash.ToHex(), out LibraryState.TypeState state);
            if (state == null) state = new LibraryState.TypeState();
            state.LastUsedUtc = DateTime.UtcNow;
            _state.Types[hash.ToHex()] = state;
            SaveState();
        }

        /// <summary>The player's picture choice for a game type; null when none was made.</summary>
        public string ArtChoice(Hash32 hash)
        {
            return _state.Types.TryGetValue(hash.ToHex(), out LibraryState.TypeState state) ? state.Art : null;
        }

        public void SetArtChoice(Hash32 hash, string choice)
        {
            _state.Types.TryGetValue(hash.ToHex(), out LibraryState.TypeState state);
            if (state == null) state = new LibraryState.TypeState();
            state.Art = choice;
            _state.Types[hash.ToHex()] = state;
            SaveState();
        }

        /// <summary>True when the player hid the game type behind this hash, or one whose hash starts with the
        /// same 64 bits.</summary>
        public bool IsHidden(Hash32 hash)
        {
            if (hash.IsZero) return false;
            if (_state.Types.TryGetValue(hash.ToHex(), out LibraryState.TypeState state) && state.Hidden) return true;
            return IsHiddenPrefix(hash.Prefix);
        }

        /// <summary>True when a hidden copy of this game type lives under any hash with the same 64 bit start.</summary>
        public bool IsHiddenPrefix(ulong prefix)
        {
            // A zero prefix is treated as unknown and never matches.
            if (prefix == 0) return false;
            // The prefix is written as 16 hex digits and matched against the start of the stored
            // hex keys, with an ordinal comparison.
            string head = prefix.ToString("x16");
            foreach (KeyValuePair<string, LibraryState.TypeState> item in _state.Types)
                if (item.Value.Hidden && item.Key.StartsWith(head, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>The entry whose hash starts with these 64 bits, the standard one aside; null when unknown.</summary>
        public GameTypeEntry FindByPrefix(ulong prefix)
        {
            // A zero prefix returns null. Otherwise the first match in All order wins: your own
            // types first, then downloads.
            return prefix == 0 ? null : All.FirstOrDefault(e => !e.IsStandard && e.Hash.Prefix == prefix);
        }

        /// <summary>Hide a game type: it is marked hidden and its pictures are set to hide.</summary>
        public void Hide(Hash32 hash)
        {
            if (hash.IsZero) return;
            _state.Types.TryGetValue(hash.ToHex(), out LibraryState.TypeState state);
            if (state == null) state = new LibraryState.TypeState();
            state.Hidden = true;
            // Hiding also sets the art choice to "hide", so ArtChoice reports it.
            state.Art = "hide";
            _state.Types[hash.ToHex()] = state;
            SaveState();
        }

        /// <summary>The verdict recorded for this hash by this player on this machine, when they have validated it; null when not.</summary>
        public (bool Accepted, DateTime At, string Summary)? LastValidation(Hash32 hash)
        {
            if (!_state.Types.TryGetValue(hash.ToHex(), out LibraryState.TypeState state) || state.ValidatedAtUtc == null)
                return null;
            return (state.ValidationAccepted, state.ValidatedAtUtc.Value, state.ValidationSummary);
        }

        public void RecordValidation(Hash32 hash, bool accepted, string summary)
        {
            _state.Types.TryGetValue(hash.ToHex(), out LibraryState.TypeState state);
            if (state == null) state = new LibraryState.TypeState();
            state.ValidatedAtUtc = DateTime.UtcNow;
            state.ValidationAccepted = accepted;
            // Summaries are cut to 2000 characters to keep library.json bounded. A null summary
            // stays null.
            state.ValidationSummary = summary == null ? null : (summary.Length <= 2000 ? summary : summary.Substring(0, 2000));
            _state.Types[hash.ToHex()] = state;
            SaveState();
        }

        /// <summary>Remove downloaded game types that are old or in the way of the size cap; never the current one.</summary>
        public void Evict(Hash32 inUse = default(Hash32))
        {
            // Sizes are read once up front, and a missing or unreadable file counts as 0 bytes.
            Dictionary<GameTypeEntry, long> sizes = _downloaded.ToDictionary(e => e, e => FileBytes(e.File));
            long total = sizes.Values.Sum();
            // This runs least recently used first, over a copy, so entries can be removed from
            // _downloaded while looping.
            foreach (GameTypeEntry entry in _downloaded.OrderBy(e => e.LastUsedUtc).ToList())
            {
                // The type in use is kept even if that leaves the total above the cap.
                if (entry.Hash == inUse) continue;
                // A download never used has the default time and is never too old. It still goes
                // first when the size cap is exceeded.
                bool tooOld = entry.LastUsedUtc != default(DateTime) && DateTime.UtcNow - entry.LastUsedUtc > TimeSpan.FromDays(UnusedDays);
                // A download is kept only when it is recent and the running total already fits the
                // cap.
                if (!tooOld && total <= MaxDownloadedBytes) continue;
                SafeFiles.TryDeleteFile(entry.File);
                _downloaded.Remove(entry);
                total -= sizes[entry];
            }
        }

        // ---- helpers ------------------------------------------------------------------

        private string Dir(string name)
        {
            string path = ContentPath.Join(Root, name);
            Directory.CreateDirectory(path);
            return path;
        }

        private static void RequireEditable(GameTypeEntry entry)
        {
            if (entry == null || !entry.IsEditable)
                throw new InvalidOperationException("only your own game types in a folder can be changed (duplicate a " + Extension + " to edit it)");
        }

        private static void WriteText(string root, string path, string text)
        {
            string dest = ContentPath.Join(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // Text is saved with LF line endings and UTF-8 without a byte order mark.
            File.WriteAllText(dest, text.Replace("\r\n", "\n"), new UTF8Encoding(false));
        }

        private static void WriteBytes(string root, string path, byte[] bytes)
        {
            string dest = ContentPath.Join(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.WriteAllBytes(dest, bytes);
        }

        private static long FileBytes(string file)
        {
            try { return file == null ? 0 : new FileInfo(file).Length; }
            catch (Exception) { return 0; }
        }

        private static string Clip(string text, int max)
        {
            return string.IsNullOrEmpty(text) ? "" : (text.Length <= max ? text : text.Substring(0, max));
        }

        private static string TypeReadme(string name)
        {
            return
@"# " + name + @"

A CyleMex game type. Everything in this folder layers over the base game's Data/ files:

- system/tuning.patch.json: only the tuning numbers you change (the Edit numbers screen writes it).
- classes/, actors/, statuses/, huds/, arenas/, modes/, effects/, sounds/, bots/, system/*.lua: a file at the same path
  as a base file replaces it; a new file adds content. ""Customize script"" copies a base file here to start from.
- sprites/**.png: your own art; name it in JSON by its path under sprites/ without "".png"".
- view3d/: your own 3D models (Custom/Tools has a Blender exporter for them).
- gametype.json: the name, author, version and description other players see.

MODDING.md and LUA_API.md, in the Custom folder one level up, describe the files and scripts. Press F5 in practice
to reload after editing.
";
        }

        private string StatePath => Path.Combine(Root, StateFile);

        private void LoadState()
        {
            // A missing, unreadable or null state file starts an empty library state, without an
            // error.
            try { if (File.Exists(StatePath)) _state = JsonConvert.DeserializeObject<LibraryState>(File.ReadAllText(StatePath)) ?? new LibraryState(); }
            catch (Exception) { _state = new LibraryState(); }
            // A JSON file with "Types" set to null would leave the map null, so it is replaced.
            if (_state.Types == null) _state.Types = new Dictionary<string, LibraryState.TypeState>();
        }

        private void SaveState()
        {
            // A state save that fails is dropped silently. The in-memory state stays as it is.
            try { Directory.CreateDirectory(Root); SafeFiles.WriteAtomic(StatePath, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_state, Formatting.Indented))); }
            catch (Exception) { }
        }

        private sealed class LibraryState
        {
            public Dictionary<string, TypeState> Types = new Dictionary<string, TypeState>();

            /// <summary>
            /// Hashes are stored under their hex text as keys. A hash with no record reads as never
            /// used.
            /// </summary>
            public DateTime LastUsed(Hash32 hash) { return Types.TryGetValue(hash.ToHex(), out TypeState state) ? state.LastUsedUtc : default(DateTime); }

            public sealed class TypeState
            {
                public DateTime LastUsedUtc;
                /// <summary>Personal picture choice for this game type (see GameTypeLibrary.ArtChoice).</summary>
                public string Art;
                /// <summary>Personal choice: this game type is hidden.</summary>
                public bool Hidden;
                /// <summary>The last time this player validated this exact hash, and how it came out.</summary>
                public DateTime? ValidatedAtUtc;
                public bool ValidationAccepted;
                public string ValidationSummary;
            }
        }
    }
}
