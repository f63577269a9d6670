using System;
using System.Collections.Generic;
using System.IO;
using GameCommons.CustomContent;

namespace CyleMex.Scripting
{
	/// <summary>
	/// The first format moved game types and maps into user-local folders. Keep the data, put it back
	/// where the editor, workshop uploads, and the game menu can all see one Custom folder.
	/// </summary>
	public static class GameTypeMigration
	{
		public const string MovedNote = "MOVED.txt";

		public static int Migrate(string old, string root)
		{
			// The note written at the end marks the old folder as done, so a second run copies
			// nothing and returns 0.
			if (!Directory.Exists(old) || File.Exists(Path.Combine(old, MovedNote))) { return 0; }
			// When the old and new roots are the same folder after normalising separators and
			// case, copying would put content onto itself, so nothing happens.
			if (string.Equals(Path.GetFullPath(old).TrimEnd('\\', '/'),
				Path.GetFullPath(root).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) { return 0; }
			string downloadFolder = "Download";
			// Download is added to the reserved names because downloads land in root/Download; a
			// user folder of that name would otherwise collide with it.
			int n = CopyFolders(Path.Combine(old, "Mine"), root,
				new List<string>(GameTypeLibrary.ReservedFolders){downloadFolder}) +
				   CopyDownloads(Path.Combine(old, "Downloaded"),
					   Path.Combine(root, downloadFolder)) +
				   CopyFiles(Path.Combine(old, "Import"), root, "*.nqgt") +
				   CopyFiles(Path.Combine(old, "Exports"), Path.Combine(root, "Exports"), "*") +
				   CopyFolders(Path.Combine(old, "Trash"), Path.Combine(root, "Trash"),
					   Array.Empty<string>());
			string automatic = Path.Combine(old, "library.json");
			// An existing library.json in the new root wins; the old one is only copied if there
			// is none.
			if (File.Exists(automatic) && !File.Exists(Path.Combine(root, "library.json")))
			{
				File.Copy(automatic, Path.Combine(root, "library.json"));
			}
			// Leave a breadcrumb rather than deleting: if another build still points at the old root,
			// it should say where the data went instead of silently seeing nothing.
			File.WriteAllText(Path.Combine(old, MovedNote),
				"CyleMex keeps game types and maps in the Custom folder now:\n"
				+ root + "\n\nWhat was here was copied there on " + DateTime.UtcNow.ToString("yyyy-MM-dd")
				+ ". This folder is no longer used.\n");
			return n;
		}

		/// <summary>
		/// Repackages each completed download whose files still match the hash recorded in its
		/// .complete marker; existing packages are never overwritten.
		/// </summary>
		private static int CopyDownloads(string from, string to)
		{
			if (!Directory.Exists(from)) { return 0; }
			int copied = 0;
			foreach (string entry in Directory.GetDirectories(from))
			{
				string marker = Path.Combine(entry, ".complete");
				if (!File.Exists(marker)) { continue; }
				Hash32 expected;
				if (!Hash32.TryParseHex(File.ReadAllText(marker).Trim(), out expected)) { continue; }
				PackageSnapshot snapshot = PackageSnapshot.FromFolder(entry,
					PackageLimits.Protocol, new List<string>());
				// A missing snapshot or a hash that differs from the marker means the download is
				// incomplete or was altered, so it is skipped rather than repackaged.
				if (snapshot == null || snapshot.Hash != expected) { continue; }
				// preserve only the proved package boundary, not every stale file in the cache entry.
				string fileName = SafeFiles.FileNameFor(
					snapshot.Manifest.Name, ".nqgt", "package");
				string target = Path.Combine(to, fileName);
				// Two downloads whose manifests map to the same file name: the first one written
				// is kept and the later one is dropped.
				if (!File.Exists(target))
				{
					SafeFiles.WriteAtomic(target, snapshot.ToArchive());
					copied++;
				}
			}
			return copied;
		}

		private static int CopyFolders(string from, string to, IReadOnlyList<string> reserved)
		{
			if (!Directory.Exists(from)) { return 0; }
			Directory.CreateDirectory(to);
			int copied = 0;
			foreach (string entry in Directory.GetDirectories(from))
			{
				string name = Path.GetFileName(entry);
				// Dot-folders are hidden or tool folders and are not migrated.
				if (name.StartsWith(".", StringComparison.Ordinal)) { continue; }
				// a folder named like a reserved library folder gets a suffix so it cannot clash with it.
				foreach (string blocked in reserved)
				{
					// For example "Download" becomes "Download-type"; the comparison ignores case,
					// matching case-insensitive file systems.
					if (string.Equals(name, blocked, StringComparison.OrdinalIgnoreCase)) { name += "-type"; }
				}
				string destination = Path.Combine(to, name);
				// An existing destination is left alone, so a folder the author has already made
				// under the new root is never merged into.
				if (Directory.Exists(destination)) { continue; }
				// Stage beside the final folder, then rename once.
				string staging = destination + ".copying";
				// A leftover .copying folder comes from an interrupted run and is thrown away, so
				// a half copy is never renamed into place.
				if (Directory.Exists(staging)) { Directory.Delete(staging, true); }
				CopyTree(entry, staging);
				Directory.Move(staging, destination);
				copied++;
			}
			return copied;
		}

		private static int CopyFiles(string from, string to, string pattern)
		{
			if (!Directory.Exists(from)) { return 0; }
			Directory.CreateDirectory(to);
			int copied = 0;
			foreach (string entry in Directory.GetFiles(from, pattern))
			{
				string target = Path.Combine(to, Path.GetFileName(entry));
				// Never overwrite: the new folder may already hold something the author made since.
				if (!File.Exists(target)) { File.Copy(entry, target); copied++; }
			}
			return copied;
		}

		/// <summary>
		/// Plain recursive copy; files already in the destination are overwritten.
		/// </summary>
		private static void CopyTree(string from, string to)
		{
			Directory.CreateDirectory(to);
			// Overwriting is harmless here because the target is always a fresh staging folder.
			foreach (string file in Directory.GetFiles(from)) { File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true); }
			foreach (string directory in Directory.GetDirectories(from))
			{
				CopyTree(directory, Path.Combine(to, Path.GetFileName(directory)));
			}
		}
	}
}
