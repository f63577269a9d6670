using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameCommons.CustomContent;
namespace CyleMex.Scripting
{
    /// <summary>
    /// A game type package: the files plus what they're worth — a copy, checked and hashed.
    /// </summary>
    /// <remarks>
    /// Once TryCreate, FromFolder or FromArchive returns one, the files don't change.
    /// </remarks>
    public sealed class PackageSnapshot
    {
        readonly Dictionary<string, byte[]> files;
        byte[] archive;
        PackageSnapshot(Dictionary<string, byte[]> files, GameTypeManifest manifest, long pixels)
        {
            this.files = files;
            Manifest = manifest;
            // Ordinal order keeps Paths the same on every machine and culture.
            Paths = files.Keys.OrderBy(p => p, StringComparer.Ordinal).ToList();
            Hash = ContentHash.OfPackage(files);
            LuaFiles = Paths.Count(p => p.EndsWith(".lua", StringComparison.Ordinal));
            ImagePaths = Paths.Where(PackageRules.IsImage).ToList();
            ModelPaths = Paths.Where(PackageRules.IsModel).ToList();
            TotalBytes = files.Values.Sum(b => b.Length);
            TotalPixels = pixels;
        }

        public IReadOnlyList<string> ImagePaths { get; }
        public IReadOnlyList<string> ModelPaths { get; }
        public bool HasArt { get { return ImagePaths.Count > 0 || ModelPaths.Count > 0; } }
        public long TotalPixels { get; }

        public bool TryGetImage(string textureKey, out byte[] png)
        {
            png = null;
            if (string.IsNullOrEmpty(textureKey)) return false;
            // Keys are normalised as TryCreate normalises paths, so "Hero\\Idle" finds
            // "sprites/hero/idle.png".
            string path = PackageRules.SpritesFolder + textureKey.Replace('\\', '/').ToLowerInvariant() + ".png";
            return PackageRules.IsImage(path) && files.TryGetValue(path, out png);
        }
        public GameTypeManifest Manifest { get; }
        public GameCommons.CustomContent.Hash32 Hash { get; }
        public IReadOnlyList<string> Paths { get; }
        public int LuaFiles { get; }
        public bool HasScripts { get { return LuaFiles > 0; } }
        public int TotalBytes { get; }
        public string Label { get { return Manifest.Name + " #" + Hash.Short; } }

        public bool Contains(string path) { return files.ContainsKey(path); }
        public byte[] GetBytes(string path) { byte[] data; return files.TryGetValue(path, out data) ? data : null; }
        /// <summary>
        /// Images return null rather than being decoded as text.
        /// </summary>
        public string GetText(string path) { return files.TryGetValue(path, out byte[] data) && !PackageRules.IsImage(path) ? Encoding.UTF8.GetString(data) : null; }

        /// <summary>What the game type holds back from the ones in the folder.</summary>
        public IReadOnlyCollection<string> Removed { get { return Manifest.Remove; } }

        /// <summary>The content files and the tuning patch, as a source to lay over the base content.</summary>
        public MemorySource ToOverlay()
        {
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, byte[]> file in this.files)
            {
                PackageFileKind kind = PackageRules.KindOf(file.Key);
                if (kind == PackageFileKind.Content || kind == PackageFileKind.TuningPatch) files[file.Key] = file.Value;
            }
            return new MemorySource(files, Label);
        }

        /// <summary>The canonical archive the server keeps the game type as and serves it from.</summary>
        public byte[] ToArchive()
        {
            // Built once on first use; FromArchive may already have set it to the submitted bytes.
            return archive ?? (archive = PackageArchive.Write(files));
        }

        /// <summary>Checks a package's files and builds a snapshot of them, or returns null with the problems.</summary>
        public static PackageSnapshot TryCreate(IEnumerable<KeyValuePair<string, byte[]>> rawFiles, PackageLimits limits, List<string> problems)
        {
            limits = limits ?? PackageLimits.Default;
            problems = problems ?? new List<string>();
            int issues = problems.Count;

            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            long bytes = 0, luaBytes = 0, pixels = 0;
            int count = 0;
            foreach (KeyValuePair<string, byte[]> raw in rawFiles)
            {
                // Too many files stops the whole read at once instead of listing each extra file.
                if (++count > limits.MaxFiles) { problems.Add("more than " + limits.MaxFiles + " files"); return null; }
                string path = (raw.Key ?? "").Replace('\\', '/').ToLowerInvariant();
                string claim = PackageRules.PathProblem(path);
                if (claim != null) { problems.Add(claim); continue; }
                // Paths are lower-cased first, so "A.lua" and "a.lua" collide here.
                if (files.ContainsKey(path)) { problems.Add("'" + path + "' is there twice (file names are not case-sensitive)"); continue; }

                byte[] data = raw.Value ?? Array.Empty<byte>();
                int maxBytes = limits.MaxBytesFor(path);
                if (data.Length > maxBytes)
                {
                    problems.Add("'" + path + "' is " + PackageArchive.Kb(data.Length) + ", over the " + PackageArchive.Kb(maxBytes) + " a file like it may have");
                    continue;
                }

                byte[] final;
                if (PackageRules.IsImage(path))
                {
                    string error;
                    PngDecoder.Header? header = PngDecoder.ReadHeader(data, limits.MaxImageWidth, limits.MaxImageHeight, out error);
                    if (header == null) { problems.Add("'" + path + "': " + error); continue; }
                    // the pixels are what the memory goes on, not the bytes it came as, so the limit counts those
                    pixels += (long)header.Value.Width * header.Value.Height;
                    // With the protocol limit of 16,777,216 pixels, four 2048×2048 images reach it
                    // exactly and a fifth fails.
                    if (pixels > limits.MaxTotalPixels) { problems.Add("the images add up to more than " + (limits.MaxTotalPixels / (1024 * 1024)) + " million pixels"); return null; }
                    // The image is copied so later changes to the caller's array can't alter the
                    // snapshot or its hash.
                    final = (byte[])data.Clone();
                }
                else
                {
                    string text;
                    try { text = CanonicalText.Decode(data, true); }
                    catch (DecoderFallbackException) { problems.Add("'" + path + "' is not UTF-8 text"); continue; }
                    // Text is stored re-encoded from the canonical decode, so the hash depends on
                    // the text, not its original byte form.
                    final = Encoding.UTF8.GetBytes(text);
                    // Every non-image file counts here, models included, despite the variable's
                    // name.
                    luaBytes += final.Length;
                    if (luaBytes > limits.MaxTextBytes) { problems.Add("the text files add up to more than " + PackageArchive.Kb(limits.MaxTextBytes)); return null; }
                    // only the scripts have a line limit
                    if (path.EndsWith(".lua", StringComparison.Ordinal))
                    {
                        string issue = LongLine(text, limits.MaxLuaLineChars);
                        // A long line is reported but the file is still kept, so other problems
                        // keep being collected.
                        if (issue != null) problems.Add("'" + path + "' " + issue);
                    }
                }

                bytes += final.Length;
                if (bytes > limits.MaxTotalBytes) { problems.Add("the files add up to more than " + PackageArchive.Kb(limits.MaxTotalBytes)); return null; }
                files[path] = final;
            }

            if (!files.ContainsKey(PackageRules.ManifestPath)) problems.Add("there is no " + PackageRules.ManifestPath);
            // Only problems added by this call count, so a list passed in with earlier entries
            // does not fail it.
            if (problems.Count > issues) return null;

            // The manifest is parsed only after every file passed, so its text is already
            // canonical UTF-8.
            GameTypeManifest manifest = GameTypeManifest.Parse(Encoding.UTF8.GetString(files[PackageRules.ManifestPath]), problems, limits.MaxJsonDepth);
            if (manifest == null) return null;
            return new PackageSnapshot(files, manifest, pixels);
        }

        /// <summary>Reads a folder, applying the path and size rules as it goes.</summary>
        public static PackageSnapshot FromFolder(string folder, PackageLimits limits, List<string> problems)
        {
            limits = limits ?? PackageLimits.Default;
            problems = problems ?? new List<string>();
            List<KeyValuePair<string, byte[]>> files = PackageArchive.ReadFolder(folder, limits.ArchiveRules(), problems);
            return files == null ? null : TryCreate(files, limits, problems);
        }

        /// <summary>Reads an archive, applying the path and size rules as it goes.</summary>
        public static PackageSnapshot FromArchive(byte[] archiveBytes, PackageLimits limits, List<string> problems, bool allowWrapperFolder = false)
        {
            limits = limits ?? PackageLimits.Default;
            problems = problems ?? new List<string>();
            List<KeyValuePair<string, byte[]>> files = PackageArchive.Read(archiveBytes, limits.ArchiveRules(), problems, allowWrapperFolder);
            if (files == null) return null;
            PackageSnapshot snapshot = TryCreate(files, limits, problems);
            // the submitted archive is kept as the canonical one unless it may have come in a wrapper folder
            if (snapshot != null && !allowWrapperFolder) snapshot.archive = (byte[])archiveBytes.Clone();
            return snapshot;
        }

        /// <summary>The first line longer than maxChars, or null.</summary>
        static string LongLine(string text, int maxChars)
        {
            int line = 1, start = 0;
            // Runs to text.Length inclusive so the last line, with no newline, is measured too.
            for (int i = 0; i <= text.Length; i++)
                if (i >= text.Length || text[i] == '\n')
                {
                    if (i - start > maxChars) return "line " + line + " is longer than " + maxChars + " characters";
                    line++;
                    start = i + 1;
                }
            return null;
        }

        /// <summary>What the picker and the review say about the package.</summary>
        public GameTypeSummary Summarize(IContentSource baseSource)
        {
            // ToArchive builds and caches the archive if it isn't there yet.
            GameTypeSummary summary = new GameTypeSummary { LuaFiles = LuaFiles, ImageFiles = ImagePaths.Count, ModelFiles = ModelPaths.Count, Removed = Manifest.Remove.Count, ArchiveBytes = ToArchive().Length };
            foreach (string path in Paths)
            {
                PackageFileKind kind = PackageRules.KindOf(path);
                if (kind == PackageFileKind.Image || kind == PackageFileKind.Model) summary.Added.Add(path);
                else if (kind == PackageFileKind.TuningPatch)
                {
                    // the patch wasn't checked against anything when the package was built, so this is
                    // what the review asks rather than something it vouches for
                    try { summary.TuningChanges = TuningPatch.CountLeaves(GameTypeManifest.ParseObject(GetText(path), 64)); }
                    catch (Exception) { }
                }
                else if (kind == PackageFileKind.Content)
                {
                    if (path.EndsWith(".json", StringComparison.Ordinal)) summary.JsonFiles++;
                    // With no base source every content file counts as added.
                    if (baseSource != null && baseSource.Exists(path)) summary.Overridden.Add(path); else summary.Added.Add(path);
                }
            }
            return summary;
        }

    }
}
