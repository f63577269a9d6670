using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting.Creator
{
    /// <summary>The character creator's catalogue — sheet layout, looks, colour slots, palettes, stats and
    /// name pools — parsed from <c>creator.json</c> and <c>palettes.json</c>, with the move catalogue
    /// optionally parsed alongside.
    ///
    /// <see cref="SheetWidth"/>/<see cref="SheetHeight"/> derive from the frame size and grid.
    ///
    /// Nothing throws: malformed JSON or bad entries are reported to the problems list and the
    /// defaults stay.</summary>
    public sealed class CreatorCatalog
    {
        /// <summary>
        /// These defaults stay in place when creator.json has no "sheet" object, or when a key in
        /// it is missing or is not a whole number.
        /// </summary>
        public int FrameWidth { get; private set; } = 64;
        public int FrameHeight { get; private set; } = 64;
        public int Columns { get; private set; } = 5;
        public int Rows { get; private set; } = 7;
        public int StunRow { get; private set; } = 3;

        /// <summary>The number of frames used in each row.</summary>
        public IReadOnlyList<int> RowFrames { get; private set; } = Array.Empty<int>();

        /// <summary>The sheet's layer order.</summary>
        public IReadOnlyList<string> Layers { get; private set; } = Array.Empty<string>();
        public IReadOnlyList<LookGroup> Looks { get; private set; } = Array.Empty<LookGroup>();
        public IReadOnlyList<ColorSlot> ColorSlots { get; private set; } = Array.Empty<ColorSlot>();
        public IReadOnlyDictionary<string, IReadOnlyList<Swatch>> Palettes { get; private set; }
            = new Dictionary<string, IReadOnlyList<Swatch>>();
        public IReadOnlyList<Knob> Stats { get; private set; } = Array.Empty<Knob>();
        public MoveCatalog Moves { get; private set; } = new MoveCatalog();

        /// <summary>The name pools used when rolling a random name.</summary>
        public IReadOnlyList<string> FirstNames { get; private set; } = Array.Empty<string>();
        public IReadOnlyList<string> LastNames { get; private set; } = Array.Empty<string>();

        public const int KitLuaApi = 9;
        /// <summary>
        /// With the defaults, 64 × 5 gives 320 pixels wide and 64 × 7 gives 448 high.
        /// </summary>
        public int SheetWidth => FrameWidth * Columns;
        public int SheetHeight => FrameHeight * Rows;

        /// <summary>
        /// Ids are compared by exact ordinal match. With duplicate ids the first group wins, and an
        /// unknown id gives null.
        /// </summary>
        public LookGroup Look(string id) => Looks.FirstOrDefault(g => g.Id == id);

        /// <summary>
        /// Returns the first slot bound to the channel, or null if no slot is.
        /// </summary>
        public ColorSlot ColorSlotOf(string channel) => ColorSlots.FirstOrDefault(c => c.Channel == channel);

        /// <summary>The swatches a colour channel may take (its slot's palette), or none.</summary>
        public IReadOnlyList<Swatch> SwatchesFor(string channel)
        {
            // The result is an empty list either when no slot has this channel or when the slot
            // names a palette that palettes.json did not define.
            var slot = ColorSlotOf(channel);
            return slot != null && Palettes.TryGetValue(slot.Palette, out var tones) ? tones : Array.Empty<Swatch>();
        }

        /// <summary>
        /// Gives null when the channel has no swatches or none carries this id.
        /// </summary>
        public Swatch SwatchOf(string channel, string id) => SwatchesFor(channel).FirstOrDefault(s => s.Id == id);

        /// <summary>
        /// The problems list may be null, in which case reports are dropped. Moves are parsed
        /// first, so they are kept even if creator.json fails to parse.
        /// </summary>
        public static CreatorCatalog Parse(string creatorJson, string palettesJson, List<string> problems,
                                           string movesJson = null)
        {
            var c = new CreatorCatalog();
            if (movesJson != null) c.Moves = MoveCatalog.Parse(movesJson, problems);
            JObject creator;
            // A null text is read as an empty object. A parse failure returns at once with every
            // creator default, unlike palettes, which only fall back to empty.
            try { creator = JObject.Parse(creatorJson ?? "{}"); }
            catch (Exception e) { problems?.Add("creator.json: " + e.Message); return c; }
            JObject palettes;
            try { palettes = JObject.Parse(palettesJson ?? "{}"); }
            catch (Exception e) { problems?.Add("palettes.json: " + e.Message); palettes = new JObject(); }

            if (creator["sheet"] is JObject sheet)
            {
                c.FrameWidth = Int(sheet, "frameWidth", c.FrameWidth);
                c.FrameHeight = Int(sheet, "frameHeight", c.FrameHeight);
                c.Columns = Int(sheet, "columns", c.Columns);
                c.Rows = Int(sheet, "rows", c.Rows);
                c.StunRow = Int(sheet, "stunRow", c.StunRow);
                // A whole-number entry is kept. Any other entry is reported and its row keeps the
                // default of one frame, much as the other keys fall back.
                c.RowFrames = sheet["rowFrames"] is JArray frames ? frames.Select(t => t.Type == JTokenType.Integer ? (int)t : 1).ToList() : new List<int>();
                // Reported once for the whole array, however many entries are bad.
                if (sheet["rowFrames"] is JArray rowFrames && rowFrames.Any(t => t.Type != JTokenType.Integer))
                    problems?.Add("creator.json: sheet.rowFrames entries must be whole numbers");
            }
            // Non-string entries are silently dropped from the layer list.
            c.Layers = Strings(creator["layers"]);

            // Properties that are not arrays, and array entries that are not objects, are skipped
            // without a report.
            var c2 = new Dictionary<string, IReadOnlyList<Swatch>>();
            foreach (var prop in palettes.Properties())
            {
                if (!(prop.Value is JArray arr)) continue;
                var swatches = new List<Swatch>();
                foreach (var entry in arr.OfType<JObject>())
                {
                    // Every ramp string must convert through Rgb. One bad or missing tone, or a
                    // count other than Swatch.Tones, rejects the whole swatch, so Main and Light
                    // can index safely.
                    var ramp = Strings(entry["ramp"]).Select(Rgb).ToList();
                    if (ramp.Count != Swatch.Tones || ramp.Any(x => x == null))
                    {
                        problems?.Add("palettes.json: " + prop.Name + "/" + Str(entry, "id")
                                      + " needs " + Swatch.Tones + " \"#rrggbb\" tones");
                        continue;
                    }
                    swatches.Add(new Swatch(Str(entry, "id"), Str(entry, "name"), ramp.Select(x => x.Value).ToList()));
                }
                // A palette whose swatches were all rejected is still stored, as an empty list.
                // The slot check further down then reports it.
                c2[prop.Name] = swatches;
            }
            c.Palettes = c2;

            // A group's label falls back to its property name. Groups whose value is not an object
            // are left out.
            var looks = new List<LookGroup>();
            if (creator["looks"] is JObject lookObj)
                foreach (var prop in lookObj.Properties())
                {
                    if (!(prop.Value is JObject group)) continue;
                    looks.Add(new LookGroup(
                                  prop.Name, Str(group, "label", prop.Name), Strings(group["colors"]),
                                  group["options"] is JArray opts
                                      ? opts.OfType<JObject>().Select(o => new LookOption(Str(o, "id"), Str(o, "name"))).ToList()
                                      : new List<LookOption>()));
                }
            c.Looks = looks;
            // A slot with a missing channel, label or palette gets an empty string, not a skip.
            c.ColorSlots = creator["colorSlots"] is JArray cs
                ? cs.OfType<JObject>()
                    .Select(o => new ColorSlot(Str(o, "channel"), Str(o, "label"), Str(o, "palette")))
                    .ToList()
                : new List<ColorSlot>();
            // Each stat object goes through ReadKnob, where every key has a fallback. A knob is
            // never rejected here.
            c.Stats = creator["stats"] is JArray ks ? ks.OfType<JObject>().Select(ReadKnob).ToList() : new List<Knob>();
            // Without a "randomNames" object, both pools stay empty.
            if (creator["randomNames"] is JObject rn)
            {
                c.FirstNames = Strings(rn["first"]);
                c.LastNames = Strings(rn["last"]);
            }

            // These checks run after everything is built. Looks with no options and slots with no
            // swatches are reported but still kept.
            foreach (var g in c.Looks)
                if (g.Options.Count == 0) problems?.Add("creator.json: the look '" + g.Id + "' has no options");
            foreach (var slot in c.ColorSlots)
                if (c.SwatchesFor(slot.Channel).Count == 0)
                    problems?.Add("palettes.json: no swatches for '" + slot.Palette + "' (the " + slot.Label + " colours)");
            return c;
        }

        // --- Wire format (every key with a default; unknown keys ignored) ---

        private static Knob ReadKnob(JObject o) => new Knob(
            Str(o, "key"), Str(o, "label"), Num(o, "min", 0), Num(o, "max", 1), Num(o, "step", 1), Num(o, "default", 0),
            Str(o, "unit"), Num(o, "scale", 1), Str(o, "stronger", "up") != "down", Num(o, "weight", 1),
            Strings(o["words"]), Str(o, "help"));

        /// <summary>
        /// Only a JSON string counts. A number such as 5 under "id" gives the fallback, just as a
        /// missing key does.
        /// </summary>
        private static string Str(JObject o, string key, string fallback = "")
            => o[key] is JValue v && v.Type == JTokenType.String ? (string)o[key] : fallback;

        /// <summary>
        /// Only integer tokens are accepted. A float such as 64.0 falls back to the default.
        /// </summary>
        private static int Int(JObject o, string key, int fallback)
            => o[key] is JValue v && v.Type == JTokenType.Integer ? (int)o[key] : fallback;

        /// <summary>
        /// Both integer and float tokens are accepted, so "step": 1 and "step": 0.5 both read.
        /// </summary>
        private static double Num(JObject o, string key, double fallback)
            => o[key] is JValue v && (v.Type == JTokenType.Integer || v.Type == JTokenType.Float) ? (double)o[key] : fallback;

        /// <summary>
        /// A non-array gives an empty list. Within an array, non-string elements are dropped rather
        /// than converted.
        /// </summary>
        private static IReadOnlyList<string> Strings(JToken t)
            => t is JArray a ? a.Where(x => x.Type == JTokenType.String).Select(x => (string)x).ToList() : new List<string>();

        /// <summary>
        /// Returns null for null input, for anything other than six hex digits, or for unparsable
        /// text.
        /// </summary>
        public static Rgb? Rgb(string hex)
        {
            if (hex == null) return null;
            // TrimStart removes every leading '#', so "##ff8000" reads the same as "#ff8000".
            hex = hex.TrimStart('#');
            // For "#ff8000", v is 0xFF8000. Shifting and casting to byte keeps the low 8 bits of
            // each, giving R 255, G 128 and B 0.
            return hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
                ? new Rgb((byte)(v >> 16), (byte)(v >> 8), (byte)v)
                : (Rgb?)null;
        }
    }

    /// <summary>One 8-bit RGB colour.</summary>
    public readonly struct Rgb
    {
        public readonly byte R, G, B;
        public Rgb(byte r, byte g, byte b) { R = r; G = g; B = b; }
        /// <summary>
        /// Lowercase two-digit hex, so (255,128,0) gives "#ff8000", a form that Rgb parses back.
        /// </summary>
        public string Hex => string.Format("#{0:x2}{1:x2}{2:x2}", R, G, B);
    }

    /// <summary>A pick-one cosmetic category: its options and the colour channels it uses.</summary>
    public sealed class LookGroup
    {
        public readonly string Id, Label;
        public readonly IReadOnlyList<string> Colors;
        public readonly IReadOnlyList<LookOption> Options;
        public LookGroup(string id, string label, IReadOnlyList<string> colors, IReadOnlyList<LookOption> options)
        {
            Id = id; Label = label; Colors = colors; Options = options;
        }

        public LookOption Option(string id) => Options.FirstOrDefault(o => o.Id == id);
        /// <summary>
        /// An unknown id makes FindIndex return -1, which is raised to 0. Both unknown ids and
        /// empty option lists therefore map to the first position.
        /// </summary>
        public int IndexOf(string id) => Math.Max(0, Options.ToList().FindIndex(o => o.Id == id));
    }

    /// <summary>One option of a look group.</summary>
    public sealed class LookOption
    {
        public readonly string Id, Name;
        public LookOption(string id, string name) { Id = id; Name = name; }
    }

    /// <summary>One dye: a channel bound to a palette (<c>palettes.json</c> has the swatches).</summary>
    public sealed class ColorSlot
    {
        public readonly string Channel, Label, Palette;
        public ColorSlot(string channel, string label, string palette) { Channel = channel; Label = label; Palette = palette; }
    }

    /// <summary>A palette entry's colour: a ramp of <see cref="Tones"/> tones.</summary>
    public sealed class Swatch
    {
        /// <summary>
        /// Parse only accepts ramps of exactly this length, which keeps indexes 3 and 4 valid for
        /// ramps it builds.
        /// </summary>
        public const int Tones = 6;
        public readonly string Id, Name;
        public readonly IReadOnlyList<Rgb> Ramp;
        public Swatch(string id, string name, IReadOnlyList<Rgb> ramp) { Id = id; Name = name; Ramp = ramp; }

        /// <summary>The base tone (ramp index 3).</summary>
        public Rgb Main => Ramp[3];

        /// <summary>The light tone (ramp index 4).</summary>
        public Rgb Light => Ramp[4];
    }

    /// <summary>A stat knob: where the player turns it, what the game does with where.</summary>
    public sealed class Knob
    {
        public readonly string Key, Label, Unit, Help;
        public readonly double Min, Max, Step, Default, Scale, Weight;
        public readonly bool StrongerUp;
        public readonly IReadOnlyList<string> Words;

        public Knob(string key, string label, double min, double max, double step, double @default = 0,
                    string unit = "", double scale = 1, bool strongerUp = true, double weight = 0, IReadOnlyList<string> words = null, string help = "")
        {
            Key = key; Label = label;
            // Reversed bounds are swapped, so min 10 with max 0 becomes Min 0 and Max 10.
            Min = Math.Min(min, max);
            Max = Math.Max(min, max);
            // A zero or negative step becomes 1. This keeps the divisions in Steps, IndexOf and
            // Snap away from zero.
            Step = step > 0 ? step : 1;
            // Default is stored unclamped. Snap clamps it only when it uses it.
            Default = @default; Unit = unit ?? ""; Scale = scale;
            StrongerUp = strongerUp; Weight = weight; Words = words ?? Array.Empty<string>(); Help = help ?? "";
        }

        /// <summary>The number of steps from <see cref="Min"/> to <see cref="Max"/> (at least one).</summary>
        public int Steps => Math.Max(1, (int)Math.Round((Max - Min) / Step));

        /// <summary>
        /// The index is held to 0..Steps before snapping. With Min 0, Max 10 and Step 2.5, Steps is
        /// 4: At(5) gives 10 and At(-1) gives 0.
        /// </summary>
        public double At(int i) => Snap(Min + Math.Max(0, Math.Min(Steps, i)) * Step);

        /// <summary>
        /// The value is clamped, then rounded to the nearest step from Min. With Step 2.5, a value
        /// of 3.7 gives 1.48, which rounds to index 1.
        /// </summary>
        public int IndexOf(double value) => (int)Math.Round((Clamp(value) - Min) / Step);

        public double Snap(double value)
        {
            // NaN or infinity is replaced by Default, which is then clamped like any other value.
            if (double.IsNaN(value) || double.IsInfinity(value)) value = Default;
            // Math.Round rounds halves to even. With Min 0 and Step 2.5, a value of 6.25 gives
            // 2.5, which rounds to 2, so the result is 5.
            var s = Min + Math.Round((Clamp(value) - Min) / Step) * Step;
            // The second clamp catches rounding past Max when the range is not a whole number of
            // steps. With Max 10 and Step 6, a value of 10 rounds to 12 and is cut back to 10.
            // Rounding to 6 decimals removes float noise.
            return Math.Round(Clamp(s), 6);
        }

        private double Clamp(double value) => Math.Max(Min, Math.Min(Max, value));

        /// <summary>The player's value scaled to the game's tuning value, and back.</summary>
        public double ToTuning(double value) => Math.Round(Snap(value) * Scale, 6);
        /// <summary>
        /// A zero Scale passes the tuning value through unscaled, avoiding a division by zero.
        /// </summary>
        public double FromTuning(double tuning) => Snap(Scale == 0 ? tuning : tuning / Scale);

        /// <summary>The snapped value in invariant culture with 0–2 decimals by step, plus the unit.</summary>
        public string Format(double value)
        {
            var v = Snap(value);
            // Step 1 or more shows no decimals, 0.5 shows one, and 0.05 shows two.
            var decimals = Step >= 1 ? 0 : Step >= 0.1 ? 1 : 2;
            var number = v.ToString("F" + decimals, CultureInfo.InvariantCulture);
            // "%" and "°" attach directly, as in "40%". Any other unit is spaced, so 12 with "kg"
            // gives "12 kg".
            switch (Unit)
            {
                case "": return number;
                case "%":
                case "°": return number + Unit;
                default: return number + " " + Unit;
            }
        }

        /// <summary>The middle word belongs to the default; with fewer than three words, the first is
        /// below the default and the last at or above it.</summary>
        public string WordFor(double value)
        {
            if (Words.Count == 0) return "";
            if (Words.Count < 3) return Words[Snap(value) < Default ? 0 : Words.Count - 1];
            var v = Snap(value);
            // The dead zone is one sixth of the range on each side of Default. With Min 0, Max 12,
            // Default 6 and five words, dead is 2 and mid is 2, so values 4 to 8 give Words[2].
            var dead = (Max - Min) / 6.0;
            // With an even count such as four words, mid is 2. The lower side then uses indexes 0
            // and 1, and the upper side only index 3.
            var mid = Words.Count / 2;
            if (Math.Abs(v - Default) <= dead) return Words[mid];
            if (v < Default)
            {
                // Continuing the example, v 3 gives t = 1/4 and Words[1], while v 0 gives t = 1,
                // clamped to Words[0]. The 1e-9 floor avoids dividing by zero when Default minus
                // dead reaches Min.
                var t = (Default - dead - v) / Math.Max(1e-9, Default - dead - Min);
                return Words[Math.Max(0, mid - 1 - (int)(t * mid))];
            }
            else
            {
                // Continuing the example, v 9 gives t = 0.25 and Words[3], while v 12 gives t = 1,
                // clamped to Words[4].
                var t = (v - Default - dead) / Math.Max(1e-9, Max - Default - dead);
                return Words[Math.Min(Words.Count - 1, mid + 1 + (int)(t * (Words.Count - mid - 1)))];
            }
        }
    }
}
