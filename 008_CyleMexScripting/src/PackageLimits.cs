using GameCommons.CustomContent;
namespace CyleMex.Scripting
{
    /// <summary>The sizes a package may have.</summary>
    /// <remarks>
    /// The server's own limits are separate and smaller.
    /// </remarks>
    public sealed class PackageLimits
    {
        public bool IndexedColorOnly;
        public int MaxFiles = 256;

        /// <summary>Any one file except an image or a model.</summary>
        public int MaxFileBytes = 262_144;

        /// <summary>A 3D model file.</summary>
        public int MaxModelBytes = 1_048_576;

        /// <summary>All the text files together, the 3D models included.</summary>
        public int MaxTextBytes = 2_097_152;
        public int MaxImageBytes = 2_097_152;
        public int MaxImageWidth = 2048;
        public int MaxImageHeight = 2048;

        /// <summary>All the images count against a memory limit as pixels too.</summary>
        public long MaxTotalPixels = 16_777_216;

        /// <summary>The whole package.</summary>
        public int MaxTotalBytes = 8_388_608;

        /// <summary>The package as an archive.</summary>
        public int MaxArchiveBytes = 8_388_608;

        /// <summary>A Lua source line.</summary>
        public int MaxLuaLineChars = 4096;
        public int MaxJsonDepth = 32;
        public int MaxReadmeBytes = 16_384;
        /// <summary>
        /// A new instance each time, so a caller may change the fields without touching anyone
        /// else's limits.
        /// </summary>
        public static PackageLimits Protocol => new PackageLimits();

        /// <summary>What the client and replay verification use.</summary>
        public static PackageLimits Default => Protocol;

        /// <summary>What the server holds an upload to, at most the protocol's.</summary>
        public static PackageLimits ServerDefault
        {
            get
            {
                // Fields not set here keep the protocol defaults, so file count, text and line
                // limits match the client's.
                return new PackageLimits
                {
                    MaxImageBytes = 512 * 1024,
                    MaxImageWidth = 1024,
                    MaxImageHeight = 2048,
                    MaxTotalPixels = (long)1024 * 1024 * 4,
                    MaxModelBytes = 1_048_576,
                    MaxTotalBytes = 4_194_304,
                    MaxArchiveBytes = 4_194_304,
                };
            }
        }

        /// <summary>The largest a file at this path may be.</summary>
        public int MaxBytesFor(string path)
        {
            // The readme is tested first so its own limit applies before the image and model
            // rules.
            if (path == "readme.md") return MaxReadmeBytes;
            if (PackageRules.IsImage(path)) return MaxImageBytes;
            if (PackageRules.IsModel(path)) return MaxModelBytes;
            return MaxFileBytes;
        }

        /// <summary>What folder and archive reading hold a game type to.</summary>
        public ArchiveRules ArchiveRules()
        {
            return new ArchiveRules
            {
                ManifestName = "gametype.json",
                MaxFiles = MaxFiles,
                MaxArchiveBytes = MaxArchiveBytes,
                MaxTotalBytes = MaxTotalBytes,
                MaxBytesFor = MaxBytesFor,
                Classify = path => ContentPath.IsValidPackagePath(path) ? PathVerdict.Accepted : PathVerdict.Rejected,
            };
        }
        /// <summary>
        /// A shallow copy is enough because every field is a value type.
        /// </summary>
        public PackageLimits Clone() { return (PackageLimits)MemberwiseClone(); }
    }
}
