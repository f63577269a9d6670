// Stand-in for the maker's GameCommons library (GameCommons.CustomContent): package archives are zip files,
// read and written under a set of size and path rules.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace GameCommons.CustomContent
{
    /// <summary>What a rule says of a path: kept, refused (a problem), or not this package's (left out quietly).</summary>
    public enum PathVerdict
    {
        Accepted,
        Rejected,
        Foreign,
        Understood = Accepted,
    }

    /// <summary>The limits an archive or folder is read under.</summary>
    public sealed class ArchiveRules
    {
        public string ManifestName;
        public int MaxFiles = 1000;
        public int MaxArchiveBytes = int.MaxValue;
        public int MaxTotalBytes = int.MaxValue;
        public Func<string, int> MaxBytesFor = _ => int.MaxValue;
        public Func<string, PathVerdict> Classify = _ => PathVerdict.Accepted;
    }

    public static class PackageArchive
    {
        /// <summary>A size for people: "12 KB".</summary>
        public static string Kb(long bytes) => ((bytes + 1023) / 1024) + " KB";

        /// <summary>A zip's files (paths lower-cased, '/'-separated), or null with the problems.</summary>
        public static List<KeyValuePair<string, byte[]>> Read(byte[] archive, ArchiveRules rules, List<string> problems, bool allowWrapperFolder)
        {
            problems = problems ?? new List<string>();
            if (archive == null) { problems.Add("no archive"); return null; }
            if (archive.Length > rules.MaxArchiveBytes) { problems.Add("the archive is " + Kb(archive.Length) + ", over the " + Kb(rules.MaxArchiveBytes) + " limit"); return null; }
            var raw = new List<(string Path, ZipArchiveEntry Entry)>();
            try
            {
                using var zip = new ZipArchive(new MemoryStream(archive, false), ZipArchiveMode.Read);
                foreach (var e in zip.Entries)
                    if (!e.FullName.EndsWith("/", StringComparison.Ordinal) && !e.FullName.EndsWith("\\", StringComparison.Ordinal))
                        raw.Add((Normalize(e.FullName), e));
                string wrapper = allowWrapperFolder ? WrapperOf(raw.Select(r => r.Path).ToList(), rules.ManifestName) : null;
                var files = new List<(string, Func<Stream>, long)>();
                foreach (var (path, entry) in raw)
                    files.Add((wrapper != null ? path.Substring(wrapper.Length) : path, entry.Open, entry.Length));
                return Collect(files, rules, problems);
            }
            catch (InvalidDataException ex) { problems.Add("not a readable zip: " + ex.Message); return null; }
        }

        /// <summary>A folder's files as an archive would hold them, or null with the problems.</summary>
        public static List<KeyValuePair<string, byte[]>> ReadFolder(string folder, ArchiveRules rules, List<string> problems)
        {
            problems = problems ?? new List<string>();
            if (!Directory.Exists(folder)) { problems.Add("no folder " + folder); return null; }
            var files = new List<(string, Func<Stream>, long)>();
            foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string path = Normalize(Path.GetRelativePath(folder, file));
                if (path.Split('/').Any(s => s.StartsWith(".", StringComparison.Ordinal))) continue; // hidden files and folders
                string f = file;
                files.Add((path, () => File.OpenRead(f), new FileInfo(file).Length));
            }
            return Collect(files, rules, problems);
        }

        /// <summary>A canonical zip: entries in path order, fixed times, so the same files give the same bytes.</summary>
        public static byte[] Write(IReadOnlyDictionary<string, byte[]> files)
        {
            var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (string path in files.Keys.OrderBy(p => p, StringComparer.Ordinal))
                {
                    var entry = zip.CreateEntry(path, CompressionLevel.Optimal);
                    entry.LastWriteTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using var s = entry.Open();
                    byte[] data = files[path] ?? Array.Empty<byte>();
                    s.Write(data, 0, data.Length);
                }
            }
            return stream.ToArray();
        }

        public static byte[] Write(Dictionary<string, byte[]> files) => Write((IReadOnlyDictionary<string, byte[]>)files);

        private static List<KeyValuePair<string, byte[]>> Collect(List<(string Path, Func<Stream> Open, long Length)> files, ArchiveRules rules, List<string> problems)
        {
            int before = problems.Count;
            var result = new List<KeyValuePair<string, byte[]>>();
            long total = 0;
            foreach (var (path, open, length) in files)
            {
                PathVerdict verdict = rules.Classify != null ? rules.Classify(path) : PathVerdict.Accepted;
                if (verdict == PathVerdict.Foreign) continue;
                if (verdict == PathVerdict.Rejected) { problems.Add("'" + path + "' is not a file a package may hold"); continue; }
                if (result.Count >= rules.MaxFiles) { problems.Add("more than " + rules.MaxFiles + " files"); return null; }
                int max = rules.MaxBytesFor != null ? rules.MaxBytesFor(path) : int.MaxValue;
                if (length > max) { problems.Add("'" + path + "' is " + Kb(length) + ", over the " + Kb(max) + " a file like it may have"); continue; }
                total += length;
                if (total > rules.MaxTotalBytes) { problems.Add("the files add up to more than " + Kb(rules.MaxTotalBytes)); return null; }
                using var s = open();
                var buffer = new MemoryStream();
                s.CopyTo(buffer);
                result.Add(new KeyValuePair<string, byte[]>(path, buffer.ToArray()));
            }
            return problems.Count > before ? null : result;
        }

        private static string Normalize(string path) => path.Replace('\\', '/').TrimStart('/').ToLowerInvariant();

        /// <summary>The one top folder every file sits in when the manifest is inside it ("name/"), else null.</summary>
        private static string WrapperOf(List<string> paths, string manifest)
        {
            if (paths.Count == 0 || manifest == null || paths.Contains(manifest)) return null;
            int slash = paths[0].IndexOf('/');
            if (slash <= 0) return null;
            string top = paths[0].Substring(0, slash + 1);
            return paths.All(p => p.StartsWith(top, StringComparison.Ordinal)) && paths.Contains(top + manifest) ? top : null;
        }
    }
}
