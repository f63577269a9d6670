/*
 * Validates the JSON author files of the 3D view (models, poses and arena dressings) and maps
 * between package paths and kind/id pairs. Read parses the text and passes the object to Check,
 * which picks a checker by folder kind. CheckModel walks each part, totalling vertices, triangles
 * and submeshes and collecting a name-to-parent map that CheckParents tests for broken or looping
 * chains. CheckPoses and CheckDressing follow the same pattern through small shared helpers. Every
 * checker writes into one Problems collector, which keeps at most four lines; its Full flag is
 * what stops the loops early.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting
{
    /// <summary>
    /// The structure stage of the 3D view's author files: <c>view3d/&lt;kind&gt;/&lt;id&gt;.json</c>,
    /// for the kinds in the folder constants below. A model is a mesh with a rig of parts;
    /// poses give its parts expressions to show; a dressing places models around an arena.
    /// </summary>
    public static class ModelFiles
    {
        /// <summary>The folders, and so the kinds: one per kind of mesh-with-rig file.</summary>
        public const string Fighters = "fighters";
        public const string Poses = "poses";
        public const string Actors = "actors";
        public const string Statuses = "statuses";
        public const string Effects = "effects";
        public const string Arenas = "arenas";

        /// <summary>The limits a file is held to. <see cref="MaxPartVertices"/>(65535) is the most
        /// vertices a single part may have.</summary>
        public const int MaxParts = 64;
        public const int MaxPartVertices = 65535;
        /// <summary>
        /// Unlike MaxPartVertices, this and the next two limits apply to sums over all parts of one
        /// model, which CheckModel adds up as it goes.
        /// </summary>
        public const int MaxVertices = 131072;
        public const int MaxTriangles = 262144;
        public const int MaxSubmeshes = 256;
        /// <summary>
        /// Every number any checker accepts must be finite and within plus or minus this value,
        /// because Number enforces it and all the numeric helpers go through Number.
        /// </summary>
        public const double MaxNumber = 10000;
        public const int MaxNameChars = 64;
        public const int MaxListItems = 64;
        public const int MaxPoseRows = 64;
        public const int MaxPoseColumns = 64;
        public const int MaxPoseParts = 64;
        /// <summary>The sprite file's columns and rows: a frame is 0 to 1023.</summary>
        public const int MaxFrame = 1023;
        public const int MaxDressingObjects = 1024;
        public const int MaxDressingDecor = 512;
        /// <summary>
        /// Problems stops recording after this many lines, and most loops test Full so they stop
        /// early. Read keeps only the first of these lines.
        /// </summary>
        private const int MaxProblems = 4;
        /// <summary>
        /// Matches exactly six hex digits in either case, with no leading '#'. Submesh colours and
        /// pose colour overrides are both checked against it.
        /// </summary>
        private static readonly Regex Hex = new Regex("^[0-9a-fA-F]{6}$", RegexOptions.CultureInvariant);

        /// <summary>The package path a model lives at, or null when the id could not name one.</summary>
        public static string PathOf(string kind, string id)
        {
            // An empty id, or a kind that PackageRules rejects as a folder, gives null before any
            // path is built.
            if (string.IsNullOrEmpty(id) || !PackageRules.IsModelFolder(kind))
            {
                return null;
            }
            // Only the id is lowercased, so "Knight" under "fighters" becomes
            // view3d/fighters/knight.json. The finished path must then also pass
            // PackageRules.IsModel.
            string path = "view3d/" + kind + "/" + id.ToLowerInvariant() + ".json";
            return PackageRules.IsModel(path) ? path : null;
        }

        /// <summary>Reads the kind and id out of a package path (false when it is no model file).</summary>
        public static bool TrySplit(string path, out string kind, out string id)
        {
            // Both outputs are cleared first, so a caller gets null for kind and id whenever the
            // method returns false.
            kind = id = null;
            if (!PackageRules.IsModel(path))
            {
                return false;
            }
            // This is reached only for paths PackageRules.IsModel accepts. For
            // "view3d/poses/x.json" the split gives kind "poses" (the second segment) and id "x"
            // (the third segment without its ".json").
            string[] parts = path.Split('/');
            kind = parts[1];
            id = parts[2].Substring(0, parts[2].Length - ".json".Length);
            return true;
        }

        /// <summary>
        /// The user's file, checked: the well-formed JSON object, or null with the problem.
        /// Designer mistakes are problem lines here; nothing that reads the file can throw.
        /// </summary>
        public static JObject Read(string kind, string text, int maxDepth, out string problem)
        {
            JObject doc;
            try
            {
                // A null text is parsed as an empty string, so it lands in the same catch as any
                // other bad input. maxDepth is passed through to the parser unchanged.
                doc = GameTypeManifest.ParseObject(text ?? "", maxDepth);
            }
            catch (Exception error)
            {
                // Any exception from parsing becomes a problem line carrying the exception's
                // message, so Read itself never throws for bad text.
                problem = "not valid JSON: " + error.Message;
                return null;
            }
            List<string> problems = Check(kind, doc);
            // Check may return up to four lines, but Read reports only the first. The document is
            // returned only when there are none.
            problem = problems.Count > 0 ? problems[0] : null;
            return problem == null ? doc : null;
        }

        /// <summary>
        /// The shape a file must have, as problem lines (at most <see cref="MaxProblems"/>).
        /// </summary>
        public static List<string> Check(string kind, JObject doc)
        {
            // One collector is shared by the chosen checker and all its helpers, so the cap of
            // four lines applies to the file as a whole.
            Problems problems = new Problems();
            switch (kind)
            {
            // Four of the kinds share one model format. Poses and arenas each have their own.
            case Fighters:
            case Actors:
            case Statuses:
            case Effects:
                CheckModel(doc, problems);
                break;
            case Poses:
                CheckPoses(doc, problems);
                break;
            case Arenas:
                CheckDressing(doc, problems);
                break;
            default:
                // An unknown kind becomes a problem line and is not thrown, so a bad folder name
                // reads like any other file mistake.
                problems.Add("'" + kind + "' is not a 3D view folder");
                break;
            }
            return problems.List;
        }

        private static void CheckModel(JObject doc, Problems p)
        {
            // A wrong or missing format stops the check at once. Every later check assumes the
            // file really is a model.
            if (Text(doc["format"]) != "nq-model")
            {
                p.Add("not an nq-model file (it needs \"format\": \"nq-model\")");
                return;
            }
            // The optional top-level fields are each checked on their own and may add several
            // lines. The parts are looked at only if the collector still has room.
            CheckVersion(doc, "model", p);
            OptionalText(doc, "id", MaxNameChars, p);
            // radius must be above 0, while pixels and lift may be 0 itself. None of the three may
            // be JSON null, because Number rejects a null token.
            OptionalNumber(doc, "radius", p, 0, false);
            OptionalNumber(doc, "pixels", p, 0, true);
            OptionalNumber(doc, "lift", p, 0, true);
            OptionalChoice(doc, "fit", p, null, "hitbox");
            OptionalChoice(doc, "fitShape", p, null, "circle", "box");
            OptionalChoice(doc, "anchor", p, null, "body", "head", "top");
            // true lets an explicit null pass for these two flags. A part's 'hidden' is stricter.
            OptionalBool(doc, "fitHeight", true, p);
            OptionalBool(doc, "shadow", true, p);
            CheckAnchors(doc["anchors"], p);
            if (p.Full)
            {
                return;
            }
            JArray parts = doc["parts"] as JArray;
            // An empty list and a list longer than MaxParts (64) get the same message.
            if (parts == null || parts.Count == 0 || parts.Count > MaxParts)
            {
                p.Add(string.Format("'parts' must be a list of 1 to {0} parts", MaxParts));
                return;
            }
            // The map is keyed by part name and holds each part's parent name, or null for a root.
            // CheckPart fills it and CheckParents reads it.
            var parents = new Dictionary<string, string>(StringComparer.Ordinal);
            int vertices = 0;
            int triangles = 0;
            int submeshes = 0;
            // Each part adds to the three running totals by ref. The loop stops as soon as four
            // problems are recorded.
            for (int i = 0; i < parts.Count && !p.Full; i++)
            {
                CheckPart(parts[i], i, parents, ref vertices, ref triangles, ref submeshes, p);
            }
            if (p.Full)
            {
                return;
            }
            // The totals may have stopped growing early. CheckPart returns once the submesh or
            // triangle sum passes its limit, leaving the report of that total to these lines.
            if (vertices > MaxVertices)
            {
                p.Add(string.Format("{0} vertices in all, over the {1} a model may have", vertices, MaxVertices));
            }
            if (triangles > MaxTriangles)
            {
                p.Add(string.Format("{0} triangles in all, over the {1} a model may have", triangles, MaxTriangles));
            }
            if (submeshes > MaxSubmeshes)
            {
                p.Add(string.Format("{0} colours (submeshes) in all, over the {1} a model may have", submeshes, MaxSubmeshes));
            }
            // Parents are checked last, only after every part's name is in the map, since a parent
            // may be named before it is declared.
            CheckParents(parents, p);
        }

        private static void CheckPart(JToken token, int index, Dictionary<string, string> parents, ref int vertices, ref int triangles, ref int submeshes, Problems p)
        {
            JObject part = token as JObject;
            if (part == null)
            {
                p.Add(string.Format("part {0} must be an object", index));
                return;
            }
            string name = Text(part["name"]);
            // A name must be a string of 1 to 64 characters. A missing or non-string name reads as
            // null through Text and fails here.
            if (string.IsNullOrEmpty(name) || name.Length > MaxNameChars)
            {
                p.Add(string.Format("part {0} needs a name of 1 to {1} characters", index, MaxNameChars));
                return;
            }
            string at = "part '" + name + "'";
            // The duplicate check happens before this part is added to the map, so the second part
            // with a name is the one reported.
            if (parents.ContainsKey(name))
            {
                p.Add("two parts are called '" + name + "' (poses name parts: each needs its own name)");
                return;
            }
            JToken parent = part["parent"];
            // A missing parent and a JSON null both mean a root part. Any other type, such as a
            // number, is rejected.
            if (parent != null && parent.Type != JTokenType.Null && parent.Type != JTokenType.String)
            {
                p.Add(at + ": 'parent' must be another part's name, or null");
                return;
            }
            // The part is recorded before its geometry is checked, so CheckParents still sees it
            // even if a later check below fails.
            parents[name] = Text(parent);
            JArray positions = part["positions"] as JArray;
            if (positions == null || positions.Count % 3 != 0)
            {
                p.Add(at + ": 'positions' must be a list of x, y, z numbers (its length a multiple of 3)");
                return;
            }
            // Vertex count is one third of the flat list, so 12 numbers make 4 vertices. This
            // count also bounds the triangle indices further down.
            int vertexCount = positions.Count / 3;
            if (vertexCount > MaxPartVertices)
            {
                p.Add(string.Format("{0}: {1} vertices, over the {2} a part may have (split it into parts)", at, vertexCount, MaxPartVertices));
                return;
            }
            // The count joins the model total before its values are checked. A part with a bad
            // position still counts toward MaxVertices.
            vertices += vertexCount;
            if (!AllNumbers(positions))
            {
                p.Add(string.Format("{0}: a position is not a number within ±{1:0}", at, MaxNumber));
                return;
            }
            JToken normals = part["normals"];
            // Normals are optional, but if they are given there must be exactly as many numbers as
            // in positions, one x, y, z per vertex.
            if (normals != null && normals.Type != JTokenType.Null)
            {
                JArray list = normals as JArray;
                if (list == null || list.Count != positions.Count)
                {
                    p.Add(at + ": 'normals' must have as many numbers as 'positions' (one x, y, z per vertex), or be left out");
                    return;
                }
                if (!AllNumbers(list))
                {
                    p.Add(string.Format("{0}: a normal is not a number within ±{1:0}", at, MaxNumber));
                    return;
                }
            }
            OptionalVector(part, "pivot", 3, p, at);
            OptionalVector(part, "spin", 3, p, at);
            OptionalBool(part, "hidden", false, p, at);
            // cols and rows are lists of sprite frames of at most MaxParts entries, each 0 to
            // MaxFrame.
            OptionalChoice(part, "tint", p, at, "plain", "tinted");
            OptionalFrames(part, "cols", p, at);
            OptionalFrames(part, "rows", p, at);
            // Submeshes are checked only if the optional fields above left room for more problems.
            if (p.Full)
            {
                return;
            }
            JArray colors = part["submeshes"] as JArray;
            if (colors == null)
            {
                p.Add(at + ": 'submeshes' must be a list of colours, each with its triangles");
                return;
            }
            // The submesh count is added before any submesh is checked, so the model total grows
            // even for a part whose colours turn out bad.
            submeshes += colors.Count;
            if (submeshes > MaxSubmeshes)
            {
                return; // the caller reports the total
            }
            // Only the first bad submesh of a part is reported, because every failure returns from
            // the part.
            foreach (JToken item in colors)
            {
                JObject color = item as JObject;
                if (color == null)
                {
                    p.Add(at + ": a submesh must be an object with a colour and triangles");
                    return;
                }
                string hex = Text(color["color"]);
                if (hex == null || !Hex.IsMatch(hex))
                {
                    p.Add(at + ": a submesh's 'color' must be six hex digits (\"rrggbb\")");
                    return;
                }
                OptionalText(color, "material", MaxNameChars, p, at);
                // The triangle total is passed by ref and grows only when this submesh's whole
                // list is valid.
                string trouble = Triangles(color["triangles"], vertexCount, ref triangles);
                if (trouble != null)
                {
                    p.Add(at + ": " + trouble);
                    return;
                }
                if (triangles > MaxTriangles)
                {
                    return; // the caller reports the total
                }
            }
        }

        private static string Triangles(JToken token, int vertices, ref int triangles)
        {
            JArray list = token as JArray;
            if (list == null)
            {
                // Each error comes back as a sentence. CheckPart adds the part name in front
                // before recording it.
                return "a submesh needs 'triangles', a list of vertex indices";
            }
            if (list.Count % 3 != 0)
            {
                return "a triangle list isn't whole triangles (its length must be a multiple of 3)";
            }
            foreach (JToken index in list)
            {
                long value;
                // Whole accepts only JSON integers that fit in a long, so a float such as 1.0 or a
                // very large integer is rejected here.
                if (!Whole(index, out value))
                {
                    return "a triangle's indices must be whole numbers";
                }
                // Indices refer to this part's own vertices. With 4 vertices, 0 to 3 are allowed,
                // and an index of 4 gives "points past the part's 4 vertices (index 4)".
                if (value < 0 || value >= vertices)
                {
                    return string.Format("a triangle points past the part's {0} vertices (index {1})", vertices, value);
                }
            }
            // Each group of three indices is one triangle, so a list of 9 adds 3.
            triangles += list.Count / 3;
            return null;
        }

        private static void CheckParents(Dictionary<string, string> parents, Problems p)
        {
            foreach (KeyValuePair<string, string> part in parents)
            {
                // Root parts have a null parent and need no check.
                if (part.Value == null)
                {
                    continue;
                }
                if (part.Value == part.Key)
                {
                    p.Add("part '" + part.Key + "' is its own parent");
                    return;
                }
                // Parent names must match exactly, since the map uses ordinal comparison.
                if (!parents.ContainsKey(part.Value))
                {
                    p.Add("part '" + part.Key + "' hangs from '" + part.Value + "', which is not a part of the model");
                    return;
                }
                // Follow the chain up: reaching the top proves there is no cycle, and if it
                // ever passes every part, something is off.
                string up = part.Value;
                // For parts A whose parent is B and B whose parent is A, checking A gives up = B
                // at step 0, then TryGetValue moves up to A, and step 1 sees up == A and reports
                // the loop. The steps bound also ends the walk if a loop does not pass back
                // through the part being checked.
                for (int steps = 0; up != null; steps++)
                {
                    if (steps > parents.Count || up == part.Key)
                    {
                        p.Add("part '" + part.Key + "' hangs from itself through its parents");
                        return;
                    }
                    // TryGetValue sets up to the parent's parent, or to null at a root, which ends
                    // the loop. A missing name also gives null here.
                    parents.TryGetValue(up, out up);
                }
            }
        }

        private static void CheckAnchors(JToken token, Problems p)
        {
            // Anchors are optional; a missing field and a JSON null are both accepted.
            if (token == null || token.Type == JTokenType.Null)
            {
                return;
            }
            JObject anchors = token as JObject;
            if (anchors == null || anchors.Count > MaxListItems)
            {
                p.Add(string.Format("'anchors' must be an object of at most {0} named points", MaxListItems));
                return;
            }
            foreach (JProperty anchor in anchors.Properties())
            {
                // Each anchor's value must be exactly three numbers. Only the first bad anchor is
                // reported, with a long name shortened by Clip.
                if (anchor.Name.Length == 0 || anchor.Name.Length > MaxNameChars || !Vector(anchor.Value, 3))
                {
                    p.Add(string.Format("anchor '{0}' must be named (1 to {1} characters) and be three numbers within ±{2:0}", Clip(anchor.Name), MaxNameChars, MaxNumber));
                    return;
                }
            }
        }

        private static void CheckVersion(JObject doc, string what, Problems p)
        {
            JToken version = doc["version"];
            // A missing version is accepted. An explicit null is not a whole number and falls to
            // the next check.
            if (version == null)
            {
                return;
            }
            long value;
            // Non-integers and negative integers get the same message. Both 0 and 1 pass without a
            // line.
            if (!Whole(version, out value) || value < 0)
            {
                p.Add("'version' must be 1");
                return;
            }
            // Only versions above 1 get the "newer" message, naming the kind through the 'what'
            // argument.
            if (value > 1)
            {
                p.Add(string.Format("{0} version {1} is newer than this game reads (1)", what, value));
            }
        }

        private static void CheckPoses(JObject doc, Problems p)
        {
            if (Text(doc["format"]) != "nq-poses")
            {
                p.Add("not an nq-poses file (it needs \"format\": \"nq-poses\")");
                return;
            }
            CheckVersion(doc, Poses, p);
            OptionalText(doc, "id", MaxNameChars, p);
            // The file-wide ease must be from 0 to 1, both ends included.
            OptionalNumber(doc, "ease", p, 0, true, 1);
            JToken rows = doc["rows"];
            // rows is optional. The check also stops here once the collector is full.
            if (rows == null || rows.Type == JTokenType.Null || p.Full)
            {
                return;
            }
            JObject table = rows as JObject;
            if (table == null || table.Count > MaxPoseRows)
            {
                p.Add(string.Format("'rows' must be an object of at most {0} rows, keyed by sprite row (\"1\", \"2\", ...)", MaxPoseRows));
                return;
            }
            foreach (JProperty entry in table.Properties())
            {
                if (p.Full)
                {
                    break;
                }
                int row;
                // NumberStyles.None rejects signs, spaces and decimal points, so "-1" and " 2"
                // fail while "01" is read as row 1. Rows above 1023 also fail.
                if (!int.TryParse(entry.Name, NumberStyles.None, CultureInfo.InvariantCulture, out row) || row > MaxFrame)
                {
                    p.Add(string.Format("rows: '{0}' is not a sprite row (a whole number 0 to {1})", Clip(entry.Name), MaxFrame));
                    // A bad row key ends the whole row loop, so later rows are not checked. The
                    // per-field checks just below add lines but keep going.
                    break;
                }
                string at = "row " + row;
                JObject spec = entry.Value as JObject;
                if (spec == null)
                {
                    p.Add(at + " must be an object (a name, a base pose and columns)");
                    break;
                }
                // A row's display name may be up to 500 characters, longer than the 64 allowed for
                // part names.
                OptionalText(spec, "name", 500, p, at);
                OptionalNumber(spec, "ease", p, 0, true, 1, at);
                OptionalNumber(spec, "spin", p, -MaxNumber, true, MaxNumber, at);
                OptionalBool(spec, "glide", true, p, at);
                JToken baseToken = spec["base"];
                if (baseToken != null && baseToken.Type != JTokenType.Null)
                {
                    CheckPose(baseToken, at + " base", p);
                }
                JToken columns = spec["columns"];
                if (columns != null && columns.Type != JTokenType.Null)
                {
                    JArray list = columns as JArray;
                    if (list == null || list.Count > MaxPoseColumns)
                    {
                        p.Add(string.Format("{0}: 'columns' must be a list of at most {1} poses", at, MaxPoseColumns));
                        break;
                    }
                    for (int column = 0; column < list.Count && !p.Full; column++)
                    {
                        JToken token = list[column];
                        // An integer column is a reference to another column's pose and not a pose
                        // of its own, so only its range is checked.
                        if (token.Type == JTokenType.Integer)
                        {
                            // A column may reuse another column's pose by its number.
                            long reused;
                            // The index must lie inside this row's own columns list. With 5
                            // columns, 0 to 4 are allowed, and the limits in the message come from
                            // list.Count - 1.
                            if (!Whole(token, out reused) || reused < 0 || reused >= list.Count)
                            {
                                p.Add(string.Format("{0} column {1}: a number reuses another column of the row (0 to {2})", at, column, list.Count - 1));
                            }
                        }
                        else
                        {
                            CheckPose(token, string.Format("{0} column {1}", at, column), p);
                        }
                    }
                }
            }
        }

        private static void CheckPose(JToken token, string at, Problems p)
        {
            JObject pose = token as JObject;
            if (pose == null)
            {
                // The same message serves a row's base pose and its columns, so it mentions both
                // forms.
                p.Add(at + ": a pose must be an object (or, in 'columns', a number reusing another column)");
                return;
            }
            int parts = 0;
            foreach (JProperty entry in pose.Properties())
            {
                if (p.Full)
                {
                    return;
                }
                JToken value = entry.Value;
                // Four keys have fixed meanings. Any other key is taken as a part name carrying
                // that part's transform in this pose.
                switch (entry.Name)
                {
                case "show":
                case "hide":
                    // show and hide each take a list of part names, or null. Names checks only the
                    // shape of the names, not that the parts exist in a model.
                    if (!Names(value))
                    {
                        p.Add(string.Format("{0}: '{1}' must be a list of at most {2} part names", at, entry.Name, MaxListItems));
                    }
                    break;
                case "color":
                {
                    JObject colors = value as JObject;
                    if (colors == null || colors.Count > MaxListItems)
                    {
                        p.Add(at + ": 'color' must be an object of material labels and their \"rrggbb\" colours");
                        break;
                    }
                    foreach (JProperty colorEntry in colors.Properties())
                    {
                        string hex = Text(colorEntry.Value);
                        if (colorEntry.Name.Length > MaxNameChars || hex == null || !Hex.IsMatch(hex))
                        {
                            p.Add(at + ": the colour for '" + Clip(colorEntry.Name) + "' must be six hex digits (\"rrggbb\")");
                            // This break leaves only the colour loop, so at most one bad colour is
                            // reported per pose, and checking carries on with the pose's other
                            // keys.
                            break;
                        }
                    }
                    break;
                }
                case "stun":
                    // stun may be a boolean or null. Missing is impossible here, since each key is
                    // visited only because it is present.
                    if (value.Type != JTokenType.Boolean && value.Type != JTokenType.Null)
                    {
                        p.Add(at + ": 'stun' must be true or false");
                    }
                    break;
                default:
                {
                    // Any other name is a part's transform for this pose.
                    if (entry.Name.Length == 0 || entry.Name.Length > MaxNameChars)
                    {
                        p.Add(string.Format("{0}: a part's name must be 1 to {1} characters", at, MaxNameChars));
                        break;
                    }
                    // Only part-name keys count toward the limit, not show, hide, color or stun.
                    // The 65th such key ends checking of this pose.
                    if (++parts > MaxPoseParts)
                    {
                        p.Add(string.Format("{0}: more than {1} parts in one pose", at, MaxPoseParts));
                        return;
                    }
                    // The part name is shortened with Clip before it goes into the location text,
                    // so a very long key cannot blow up the message.
                    CheckPartPose(value, at + " " + Clip(entry.Name), p);
                    break;
                }
                }
            }
        }

        private static void CheckPartPose(JToken token, string at, Problems p)
        {
            JObject pose = token as JObject;
            if (pose == null)
            {
                p.Add(at + ": a part's pose must be an object ('at', 'turn', 'scale')");
                return;
            }
            OptionalVector(pose, "at", 3, p, at);
            OptionalVector(pose, "turn", 3, p, at);
            // scale may be any number within plus or minus MaxNumber, including 0 and negatives.
            // at and turn must each be three numbers.
            OptionalNumber(pose, "scale", p, -MaxNumber, true, MaxNumber, at);
        }

        private static void CheckDressing(JObject doc, Problems p)
        {
            if (Text(doc["format"]) != "nq-scenery")
            {
                p.Add("not an nq-scenery file (it needs \"format\": \"nq-scenery\")");
                return;
            }
            OptionalText(doc, "comment", 2000, p);
            JToken objects = doc["objects"];
            JToken decor = doc["decor"];
            // A JSON null counts as absent, so a file with both fields set to null fails the next
            // check.
            bool hasObjects = objects != null && objects.Type != JTokenType.Null;
            bool hasDecor = decor != null && decor.Type != JTokenType.Null;
            if (!hasObjects && !hasDecor)
            {
                p.Add("a dressing needs 'objects', 'decor' or both");
                return;
            }
            if (hasObjects)
            {
                JArray list = objects as JArray;
                if (list == null || list.Count > MaxDressingObjects)
                {
                    p.Add(string.Format("'objects' must be a list of at most {0} objects", MaxDressingObjects));
                    return;
                }
                // A bad object adds a line and the loop carries on, so up to four objects can be
                // reported before Full stops it.
                for (int i = 0; i < list.Count && !p.Full; i++)
                {
                    JObject obj = list[i] as JObject;
                    // actor and model must each be non-empty text of at most 64 characters, and at
                    // must be exactly two numbers.
                    if (obj == null || !Name(obj["actor"]) || !Name(obj["model"]) || !Vector(obj["at"], 2))
                    {
                        p.Add(string.Format("objects[{0}] needs an 'actor', a 'model' (1 to {1} characters each) and 'at' (two numbers)", i, MaxNameChars));
                    }
                }
            }
            if (hasDecor)
            {
                JArray list = decor as JArray;
                if (list == null || list.Count > MaxDressingDecor)
                {
                    p.Add(string.Format("'decor' must be a list of at most {0} decorations", MaxDressingDecor));
                    return;
                }
                for (int i = 0; i < list.Count && !p.Full; i++)
                {
                    JObject item = list[i] as JObject;
                    // rotation is checked only for items whose required fields pass. An item that
                    // fails here gets just the one combined line.
                    if (item == null || !Name(item["model"]) || !Vector(item["at"], 2) || !Size(item["size"]))
                    {
                        p.Add(string.Format("decor[{0}] needs a 'model', 'at' (two numbers) and 'size' (one or two numbers above 0)", i));
                        continue;
                    }
                    OptionalNumber(item, "rotation", p, -MaxNumber, true, MaxNumber, string.Format("decor[{0}]", i));
                }
            }
        }

        private static bool Size(JToken token)
        {
            JArray list = token as JArray;
            // A size is one number or two. Each must be above 0 and, through Number, at most
            // MaxNumber.
            if (list == null || list.Count < 1 || list.Count > 2)
            {
                return false;
            }
            foreach (JToken item in list)
            {
                double value;
                if (!Number(item, out value) || value <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static string Text(JToken token)
        {
            // Any non-string token, including JSON null and numbers, gives null, which the callers
            // treat as missing or wrong.
            return token == null || token.Type != JTokenType.String ? null : (string)token;
        }

        private static bool Number(JToken token, out double value)
        {
            value = 0;
            // Only JSON Integer and Float tokens are numbers. Numeric strings such as "1.5" are
            // rejected.
            if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float))
            {
                return false;
            }
            try
            {
                // Any failure to convert is treated as not a number, not thrown.
                value = token.Value<double>();
            }
            catch (Exception)
            {
                return false;
            }
            // Example: 10000 passes and 10000.5 fails. NaN and infinity fail even though they are
            // Float tokens.
            return !double.IsNaN(value) && !double.IsInfinity(value) && Math.Abs(value) <= MaxNumber;
        }

        private static bool Whole(JToken token, out long value)
        {
            value = 0;
            if (token == null || token.Type != JTokenType.Integer)
            {
                return false;
            }
            // Json.NET stores integers too large for a long as a BigInteger, which matches neither
            // case below and returns false.
            var raw = ((JValue)token).Value;
            if (raw is long)
            {
                value = (long)raw;
                return true;
            }
            if (raw is int)
            {
                value = (int)raw;
                return true;
            }
            return false;
        }

        private static bool AllNumbers(JArray list)
        {
            foreach (JToken item in list)
            {
                double value;
                if (!Number(item, out value))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool Vector(JToken token, int count)
        {
            JArray list = token as JArray;
            // The array must have exactly count entries, so a pivot with four numbers fails just
            // as one with two does.
            return list != null && list.Count == count && AllNumbers(list);
        }

        private static bool Name(JToken token)
        {
            string text = Text(token);
            return !string.IsNullOrEmpty(text) && text.Length <= MaxNameChars;
        }

        /// <summary>A pose's name list: null, or an array of part names.</summary>
        private static bool Names(JToken token)
        {
            // The caller passes a JProperty's value, which is a JSON null token when the file
            // wrote null, and that is accepted.
            if (token.Type == JTokenType.Null)
            {
                return true;
            }
            JArray list = token as JArray;
            if (list == null || list.Count > MaxListItems)
            {
                return false;
            }
            foreach (JToken item in list)
            {
                if (!Name(item))
                {
                    return false;
                }
            }
            return true;
        }

        private static string Where(string at, string key)
        {
            // With at "row 3" and key "ease" this gives "row 3: 'ease'". Top-level fields have at
            // null and give just "'ease'".
            return at == null ? "'" + key + "'" : at + ": '" + key + "'";
        }

        private static void OptionalText(JObject o, string key, int maxChars, Problems p, string at = null)
        {
            JToken value = o[key];
            // Absent and JSON null are both accepted. Any other non-string type is rejected below.
            if (value == null || value.Type == JTokenType.Null)
            {
                return;
            }
            if (value.Type != JTokenType.String || ((string)value).Length > maxChars)
            {
                p.Add(string.Format("{0} must be text of at most {1} characters", Where(at, key), maxChars));
            }
        }

        private static void OptionalNumber(JObject o, string key, Problems p, double min, bool minIncluded, double max = MaxNumber, string at = null)
        {
            JToken value = o[key];
            // Only a missing key is skipped. An explicit null fails Number and is reported.
            if (value == null)
            {
                return;
            }
            double number;
            // The lower bound is inclusive or exclusive depending on minIncluded. For radius (min
            // 0, exclusive, max 10000) the message reads "'radius' must be a number above 0 up to
            // 10000".
            if (!Number(value, out number) || number > max || (minIncluded ? number < min : number <= min))
            {
                p.Add(string.Format("{0} must be a number {1} {2:0.##} {3} {4:0.##}", Where(at, key), minIncluded ? "from" : "above", min, minIncluded ? "to" : "up to", max));
            }
        }

        private static void OptionalBool(JObject o, string key, bool nullable, Problems p, string at = null)
        {
            JToken value = o[key];
            // nullable decides whether a JSON null passes. A missing key always passes.
            if (value != null && value.Type != JTokenType.Boolean && !(nullable && value.Type == JTokenType.Null))
            {
                p.Add(Where(at, key) + " must be true or false");
            }
        }

        private static void OptionalChoice(JObject o, string key, Problems p, string at, params string[] choices)
        {
            JToken value = o[key];
            if (value == null || value.Type == JTokenType.Null)
            {
                return;
            }
            // Text gives null for non-strings, and no choice list contains null, so a number or
            // boolean is always rejected. The match is case-sensitive.
            if (Array.IndexOf(choices, Text(value)) < 0)
            {
                p.Add(Where(at, key) + " must be \"" + string.Join("\" or \"", choices) + "\"");
            }
        }

        private static void OptionalVector(JObject o, string key, int count, Problems p, string at = null)
        {
            JToken value = o[key];
            if (value == null || value.Type == JTokenType.Null)
            {
                return;
            }
            if (!Vector(value, count))
            {
                p.Add(string.Format("{0} must be {1} numbers within ±{2:0}", Where(at, key), count, MaxNumber));
            }
        }

        private static void OptionalFrames(JObject o, string key, Problems p, string at)
        {
            JToken value = o[key];
            if (value == null || value.Type == JTokenType.Null)
            {
                return;
            }
            bool ok;
            JArray list = value as JArray;
            // The cap on a frame list is MaxParts, not a frame limit. Each entry must then be a
            // whole number from 0 to MaxFrame.
            ok = list != null && list.Count <= MaxParts;
            if (ok)
            {
                foreach (JToken frame in (JArray)value)
                {
                    long number;
                    // The &= keeps ok false once any frame fails, though the loop still visits
                    // every entry.
                    ok &= Whole(frame, out number) && number >= 0 && number <= MaxFrame;
                }
            }
            if (!ok)
            {
                // The message's noun follows the key, "columns" for cols and "rows" otherwise.
                p.Add(string.Format("{0} must be a list of at most {1} sprite {2} (0 to {3})", Where(at, key), MaxParts, key == "cols" ? "columns" : "rows", MaxFrame));
            }
        }

        /// <summary>A bit of text to quote in a problem (a mod's file can carry an arbitrarily
        /// long "name", which must not inflate the editor's message).</summary>
        private static string Clip(string text)
        {
            // Text up to 32 characters is kept whole. Longer text keeps its first 31 characters
            // plus an ellipsis, so 32 characters at most either way.
            return text.Length <= 32 ? text : text.Substring(0, 31) + "…";
        }

        private sealed class Problems
        {
            public readonly List<string> List = new List<string>();
            /// <summary>
            /// Full turns true at the fourth line. Checkers test it to stop walking the document,
            /// and Add silently drops anything after that.
            /// </summary>
            public bool Full => List.Count >= MaxProblems;

            public void Add(string problem)
            {
                if (!Full)
                {
                    List.Add(problem);
                }
            }
        }
    }
}
