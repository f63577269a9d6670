/*
 * Turns a loaded package, and a summary when one is given, into the fixed-width fields of a
 * GameTypeRef. Text is clipped to character limits and each count is clamped to the width of its
 * field. Summary figures win where present. Without a summary, the archive size and the removal
 * count come from the package, while tuning changes and JSON files fall back to zero. ViewsOf
 * derives the view mode from the manifest, and Description separately trims the manifest's
 * description to a UTF-8 byte budget.
 */
using System;
using CyleMex.Scripting;

namespace CyleMex.Net
{
    /// <summary>
    /// Building a <see cref="GameTypeRef"/> from a loaded package and, where there is one,
    /// its summary.
    /// </summary>
    public static class GameTypeRefs
    {
        public static GameTypeRef From(PackageSnapshot package, GameTypeSummary summary)
        {
            var manifest = package.Manifest;
            // Each count is clamped before its narrowing cast, so 300 Lua files become 255 rather
            // than wrapping to 44. With no summary, ArchiveBytes calls ToArchive and takes its
            // length.
            return new GameTypeRef
            {
                ContentHash = package.Hash,
                Name = Clip(manifest.Name, 32),
                Author = Clip(manifest.Author, 24),
                Version = Clip(manifest.Version, 16),
                ArchiveBytes = (uint)Math.Max(0, summary?.ArchiveBytes ?? package.ToArchive().Length),
                HasScripts = package.HasScripts,
                TuningChanges = (ushort)Math.Min(ushort.MaxValue, summary?.TuningChanges ?? 0),
                LuaFiles = (byte)Math.Min(byte.MaxValue, package.LuaFiles),
                JsonFiles = (byte)Math.Min(byte.MaxValue, summary?.JsonFiles ?? 0),
                Removed = (byte)Math.Min(byte.MaxValue, summary?.Removed ?? package.Manifest.Remove.Count),
                SpriteFiles = (byte)Math.Min(byte.MaxValue,
                    package.ImagePaths.Count + package.ModelPaths.Count),
                Views = ViewsOf(manifest),
            };
        }

        /// <summary>Both, unless the manifest says it only works one way - the picker shows *which*.</summary>
        public static GameTypeViews ViewsOf(GameTypeManifest manifest)
        {
            // A view is exclusive only when it is allowed and the other is refused. A null
            // manifest, or one allowing both or neither, falls through to Both.
            bool only2D = manifest?.AllowsView("2d") == true && manifest.AllowsView("3d") == false;
            bool only3D = manifest?.AllowsView("3d") == true && manifest.AllowsView("2d") == false;
            return only2D ? GameTypeViews.Only2D
                : only3D ? GameTypeViews.Only3D
                : GameTypeViews.Both;
        }

        /// <summary>
        /// What the picker shows about a game type: at most 1500 UTF-8 bytes, cut between
        /// characters rather than inside one.
        /// </summary>
        public static string Description(PackageSnapshot package)
        {
            return ClipBytes(package?.Manifest.Description ?? "", 1500);
        }

        private static string Clip(string text, int chars)
        {
            // Null or empty gives an empty string; longer text keeps its first chars UTF-16 code
            // units.
            return string.IsNullOrEmpty(text) ? "" : text.Length <= chars ? text : text.Substring(0, chars);
        }

        private static string ClipBytes(string text, int bytes)
        {
            if (System.Text.Encoding.UTF8.GetByteCount(text) <= bytes)
            {
                return text;
            }

            // Drops one code unit at a time and re-counts the prefix's bytes on each pass until it
            // fits. For example, 1,499 ASCII characters followed by 'é' come to 1,501 bytes; one
            // step removes the 'é' and leaves 1,499 bytes.
            int end = text.Length;
            while (end > 0 && System.Text.Encoding.UTF8.GetByteCount(text.Substring(0, end)) > bytes)
            {
                end--;
            }

            return text.Substring(0, end);
        }
    }
}
