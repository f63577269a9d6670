// Stand-in for the maker's GameCommons library (GameCommons.CustomContent): a folder of packages, your own
// (folders and files in the root) and downloaded ones (files in Download/).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GameCommons.CustomContent
{
    public enum ShelfOrigin { Mine, Download }

    /// <summary>What reading one package gave: its data, name and hash, or its problems.</summary>
    public sealed class ShelfRead<T>
    {
        public T Data;
        public string Name;
        public Hash32 Hash;
        public List<string> Problems = new List<string>();
    }

    public sealed class ShelfItem<T>
    {
        public string Path;
        public bool IsFolder;
        public ShelfOrigin Origin;
        public T Data;
        public string Name;
        public Hash32 Hash;
        public List<string> Problems = new List<string>();
        public bool Usable => Problems.Count == 0 && Data != null && !Hash.IsZero;
    }

    public sealed class ContentShelf<T>
    {
        public const string DownloadName = "Download";
        private readonly string extension;
        private readonly Func<string, bool, ShelfRead<T>> read;
        private readonly bool folders;
        private readonly HashSet<string> reserved;
        private readonly List<ShelfItem<T>> own = new List<ShelfItem<T>>();
        private readonly List<ShelfItem<T>> downloaded = new List<ShelfItem<T>>();

        public ContentShelf(string root, string extension, Func<string, bool, ShelfRead<T>> read, bool folders, string[] reserved)
        {
            OwnFolder = Path.GetFullPath(root);
            DownloadFolder = Path.Combine(OwnFolder, DownloadName);
            this.extension = extension;
            this.read = read;
            this.folders = folders;
            this.reserved = new HashSet<string>(reserved ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase) { DownloadName };
        }

        public string OwnFolder { get; }
        public string DownloadFolder { get; }
        public IReadOnlyList<ShelfItem<T>> Own => own;
        public IReadOnlyList<ShelfItem<T>> Downloaded => downloaded;

        public void EnsureFolders()
        {
            Directory.CreateDirectory(OwnFolder);
            Directory.CreateDirectory(DownloadFolder);
        }

        public void Rescan()
        {
            own.Clear();
            downloaded.Clear();
            if (folders && Directory.Exists(OwnFolder))
                foreach (string dir in Directory.GetDirectories(OwnFolder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    string name = Path.GetFileName(dir);
                    if (reserved.Contains(name) || name.StartsWith(".", StringComparison.Ordinal)) continue;
                    Add(own, dir, true, ShelfOrigin.Mine);
                }
            foreach (string file in Files(OwnFolder)) Add(own, file, false, ShelfOrigin.Mine);
            foreach (string file in Files(DownloadFolder)) Add(downloaded, file, false, ShelfOrigin.Download);
        }

        /// <summary>Keeps a downloaded package under a file name made from its name; returns the path.</summary>
        public string SaveDownload(string name, byte[] bytes)
        {
            Directory.CreateDirectory(DownloadFolder);
            string stem = Path.GetFileNameWithoutExtension(SafeFiles.FileNameFor(name, extension, "download"));
            string path = Path.Combine(DownloadFolder, stem + extension);
            for (int i = 2; File.Exists(path); i++) path = Path.Combine(DownloadFolder, stem + " (" + i + ")" + extension);
            SafeFiles.WriteAtomic(path, bytes);
            Rescan();
            return path;
        }

        private IEnumerable<string> Files(string folder) =>
            Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*" + extension).Where(f => f.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                : Enumerable.Empty<string>();

        private void Add(List<ShelfItem<T>> into, string path, bool isFolder, ShelfOrigin origin)
        {
            ShelfRead<T> r;
            try { r = read(path, isFolder); }
            catch (Exception ex) { r = new ShelfRead<T>(); r.Problems.Add(ex.Message); }
            if (r == null) return;
            into.Add(new ShelfItem<T>
            {
                Path = path, IsFolder = isFolder, Origin = origin, Data = r.Data, Hash = r.Hash, Problems = r.Problems,
                Name = string.IsNullOrEmpty(r.Name) ? Path.GetFileNameWithoutExtension(path) : r.Name,
            });
        }
    }
}
