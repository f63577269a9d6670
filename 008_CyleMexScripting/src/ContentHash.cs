using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using GameCommons.CustomContent;

namespace CyleMex.Scripting
{
    /// <summary>
    /// Content hashing: what the common custom-content handshake compares.
    /// </summary>
    public static class ContentHash
    {
        /// <summary>
        /// Distinct from the package tag so the base and package hash domains never collide.
        /// </summary>
        public const string BaseTag = "NQBASE/1\n";
        public const string PackageTag = "NQGT/1\n";

        /// <summary>
        /// Hash of the shipped base content files.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Hash32 OfBase(IContentSource source)
        {
            if (source == null) throw new ArgumentNullException("source");
            // Each file is hashed as ReadText's string re-encoded as UTF-8, not as the raw bytes
            // it was read from.
            return PackageHash.Of(BaseTag, BaseFiles(source), delegate(string path)
            {
                return Encoding.UTF8.GetBytes(source.ReadText(path));
            });
        }

        public static List<string> BaseFiles(IContentSource source)
        {
            List<string> files = new List<string>();
            // Extensions are listed one after the other; the sort below fixes the final order.
            foreach (string ext in new string[] { ".json", ".lua" })
                foreach (string p in source.List("", ext, true))
                    if (IsBaseFile(p))
                        files.Add(p);
            // Ordinal sort so every client feeds files to the hash in the same order, whatever the
            // listing order or culture.
            files.Sort(StringComparer.Ordinal);
            return files;
        }

        public static bool IsBaseFile(string path)
        {
            // All matching is ordinal and case-sensitive: "Menus/x.json" is not excluded, and a
            // ".JSON" file is not a base file.
            if (!path.EndsWith(".json", StringComparison.Ordinal) &&
                !path.EndsWith(".lua", StringComparison.Ordinal)) return false;
            foreach (string folder in ExcludedFolders)
                if (path.StartsWith(folder, StringComparison.Ordinal)) return false;
            foreach (string file in ExcludedFiles)
                if (path == file) return false;
            return true;
        }

        public static Hash32 OfPackage(IReadOnlyDictionary<string, byte[]> canonicalFiles)
        {
            return PackageHash.Of(PackageTag, canonicalFiles);
        }

        /// <summary>
        /// The verification key: selecting exactly the same base and package set on another client
        /// yields the same key.
        /// </summary>
        public static Hash32 KeyOf(Hash32 baseHash, Hash32 packageHash)
        {
            // Layout: 8 ASCII tag bytes at 0, base hash at 8, package hash at 40; 8 + 32 + 32 =
            // 72. Swapping the two hashes changes the key.
            byte[] buffer = new byte[72];
            Encoding.ASCII.GetBytes("NQKEY/1\n", 0, 8, buffer, 0);
            baseHash.CopyTo(buffer, 8);
            packageHash.CopyTo(buffer, 40);
            using (SHA256 sha = SHA256.Create())
                return new Hash32(sha.ComputeHash(buffer));
        }

        /// <summary>
        /// Menus and the per-client control bindings are not part of the hashed base.
        /// </summary>
        static readonly IReadOnlyList<string> ExcludedFolders = new string[] { "menus/" };
        static readonly IReadOnlyList<string> ExcludedFiles = new string[]
        {
            "system/controls.json",
        };
    }
}
