/*
 * Reads a character's pose file from JSON into rows of per-column poses. From checks the format
 * tag and version, then builds each row whose key parses as an integer. Each column starts from an
 * empty Pose, takes the row's "base" object, and then takes its own object on top; an integer cell
 * is followed to the column it names. Merge sorts keys into show and hide lists, colours, stun,
 * body, and named parts, and MergePart keeps earlier part values unless the JSON sets them.
 * Row.Get clamps its index, so any column number returns a pose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace CyleMex.View3D
{
    /// <summary>
    /// The pose file: the character model posed per row and column.
    ///
    /// Parts at a cell: a base pose, then the cell's own, laid onto it rather than
    /// replacing it.
    ///
    /// A cell may be an object, or a column index, which points at the cell to use and
    /// nothing else.
    /// </summary>
    public sealed class FighterPoses
    {
        /// <summary>The easing used by rows that give none of their own.</summary>
        public float Ease = 0.5f;

        /// <summary>
        /// Rows keyed by row number, which need not be contiguous; GetRow gives null for a missing
        /// row.
        /// </summary>
        private readonly Dictionary<int, Row> rows = new Dictionary<int, Row>();

        public Row GetRow(int row) => rows.TryGetValue(row, out Row r) ? r : null;

        public static FighterPoses Parse(string json) => From(JObject.Parse(json));

        public static FighterPoses From(JObject root)
        {
            if ((string)root["format"] != "nq-poses") throw new InvalidDataException("not an nq-poses file");
            // A missing version counts as 1.
            if (((int?)root["version"] ?? 1) > 1) throw new InvalidDataException("the poses are newer than this game");
            // The file's ease is clamped to 0.01 through 1.
            var poses = new FighterPoses { Ease = Mathf.Clamp((float?)root["ease"] ?? 0.5f, 0.01f, 1f) };
            // Keys that are not integers, and values that are not objects, are skipped.
            if (root["rows"] is JObject list)
                foreach (JProperty p in list.Properties())
                    if (int.TryParse(p.Name, out int index) && p.Value is JObject row)
                        poses.rows[index] = ParseRow(row, poses.Ease);
            return poses;
        }

        private static Row ParseRow(JObject json, float ease)
        {
            var row = new Row
            {
                Name = (string)json["name"],
                Ease = Mathf.Clamp((float?)json["ease"] ?? ease, 0.01f, 1f),
                Spin = (float?)json["spin"] ?? 0,
                Glide = (bool?)json["glide"] ?? false
            };
            var shared = json["base"] as JObject;
            var drawn = json["columns"] as JArray;
            // At least one column, so a row without columns still gets one pose built from base
            // alone.
            int count = Math.Max(1, drawn?.Count ?? 0);
            row.Columns = new Pose[count];
            for (int i = 0; i < count; i++)
            {
                JToken cell = drawn != null && i < drawn.Count ? drawn[i] : null;
                // Follows integer cells up to 8 hops. In [ {…}, 0, 1 ], column 2 goes to 1, then
                // to 0, and uses that object; a chain still an integer after 8 hops gets only the
                // base pose.
                for (int step = 0; cell is not null && cell.Type == JTokenType.Integer && step < 8; step++)
                {
                    // Out-of-range targets are clamped: 5 in a three-column row points at column
                    // 2.
                    int to = Mathf.Clamp((int)cell, 0, drawn.Count - 1);
                    cell = drawn[to];
                }
                var column = new Pose();
                // The base pose goes in first, so the cell's values overwrite it.
                if (shared != null) Merge(column, shared);
                if (cell is JObject obj)
                {
                    Merge(column, obj);
                    // A cell that shows a part removes it from the base's hide set, and one that
                    // hides a part removes it from the base's show set, so the cell decides.
                    foreach (string draw in Names(obj["show"])) column.Hide.Remove(draw);
                    foreach (string drop in Names(obj["hide"])) column.Show.Remove(drop);
                }
                row.Columns[i] = column;
            }
            return row;
        }

        private static void Merge(Pose pose, JObject json)
        {
            foreach (JProperty p in json.Properties())
                switch (p.Name)
                {
                    case "show":
                        foreach (string name in Names(p.Value)) pose.Show.Add(name);
                        break;
                    case "hide":
                        foreach (string name in Names(p.Value)) pose.Hide.Add(name);
                        break;
                    case "color":
                        if (p.Value is JObject colors)
                            foreach (JProperty c in colors.Properties())
                                pose.Colors[c.Name] = Presentation.TeamColors.Parse("#" + (string)c.Value, Color.magenta);
                        break;
                    case "stun":
                        // A null value gives true.
                        pose.Stun = (bool?)p.Value ?? true;
                        break;
                    case "body":
                        if (p.Value is JObject body) pose.Body = MergePart(pose.Body, body);
                        break;
                    default:
                        // Any other key with an object value is a named part; other values are
                        // ignored.
                        if (p.Value is JObject part)
                        {
                            // A part absent so far leaves existing null, so MergePart starts from
                            // defaults.
                            pose.Parts.TryGetValue(p.Name, out PartPose existing);
                            pose.Parts[p.Name] = MergePart(existing, part);
                        }
                        break;
                }
        }

        /// <summary>Only what is written changes: a part keeps what it already had from
        /// the shared pose.</summary>
        private static PartPose MergePart(PartPose existing, JObject json)
        {
            var part = new PartPose
            {
                HasAt = existing?.HasAt ?? false,
                At = existing?.At ?? default,
                Turn = existing?.Turn ?? Quaternion.identity,
                Scale = existing?.Scale ?? 1f
            };
            if (Vector(json["at"], out Vector3 at)) { part.HasAt = true; part.At = at; }
            if (Vector(json["turn"], out Vector3 turn)) part.Turn = Quaternion.Euler(turn);
            // A "scale" key present but null sets the scale to 1.
            if (json["scale"] != null) part.Scale = (float?)json["scale"] ?? 1f;
            return part;
        }

        private static bool Vector(JToken token, out Vector3 value)
        {
            value = default;
            // Only an array of exactly three numbers counts as a vector.
            if (token is not JArray a || a.Count != 3) return false;
            value = new Vector3((float)a[0], (float)a[1], (float)a[2]);
            return true;
        }

        private static IEnumerable<string> Names(JToken token)
        {
            // A token that is not an array yields nothing, and non-string entries are skipped.
            if (token is JArray list)
                foreach (JToken t in list)
                    if (t.Type == JTokenType.String) yield return (string)t;
        }

        public sealed class Row
        {
            public string Name;
            public float Ease;
            /// <summary>Degrees turned about Y.</summary>
            public float Spin;
            /// <summary>Whether the body moves at a steady speed between cells.</summary>
            public bool Glide;
            public Pose[] Columns;

            /// <summary>
            /// The index is clamped: -1 gives column 0, and any index past the end gives the last
            /// column.
            /// </summary>
            public Pose Get(int column) => Columns[Mathf.Clamp(column, 0, Columns.Length - 1)];
        }

        public sealed class Pose
        {
            public PartPose Body;
            public readonly Dictionary<string, PartPose> Parts = new Dictionary<string, PartPose>();
            public readonly HashSet<string> Show = new HashSet<string>();
            public readonly HashSet<string> Hide = new HashSet<string>();
            public readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();
            public bool Stun = true;

            /// <summary>Whether a part's own sprite is the one shown: the given exceptions
            /// are the ones that say so directly, over what the part does by itself.</summary>
            public bool Shows(string part, bool hiddenByDefault)
                => Show.Contains(part) || (!hiddenByDefault && !Hide.Contains(part));
        }

        public sealed class PartPose
        {
            public bool HasAt;
            public Vector3 At;
            public Quaternion Turn = Quaternion.identity;
            public float Scale = 1f;
        }
    }
}
