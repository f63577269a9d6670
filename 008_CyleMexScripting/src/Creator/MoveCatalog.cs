using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting.Creator
{
    /// <summary>
    /// The move authoring contract. Buttons, the steps a move is built from, and the shape of each
    /// knob are all read from the pack's moves.json, so a step or an effect is added by editing one file.
    /// </summary>
    public sealed class MoveCatalog
    {
        public const int MaxComboSwings = 5;

        public int MaxMoves { get; private set; } = 7;
        public int MaxSteps { get; private set; } = 12;
        public int MaxHits { get; private set; } = 6;
        public int MaxBars { get; private set; } = 3;

        public IReadOnlyList<MoveButton> Buttons { get; private set; } = Array.Empty<MoveButton>();
        public IReadOnlyList<MoveField> MoveFields { get; private set; } = Array.Empty<MoveField>();
        /// <summary>The knobs a variant adds to the move it replaces.</summary>
        public IReadOnlyList<MoveField> VariantFields { get; private set; } = Array.Empty<MoveField>();
        /// <summary>The knobs a `finisher` adds to the move it replaces.</summary>
        public IReadOnlyList<MoveField> FinisherFields { get; private set; } = Array.Empty<MoveField>();
        public IReadOnlyList<MoveField> BarFields { get; private set; } = Array.Empty<MoveField>();
        public IReadOnlyList<StepKind> Steps { get; private set; } = Array.Empty<StepKind>();
        public IReadOnlyList<EffectKind> Effects { get; private set; } = Array.Empty<EffectKind>();
        public IReadOnlyList<string> Icons { get; private set; } = Array.Empty<string>();
        public IReadOnlyList<JObject> Presets { get; private set; } = Array.Empty<JObject>();

        public MoveButton? Button(string id) => Buttons.FirstOrDefault(b => b.Id == id);
        public StepKind? Step(string id) => Steps.FirstOrDefault(s => s.Id == id);
        public EffectKind? Effect(string id) => Effects.FirstOrDefault(e => e.Id == id);
        public MoveField? FieldOf(string key) => MoveFields.FirstOrDefault(f => f.Key == key);
        public JObject? Preset(string id) => Presets.FirstOrDefault(p => (string?)p["id"] == id);

        /// <summary>The sprite-sheet column of an icon - the column is the icon's order in the list.</summary>
        public int IconColumn(string icon) => Math.Max(0, Icons.ToList().IndexOf(icon));

        public static MoveCatalog Parse(string json, List<string>? problems)
        {
            MoveCatalog c = new MoveCatalog();
            JObject doc;
            // A null text parses as an empty object; every limit then keeps its default and every
            // list is empty, which the checks below report.
            try { doc = JObject.Parse(json ?? "{}"); }
            catch (Exception e) { problems?.Add("moves.json: " + e.Message); return c; }

            // Only a JSON integer replaces the default; a float such as 7.0 or a string "7" keeps
            // 7.
            c.MaxMoves = doc["maxMoves"]?.Type == JTokenType.Integer ? (int)doc["maxMoves"]! : 7;
            c.MaxSteps = doc["maxSteps"]?.Type == JTokenType.Integer ? (int)doc["maxSteps"]! : 12;
            c.MaxHits = doc["maxHits"]?.Type == JTokenType.Integer ? (int)doc["maxHits"]! : 6;
            c.MaxBars = doc["maxBars"]?.Type == JTokenType.Integer ? (int)doc["maxBars"]! : 3;

            c.Buttons = Objects(doc["buttons"])
                .Select(o => new MoveButton(Str(o, "id"), Str(o, "label"), Str(o, "key"),
                                            o["ultimate"]?.Type == JTokenType.Boolean && (bool)o["ultimate"]!))
                .ToList();
            c.MoveFields = Objects(doc["move"]).Select(MoveField.Read).ToList();
            c.VariantFields = Objects(doc["variant"]).Select(MoveField.Read).ToList();
            c.FinisherFields = Objects(doc["finisher"]).Select(MoveField.Read).ToList();
            c.BarFields = Objects(doc["bar"]).Select(MoveField.Read).ToList();
            c.Steps = Objects(doc["steps"]).Select(o => new StepKind(
                Str(o, "id"), Str(o, "name"), Str(o, "blurb"), Str(o, "icon"), Str(o, "role"),
                o["hits"]?.Type == JTokenType.Boolean && (bool)o["hits"]!,
                Objects(o["fields"]).Select(MoveField.Read).ToList())).ToList();
            c.Effects = Objects(doc["effects"]).Select(o => new EffectKind(
                Str(o, "id"), Str(o, "name"), Str(o, "blurb"),
                Objects(o["fields"]).Select(MoveField.Read).ToList())).ToList();
            // Non-string entries are dropped, which shifts the column of every later icon.
            c.Icons = (doc["icons"] as JArray)?.Where(t => t.Type == JTokenType.String)
                        .Select(t => (string)t!).ToList() ?? new List<string>();
            c.Presets = Objects(doc["presets"]).ToList();

            if (c.Buttons.Count == 0) problems?.Add("moves.json: no buttons");
            if (c.Steps.Count == 0) problems?.Add("moves.json: no steps");
            // Only preset steps are checked against the step list; unknown buttons, effects or
            // field keys in presets pass without a problem.
            foreach (JObject p in c.Presets)
                foreach (JObject s in Objects(p["steps"]))
                    if (c.Step(Str(s, "kind")) == null)
                        problems?.Add($"moves.json: preset '{Str(p, "id")}' uses an unknown step '{Str(s, "kind")}'");
            return c;
        }

        /// <summary>
        /// Anything but an array, including a single object, yields nothing, so that section is
        /// silently empty.
        /// </summary>
        static IEnumerable<JObject> Objects(JToken? t) => t is JArray a ? a.OfType<JObject>() : Enumerable.Empty<JObject>();

        /// <summary>
        /// A missing key or a value of another type, such as a number, gives the fallback, not its
        /// text.
        /// </summary>
        public static string Str(JObject o, string key, string fallback = "")
            => o[key]?.Type == JTokenType.String ? (string)o[key]! : fallback;
    }

    /// <summary>An attack button, as the pack names it.</summary>
    public sealed class MoveButton
    {
        public readonly string Id;
        public readonly string Label;
        public readonly string Key;
        public readonly bool Ultimate;
        public MoveButton(string id, string label, string key, bool ultimate)
        { Id = id; Label = label; Key = key; Ultimate = ultimate; }
    }

    /// <summary>
    /// One knob: its shape and what it does. `onlyIf` is "field=value" or "field!=value", `notOn` the
    /// button it does not apply to.
    /// `@name` is a tag a step adds: the knob is meant when that step is used in the move.
    /// </summary>
    public sealed class MoveField
    {
        public string Key = "";
        public string Label = "";
        public string Help = "";
        public FieldType Type;
        public Knob? Number;
        public IReadOnlyList<LookOption> Options = Array.Empty<LookOption>();
        public string? DynamicOptions;
        public string DefaultChoice = "";
        public bool DefaultToggle;
        public string? OnlyIf;
        public string? NotOn;

        public object Default => Type == FieldType.Number ? Number!.Default
                               : Type == FieldType.Choice ? DefaultChoice : (object)DefaultToggle;

        /// <summary>
        /// Whether this knob means anything under the current choices. `values` maps keys to the chosen
        /// values, `button` is the move's own button, and `flags` holds the `@name` tags the steps in
        /// the move add.
        /// </summary>
        public bool Applies(IReadOnlyDictionary<string, object> values, string button,
                            ICollection<string>? flags = null)
        {
            // The button exclusion wins over every condition, including a met tag.
            if (NotOn != null && NotOn == button) return false;
            if (string.IsNullOrEmpty(OnlyIf)) return true;
            // A tag condition never reads values: with no flags passed, a knob shown only under a
            // step tag never applies.
            if (OnlyIf[0] == '@') return flags != null && flags.Contains(OnlyIf.Substring(1));
            bool neq = OnlyIf.Contains("!=");
            // Ordinal search on the operator picks the first "=" or "!=", so "a!=b" splits into
            // key "a" and value "b", not at the "=" inside "!=".
            int cut = OnlyIf.IndexOf(neq ? "!=" : "=", StringComparison.Ordinal);
            // A condition with no operator is treated as always met rather than as an error.
            if (cut < 0) return true;
            string key = OnlyIf.Substring(0, cut), want = OnlyIf.Substring(cut + (neq ? 2 : 1));
            // Only string values take part; a missing key, a number or a toggle reads as the empty
            // string, so "key!=x" holds when the key is unset.
            string got = values.TryGetValue(key, out object? v) && v is string s ? s : "";
            return neq ? got != want : got == want;
        }

        /// <summary>A value as this knob keeps it: a snapped number, a known choice, a yes/no; the default otherwise.</summary>
        public object Clean(object value) => Type switch
        {
            FieldType.Number => Number!.Snap(value is IConvertible c && !(value is string || value is bool) ? Convert.ToDouble(c, System.Globalization.CultureInfo.InvariantCulture) : Number.Default),
            FieldType.Choice => value is string s && (DynamicOptions != null || Options.Any(o => o.Id == s)) ? s : DefaultChoice,
            _ => value is bool b ? b : DefaultToggle
        };

        public string Format(object value) => Type switch
        {
            FieldType.Number => Number!.Format(value is double d ? d : Number.Default),
            FieldType.Choice => Options.FirstOrDefault(o => o.Id == value as string)?.Name ?? "",
            _ => value is true ? "Yes" : "No"
        };

        internal static MoveField Read(JObject o)
        {
            MoveField f = new MoveField { Key = MoveCatalog.Str(o, "key"), Label = MoveCatalog.Str(o, "label"),
                                          Help = MoveCatalog.Str(o, "help"),
                                          OnlyIf = o["onlyIf"]?.Type == JTokenType.String ? (string)o["onlyIf"]! : null,
                                          NotOn = o["notOn"]?.Type == JTokenType.String ? (string)o["notOn"]! : null };
            // A missing or unknown type falls through to a number knob, so a misspelt "choise"
            // becomes a 0..1 number.
            switch (MoveCatalog.Str(o, "type", "number"))
            {
                case "choice":
                    f.Type = FieldType.Choice;
                    // Options are either a fixed list or, when a string, a name kept in
                    // DynamicOptions with an empty fixed list.
                    f.Options = (o["options"] as JArray)?.OfType<JObject>()
                        .Select(x => new LookOption(MoveCatalog.Str(x, "id"), MoveCatalog.Str(x, "name"))).ToList()
                        ?? new List<LookOption>();
                    if (o["options"]?.Type == JTokenType.String) f.DynamicOptions = (string)o["options"]!;
                    // The default is the first option's id when none is given, or empty text when
                    // there are no options.
                    f.DefaultChoice = MoveCatalog.Str(o, "default", f.Options.FirstOrDefault()?.Id ?? "");
                    break;
                case "toggle":
                    f.Type = FieldType.Toggle;
                    f.DefaultToggle = o["default"]?.Type == JTokenType.Boolean && (bool)o["default"]!;
                    break;
                default:
                    f.Type = FieldType.Number;
                    // Unset bounds give a 0..1 knob with step 1 and default 0; min, max and
                    // default are not checked against each other here.
                    f.Number = new Knob(f.Key, f.Label, Num("min", 0), Num("max", 1), Num("step", 1),
                                        Num("default", 0), MoveCatalog.Str(o, "unit"),
                                        Num("scale", 1), true, 1, Array.Empty<string>(), f.Help);
                    break;
            }
            return f;

            double Num(string c, double fb)
                => (o[c]?.Type == JTokenType.Integer || o[c]?.Type == JTokenType.Float) ? (double)o[c]! : fb;
        }
    }

    /// <summary>One kind of step a move is built from.</summary>
    public sealed class StepKind
    {
        public readonly string Id;
        public readonly string Name;
        public readonly string Blurb;
        public readonly string Icon;
        /// <summary>What a step is for, as the pack names it.</summary>
        public readonly string Role;
        public readonly bool Hits;
        public readonly IReadOnlyList<MoveField> Fields;
        public StepKind(string id, string name, string blurb, string icon, string role, bool hits,
                        IReadOnlyList<MoveField> fields)
        { Id = id; Name = name; Blurb = blurb; Icon = icon; Role = role; Hits = hits; Fields = fields; }
        public MoveField? Field(string key) => Fields.FirstOrDefault(f => f.Key == key);
    }

    /// <summary>An effect bundle, listed on the move's effects row - knobs, not prefabs.</summary>
    public sealed class EffectKind
    {
        public readonly string Id;
        public readonly string Name;
        public readonly string Blurb;
        public readonly IReadOnlyList<MoveField> Fields;
        public EffectKind(string id, string name, string blurb, IReadOnlyList<MoveField> fields)
        { Id = id; Name = name; Blurb = blurb; Fields = fields; }
    }

    /// <summary>One hit of a step, shaped by its knobs.</summary>
    public sealed class HitRecipe
    {
        public string Kind = "";
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        /// <summary>
        /// Values are copied by reference; this is a full copy only while they hold immutable
        /// values such as strings, doubles and bools.
        /// </summary>
        public HitRecipe Clone()
        {
            HitRecipe c = new HitRecipe { Kind = Kind };
            foreach (KeyValuePair<string, object> kv in Values) c.Values[kv.Key] = kv.Value;
            return c;
        }
    }

    /// <summary>One step of a move - what it is, the knobs it carries and its hits.</summary>
    public sealed class StepRecipe
    {
        public string Kind = "";
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public readonly List<HitRecipe> Hits = new List<HitRecipe>();
        public StepRecipe Clone()
        {
            StepRecipe c = new StepRecipe { Kind = Kind };
            foreach (KeyValuePair<string, object> kv in Values) c.Values[kv.Key] = kv.Value;
            // Each hit is cloned so editing the copy leaves the source step's hits unchanged.
            c.Hits.AddRange(Hits.Select(h => h.Clone()));
            return c;
        }
    }

    /// <summary>A move's steps and knobs to carry into a variant or a finisher.</summary>
    public sealed class PartRecipe
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public readonly List<StepRecipe> Steps = new List<StepRecipe>();
        public PartRecipe Clone()
        {
            PartRecipe c = new PartRecipe();
            foreach (KeyValuePair<string, object> kv in Values) c.Values[kv.Key] = kv.Value;
            // Steps and, through them, their hits are cloned, so a variant or finisher can be
            // edited without changing the move it came from.
            c.Steps.AddRange(Steps.Select(s => s.Clone()));
            return c;
        }
        public double Number(string key, double fallback = 0)
            => Values.TryGetValue(key, out object? v) && v is double d ? d : fallback;
    }
}
