using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameCommons.CustomContent;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    // Content as a virtual filesystem. A game type has one source; base and an imported package
    // each produce one, and a source may be layered over another.

    // The game's own content.
    public static class ContentSources
    {
        public const string BaseLabel = "base";

        // Base content read once into memory, so everything afterwards reads one snapshot.
        public static MemorySource LoadBase(string dataRoot)
        {
            var folder = new FolderSource(dataRoot, BaseLabel);
            var pinned = new Dictionary<string, byte[]>();
            // Every file is read here, so a large base folder costs memory in full for the whole
            // run.
            foreach (var p in folder.Paths) pinned[p] = folder.ReadBytes(p);
            return new MemorySource(pinned, BaseLabel);
        }

        // The game type's view of content: base, or base with an imported package layered on top.
        public static IContentSource ForGameType(IContentSource baseSource, PackageSnapshot package)
        {
            if (package == null) return baseSource;
            // The package's removed paths hide base files even when the package brings no
            // replacement.
            return new LayeredSource(baseSource, package.ToOverlay(), package.Removed, package.Label) { Package = package };
        }
    }

    // Content from a folder tree on disk, keyed by normalized path.
    public sealed class FolderSource : IContentSource
    {
        // Path -> absolute file. One file per path, chosen once: the first in ordinal order, so
        // files whose names merely collide after normalization cannot vary between runs.
        readonly Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.Ordinal);

        public FolderSource(string root, string label = ContentSources.BaseLabel)
        {
            Root = Path.GetFullPath(root);
            Label = label;
            if (Directory.Exists(Root))
            {
                // Ordinal ordering makes the first-wins choice between colliding names identical
                // across machines and runs.
                foreach (var file in Directory.GetFiles(Root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    // Files other than json, lua and md are invisible to this source, though
                    // package paths also allow png.
                    if (!IsContentFile(file)) continue;
                    var relative = ContentPath.Normalize(Path.GetRelativePath(Root, file));
                    if (!files.ContainsKey(relative)) files[relative] = file;
                }
            }
            sorted = files.Keys.OrderBy(p => p, StringComparer.Ordinal).ToList();
        }

        public string Root { get; }
        public string Label { get; }
        readonly List<string> sorted;
        public IReadOnlyList<string> Paths { get { return sorted; } }

        public bool Exists(string path)
        {
            return files.ContainsKey(ContentPath.Normalize(path));
        }

        public byte[] ReadBytes(string path)
        {
            string file;
            if (!files.TryGetValue(ContentPath.Normalize(path), out file)) throw new FileNotFoundException("no '" + path + "' in " + Label);
            return File.ReadAllBytes(file);
        }

        public string ReadText(string path)
        {
            return CanonicalText.Decode(ReadBytes(path), false);
        }

        public IEnumerable<string> List(string folder, string ext, bool recursive)
        {
            return ContentPath.Under(sorted, folder, ext, recursive);
        }

        public string OriginOf(string path)
        {
            return Exists(path) ? Label : null;
        }

        static bool IsContentFile(string file)
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            return ext == ".json" || ext == ".lua" || ext == ".md";
        }
    }

    // One source over another: overlay wins; paths in removed hide their base entry. This is what
    // an imported game type does - base rules unless the package brings its own at the same path.
    public sealed class LayeredSource : IContentSource
    {
        public LayeredSource(IContentSource baseLayer, IContentSource overlay, IEnumerable<string> removedPaths, string label = null)
        {
            Base = baseLayer ?? throw new ArgumentNullException("baseLayer");
            Overlay = overlay ?? throw new ArgumentNullException("overlay");
            removed = new HashSet<string>((removedPaths ?? Enumerable.Empty<string>()).Select(ContentPath.Normalize), StringComparer.Ordinal);
            Label = label ?? overlay.Label;
        }

        public IContentSource Base { get; }
        public IContentSource Overlay { get; }
        // This layer's snapshot, when it is a game type's.
        public PackageSnapshot Package { get; internal set; }
        public string Label { get; }
        readonly HashSet<string> removed;
        public IReadOnlyCollection<string> Removed { get { return removed; } }

        public bool Exists(string path)
        {
            var p = ContentPath.Normalize(path);
            // An overlay file shows even when its path is also listed as removed.
            return Overlay.Exists(p) || (!removed.Contains(p) && Base.Exists(p));
        }

        public string ReadText(string path)
        {
            var p = ContentPath.Normalize(path);
            if (Overlay.Exists(p)) return Overlay.ReadText(p);
            if (!removed.Contains(p) && Base.Exists(p)) return Base.ReadText(p);
            throw new FileNotFoundException("no '" + path + "' in " + Label);
        }

        public IEnumerable<string> List(string folder, string ext, bool recursive)
        {
            var seen = new HashSet<string>(Overlay.List(folder, ext, recursive), StringComparer.Ordinal);
            // Base paths are assumed normalized as listed, since removed holds normalized keys.
            foreach (var p in Base.List(folder, ext, recursive)) if (!removed.Contains(p)) seen.Add(p);
            // The union is re-sorted so layered listings keep the same ordinal order as single
            // sources.
            return seen.OrderBy(p => p, StringComparer.Ordinal).ToList();
        }

        public string OriginOf(string path)
        {
            var p = ContentPath.Normalize(path);
            if (Overlay.Exists(p)) return Overlay.Label;
            if (!removed.Contains(p) && Base.Exists(p)) return Base.Label;
            return null;
        }
    }

    // Files already in memory, for content that never touches disk. Paths are normalized once
    // here, so every consumer keys the same table.
    public sealed class MemorySource : IContentSource
    {
        // Keyed by normalized path, one file per path.
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        public MemorySource(IReadOnlyDictionary<string, byte[]> content, string label)
        {
            Label = label;
            // Sorted before the first key wins: whichever of the files that collide after
            // normalization is consumed must not depend on the caller's enumeration order, so
            // the same bytes always yield the same source.
            foreach (var kv in content.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                var key = ContentPath.Normalize(kv.Key);
                // The bytes are cloned, so later changes to the caller's arrays do not alter this
                // source.
                if (!files.ContainsKey(key)) files[key] = (byte[])kv.Value.Clone();
            }
            sorted = files.Keys.OrderBy(p => p, StringComparer.Ordinal).ToList();
        }

        // A source built from text, each file encoded as UTF-8.
        public static MemorySource FromText(IReadOnlyDictionary<string, string> content, string label = "test")
        {
            return new MemorySource(content.ToDictionary(kv => kv.Key, kv => System.Text.Encoding.UTF8.GetBytes(kv.Value)), label);
        }

        public string Label { get; }
        readonly List<string> sorted;
        public IReadOnlyList<string> Paths { get { return sorted; } }

        public bool Exists(string path)
        {
            return files.ContainsKey(ContentPath.Normalize(path));
        }

        public string ReadText(string path)
        {
            byte[] bytes;
            if (!files.TryGetValue(ContentPath.Normalize(path), out bytes)) throw new FileNotFoundException("no '" + path + "' in " + Label);
            return CanonicalText.Decode(bytes, false);
        }

        public IEnumerable<string> List(string folder, string ext, bool recursive)
        {
            return ContentPath.Under(sorted, folder, ext, recursive);
        }

        public string OriginOf(string path)
        {
            return Exists(path) ? Label : null;
        }
    }
}
