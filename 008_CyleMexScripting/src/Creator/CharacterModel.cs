using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using CyleMex.Model;

namespace CyleMex.Scripting.Creator
{
    public static class CharacterModel
    {
        sealed class PartBuild
        {
            public string Name;
            public JToken Parent, Pivot;
            public readonly List<double> Positions = new List<double>();
            public readonly List<double> Normals = new List<double>();
            public readonly List<(string Material, string Colour, List<int> Tris)> Submeshes =
                new List<(string, string, List<int>)>();
            public bool NormalsLost;

            public JObject ToJson()
            {
                var o = new JObject
                {
                    ["name"] = Name,
                    ["parent"] = Parent?.DeepClone() ?? JValue.CreateNull(),
                    ["pivot"] = Pivot?.DeepClone() ?? new JArray(0, 0, 0),
                    ["positions"] = new JArray(Positions.Select(v => (object)v).ToArray()),
                };
                // Normals are written only when every merged fragment supplied one per position
                // coordinate.
                if (!NormalsLost && Normals.Count == Positions.Count)
                    o["normals"] = new JArray(Normals.Select(v => (object)v).ToArray());
                o["submeshes"] = new JArray(Submeshes.Select(s => (object)new JObject
                {
                    ["material"] = s.Material,
                    ["color"] = s.Colour,
                    ["triangles"] = new JArray(s.Tris.Select(t => (object)t).ToArray()),
                }).ToArray());
                return o;
            }
        }

        public const string HeadFragment = "head";

        /// <summary>The head fragment and each picked feature fragment,
        /// merged in group order (the fragments were authored to compose),
        /// every channel recoloured by the recipe's own swatch hex.</summary>
        public static JObject Join(CreatorCatalog c, CharacterRecipe r, string id,
                                   Func<string, JObject> fragment)
        {
            var head = fragment(HeadFragment);
            // Without a head fragment holding a parts array there is nothing to build on, so the
            // whole model is null.
            if (!(head?["parts"] is JArray headParts)) return null;
            // The palette the fragments paint with, per channel: the exact
            // swatch entry (or the channel's first) — their own hex values,
            // so a saved recipe's look IS the character that was built.
            var colours = new Dictionary<string, string>();
            foreach (var ch in SpriteComposer.Channels)
            {
                // A saved key that no longer names a swatch falls back to the channel's first
                // swatch, then to grey when the channel has none.
                var s = (r.Look.TryGetValue(ch, out var key)
                         ? c.SwatchOf(ch, key) : null)
                        ?? c.SwatchesFor(ch).FirstOrDefault();
                colours["cc_" + ch] = (s?.Main.Hex ?? "#c0c0c0").TrimStart('#');
            }

            var parts = new List<PartBuild>();
            AddFragment(parts, headParts, colours);
            // The fragments compose in a FIXED logical order, not list
            // order; each is optional, gated on the recipe having the
            // selection.
            foreach (var g in Groups)
                if (r.Look.TryGetValue(g, out var pick))
                {
                    // A picked fragment that is missing or has no parts array is skipped without
                    // failing the join.
                    if (fragment(g + "/" + pick)?["parts"] is JArray fp)
                        AddFragment(parts, fp, colours);
                }

            return new JObject
            {
                ["format"] = "nq-model",
                ["version"] = 1,
                ["id"] = id,
                ["radius"] = head["radius"]?.DeepClone() ?? 1.0,
                ["anchors"] = head["anchors"]?.DeepClone()
                              ?? new JObject { ["Face"] = new JArray(0.0, 1.25, 1.0) },
                ["parts"] = new JArray(parts.Select(p => (object)p.ToJson()).ToArray()),
            };
        }

        /// <summary>
        /// This order decides which fragment first declares a shared part's parent and pivot.
        /// </summary>
        static readonly IReadOnlyList<string> Groups =
            new[] { "outfit", "weapon", "face", "hat" };

        // The selected weapon's pose block outright, stamped with the id,
        // or null when there is none.
        public static JObject Poses(CharacterRecipe r, string id, Func<string, JObject> fragment)
        {
            if (!r.Look.TryGetValue("weapon", out var w)) return null;
            // The fragment is cloned so stamping the id never changes the fragment source's copy.
            var o = (fragment("poses/" + w))?.DeepClone() as JObject;
            if (o == null) return null;
            o["id"] = id;
            return o;
        }

        // The model contract requires a string name per part; a part
        // without one is skipped.
        static void AddFragment(List<PartBuild> parts, JArray fragmentParts,
                                IReadOnlyDictionary<string, string> colours)
        {
            foreach (JObject p in fragmentParts.OfType<JObject>())
            {
                // A non-string name, even a number, counts as absent.
                var name = p["name"]?.Type == JTokenType.String ? (string)p["name"] : null;
                if (string.IsNullOrEmpty(name)) continue;
                var existing = parts.FirstOrDefault(x => x.Name == name);
                if (existing == null)
                {
                    // Fragments authored by DIFFERENT scripts share group
                    // TAG NAMES, and a part must carry ONE parent and ONE
                    // pivot across everything joined.
                    // The first-listed fragment's values win — a shared
                    // group joins under one declared parent (a hair brim
                    // follows its cap) instead of forcing both scripts to
                    // author identically.
                    existing = new PartBuild { Name = name, Parent = p["parent"], Pivot = p["pivot"] };
                    parts.Add(existing);
                }
                var pos = Numbers(p["positions"]);
                var nrm = Numbers(p["normals"]);
                // Triangle indices in this fragment are local, so they are shifted by the vertices
                // already merged; with 12 doubles already present (4 vertices), a local index 2
                // becomes 6.
                int baseVertex = existing.Positions.Count / 3;
                // One fragment with missing or mismatched normals drops normals for the whole
                // merged part, because the normal array would no longer line up with the
                // positions.
                if (nrm.Count != pos.Count) existing.NormalsLost = true;
                existing.Positions.AddRange(pos);
                existing.Normals.AddRange(nrm);
                foreach (JObject sm in (p["submeshes"] as JArray)?.OfType<JObject>()
                                       ?? Enumerable.Empty<JObject>())
                {
                    var material = sm["material"]?.Type == JTokenType.String
                                   ? (string)sm["material"] : "part";
                    // A channel material takes the palette colour over the fragment's own colour;
                    // any other material keeps its authored colour, or grey when none is a string.
                    var colour = colours.TryGetValue(material, out var paletteHex) ? paletteHex
                                 : sm["color"]?.Type == JTokenType.String
                                   ? ((string)sm["color"]).TrimStart('#') : "c0c0c0";
                    var tris = (sm["triangles"] as JArray)?.Where(t => t.Type == JTokenType.Integer)
                                .Select(t => (int)t + baseVertex).ToList() ?? new List<int>();
                    // Submeshes merge only when both material and resolved colour match, so the
                    // same material painted two colours stays as two submeshes.
                    int s = existing.Submeshes.FindIndex(x => x.Material == material && x.Colour == colour);
                    if (s >= 0) existing.Submeshes[s].Tris.AddRange(tris);
                    else existing.Submeshes.Add((material, colour, tris));
                }
            }
        }

        /// <summary>
        /// Non-numeric entries are dropped silently, which can leave positions no longer a multiple
        /// of three.
        /// </summary>
        static List<double> Numbers(JToken t) =>
            (t as JArray)?.Where(x => x.Type == JTokenType.Integer || x.Type == JTokenType.Float)
                          .Select(x => (double)x).ToList() ?? new List<double>();
    }
}
