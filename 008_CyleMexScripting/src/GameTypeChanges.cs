using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting
{
    /// <summary>
    /// What makes a game type different from Standard, in plain words, so "what do I get?" and
    /// "what did I change?" read alike.
    ///
    /// Free functions of two <see cref="ContentDatabase"/>s: no Unity and no disk. Deterministic
    /// for a pair, so a build plan that shows it agrees with the stamp the build writes moments later.
    /// </summary>
    public sealed class GameTypeChanges
    {
        public readonly List<(string, double?, double?)> Numbers = new List<(string, double?, double?)>();
        public readonly List<string> ClassesAdded = new List<string>();
        public readonly List<string> ClassesRemoved = new List<string>();
        public readonly List<string> ArenasAdded = new List<string>();
        public readonly List<string> ArenasRemoved = new List<string>();
        public readonly List<string> ModesAdded = new List<string>();
        public readonly List<string> ModesRemoved = new List<string>();
        public readonly List<string> Scripts = new List<string>();
        public int OtherFiles;

        /// <summary>
        /// True only when no list has entries and no other file changed; Lines then returns no
        /// lines.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return Numbers.Count == 0
                    && ClassesAdded.Count == 0 && ClassesRemoved.Count == 0
                    && ArenasAdded.Count == 0 && ArenasRemoved.Count == 0
                    && ModesAdded.Count == 0 && ModesRemoved.Count == 0
                    && Scripts.Count == 0 && OtherFiles == 0;
            }
        }

        public static GameTypeChanges Between(ContentDatabase before, ContentDatabase after)
        {
            var c = new GameTypeChanges();
            // A missing database yields an empty result rather than an exception, so IsEmpty reads
            // true.
            if (before == null || after == null) return c;

            CompareNumbers(before.Tuning, after.Tuning, c.Numbers);
            Compare(Classes(before), Classes(after), c.ClassesAdded, c.ClassesRemoved);
            Compare(Arenas(before), Arenas(after), c.ArenasAdded, c.ArenasRemoved);
            Compare(Modes(before), Modes(after), c.ModesAdded, c.ModesRemoved);
            CompareFiles(before.Package, after.Package, c);
            return c;
        }

        /// <summary>The stamp's shape: one line for changed numbers, one per kind of content added or
        /// removed, one for changed files.</summary>
        public List<string> Lines()
        {
            var lines = new List<string>();
            // Numbers are capped at Listed entries before line breaking. A path present on one
            // side only reads as, for example, "speed none → 2".
            ChangeLines.Add(lines, "Numbers", Numbers.Select(n => n.Item1 + " " + Shown(n.Item2) + " → " + Shown(n.Item3)).ToList(), Listed);
            AddedRemoved(lines, "Classes", ClassesAdded, ClassesRemoved);
            AddedRemoved(lines, "Arenas", ArenasAdded, ArenasRemoved);
            AddedRemoved(lines, "Modes", ModesAdded, ModesRemoved);

            var shown = Scripts.Take(Listed).ToList();
            int hidden = Scripts.Count - shown.Count;
            // Scripts are capped here rather than in ChangeLines.Add, so the overflow wording can
            // say "script". Given 8 scripts and 2 other files, this gives six paths, "2 more
            // scripts", "and 2 other files".
            if (hidden > 0) shown.Add(hidden + " more script" + (hidden == 1 ? "" : "s"));
            if (OtherFiles > 0)
                shown.Add(Scripts.Count == 0
                    ? OtherFiles + " file" + (OtherFiles == 1 ? "" : "s")
                    : "and " + OtherFiles + " other file" + (OtherFiles == 1 ? "" : "s"));
            // Passing int.MaxValue keeps the count items added above from being capped a second
            // time.
            ChangeLines.Add(lines, Scripts.Count > 0 ? "Scripts changed" : "Files changed", shown, int.MaxValue);

            return lines;
        }

        public const int Listed = 6;

        private static void AddedRemoved(List<string> lines, string what, List<string> added, List<string> removed)
        {
            var parts = new List<string>();
            if (added.Count > 0) parts.Add("added: " + Names(added));
            if (removed.Count > 0) parts.Add("removed: " + Names(removed));
            ChangeLines.Add(lines, what, parts, int.MaxValue);
        }

        private static string Names(List<string> names)
        {
            string shown = string.Join(", ", names.Take(Listed));
            // Seven names give six names followed by "and 1 more".
            return names.Count <= Listed ? shown : shown + " and " + (names.Count - Listed) + " more";
        }

        private static string Shown(double? value)
        {
            return value == null ? "none" : StableJson.Number(value.Value);
        }

        /// <summary>Numbers are compared as leaves a renderer can read, not as two blobs: a path that
        /// only one file has is a change, and reordering anything is not.</summary>
        private static void CompareNumbers(JObject before, JObject after, List<(string, double?, double?)> into)
        {
            var a = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var kv in TuningPatch.Leaves(before ?? new JObject())) a[kv.Key] = kv.Value;
            var b = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var kv in TuningPatch.Leaves(after ?? new JObject())) b[kv.Key] = kv.Value;

            foreach (string path in a.Keys.Union(b.Keys).OrderBy(k => k, StringComparer.Ordinal))
            {
                // A path missing on one side becomes a null in the tuple, which Lines shows as
                // "none".
                bool hadBefore = a.TryGetValue(path, out double x), hadAfter = b.TryGetValue(path, out double y);
                // Exact equality: any difference in value, however small, is reported.
                if (hadBefore && hadAfter && x == y) continue;
                into.Add((path, hadBefore ? (double?)x : null, hadAfter ? (double?)y : null));
            }
        }

        private static void Compare(List<(string, string)> before, List<(string, string)> after, List<string> added, List<string> removed)
        {
            // Ids match case-insensitively, so renaming only the case of an id is neither an add
            // nor a remove.
            var beforeIds = new HashSet<string>(before.Select(x => x.Item1), StringComparer.OrdinalIgnoreCase);
            var afterIds = new HashSet<string>(after.Select(x => x.Item1), StringComparer.OrdinalIgnoreCase);
            // Added and removed lists carry display names, not ids, in menu order of the side they
            // came from.
            foreach (var x in after) if (!beforeIds.Contains(x.Item1)) added.Add(x.Item2);
            foreach (var x in before) if (!afterIds.Contains(x.Item1)) removed.Add(x.Item2);
        }

        /// <summary>What the menu shows for each kind of content -- id, and the name the menu gives
        /// it -- in the same order it is offered.</summary>
        private static List<(string, string)> Classes(ContentDatabase db)
        {
            // Ordering by menu order and then by ordinal id keeps output deterministic even when
            // menu orders tie.
            return db.Fighters.AllJson
                .Where(c => c.playable && !c.nonCombatant)
                .OrderBy(c => c.menuOrder).ThenBy(c => c.id, StringComparer.Ordinal)
                .Select(c => (c.id, string.IsNullOrWhiteSpace(c.displayName) ? c.id : c.displayName.Trim()))
                .ToList();
        }

        private static List<(string, string)> Arenas(ContentDatabase db)
        {
            return db.Arenas.All.Where(a => a.selectable)
                .OrderBy(a => a.menuOrder).ThenBy(a => a.id, StringComparer.Ordinal)
                .Select(a => (a.id, string.IsNullOrWhiteSpace(a.displayName) ? a.id : a.displayName.Trim()))
                .ToList();
        }

        private static List<(string, string)> Modes(ContentDatabase db)
        {
            return db.Modes.AllJson
                .OrderBy(m => m.menuOrder).ThenBy(m => m.id, StringComparer.Ordinal)
                .Select(m => (m.id, string.IsNullOrWhiteSpace(m.displayName) ? m.id : m.displayName.Trim()))
                .ToList();
        }

        /// <summary>Everything the game loads by path -- scripts, packages, art -- compared by bytes.
        /// A new file counts; the paths every build writes itself do not.</summary>
        private static void CompareFiles(PackageSnapshot before, PackageSnapshot after, GameTypeChanges c)
        {
            var files = new SortedSet<string>(StringComparer.Ordinal);
            if (before != null) files.UnionWith(before.Paths);
            if (after != null) files.UnionWith(after.Paths);
            foreach (string path in files)
            {
                // These paths are written by every build, so a difference in them says nothing
                // about what the author changed.
                if (path == "gametype.json" || path == "system/tuning.patch.json" || path == "readme.md") continue;
                byte[] a = before?.GetBytes(path), b = after?.GetBytes(path);
                // A path present on only one side has a null array and is counted as changed, so
                // added and deleted files both show.
                if (a != null && b != null && a.SequenceEqual(b)) continue;
                if (path.EndsWith(".lua", StringComparison.OrdinalIgnoreCase)) c.Scripts.Add(path);
                else c.OtherFiles++;
            }
        }
    }

    /// <summary>
    /// The shared gate on a change listing: a stamp line must stay under the 400-byte budget, and a
    /// long list must not become one line per item. Static and Unity-free, so how long a game type
    /// may say is decided once.
    /// </summary>
    public static class ChangeLines
    {
        /// <summary>
        /// This is a budget in UTF-8 bytes, not characters; the "·" separator alone takes two
        /// bytes.
        /// </summary>
        public const int MaxBytes = 400;

        /// <summary>A list that names itself stays readable: past <paramref name="listed"/> the rest
        /// become "and N more". A line is broken before an item would take it past the budget in
        /// bytes, and never mid-name.</summary>
        public static void Add(List<string> lines, string lead, IReadOnlyList<string> items, int listed = int.MaxValue)
        {
            if (items == null || items.Count == 0) return;
            var shown = items.Take(listed).ToList();
            // With listed 6 and 9 items, six are shown and "and 3 more" is added as a seventh
            // item.
            if (items.Count > shown.Count) shown.Add("and " + (items.Count - shown.Count) + " more");

            var sb = new StringBuilder(lead + ": ");
            bool first = true;
            foreach (string item in shown)
            {
                string sep = first ? "" : " · ";
                // The byte count includes the closing period, so the finished line stays within
                // MaxBytes. The first item is always taken, so one item longer than the budget
                // still makes a line that goes over it.
                if (!first && Encoding.UTF8.GetByteCount(sb + sep + item + ".") > MaxBytes)
                {
                    lines.Add(sb + ".");
                    // Continuation lines repeat the lead so each line reads alone; the separator
                    // is dropped at the start of a line.
                    sb.Clear().Append(lead).Append(" (more): ");
                    sep = "";
                }
                sb.Append(sep).Append(item);
                first = false;
            }
            lines.Add(sb + ".");
        }
    }
}
