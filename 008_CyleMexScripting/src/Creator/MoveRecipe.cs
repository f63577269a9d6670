/*
 * Holds one editable move as a dictionary of values plus nested step, hit and part lists. A move
 * is built blank from a MoveCatalog, read from JSON or cloned, and it is written back out by
 * ToJson. Read yields only double, bool, string or null, and Token writes any value that is
 * neither double nor bool as a string. Normalize brings the move in line with the catalog: it cuts
 * text to length, replaces unknown buttons and icons, cleans field values, drops unknown keys,
 * step kinds and hit kinds, and caps the lists. Blank and FromJson call Normalize before
 * returning; Clone does not.
 */
using System.Linq;

namespace CyleMex.Scripting.Creator
{
    /// <summary>
    /// One move: its values in <see cref="Values"/>, its step lists, its combo swings and an
    /// optional finisher, each checked against the catalog by <see cref="Normalize"/>.
    /// </summary>
    public sealed class MoveRecipe
    {
        /// <summary>
        /// Passed to CleanText as the length limit for Name; Preset is limited to a fixed 40
        /// instead.
        /// </summary>
        public const int MaxNameChars = 24;

        public string Name = "";
        public string Icon = "";
        public string Button = "";
        public string Preset = "";      // what it was copied from
        /// <summary>
        /// After Normalize this holds exactly one entry per MoveFields key; CleanValues removes
        /// every other key.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, object> Values =
            new System.Collections.Generic.Dictionary<string, object>();
        public readonly System.Collections.Generic.List<StepRecipe> Steps = new System.Collections.Generic.List<StepRecipe>();
        public readonly System.Collections.Generic.List<PartRecipe> Combo = new System.Collections.Generic.List<PartRecipe>();
        /// <summary>The optional last part of the chain, with its own values and steps.</summary>
        public PartRecipe Finisher;

        /// <summary>
        /// Builds a new recipe with its own Values dictionary and lists, filled by the Clone of
        /// each step, combo part and the finisher. It does not call Normalize.
        /// </summary>
        public MoveRecipe Clone()
        {
            var r = new MoveRecipe { Name = Name, Icon = Icon, Button = Button, Preset = Preset, Finisher = Finisher?.Clone() };
            foreach (var kv in Values) r.Values[kv.Key] = kv.Value;
            r.Steps.AddRange(System.Linq.Enumerable.Select(Steps, s => s.Clone()));
            r.Combo.AddRange(System.Linq.Enumerable.Select(Combo, p => p.Clone()));
            return r;
        }

        // ---- Values ----

        public double Number(string key, double fallback = 0) =>
            Values.TryGetValue(key, out var v) && v is double d ? d : fallback;
        /// <summary>
        /// Like Number, this returns the fallback both when the key is missing and when the stored
        /// value has another type, so Choice("trigger", "press") on a stored double returns
        /// "press".
        /// </summary>
        public string Choice(string key, string fallback = "") =>
            Values.TryGetValue(key, out var v) && v is string s ? s : fallback;

        /// <summary>True when there is a finisher and the move's trigger is a press.</summary>
        public bool HasFinisher => Finisher != null && Choice("trigger", "press") == "press";

        /// <summary>Every step list the move owns, so a pass over their targeting sees them all.</summary>
        public System.Collections.Generic.IEnumerable<System.Collections.Generic.List<StepRecipe>> AllSteps()
        {
            yield return Steps;
            foreach (var c in Combo) yield return c.Steps;
            if (Finisher != null) yield return Finisher.Steps;
        }

        /// <summary>A fresh move on the given button with the catalog's first icon.</summary>
        public static MoveRecipe Blank(MoveCatalog c, string button)
        {
            // Values starts empty, so Normalize runs each move field's Clean on null, and a button
            // the catalog doesn't list is replaced.
            var r = new MoveRecipe { Name = "New Move", Button = button };
            r.Icon = System.Linq.Enumerable.FirstOrDefault(c.Icons) ?? "";
            r.Normalize(c);
            return r;
        }

        /// <summary>Building blocks all come from here, so any later field starts right.</summary>
        public static StepRecipe NewStep(MoveCatalog c, string kind)
        {
            // An unknown kind falls back to the catalog's first step kind.
            var k = c.Step(kind) ?? c.Steps[0];
            var s = new StepRecipe { Kind = k.Id };
            // Every field starts at its declared default, copied without going through Clean.
            foreach (var f in k.Fields) s.Values[f.Key] = f.Default;
            // Attack steps that take hits, and any trap step, start with one damage hit; NewHit
            // uses the first effect kind if damage is unknown.
            if ((k.Hits && k.Role == "attack") || k.Id == "trap") s.Hits.Add(NewHit(c, "damage"));
            return s;
        }
        public static HitRecipe NewHit(MoveCatalog c, string kind)
        {
            var k = c.Effect(kind) ?? c.Effects[0];
            var h = new HitRecipe { Kind = k.Id };
            foreach (var f in k.Fields) h.Values[f.Key] = f.Default;
            return h;
        }
        /// <summary>A follow-up that takes the move's own values where it sets them, defaults
        /// elsewhere, and copies of the move's steps.</summary>
        public PartRecipe NewComboSwing(MoveCatalog c)
        {
            var p = new PartRecipe();
            // A variant key the move has set is copied through that field's Clean; an unset key
            // gets the field's default.
            foreach (var f in c.VariantFields)
                p.Values[f.Key] = Values.TryGetValue(f.Key, out var v) ? f.Clean(v) : f.Default;
            // The swing gets its own list of step clones rather than sharing the move's list.
            p.Steps.AddRange(System.Linq.Enumerable.Select(Steps, s => s.Clone()));
            return p;
        }
        /// <summary>A finisher with default values and one melee step shaped around the user.</summary>
        public static PartRecipe NewFinisher(MoveCatalog c)
        {
            var p = new PartRecipe();
            foreach (var f in c.FinisherFields) p.Values[f.Key] = f.Default;
            // Prefers melee; a catalog with no melee step gives the first step kind instead.
            var s = NewStep(c, c.Step("melee") != null ? "melee" : c.Steps[0].Id);
            // Only a step kind that has a shape field gets it set to around; other kinds keep
            // their defaults.
            if (s.Values.ContainsKey("shape")) s.Values["shape"] = "around";
            p.Steps.Add(s);
            return p;
        }

        public static MoveRecipe FromJson(MoveCatalog c, Newtonsoft.Json.Linq.JObject o, string button = null)
        {
            // Preset falls back to the JSON id when there is no preset key, and a non-null button
            // argument wins over the JSON button.
            var r = new MoveRecipe
            {
                Name = MoveCatalog.Str(o, "name"),
                Icon = MoveCatalog.Str(o, "icon"),
                Button = button ?? MoveCatalog.Str(o, "button"),
                Preset = MoveCatalog.Str(o, "preset", MoveCatalog.Str(o, "id")),
            };
            // Only catalog move fields are read, and other top-level keys are ignored. A JSON null
            // is a token, not a C# null, so it passes the check, is stored as null and is left for
            // Normalize to clean.
            foreach (var f in c.MoveFields)
                if (o[f.Key] != null) r.Values[f.Key] = Read(o[f.Key]);
            ReadSteps(o["steps"], r.Steps);
            // A missing or non-array combo gives no parts, and array items that are not objects
            // are skipped.
            foreach (var p in (o["combo"] as Newtonsoft.Json.Linq.JArray)?.OfType<Newtonsoft.Json.Linq.JObject>()
                     ?? System.Linq.Enumerable.Empty<Newtonsoft.Json.Linq.JObject>())
                r.Combo.Add(ReadPart(p, c.VariantFields));
            if (o["finisher"] is Newtonsoft.Json.Linq.JObject fin) r.Finisher = ReadPart(fin, c.FinisherFields);
            // Runs last, so a payload with too many parts, steps or hits, or with unknown kinds,
            // is trimmed here.
            r.Normalize(c);
            return r;
        }
        private static PartRecipe ReadPart(Newtonsoft.Json.Linq.JObject o, System.Collections.Generic.IReadOnlyList<MoveField> fields)
        {
            var p = new PartRecipe();
            foreach (var f in fields) if (o[f.Key] != null) p.Values[f.Key] = Read(o[f.Key]);
            ReadSteps(o["steps"], p.Steps);
            return p;
        }
        /// <summary>
        /// Unlike moves and parts, steps and hits copy every JSON property except kind and hits,
        /// since their fields depend on the kind; Normalize cleans them against that kind later.
        /// </summary>
        private static void ReadSteps(Newtonsoft.Json.Linq.JToken steps, System.Collections.Generic.List<StepRecipe> into)
        {
            foreach (var so in (steps as Newtonsoft.Json.Linq.JArray)?.OfType<Newtonsoft.Json.Linq.JObject>()
                     ?? System.Linq.Enumerable.Empty<Newtonsoft.Json.Linq.JObject>())
            {
                var s = new StepRecipe { Kind = MoveCatalog.Str(so, "kind") };
                foreach (var p in so.Properties())
                    if (p.Name != "kind" && p.Name != "hits") s.Values[p.Name] = Read(p.Value);
                foreach (var ho in (so["hits"] as Newtonsoft.Json.Linq.JArray)?.OfType<Newtonsoft.Json.Linq.JObject>()
                         ?? System.Linq.Enumerable.Empty<Newtonsoft.Json.Linq.JObject>())
                {
                    var h = new HitRecipe { Kind = MoveCatalog.Str(ho, "kind") };
                    foreach (var p in ho.Properties())
                        if (p.Name != "kind") h.Values[p.Name] = Read(p.Value);
                    s.Hits.Add(h);
                }
                into.Add(s);
            }
        }
        /// <summary>
        /// Integers and floats both become double, so 3 is stored as 3.0; arrays, objects, nulls
        /// and any other token type become null.
        /// </summary>
        private static object Read(Newtonsoft.Json.Linq.JToken t) => t.Type switch
        {
            Newtonsoft.Json.Linq.JTokenType.Float or Newtonsoft.Json.Linq.JTokenType.Integer => (double)t,
            Newtonsoft.Json.Linq.JTokenType.Boolean => (bool)t,
            Newtonsoft.Json.Linq.JTokenType.String => (string)t,
            _ => null,
        };

        /// <summary>
        /// Writes only move fields present in Values, but every value entry of each step and hit.
        /// Combo is left out when empty and finisher when null, matching what FromJson accepts as
        /// absent.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject ToJson(MoveCatalog c)
        {
            var o = new Newtonsoft.Json.Linq.JObject { ["name"] = Name, ["icon"] = Icon, ["button"] = Button };
            // An empty preset is left out, and FromJson then falls back to an id key if one is
            // present.
            if (!string.IsNullOrEmpty(Preset)) o["preset"] = Preset;
            foreach (var f in c.MoveFields)
                if (Values.TryGetValue(f.Key, out var v)) o[f.Key] = Token(v);
            o["steps"] = StepsJson(Steps);
            if (Combo.Count > 0)
                o["combo"] = new Newtonsoft.Json.Linq.JArray(System.Linq.Enumerable.Select(Combo, p => PartJson(p, c.VariantFields)));
            if (Finisher != null) o["finisher"] = PartJson(Finisher, c.FinisherFields);
            return o;
        }
        private static Newtonsoft.Json.Linq.JObject PartJson(PartRecipe p, System.Collections.Generic.IReadOnlyList<MoveField> fields)
        {
            var o = new Newtonsoft.Json.Linq.JObject();
            foreach (var f in fields) if (p.Values.TryGetValue(f.Key, out var v)) o[f.Key] = Token(v);
            o["steps"] = StepsJson(p.Steps);
            return o;
        }
        private static Newtonsoft.Json.Linq.JArray StepsJson(System.Collections.Generic.List<StepRecipe> steps)
        {
            var a = new Newtonsoft.Json.Linq.JArray();
            foreach (var s in steps)
            {
                var o = new Newtonsoft.Json.Linq.JObject { ["kind"] = s.Kind };
                foreach (var kv in s.Values) o[kv.Key] = Token(kv.Value);
                // hits is written only when there is at least one, and ReadSteps treats a missing
                // hits key as none.
                if (s.Hits.Count > 0)
                {
                    var hs = new Newtonsoft.Json.Linq.JArray();
                    foreach (var h in s.Hits)
                    {
                        var ho = new Newtonsoft.Json.Linq.JObject { ["kind"] = h.Kind };
                        foreach (var kv in h.Values) ho[kv.Key] = Token(kv.Value);
                        hs.Add(ho);
                    }
                    o["hits"] = hs;
                }
                a.Add(o);
            }
            return a;
        }
        /// <summary>
        /// Doubles go through TuningPatch.Canonical, and a null or any other non-string value is
        /// written as an empty string.
        /// </summary>
        private static Newtonsoft.Json.Linq.JToken Token(object v) => v switch
        {
            double d => TuningPatch.Canonical(d),
            bool b => new Newtonsoft.Json.Linq.JValue(b),
            _ => new Newtonsoft.Json.Linq.JValue(v as string ?? ""),
        };

        /// <summary>
        /// Works in place, in the order name, button, icon, preset, values, steps, combo, finisher.
        /// It can be called again after edits to re-apply the same limits.
        /// </summary>
        public void Normalize(MoveCatalog c)
        {
            Name = CharacterRecipe.CleanText(Name, MaxNameChars);
            // A name that is empty after cleaning becomes Move.
            if (Name.Length == 0) Name = "Move";
            // An unknown button takes the catalog's first button, or primary when the catalog
            // lists none.
            if (c.Button(Button) == null) Button = System.Linq.Enumerable.FirstOrDefault(c.Buttons)?.Id ?? "primary";
            // An icon not in the catalog becomes the first icon, or an empty string when there are
            // none.
            if (!System.Linq.Enumerable.Contains(c.Icons, Icon)) Icon = System.Linq.Enumerable.FirstOrDefault(c.Icons) ?? "";
            Preset = CharacterRecipe.CleanText(Preset, 40);
            CleanValues(Values, c.MoveFields);
            NormalizeSteps(c, Steps);
            // At most four combo parts are kept, so six parts lose the last two.
            if (Combo.Count > 4) Combo.RemoveRange(4, Combo.Count - 4);
            foreach (var p in Combo)
            {
                CleanValues(p.Values, c.VariantFields);
                NormalizeSteps(c, p.Steps);
            }
            if (Finisher != null)
            {
                CleanValues(Finisher.Values, c.FinisherFields);
                NormalizeSteps(c, Finisher.Steps);
            }
        }

        private static void NormalizeSteps(MoveCatalog c, System.Collections.Generic.List<StepRecipe> steps)
        {
            // Unknown kinds are dropped before the cap, so MaxSteps 3 on [melee, x, melee, melee]
            // with x unknown keeps all three melee steps.
            steps.RemoveAll(s => c.Step(s.Kind) == null);
            if (steps.Count > c.MaxSteps) steps.RemoveRange(c.MaxSteps, steps.Count - c.MaxSteps);
            foreach (var s in steps)
            {
                // k is not null here, because steps of unknown kinds were removed above.
                var k = c.Step(s.Kind);
                CleanValues(s.Values, k.Fields);
                // Kinds that take no hits lose all of theirs. Any remaining hits of unknown kinds
                // are dropped, and the rest are capped at MaxHits by keeping the first ones.
                if (!k.Hits) s.Hits.Clear();
                s.Hits.RemoveAll(h => c.Effect(h.Kind) == null);
                if (s.Hits.Count > c.MaxHits) s.Hits.RemoveRange(c.MaxHits, s.Hits.Count - c.MaxHits);
                foreach (var h in s.Hits) CleanValues(h.Values, c.Effect(h.Kind).Fields);
            }
        }
        /// <summary>
        /// Two passes. First, every field key gets its Clean result, with null passed for a missing
        /// key, so each field ends up present. Second, any key that is not one of the fields is
        /// removed; the keys are copied to a list first because a Dictionary can't be changed while
        /// its Keys are enumerated.
        /// </summary>
        private static void CleanValues(System.Collections.Generic.Dictionary<string, object> values,
            System.Collections.Generic.IReadOnlyList<MoveField> fields)
        {
            foreach (var f in fields) values[f.Key] = f.Clean(values.TryGetValue(f.Key, out var v) ? v : null);
            foreach (var k in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(values.Keys,
                k => System.Linq.Enumerable.All(fields, f => f.Key != k)))) values.Remove(k);
        }
    }
}
