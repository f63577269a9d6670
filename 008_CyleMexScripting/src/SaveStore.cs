using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GameCommons.CustomContent;

namespace CyleMex.Scripting
{
    /// <summary>
    /// What game types that keep saves saved (Custom/Saves): one folder per save space (a game type), one per
    /// player key in it, and a JSON file per slot.
    /// </summary>
    public sealed class SaveStore
    {
        public const int MaxSlotBytes = 64 * 1024;
        public const int MaxSlots = 32;
        private static readonly Regex Name = new Regex("^[a-z0-9_-]{1,48}$", RegexOptions.Compiled);

        public SaveStore(string root) { Root = Path.GetFullPath(root); }

        public string Root { get; }

        /// <summary>The save space of a game type played on this PC.</summary>
        public static string LocalSpace(string gameTypeId)
        {
            string id = Regex.Replace((gameTypeId ?? "").ToLowerInvariant(), "[^a-z0-9_-]", "_");
            return string.IsNullOrEmpty(id) ? null : (id.Length > 40 ? id.Substring(0, 40) : id);
        }

        /// <summary>A player's slots in a space, slot name to JSON text.</summary>
        public List<KeyValuePair<string, string>> Load(string space, string player)
        {
            var slots = new List<KeyValuePair<string, string>>();
            string folder = Folder(space, player);
            if (folder == null || !Directory.Exists(folder)) return slots;
            foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                var info = new FileInfo(file);
                if (info.Length > MaxSlotBytes) continue;
                slots.Add(new KeyValuePair<string, string>(Path.GetFileNameWithoutExtension(file),
                    CanonicalText.Decode(File.ReadAllBytes(file), false)));
            }
            return slots;
        }

        /// <summary>Keeps one slot; null when kept, else why not.</summary>
        public string Write(string space, string player, string slot, string json)
        {
            string folder = Folder(space, player);
            if (folder == null) return "no such save space";
            if (slot == null || !Name.IsMatch(slot)) return "the slot's name is not a-z, 0-9, _ or -";
            byte[] bytes = Encoding.UTF8.GetBytes(json ?? "");
            if (bytes.Length > MaxSlotBytes) return "the save is over " + PackageArchive.Kb(MaxSlotBytes);
            string file = Path.Combine(folder, slot + ".json");
            if (!File.Exists(file) && Directory.Exists(folder) && Directory.GetFiles(folder, "*.json").Length >= MaxSlots)
                return "more than " + MaxSlots + " slots";
            try { SafeFiles.WriteAtomic(file, bytes); return null; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return e.Message; }
        }

        private string Folder(string space, string player)
        {
            string key = LocalSpace(player);
            return space != null && Name.IsMatch(space) && key != null ? Path.Combine(Root, space, key) : null;
        }
    }
}
