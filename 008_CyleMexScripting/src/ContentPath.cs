using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace CyleMex.Scripting
{
    // The vocabulary of content paths, shared by every source. A path names a logical file:
    // forward slashes, lower-case, always relative.
    public static class ContentPath
    {
        /// <summary>
        /// Paths longer than this are refused by IsValidPackagePath, whatever their shape.
        /// </summary>
        public const int MaxLength = 96;

        // What a package path must look like. A path that does not match is rejected as a whole
        // rather than repaired.
        static readonly Regex PackagePath = new Regex(@"^[a-z0-9_-]+(/[a-z0-9_-]+){0,4}\.(json|lua|md|png)$", RegexOptions.Compiled);

        public static string Normalize(string path)
        {
            // Null and empty both become the empty path, which names the root.
            if (string.IsNullOrEmpty(path)) return "";
            var p = path.Replace('\\', '/').ToLowerInvariant();
            while (p.Contains("//")) p = p.Replace("//", "/");
            while (p.StartsWith("./", StringComparison.Ordinal)) p = p.Substring(2);
            // Trimming last removes a leading slash, so an absolute-looking path becomes relative.
            return p.Trim('/');
        }

        // The grammar a package manifest is held to. Anything else is rejected whole.
        public static bool IsValidPackagePath(string path)
        {
            // This one path is accepted outside the grammar, whose segment pattern admits no inner
            // dot.
            if (path == "system/tuning.patch.json") return true;
            if (string.IsNullOrEmpty(path) || path.Length > MaxLength || !PackagePath.IsMatch(path)) return false;
            foreach (var segment in path.Split('/'))
            {
                var dot = segment.IndexOf('.');
                // Only the part before the first dot is checked, so "con.json" and "com1.lua" are
                // refused.
                if (IsDeviceName(dot < 0 ? segment : segment.Substring(0, dot))) return false;
            }
            return true;
        }

        // Windows device names are not files, and a directory by such a name fails to create
        // there, so they are refused at the boundary.
        static bool IsDeviceName(string stem)
        {
            if (stem == "con" || stem == "prn" || stem == "aux" || stem == "nul") return true;
            return stem.Length == 4 && (stem.StartsWith("com", StringComparison.Ordinal) || stem.StartsWith("lpt", StringComparison.Ordinal))
                && char.IsDigit(stem[3]);
        }

        // The files below a folder with the given extension, for a content source's enumeration.
        public static IEnumerable<string> Under(IReadOnlyList<string> sorted, string folder, string ext, bool recursive)
        {
            var prefix = Normalize(folder);
            if (prefix.Length > 0) prefix += "/";
            var suffix = ext.ToLowerInvariant();
            foreach (var p in sorted)
            {
                // The extension is matched as a plain suffix, so pass it with its dot to avoid
                // matching names that merely end in those letters.
                if (!p.StartsWith(prefix, StringComparison.Ordinal) || !p.EndsWith(suffix, StringComparison.Ordinal)) continue;
                // Non-recursive listing excludes any path with a further slash after the folder
                // prefix.
                if (!recursive && p.IndexOf('/', prefix.Length) >= 0) continue;
                yield return p;
            }
        }

        // A package path joined to its extracted root; a path that would leave the root is refused.
        public static string Join(string root, string path)
        {
            var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var joined = Path.GetFullPath(Path.Combine(full, path.Replace('/', Path.DirectorySeparatorChar)));
            var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Comparing against root plus separator also rejects a sibling such as "root2", and
            // the root itself; Windows compares case-insensitively.
            if (!joined.StartsWith(full + Path.DirectorySeparatorChar, comparison))
                throw new ArgumentException("content path '" + path + "' leaves its root", "path");
            return joined;
        }
    }
}
