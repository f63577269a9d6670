using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GameCommons.CustomContent;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    // A map that has been read: what it is called, who made it, its files and the arenas
    // that can be picked.
    public sealed class MapPackage
    {
        internal MapPackage(string name, string author, string version, string description,
            PackageSnapshot content, List<string> files, List<MapArena> arenas, Hash32 hash)
        {
            Name = name;
            Author = author;
            Version = version;
            Description = description;
            Content = content;
            Files = files;
            Arenas = arenas;
            Hash = hash;
        }

        // What the map is called; taken from map.json, then from its filename.
        public string Name { get; }
        public string Author { get; }
        public string Version { get; }
        public string Description { get; }

        // The map's files and its canonical map.json hashed together, with a tag of its own.
        public Hash32 Hash { get; }

        // The map's arenas/<id>.json and pictures.
        public IReadOnlyList<string> Files { get; }

        public IReadOnlyList<MapArena> Arenas { get; }

        // True when the map holds at least one picture.
        public bool HasArt => Files.Any(PackageRules.IsImage);

        internal PackageSnapshot Content { get; }

        public byte[] GetBytes(string path) => Content.GetBytes(path);

        // This map on its own as a .nqmap; KeepFrom puts the result in the library.
        public byte[] ToArchive()
        {
            var all = Files.ToDictionary(p => p, p => Content.GetBytes(p), StringComparer.Ordinal);
            // The archive carries the canonical map.json rather than the one originally read.
            // Reading it back therefore yields the same Hash.
            all[MapLibrary.ManifestPath] = MapLibrary.CanonicalManifest(Name, Author, Version, Description);
            return PackageArchive.Write(all);
        }
    }

    // One map on the shelf: either in this machine's own maps folder or downloaded.
    public sealed class MapEntry
    {
        public string Name = "";
        public string Author = "";
        public string Description = "";

        // This machine's own folder for the map; null when it is a file.
        public string Folder;

        // The .nqmap file the map is read from; null when it is a folder.
        public string File;
        public ShelfOrigin Origin;

        public Hash32 Hash;
        public bool HasArt;
        public IReadOnlyList<MapArena> Arenas = Array.Empty<MapArena>();
        public IReadOnlyList<string> Problems = Array.Empty<string>();

        // The folder when there is one, else the file.
        public string Location => Folder ?? File;

        public bool IsDownloaded => Origin == ShelfOrigin.Download;

        // Something in it is hostable.
        public bool Usable => Problems.Count == 0 && !Hash.IsZero && Arenas.Count > 0;

        public string Label => string.IsNullOrEmpty(Author) ? Name : Name + " · " + Author;
        public override string ToString() => Label + " #" + (Hash.IsZero ? "--------" : Hash.Short);
    }

    // The maps on this computer: this machine's own maps folder and the maps downloaded off
    // hosted rooms.
    //
    // Same-machine files are assumed to be the user's own: only their shape and their size are
    // checked.
    public sealed class MapLibrary
    {
        public const string Extension = ".nqmap";
        public const string ManifestPath = "map.json";

        // The tag a map's integrity hash is taken under.
        public const string HashTag = "NQMAP/1\n";

        // Where a map's arena files live.
        const string ArenasFolder = "arenas/";

        private readonly PackageLimits limits;
        private readonly ContentShelf<MapFacts> shelf;
        private readonly List<MapEntry> own = new List<MapEntry>();
        private readonly List<MapEntry> downloaded = new List<MapEntry>();

        public MapLibrary(string folder, PackageLimits limits = null)
        {
            // With no limits given, the protocol limits apply. The same default is used in Rules,
            // Read and Compose.
            this.limits = limits ?? PackageLimits.Protocol;
            shelf = new ContentShelf<MapFacts>(folder, Extension, ReadShelf, true, Array.Empty<string>());
            Refresh();
        }

        public string Folder => shelf.OwnFolder;
        public string DownloadFolder => shelf.DownloadFolder;
        public IReadOnlyList<MapEntry> Own => own;
        public IReadOnlyList<MapEntry> Downloaded => downloaded;
        public IEnumerable<MapEntry> All => own.Concat(downloaded);

        public void Refresh()
        {
            shelf.EnsureFolders();
            shelf.Rescan();
            own.Clear();
            own.AddRange(shelf.Own.Select(ToEntry));
            downloaded.Clear();
            downloaded.AddRange(shelf.Downloaded.Select(ToEntry));
        }

        // The map with this integrity hash — usable ones only.
        public MapEntry Find(Hash32 hash) => hash.IsZero ? null : All.FirstOrDefault(e => e.Usable && e.Hash == hash);

        // The map inside an entry, read again right now with its hash recomputed; an own map
        // that changed since the last scan makes the library scan again.
        public MapPackage Load(MapEntry entry, List<string> problems)
        {
            if (problems == null) problems = new List<string>();
            if (entry == null) return null;
            MapPackage read;
            // Folder-ness and ownership come from the entry. Downloaded files are read as not
            // owned.
            try { read = ReadPath(entry.Location, entry.Folder != null, !entry.IsDownloaded, problems); }
            catch (IOException error)
            {
                problems.Add("it can't be read: " + error.Message);
                return null;
            }
            // When a fresh read disagrees with the scanned hash, a downloaded copy is refused
            // outright. An own map is still returned, but the library rescans so its entries catch
            // up with the edit.
            if (read != null && read.Hash != entry.Hash)
            {
                if (entry.IsDownloaded)
                {
                    problems.Add("the downloaded copy was changed or damaged");
                    return null;
                }
                Refresh();
            }
            return read;
        }

        // A map from somebody else's room is kept once its recomputed hash matches the one
        // the room gave.
        public void KeepFrom(PackageSnapshot composed)
        {
            var guest = composed?.Manifest.Map;
            // A zero or unparseable hash, or a map already held and usable, means nothing is
            // saved.
            if (guest == null || !Hash32.TryParseHex(guest.Hash, out var hash) || Find(hash) != null) return;

            // Re-read from the bytes actually held; the recomputed hash must match.
            var raw = new List<KeyValuePair<string, byte[]>>
            {
                new KeyValuePair<string, byte[]>(ManifestPath, CanonicalManifest(guest.Name, guest.Author, guest.Version, guest.Description)),
            };
            foreach (string path in guest.Files)
            {
                byte[] data = composed.GetBytes(path);
                // One missing file is enough to keep nothing. A partial map could never reproduce
                // the advertised hash.
                if (data == null) return;
                raw.Add(new KeyValuePair<string, byte[]>(path, data));
            }
            var map = Read(raw, limits, new List<string>(), guest.Name);
            // Only a map whose recomputed hash equals the room's is written. On any mismatch the
            // bytes are dropped without a problem being reported.
            if (map == null || map.Hash != hash) return;
            shelf.SaveDownload(map.Name, map.ToArchive());
            Refresh();
        }

        // ---- The .nqmap file itself ----

        // Whether a path is one of a map's content files: arenas/<id>.json or a picture.
        public static bool IsMapContentPath(string path)
        {
            if (path == null || !ContentPath.IsValidPackagePath(path)) return false;
            if (PackageRules.IsImage(path)) return true;
            return path.StartsWith(ArenasFolder, StringComparison.Ordinal)
                && path.EndsWith(".json", StringComparison.Ordinal)
                && path.IndexOf('/', ArenasFolder.Length) < 0;
        }

        public static ArchiveRules Rules(PackageLimits limits)
        {
            limits = limits ?? PackageLimits.Protocol;
            return new ArchiveRules
            {
                ManifestName = ManifestPath,
                MaxFiles = limits.MaxFiles,
                MaxArchiveBytes = limits.MaxArchiveBytes,
                MaxTotalBytes = limits.MaxTotalBytes,
                MaxBytesFor = path => path == ManifestPath ? limits.MaxFileBytes : limits.MaxBytesFor(path),
                Classify = path => path == ManifestPath || path == "readme.md" || IsMapContentPath(path)
                    ? PathVerdict.Understood : PathVerdict.Foreign,
            };
        }

        // A map's own files — map.json and the arenas checked one by one — into a MapPackage,
        // or null with problems filled in.
        public static MapPackage Read(IEnumerable<KeyValuePair<string, byte[]>> raw, PackageLimits limits,
            List<string> problems, string fallbackName = null)
        {
            if (limits == null) limits = PackageLimits.Protocol;
            if (problems == null) problems = new List<string>();
            int firstProblem = problems.Count;

            var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            byte[] rawManifest = null;
            foreach (var pair in raw)
            {
                // Paths are folded to forward slashes and lower case before anything else. Two
                // entries that differ only in case or slash direction therefore collide, and the
                // second is reported as a duplicate instead of silently replacing the first.
                string path = (pair.Key ?? "").Replace('\\', '/').ToLowerInvariant();
                if (path == ManifestPath) { rawManifest = pair.Value; continue; }
                if (path != "readme.md" && !IsMapContentPath(path))
                    problems.Add("'" + path + "': a map holds only map.json, readme.md, arenas/<id>.json and sprites/**.png");
                else if (files.ContainsKey(path))
                    problems.Add("'" + path + "' is there twice (file names are not case-sensitive)");
                else
                    files[path] = pair.Value ?? Array.Empty<byte>();
            }
            if (rawManifest == null) problems.Add("there is no map.json");
            if (!files.Keys.Any(p => p.StartsWith(ArenasFolder, StringComparison.Ordinal)))
                problems.Add("a map needs at least one arenas/<id>.json");
            // Structural problems stop the read before map.json is parsed. Only problems added by
            // this call count, because the list may already hold earlier ones.
            if (problems.Count > firstProblem) return null;

            // The manifest is checked with GameTypeManifest's own checks.
            JObject document;
            try { document = GameTypeManifest.ParseObject(CanonicalText.Decode(rawManifest, true), limits.MaxJsonDepth); }
            catch (Exception error) { problems.Add("map.json is not valid JSON: " + error.Message); return null; }

            string name;
            GameTypeManifest check;
            try
            {
                name = Field(document, "name", "").Trim();
                if (name.Length == 0) name = (fallbackName ?? "").Trim();
                check = new GameTypeManifest
                {
                    Id = SyntheticId(name), Name = name, Author = Field(document, "author", ""),
                    Version = Field(document, "version", "1"), Description = Field(document, "description", ""),
                };
            }
            catch (InvalidDataException error) { problems.Add(error.Message); return null; }
            var manifestProblems = new List<string>();
            // The game type checks are reused for the map's fields. Their messages are reworded
            // below so they name map.json and "map".
            check.Check(int.MaxValue, manifestProblems, new List<string>());
            foreach (var problem in manifestProblems)
                problems.Add(problem.Replace("gametype.json", ManifestPath).Replace("game type", "map"));
            if (problems.Count > firstProblem) return null;

            // The snapshot needs a gametype.json, so one is built from the checked fields. It goes
            // into the content only, never into the integrity hash.
            var hashed = new Dictionary<string, byte[]>(files, StringComparer.Ordinal)
            {
                ["gametype.json"] = Encoding.UTF8.GetBytes(check.ToJson()),
            };
            var content = PackageSnapshot.TryCreate(hashed, limits, problems);
            if (content == null) return null;

            var arenas = new List<MapArena>();
            // Despite the name, this list holds pictures as well as arena files. It becomes the
            // map's Files and part of its hash.
            var arenaFiles = content.Paths.Where(IsMapContentPath).ToList();
            foreach (string path in arenaFiles.Where(p => p.StartsWith(ArenasFolder, StringComparison.Ordinal)))
            {
                try
                {
                    var parsed = JsonConvert.DeserializeObject<ArenaJson>(content.GetText(path))
                        ?? throw new JsonException("it is empty");
                    string id = System.IO.Path.GetFileNameWithoutExtension(path);
                    // Only arenas that can be picked are listed.
                    if (parsed.selectable)
                        arenas.Add(new MapArena {
                            Id = id,
                            Name = string.IsNullOrWhiteSpace(parsed.displayName) ? id : parsed.displayName,
                            MenuOrder = parsed.menuOrder,
                            Modes = parsed.modes,
                        });
                }
                catch (Exception error)
                {
                    problems.Add("'" + path + "' is not an arena: " + error.Message);
                }
            }
            // A single malformed arena file fails the whole map, even if other arenas are fine.
            if (problems.Count > firstProblem) return null;
            if (arenas.Count == 0)
            {
                problems.Add("none of its arenas can be picked (\"selectable\": false)");
                return null;
            }
            // Ties on MenuOrder are broken by ordinal id, so the listing order is the same on
            // every machine.
            arenas.Sort((a, b) => a.MenuOrder != b.MenuOrder
                ? a.MenuOrder.CompareTo(b.MenuOrder) : string.CompareOrdinal(a.Id, b.Id));

            // The integrity hash covers only the arena files and pictures plus a canonical
            // map.json rebuilt from the checked fields. readme.md, the synthetic gametype.json and
            // the exact bytes or formatting of the original map.json never affect it, so two
            // copies with the same content always hash the same.
            var integrity = arenaFiles.ToDictionary(p => p, p => content.GetBytes(p), StringComparer.Ordinal);
            integrity[ManifestPath] = CanonicalManifest(name, check.Author, check.Version, check.Description);
            return new MapPackage(name, check.Author, check.Version, check.Description, content,
                arenaFiles, arenas, PackageHash.Of(HashTag, integrity));
        }

        internal static byte[] CanonicalManifest(string name, string author, string version, string description)
        {
            var body = new JObject
            {
                ["name"] = name ?? "", ["author"] = author ?? "",
                ["version"] = string.IsNullOrEmpty(version) ? "1" : version, ["description"] = description ?? "",
            };
            return Encoding.UTF8.GetBytes(StableJson.Write(body));
        }

        // One top-level string field: missing and null alike take the fallback, and a value
        // that isn't text is refused rather than stringified.
        static string Field(JObject document, string key, string fallback)
        {
            var token = document[key];
            if (token == null || token.Type == JTokenType.Null) return fallback;
            // Field can throw from here. Read catches this exception and reports it as a
            // problem.
            if (token.Type != JTokenType.String) throw new InvalidDataException("map.json: '" + key + "' must be text");
            return token.Value<string>();
        }

        internal static string SyntheticId(string name)
        {
            // A map carries no id of its own; the library keys on the integrity hash instead.
            var id = new System.Text.StringBuilder("map-");
            string lower = (name ?? "").ToLowerInvariant();
            // Example: "Dust Bowl!" becomes "map-dust-bowl". The id always starts with "map-", so
            // there is always a previous character to check. Runs of other characters collapse
            // into one '-', and the id stops growing at 40 characters.
            for (int i = 0; i < lower.Length && id.Length < 40; i++)
            {
                char c = lower[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) id.Append(c);
                else if (id[id.Length - 1] != '-') id.Append('-');
            }
            string text = id.ToString().TrimEnd('-');
            // A name with no letters or digits, such as "!!!", trims down to "map". Anything
            // shorter than 5 characters falls back to "map-custom".
            return text.Length >= 5 ? text : "map-custom";
        }

        // The game type a host runs with this map over this type: the type's files and the
        // map's together, under a manifest that names the combination and refers to the map.
        // arenaId is the arena to start on when the map has it, otherwise the map's first one.
        public static PackageSnapshot Compose(PackageSnapshot type, MapPackage map, string arenaId,
            PackageLimits limits, List<string> problems)
        {
            if (map == null) throw new ArgumentNullException("map");
            if (limits == null) limits = PackageLimits.Protocol;
            if (problems == null) problems = new List<string>();
            var all = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            if (type != null)
                foreach (string path in type.Paths) all[path] = type.GetBytes(path);
            // Map files are written after the type's, so a map file with the same path wins.
            foreach (string path in map.Files) all[path] = map.GetBytes(path);

            var manifest = type?.Manifest.Clone() ?? new GameTypeManifest
            {
                Id = SyntheticId(map.Name), Author = map.Author,
                Description = "The standard rules on " + map.Name + ".",
                ParentId = "standard",
            };
            // The parent is pinned to the exact type by its hash as well as its id.
            if (type != null)
            { manifest.ParentId = type.Manifest.Id; manifest.ParentHash = type.Hash.ToHex(); }
            manifest.Name = ComposedName(type?.Manifest.Name ?? "Standard", map.Name);
            // Removal entries that name a file the map supplies are dropped, so the type cannot
            // delete the map's own content.
            manifest.Remove.RemoveAll(p => map.Files.Contains(p));
            // Read refuses a map with no pickable arena, so Arenas[0] exists for any map that came
            // from Read.
            manifest.Defaults.Arena = map.Arenas.Any(a => a.Id == arenaId) ? arenaId : map.Arenas[0].Id;
            manifest.Map = new GameTypeMapRef
            {
                Name = map.Name, Author = map.Author, Version = map.Version, Description = map.Description,
                Hash = map.Hash.ToHex(), Files = map.Files.ToList(),
            };
            all["gametype.json"] = Encoding.UTF8.GetBytes(manifest.ToJson());
            return PackageSnapshot.TryCreate(all, limits, problems);
        }

        // "Standard + Bar", "Arena + Classic" — at most 32 characters. When it is too long,
        // it is the type's name that gives a little.
        internal static string ComposedName(string typeName, string mapName)
        {
            const int maximum = 32;
            string whole = typeName + " + " + mapName;
            if (whole.Length <= maximum) return whole;
            // Example: "Capture the Flag Deluxe" with "Harbour Nights" is 40 characters. The type
            // gets 32 - 3 - 14 = 15, which gives "Capture the Fla + Harbour Nights", exactly 32.
            // The type keeps at least 8 characters, and the whole string is cut at 32 if the map
            // name alone is too long.
            int typeRoom = Math.Max(8, maximum - " + ".Length - mapName.Length);
            whole = (typeName.Length > typeRoom ? typeName.Substring(0, typeRoom).TrimEnd() : typeName) + " + " + mapName;
            return whole.Length <= maximum ? whole : whole.Substring(0, maximum).TrimEnd();
        }

        // ---- ContentShelf ----

        ShelfRead<MapFacts> ReadShelf(string path, bool isFolder)
        {
            // A folder with neither map.json nor an arenas folder is not taken for a map.
            // Returning null skips it rather than reporting it.
            if (isFolder && !System.IO.File.Exists(Path.Combine(path, ManifestPath))
                && !Directory.Exists(Path.Combine(path, "arenas"))) return null;
            var result = new ShelfRead<MapFacts>();
            // A file counts as own unless it sits directly in the download folder. Until shelf is
            // assigned, the comparison is against an empty string, so everything counts as own.
            bool own = !string.Equals(Path.GetDirectoryName(path), shelf?.DownloadFolder ?? "", StringComparison.OrdinalIgnoreCase);
            var read = ReadPath(path, isFolder, own, result.Problems);
            if (read != null)
            {
                result.Name = read.Name;
                result.Hash = read.Hash;
                result.Data = new MapFacts { Author = read.Author, Description = read.Description,
                    HasArt = read.HasArt, Arenas = read.Arenas.ToList() };
            }
            else if (result.Problems.Count == 0) result.Problems.Add("it can't be read");
            return result;
        }

        MapPackage ReadPath(string path, bool isFolder, bool own, List<string> problems)
        {
            var rules = Rules(limits);
            List<KeyValuePair<string, byte[]>> raw;
            if (isFolder) raw = PackageArchive.ReadFolder(path, rules, problems);
            else
            {
                // The size is checked before the whole file is loaded into memory.
                long size = new FileInfo(path).Length;
                if (size > limits.MaxArchiveBytes)
                {
                    problems.Add("the file is " + PackageArchive.Kb(size) + ", over the "
                        + PackageArchive.Kb(limits.MaxArchiveBytes) + " limit");
                    return null;
                }
                raw = PackageArchive.Read(File.ReadAllBytes(path), rules, problems, own);
            }
            // With no name in map.json, a folder's name or the file name without its extension is
            // used.
            return raw == null ? null : Read(raw, limits, problems, isFolder ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path));
        }

        static MapEntry ToEntry(ShelfItem<MapFacts> item) => new MapEntry
        {
            Origin = item.Origin,
            Folder = item.IsFolder ? item.Path : null,
            File = item.IsFolder ? null : item.Path,
            Name = item.Name,
            Author = item.Data?.Author ?? "",
            Description = item.Data?.Description ?? "",
            Hash = item.Usable ? item.Hash : default(Hash32),
            HasArt = item.Data?.HasArt ?? false,
            Arenas = item.Data?.Arenas ?? new List<MapArena>(),
            Problems = item.Problems,
        };

        sealed class MapFacts
        {
            public string Author = "";
            public string Description = "";
            public bool HasArt;
            public List<MapArena> Arenas = new List<MapArena>();
        }
    }
}
