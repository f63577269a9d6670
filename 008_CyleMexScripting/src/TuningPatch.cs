using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting
{
    /// <summary>
    /// The bounds a tuning patch must keep (system/tuning.limits.json): <c>{"section.key": {"min": a, "max": b}}</c>,
    /// where a key also bounds every number under it and the longest matching key wins.
    /// </summary>
    public sealed class TuningLimits
    {
        public static readonly TuningLimits None = new TuningLimits();

        private readonly Dictionary<string, (double Min, double Max)> bounds = new Dictionary<string, (double, double)>(StringComparer.Ordinal);

        public static TuningLimits Parse(string text, List<string> problems)
        {
            var limits = new TuningLimits();
            JObject root;
            try { root = JObject.Parse(text); }
            catch (JsonException e) { problems?.Add("tuning limits are not valid JSON: " + e.Message); return limits; }
            foreach (var p in root.Properties())
            {
                double min = double.NegativeInfinity, max = double.PositiveInfinity;
                if (p.Value is JObject o && (o["min"] == null || IsNumber(o["min"])) && (o["max"] == null || IsNumber(o["max"])))
                {
                    if (o["min"] != null) min = o.Value<double>("min");
                    if (o["max"] != null) max = o.Value<double>("max");
                    if (min <= max) { limits.bounds[p.Name] = (min, max); continue; }
                }
                problems?.Add("tuning limit '" + p.Name + "' needs a numeric min and/or max, min no more than max");
            }
            return limits;
        }

        /// <summary>The bounds for a leaf's dotted key, when any key covers it.</summary>
        internal bool TryGet(string key, out double min, out double max)
        {
            for (string k = key; k != null; k = k.LastIndexOf('.') > 0 ? k.Substring(0, k.LastIndexOf('.')) : null)
                if (bounds.TryGetValue(k, out var b)) { min = b.Min; max = b.Max; return true; }
            min = max = 0;
            return false;
        }

        /// <summary>Every number of a tuning tree outside its bounds.</summary>
        public IEnumerable<string> Violations(JObject tuning)
        {
            foreach (var leaf in TuningPatch.Leaves(tuning))
            {
                string problem = TuningPatch.NumberProblem(leaf.Key, leaf.Value, this);
                if (problem != null) yield return leaf.Key + ": " + problem;
            }
        }

        private static bool IsNumber(JToken t) => t.Type == JTokenType.Integer || t.Type == JTokenType.Float;
    }

    /// <summary>
    /// A tuning patch (system/tuning.patch.json): a tree of the same shape as tuning.json holding only the numbers it
    /// changes. Leaves are named by dotted keys ("wizard.basic.run_speed").
    /// </summary>
    public static class TuningPatch
    {
        /// <summary>The base with the patch's numbers over it. A number the base lacks (outside a section of its own), or that is not a finite
        /// number within the limits, is a problem and left out.</summary>
        public static JObject Apply(JObject baseTuning, JObject patch, TuningLimits limits, List<string> problems, List<string> warnings)
        {
            var merged = (JObject)baseTuning.DeepClone();
            if (patch == null) return merged;
            Walk(patch, "", (key, token) =>
            {
                if (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)
                {
                    problems?.Add("tuning patch: '" + key + "' is not a number");
                    return;
                }
                double value = token.Value<double>();
                double? old = GetLeaf(baseTuning, key);
                // A section the base lacks is a made fighter's own (the Fighter Editor writes it whole).
                if (old == null && baseTuning[key.Split('.')[0]] != null) { problems?.Add("tuning patch: '" + key + "' is not a number of the base tuning"); return; }
                string problem = NumberProblem(key, value, limits);
                if (problem != null) { problems?.Add("tuning patch: '" + key + "' " + problem); return; }
                if (old == value) warnings?.Add("tuning patch: '" + key + "' is the base's own number");
                SetLeaf(merged, key, value);
            });
            return merged;
        }

        /// <summary>Why a number may not stand at this key, or null.</summary>
        public static string NumberProblem(string key, double value, TuningLimits limits)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return "is not a finite number";
            if (limits != null && limits.TryGet(key, out double min, out double max) && (value < min || value > max))
                return "must be within " + Format(min) + ".." + Format(max);
            return null;
        }

        /// <summary>Every numeric leaf by dotted key, in document order.</summary>
        public static IEnumerable<KeyValuePair<string, double>> Leaves(JObject tree)
        {
            var leaves = new List<KeyValuePair<string, double>>();
            if (tree != null)
                Walk(tree, "", (key, token) =>
                {
                    if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
                        leaves.Add(new KeyValuePair<string, double>(key, token.Value<double>()));
                });
            return leaves;
        }

        public static int CountLeaves(JObject tree) => Leaves(tree).Count();

        public static double? GetLeaf(JObject tree, string key)
        {
            JToken t = tree;
            foreach (string part in (key ?? "").Split('.'))
            {
                if (!(t is JObject o)) return null;
                t = o[part];
            }
            return t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) ? t.Value<double>() : (double?)null;
        }

        public static void SetLeaf(JObject tree, string key, double value)
        {
            string[] parts = key.Split('.');
            JObject o = tree;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (!(o[parts[i]] is JObject next)) { next = new JObject(); o[parts[i]] = next; }
                o = next;
            }
            o[parts[parts.Length - 1]] = Canonical(value);
        }

        /// <summary>The leaves of <paramref name="edited"/> that differ from the base, as a patch.</summary>
        public static JObject Diff(JObject baseTuning, JObject edited)
        {
            var patch = new JObject();
            foreach (var leaf in Leaves(edited))
                if (GetLeaf(baseTuning, leaf.Key) != leaf.Value) SetLeaf(patch, leaf.Key, leaf.Value);
            return patch;
        }

        /// <summary>A number as the files keep it: whole numbers as integers.</summary>
        public static JToken Canonical(double value)
        {
            if (value == Math.Floor(value) && Math.Abs(value) < 1e15) return new JValue((long)value);
            return new JValue(value);
        }

        public static string Write(JObject patch) => (patch ?? new JObject()).ToString(Formatting.Indented) + "\n";

        private static void Walk(JObject tree, string prefix, Action<string, JToken> leaf)
        {
            foreach (var p in tree.Properties())
            {
                string key = prefix.Length == 0 ? p.Name : prefix + "." + p.Name;
                if (p.Value is JObject child) Walk(child, key, leaf);
                else leaf(key, p.Value);
            }
        }

        private static string Format(double d) => d.ToString(CultureInfo.InvariantCulture);
    }
}
