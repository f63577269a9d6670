/*
 * Holds one authored character as plain mutable data and carries it between the designer, saved
 * class JSON and the catalogue's rules. New, FromBase and FromClassJson each build a recipe and
 * finish with Normalize, which snaps every field to what the CreatorCatalog admits. ToJson writes
 * only the catalogue-known parts back out. Look choices, stats, bars, poses and moves are all
 * checked against the catalogue, so a recipe edited freely should be normalised again before it is
 * saved or generated from. Clone gives a copy with its own collections, so edits to one recipe's
 * lists and dictionaries do not reach the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting.Creator
{
    ///<summary>One character being authored: a name, a look, numbers, and moves.
    ///It is plain data, so the designer can render it, mutate it, serialise it,
    ///and hand the same object to the script generator without either knowing the
    ///other's details.</summary>
    public sealed class CharacterRecipe
    {
        /// <summary>
        /// Written as the "version" field by ToJson; FromClassJson does not check it.
        /// </summary>
        public const int Version = 2;
        public string Id = "";
        public string Name = "";
        public const int MaxNameChars = 24;
        public string Tagline = "";
        public const int MaxTaglineChars = 60;
        public string Description = "";
        public const int MaxDescriptionChars = 400;
        /// <summary>
        /// Id of the fighter this character builds on; empty means no base (HasBase), and Normalize
        /// then clears ReplacesBase, removed buttons, number overrides and the base script.
        /// </summary>
        public string BaseClass = "";
        public bool ReplacesBase;
        /// <summary>
        /// Buttons of the base fighter this character leaves empty. Normalize keeps only real
        /// catalogue buttons with no move on them, each once, and empties the list when there is no
        /// base.
        /// </summary>
        public readonly List<string> RemovedButtons = new List<string>();
        /// <summary>
        /// One of "builtin", "picture" or "sheet" after Normalize; any other value falls back to
        /// "builtin".
        /// </summary>
        public string Art = "builtin";
        public string ArtFacing = "down";
        /// <summary>
        /// Normalize snaps this scale to a multiple of 5 between 60 and 140, and resets NaN or
        /// infinity to 100.
        /// </summary>
        public double ArtSize = 100;
        public string CustomScript;
        public string BaseScript;
        public string BaseScriptId;
        /// <summary>
        /// Normalize cuts CustomScript and BaseScript to this many characters.
        /// </summary>
        public const int MaxScriptChars = 120000;
        public string ArtFile = "";
        /// <summary>
        /// Keyed by catalogue knob key. Normalize snaps each value through its knob, fills missing
        /// keys with the knob default and removes keys the catalogue does not list.
        /// </summary>
        public readonly Dictionary<string, double> Stats = new Dictionary<string, double>();
        public readonly List<BarRecipe> Bars = new List<BarRecipe>();
        /// <summary>
        /// Once true, AddPreset stops copying a primary preset's weapon into the look;
        /// RandomizeLook sets it, and it is saved as look.weaponChosen.
        /// </summary>
        public bool WeaponChosen;
        /// <summary>
        /// Holds both look-group choices, keyed by group id, and colour swatch choices, keyed by
        /// colour channel, in one dictionary.
        /// </summary>
        public readonly Dictionary<string, string> Look = new Dictionary<string, string>();
        /// <summary>
        /// Maps a pose id to (row, frame count). Normalize drops ids the catalogue's pose field
        /// does not offer, clamps row to 0–32 and frames to 0–16, and clears every pose when there
        /// is neither a sheet nor a base.
        /// </summary>
        public readonly Dictionary<string, (int, int)> Poses = new Dictionary<string, (int, int)>();
        /// <summary>
        /// Sheet frame size in pixels, clamped to 16–512 by Normalize.
        /// </summary>
        public int SheetFrameWidth = 64;
        public int SheetFrameHeight = 64;
        public int SheetStunRow = 4;
        /// <summary>
        /// Alias of SheetStunRow; reading and writing both go to the same field.
        /// </summary>
        public int StunRow { get => SheetStunRow; set => SheetStunRow = value; }
        public bool ArtKeepBackground;
        /// <summary>
        /// The decoded art is not serialised by ToJson, and FromClassJson leaves it null.
        /// </summary>
        public PngDecoder.Image ArtImage;
        public const string ModelAuto = "auto";
        public const string ModelFile = "file";
        /// <summary>
        /// Either ModelAuto or ModelFile after Normalize; ToJson writes the model section only for
        /// ModelFile.
        /// </summary>
        public string Model3D = ModelAuto;
        public string ModelJson;
        public string ModelFileName = "";
        public string PosesJson;
        ///<summary>The default overhead preset.</summary>
        public const string ScratchPreset = "sword_slash";

        /// <summary>
        /// Number overrides with ordinal keys. They are kept only when there is a base, and
        /// Normalize drops NaN, infinite and out-of-range values. Neither ToJson nor FromClassJson
        /// handles them.
        /// </summary>
        public readonly Dictionary<string, double> Numbers = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// After Normalize there is at most one move per button and at most MaxMoves moves; the
        /// first move found for each button is the one kept.
        /// </summary>
        public readonly List<MoveRecipe> Moves = new List<MoveRecipe>();

        public bool HasBase => !string.IsNullOrEmpty(BaseClass);
        /// <summary>
        /// True only when own art is selected and an image has actually been decoded; a selected
        /// mode with no image still counts as not using own art.
        /// </summary>
        public bool UsesOwnArt => Art != "builtin" && ArtImage != null;

        ///<summary>Which of this character's resource bars an id names, or null.</summary>
        public BarRecipe Bar(string id)
        {
            // A null or empty id means no bar, so it returns null without searching; otherwise
            // this returns the first bar with that id.
            return string.IsNullOrEmpty(id) ? null : Bars.FirstOrDefault(b => b.Id == id);
        }

        ///<summary>How many frames fit across the sheet.</summary>
        public int SheetColumns
        {
            // Frames across is the image width divided by the frame width, rounded down but at
            // least 1: 200 px wide with 64 px frames gives 3. It is zero unless the art is a
            // loaded sheet. The inner Math.Max stops a zero frame width from dividing by zero
            // before Normalize has clamped it.
            get { return Art == "sheet" && ArtImage != null ? Math.Max(1, ArtImage.Width / Math.Max(1, SheetFrameWidth)) : 0; }
        }

        /// <summary>
        /// Same calculation down the image height, using SheetFrameHeight.
        /// </summary>
        public int SheetRows
        {
            get { return Art == "sheet" && ArtImage != null ? Math.Max(1, ArtImage.Height / Math.Max(1, SheetFrameHeight)) : 0; }
        }

        /// <summary>
        /// Reads as (a loaded sheet) or (a base), since &amp;&amp; binds tighter than ||, so a base
        /// fighter counts as having rows even without own art.
        /// </summary>
        public bool PlaysSheetRows => Art == "sheet" && ArtImage != null || HasBase;

        public bool UsesOwnModel => Model3D == ModelFile && !string.IsNullOrEmpty(ModelJson);

        /// <summary>
        /// Builds the tag set for one move: "sheet" when sheet rows play, and "combo" when the move
        /// has combo entries. A null move gets at most "sheet".
        /// </summary>
        public HashSet<string> FlagsFor(MoveRecipe m)
        {
            var flags = new HashSet<string>();
            if (PlaysSheetRows) flags.Add("sheet");
            if (m != null && m.Combo.Count > 0) flags.Add("combo");
            return flags;
        }

        public MoveRecipe MoveOn(string button)
        {
            // Returns the first move on the button, or null; after Normalize there is at most one.
            return Moves.FirstOrDefault(m => m.Button == button);
        }

        public CharacterRecipe Clone()
        {
            // Scalar fields, ArtImage included, are assigned directly; the collections are filled
            // below so the copy's lists and dictionaries are its own.
            var copy = new CharacterRecipe
            {
                Id = Id, Name = Name, Tagline = Tagline, Description = Description,
                WeaponChosen = WeaponChosen,
                BaseClass = BaseClass, ReplacesBase = ReplacesBase,
                Art = Art, ArtFacing = ArtFacing, ArtSize = ArtSize, ArtKeepBackground = ArtKeepBackground, ArtFile = ArtFile, ArtImage = ArtImage,
                CustomScript = CustomScript, BaseScript = BaseScript, BaseScriptId = BaseScriptId,
                SheetFrameWidth = SheetFrameWidth, SheetFrameHeight = SheetFrameHeight, SheetStunRow = SheetStunRow,
                Model3D = Model3D, ModelJson = ModelJson, PosesJson = PosesJson, ModelFileName = ModelFileName
            };
            // Bars and moves are added through their own Clone rather than as the same instances,
            // so editing a copy's bar or move does not go through the original's objects.
            copy.Bars.AddRange(Bars.Select(b => b.Clone()));
            foreach (var kv in Poses) copy.Poses[kv.Key] = kv.Value;
            foreach (var kv in Look) copy.Look[kv.Key] = kv.Value;
            foreach (var kv in Stats) copy.Stats[kv.Key] = kv.Value;
            copy.Moves.AddRange(Moves.Select(m => m.Clone()));
            copy.RemovedButtons.AddRange(RemovedButtons);
            foreach (var kv in Numbers) copy.Numbers[kv.Key] = kv.Value;
            return copy;
        }

        ///<summary>A fresh character worth testing: every look defaulted, every stat
        ///at its own default, and the classic overhead slash already assigned.</summary>
        public static CharacterRecipe New(CreatorCatalog c)
        {
            // Normalize runs before and after the preset: first to fill every look and stat with
            // defaults, then to clean the added move. If the catalogue has no ScratchPreset,
            // AddPreset returns null and the character starts with no moves.
            var r = new CharacterRecipe();
            r.Normalize(c);
            r.AddPreset(c, ScratchPreset, "primary");
            r.Normalize(c);
            return r;
        }

        ///<summary>A character started from an existing fighter, taking its name, text
        ///and stats, and optionally replacing it.</summary>
        public static CharacterRecipe FromBase(CreatorCatalog c, GameFighter b, bool replace)
        {
            // Without replace, the copy is named "My " plus the base's name and keeps an empty Id;
            // with replace it also takes the base's Id.
            var r = new CharacterRecipe
            {
                BaseClass = b.Id, ReplacesBase = replace,
                Name = replace ? b.Name : "My " + b.Name,
                Tagline = b.Tagline, Description = b.Description,
            };
            if (replace) r.Id = b.Id;
            foreach (var knob in c.Stats)
            {
                // A stat the base does not give falls back to the knob default. A given stat is
                // converted by the knob from the base's tuning value, and Normalize then snaps it.
                double? raw = b.Basic(knob.Key);
                r.Stats[knob.Key] = raw == null ? knob.Default : knob.FromTuning(raw.Value);
            }
            r.Normalize(c);
            return r;
        }

        ///<summary>Adds a move from one of the catalogue's presets, replacing whatever
        ///was already on that button. <paramref name="button"/> null keeps the preset's
        ///own button.</summary>
        public MoveRecipe AddPreset(CreatorCatalog c, string presetId, string button = null)
        {
            // An unknown preset id returns null and changes nothing.
            var json = c.Moves.Preset(presetId);
            if (json == null) return null;
            // An empty button is passed as null, so the preset keeps its own button.
            var m = MoveRecipe.FromJson(c.Moves, json, string.IsNullOrEmpty(button) ? null : button);
            // Any move already on the resulting button is replaced, and that button stops counting
            // as removed.
            Moves.RemoveAll(x => x.Button == m.Button);
            Moves.Add(m);
            RemovedButtons.Remove(m.Button);
            // A primary preset's weapon becomes the look unless one was already chosen.
            string weapon = MoveCatalog.Str(json, "weapon", "");
            if (m.Button == "primary" && !WeaponChosen && weapon.Length > 0)
            {
                // The weapon is set only when the catalogue has a weapon group that offers this
                // id; otherwise the look keeps its current weapon.
                LookGroup g = c.Look("weapon");
                if (g != null && g.Option(weapon) != null) Look["weapon"] = weapon;
            }
            return m;
        }

        ///<summary>The first button nothing is on, or null when every slot is full.</summary>
        public string FreeButton(CreatorCatalog c)
        {
            // The first pass looks for a button with no move that is not listed as removed. It can
            // match only when there is no base, because !HasBase has the same value for every
            // button. With a base, or when every unremoved button is taken, the second pass takes
            // any button with no move, removed or not. Buttons are tried in catalogue order.
            string b = c.Moves.Buttons.Select(x => x.Id).FirstOrDefault(
                x => MoveOn(x) == null && !RemovedButtons.Contains(x) && !HasBase);
            return b ?? c.Moves.Buttons.Select(x => x.Id).FirstOrDefault(x => MoveOn(x) == null);
        }

        public static string RandomName(CreatorCatalog c, Random rng)
        {
            // If either name list is empty, the name is "Hero " plus a number from 10 to 99.
            if (c.FirstNames.Count == 0 || c.LastNames.Count == 0) return "Hero " + rng.Next(10, 100);
            return c.FirstNames[rng.Next(c.FirstNames.Count)] + " " + c.LastNames[rng.Next(c.LastNames.Count)];
        }

        public void RandomizeLook(CreatorCatalog c, Random rng)
        {
            foreach (LookGroup g in c.Looks)
            {
                // Groups and channels with no options keep their current value.
                if (g.Options.Count > 0) Look[g.Id] = g.Options[rng.Next(g.Options.Count)].Id;
            }
            foreach (ColorSlot s in c.ColorSlots)
            {
                IReadOnlyList<Swatch> picks = c.SwatchesFor(s.Channel);
                if (picks.Count > 0) Look[s.Channel] = picks[rng.Next(picks.Count)].Id;
            }
            // Marks the weapon as chosen, so a later primary preset does not replace the random
            // weapon, before Normalize cleans the rest.
            WeaponChosen = true;
            Normalize(c);
        }

        ///<summary>Maps an old ability kind to the preset that stands for it; unknown
        ///kinds are passed through unchanged.</summary>
        public static string PresetOfKind(string kind)
        {
            // For example "blink" becomes "teleport" and "leap" becomes "jump". A kind with no
            // entry comes back unchanged, and AddPreset then returns null if the catalogue has no
            // preset with that id.
            return kind == "slash" ? ScratchPreset
                : kind == "jab" ? "spear_jab"
                : kind == "bolt" ? "magic_bolt"
                : kind == "rapid" ? "rapid_fire"
                : kind == "fireball" ? "fireball"
                : kind == "nova" ? "shockwave"
                : kind == "shield" ? "shield_block"
                : kind == "heal" ? "heal"
                : kind == "mine" ? "trap_mine"
                : kind == "dash" ? "dash"
                : kind == "blink" ? "teleport"
                : kind == "leap" ? "jump"
                : kind == "sprint" ? "sprint"
                : kind == "meteor" ? "meteor"
                : kind == "berserk" ? "berserk"
                : kind == "healall" ? "healing_circle"
                : kind == "storm" ? "bolt_storm"
                : kind;
        }

        ///<summary>Brings every value to something the generator and the settings
        ///accept. Text reaching authored code is the one input the game must not
        ///trust, so nothing the designer typed is embedded unchecked.</summary>
        public void Normalize(CreatorCatalog c)
        {
            // Text is cleaned first so that HasBase below sees the cleaned BaseClass. A base name
            // made only of stripped characters becomes empty, and the character then loses its
            // base.
            Name = CleanText(Name, MaxNameChars);
            Tagline = CleanText(Tagline, MaxTaglineChars);
            Description = CleanText(Description, MaxDescriptionChars);
            BaseClass = CleanText(BaseClass, 40);
            if (!HasBase) ReplacesBase = false;
            if (Art != "picture" && Art != "sheet") Art = "builtin";
            // Frame sizes are clamped to 16–512 px and the stun row to 1–32.
            SheetFrameWidth  = Math.Max(16, Math.Min(512, SheetFrameWidth));
            SheetFrameHeight = Math.Max(16, Math.Min(512, SheetFrameHeight));
            SheetStunRow = Math.Max(1, Math.Min(32, SheetStunRow));
            if (Model3D != ModelFile) Model3D = ModelAuto;
            ModelFileName = CleanText(ModelFileName, 80);
            if (!CharacterArt.Facings.Contains(ArtFacing)) ArtFacing = "down";
            // Rounds to the nearest multiple of 5, then clamps to 60–140: 87 gives 85, and 143
            // gives 145 and then 140. Math.Round breaks ties to even, so 92.5 gives 18 fives,
            // which is 90.
            ArtSize = double.IsNaN(ArtSize) || double.IsInfinity(ArtSize)
                ? 100
                : Math.Max(60, Math.Min(140,
                    Math.Round(ArtSize / 5) * 5));
            ArtFile = CleanText(ArtFile, 80);

            // A missing or unknown look choice falls back to the group's first option. Groups
            // without options are skipped and keep whatever value they had.
            foreach (LookGroup g in c.Looks)
            {
                if (g.Options.Count == 0) continue;
                string got;
                if (!Look.TryGetValue(g.Id, out got) || g.Option(got) == null)
                    Look[g.Id] = g.Options[0].Id;
            }
            // Colour channels are handled the same way, against the channel's swatch list.
            foreach (ColorSlot s in c.ColorSlots)
            {
                IReadOnlyList<Swatch> picks = c.SwatchesFor(s.Channel);
                if (picks.Count == 0) continue;
                string got;
                if (!Look.TryGetValue(s.Channel, out got) || picks.All(p => p.Id != got))
                    Look[s.Channel] = picks[0].Id;
            }
            // Every catalogue knob gets a snapped value. The stray pass after it removes keys the
            // catalogue does not define, copying them to a list first because the dictionary
            // cannot change while it is being enumerated.
            foreach (Knob k in c.Stats)
            {
                double v;
                Stats[k.Key] = k.Snap(Stats.TryGetValue(k.Key, out v) ? v : k.Default);
            }
            foreach (string stray in Stats.Keys.Where(k => c.Stats.All(s => s.Key != k)).ToList()) Stats.Remove(stray);

            MoveCatalog mc = c.Moves;
            // Bars beyond what the catalogue allows are dropped.
            if (Bars.Count > mc.MaxBars) Bars.RemoveRange(mc.MaxBars, Bars.Count - mc.MaxBars);
            // Maps each bar's old id to its new position-based id, so that moves can be re-pointed
            // below.
            var newId = new Dictionary<string, string>();
            for (int i = 0; i < Bars.Count; i++)
            {
                BarRecipe b = Bars[i];
                string was = b.Id;
                // Bars are renamed by position, so the third bar always becomes "b3".
                b.Id = "b" + (i + 1);
                // The old id maps to the new one only when it changed; a null or empty id is not
                // mapped, since an empty bar choice means no bar. Two bars sharing an old
                // id keep only the later mapping.
                if (!string.IsNullOrEmpty(was) && was != b.Id) newId[was] = b.Id;
                b.Name = CleanText(b.Name, 20);
                if (b.Name.Length == 0) b.Name = "Bar " + (i + 1);
                // An unknown icon becomes "shield" if the catalogue offers it, otherwise the first
                // icon, otherwise empty.
                if (!mc.Icons.Contains(b.Icon)) b.Icon = mc.Icons.Contains("shield") ? "shield" : mc.Icons.FirstOrDefault() ?? "";
                // The colour must be an accent swatch; otherwise it becomes the first accent
                // swatch, or empty if there is none.
                if (c.SwatchOf("accent", b.Color) == null)
                    b.Color = c.SwatchesFor("accent").FirstOrDefault()?.Id ?? "";
                // Each bar field is run through its Clean, with null for a missing value; keys
                // that are not bar fields are removed afterwards.
                foreach (MoveField f in mc.BarFields)
                {
                    object v;
                    b.Values[f.Key] = f.Clean(b.Values.TryGetValue(f.Key, out v) ? v : null);
                }
                foreach (string stray in b.Values.Keys.Where(k => mc.BarFields.All(f => f.Key != k)).ToList())
                    b.Values.Remove(stray);
            }
            // Bars are renumbered by position; moves follow their bar's new id, and a
            // move whose bar no longer exists is unpaired.
            foreach (MoveRecipe m in Moves)
            {
                // Remapping happens before each move's own Normalize. If bars were saved as
                // "b2","b1", they become "b1","b2", giving b2→b1 and b1→b2, so a move on "b2" now
                // points at "b1". Each move is looked up only once, so a swap does not chain back.
                string was = m.Choice("bar", "");
                string now;
                if (newId.TryGetValue(was, out now)) m.Values["bar"] = now;
            }
            foreach (MoveRecipe m in Moves) m.Normalize(mc);
            // This check runs after move normalisation: a move still pointing at a bar id that no
            // longer exists, such as a bar dropped beyond MaxBars, gets the empty choice, meaning
            // no bar.
            foreach (MoveRecipe m in Moves)
                if (m.Values.ContainsKey("bar") && Bar(m.Choice("bar", "")) == null)
                    m.Values["bar"] = "";
            // Poses the catalogue does not know are dropped, the rest clamped.
            List<string> poses = mc.FieldOf("pose")?.Options.Select(o => o.Id).ToList() ?? new List<string>();
            // When the catalogue has no pose field, the allowed list is empty and every pose is
            // removed.
            foreach (string stray in Poses.Keys.ToList())
                if (!poses.Contains(stray)) Poses.Remove(stray);
                else
                {
                    (int row, int frames) = Poses[stray];
                    Poses[stray] = (Math.Max(0, Math.Min(32, row)),
                                    Math.Max(0, Math.Min(16, frames)));
                }

            // A button holds one move, whatever the catalogue would admit.
            var seen = new HashSet<string>();
            // HashSet.Add returns false for a button already seen, so the first move on each
            // button survives and later ones are removed. The list is then cut to MaxMoves from
            // the end.
            Moves.RemoveAll(m => !seen.Add(m.Button));
            if (Moves.Count > mc.MaxMoves) Moves.RemoveRange(mc.MaxMoves, Moves.Count - mc.MaxMoves);
            // A removed button must be a real, empty button, listed once.
            RemovedButtons.RemoveAll(b => mc.Button(b) == null || MoveOn(b) != null);
            // The readonly list is refilled in place instead of being reassigned, with duplicates
            // collapsed.
            var tidy = RemovedButtons.Distinct().ToList();
            RemovedButtons.Clear();
            RemovedButtons.AddRange(tidy);

            // Removals and number overrides only apply to a character built on a base.
            if (!HasBase) { RemovedButtons.Clear(); Numbers.Clear(); }

            // Without a sheet or a base there are no frames for poses to play.
            if (Art != "sheet" && !HasBase) Poses.Clear();

            // Scripts are capped in length.
            if (CustomScript != null && CustomScript.Length > MaxScriptChars)
                CustomScript = CustomScript.Substring(0, MaxScriptChars);
            // A base script belongs to the base, so both the text and its id are cleared when
            // there is no base.
            if (!HasBase) BaseScript = BaseScriptId = null;
            if (BaseScript != null && BaseScript.Length > MaxScriptChars)
                BaseScript = BaseScript.Substring(0, MaxScriptChars);

            // Removes override values that are NaN, infinite or larger than 10,000,000 in size:
            // 2e7 and -2e7 are both removed, while 1e7 stays.
            foreach (string key in Numbers.Where(kv => double.IsNaN(kv.Value) ||
                double.IsInfinity(kv.Value) || Math.Abs(kv.Value) > 10000000).Select(kv => kv.Key).ToList())
                Numbers.Remove(key);
        }

        ///<summary>Single line, with no characters that could break out of a quoted
        ///string or a comment around it.</summary>
        public static string CleanText(string text, int max)
        {
            // Null and empty give "". Runs of whitespace and control characters collapse into one
            // space, which is written only before the next kept character, so leading and trailing
            // runs vanish. The six characters < > { } \ " are dropped without closing a gap: "
            // Sir  <Bob>\n" becomes "Sir Bob".
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            bool space = false;
            foreach (char ch in text)
            {
                if (char.IsWhiteSpace(ch) || char.IsControl(ch)) { space = sb.Length > 0; continue; }
                if (ch == '<' || ch == '>' || ch == '{' || ch == '}' || ch == '\\' || ch == '"') continue;
                if (space) sb.Append(' ');
                space = false;
                sb.Append(ch);
            }
            string s = sb.ToString();
            // Cuts to max characters and then trims trailing spaces, so the result can be shorter
            // than max: "Sir Bob" at max 4 gives "Sir".
            return s.Length > max ? s.Substring(0, max).TrimEnd() : s;
        }

        /// <summary>
        /// Look and stats are written only for keys the catalogue knows, so stray entries never
        /// reach the saved form. Name, tagline, Id, scripts, Numbers and the decoded image are not
        /// written here; FromClassJson reads the name and tagline from the class's own displayName
        /// and tagline.
        /// </summary>
        public JObject ToJson(CreatorCatalog c)
        {
            var look = new JObject();
            foreach (LookGroup g in c.Looks)
            {
                string got;
                if (Look.TryGetValue(g.Id, out got)) look[g.Id] = got;
            }
            foreach (ColorSlot s in c.ColorSlots)
            {
                string got;
                if (Look.TryGetValue(s.Channel, out got)) look[s.Channel] = got;
            }
            look["weaponChosen"] = WeaponChosen;
            var stats = new JObject();
            foreach (Knob k in c.Stats)
            {
                double v;
                // Stat values pass through TuningPatch.Canonical before they are written.
                if (Stats.TryGetValue(k.Key, out v)) stats[k.Key] = TuningPatch.Canonical(v);
            }
            var root = new JObject
            {
                ["version"] = Version,
                ["look"] = look,
                ["stats"] = stats,
                ["moves"] = new JArray(Moves.Select(m => (object)m.ToJson(c.Moves)).ToArray())
            };
            // Base fields and removed buttons are written only when there is a base, matching what
            // Normalize keeps.
            if (HasBase)
            {
                root["base"] = BaseClass;
                root["replaces"] = ReplacesBase;
                if (RemovedButtons.Count > 0) root["remove"] = new JArray(RemovedButtons.Select(b => (object)b).ToArray());
            }
            if (Art != "builtin")
            {
                var art = new JObject
                {
                    ["mode"] = Art, ["facing"] = ArtFacing,
                    ["size"] = TuningPatch.Canonical(ArtSize), ["keepBackground"] = ArtKeepBackground,
                    ["file"] = ArtFile
                };
                // Frame geometry is written only for sheets. When a sheet section has no
                // frameWidth, FromClassJson falls back to the catalogue's geometry.
                if (Art == "sheet")
                {
                    art["frameWidth"] = SheetFrameWidth; art["frameHeight"] = SheetFrameHeight;
                    art["stunRow"] = SheetStunRow;
                }
                root["art"] = art;
            }
            if (Bars.Count > 0)
                root["bars"] = new JArray(Bars.Select(b =>
                {
                    var o = new JObject { ["id"] = b.Id, ["name"] = b.Name, ["color"] = b.Color, ["icon"] = b.Icon };
                    foreach (MoveField f in c.Moves.BarFields)
                    {
                        object v;
                        // Doubles are canonicalised like stats; strings and any other value, null
                        // included, are written as plain JSON values.
                        if (b.Values.TryGetValue(f.Key, out v)) o[f.Key] = v is double d ? (JToken)TuningPatch.Canonical(d) : new JValue(v);
                    }
                    return (object)o;
                }).ToArray());
            if (Poses.Count > 0)
            {
                var poses = new JObject();
                // Ordinal key order keeps the written pose list the same from save to save,
                // whatever order the dictionary holds.
                foreach (var kv in Poses.OrderBy(p => p.Key, StringComparer.Ordinal))
                    poses[kv.Key] = new JArray(kv.Value.Item1, kv.Value.Item2);
                root["poses"] = poses;
            }
            // Only the mode and file name are written, not ModelJson itself.
            if (Model3D == ModelFile)
                root["model"] = new JObject { ["mode"] = Model3D, ["file"] = ModelFileName };
            if (!string.IsNullOrEmpty(Description)) root["description"] = Description;
            return root;
        }

        ///<summary>Reads a character back from a class's "creator" section, or null when
        ///the class has none. Anything this catalogue does not know is dropped.</summary>
        public static CharacterRecipe FromClassJson(CreatorCatalog c, string classId, JObject classJson)
        {
            // Returns null when classJson is null or has no object-valued "creator" entry.
            var co = classJson?["creator"] as JObject;
            if (co == null) return null;
            // Str yields "" for missing or non-string entries, so text fields are never null, and
            // Normalize later fixes empty or unknown modes. ReplacesBase needs a real JSON true;
            // the text "true" reads as false.
            var r = new CharacterRecipe
            {
                Id = classId ?? "",
                Name = Str(classJson, "displayName"), Tagline = Str(classJson, "tagline"),
                Description = Str(co, "description"),
                BaseClass = Str(co, "base"),
                ReplacesBase = co["replaces"] != null
                               && co["replaces"].Type == JTokenType.Boolean && (bool)co["replaces"]
            };
            if (co["look"] is JObject look)
                foreach (JProperty pr in look.Properties())
                {
                    // weaponChosen is read from inside the look object; other entries that are not
                    // strings are skipped.
                    if (pr.Name == "weaponChosen") r.WeaponChosen = pr.Value.Type == JTokenType.Boolean && (bool)pr.Value;
                    else if (pr.Value.Type == JTokenType.String) r.Look[pr.Name] = (string)pr.Value;
                }
            if (co["art"] is JObject art)
            {
                r.Art = Str(art, "mode");
                r.ArtFacing = Str(art, "facing");
                // Only JSON float or integer tokens are taken; any other type keeps the default.
                if (art["size"] != null && IsNumber(art["size"])) r.ArtSize = (double)art["size"];
                r.ArtKeepBackground = art["keepBackground"] != null
                    && art["keepBackground"].Type == JTokenType.Boolean && (bool)art["keepBackground"];
                r.ArtFile = Str(art, "file");
                if (art["frameWidth"]?.Type == JTokenType.Integer) r.SheetFrameWidth = (int)art["frameWidth"];
                if (art["frameHeight"]?.Type == JTokenType.Integer) r.SheetFrameHeight = (int)art["frameHeight"];
                if (art["stunRow"]?.Type == JTokenType.Integer) r.SheetStunRow = (int)art["stunRow"];
                // A sheet saved without its own geometry uses the catalogue's.
                if (r.Art == "sheet" && art["frameWidth"] == null)
                {
                    // The catalogue's stun row is stored plus one, so a catalogue StunRow of 3
                    // gives SheetStunRow 4.
                    r.SheetFrameWidth = c.FrameWidth; r.SheetFrameHeight = c.FrameHeight;
                    r.SheetStunRow = c.StunRow + 1;
                }
            }
            if (co["bars"] is JArray bars)
                foreach (JObject bo in bars.OfType<JObject>())
                {
                    // Bar ids are kept as read, so that Normalize can remap moves from them.
                    var b = new BarRecipe { Id = Str(bo, "id"), Name = Str(bo, "name"), Color = Str(bo, "color"), Icon = Str(bo, "icon") };
                    // A value that is neither a number nor a string is kept as null.
                    foreach (MoveField f in c.Moves.BarFields)
                        if (bo[f.Key] != null)
                            b.Values[f.Key] = IsNumber(bo[f.Key]) ? (object)(double)bo[f.Key]
                                : bo[f.Key].Type == JTokenType.String ? (string)bo[f.Key] : null;
                    r.Bars.Add(b);
                }
            if (co["poses"] is JObject poses)
                foreach (JProperty pr in poses.Properties())
                    if (pr.Value is JArray p && p.Count == 2
                        && p[0].Type == JTokenType.Integer && p[1].Type == JTokenType.Integer)
                        r.Poses[pr.Name] = ((int)p[0], (int)p[1]);
            if (co["model"] is JObject m)
            {
                r.Model3D = Str(m, "mode");
                r.ModelFileName = Str(m, "file");
            }
            if (co["stats"] is JObject stats)
                foreach (JProperty pr in stats.Properties())
                    if (IsNumber(pr.Value)) r.Stats[pr.Name] = (double)pr.Value;
            // A "moves" array takes precedence; "abilities" is read only when "moves" is missing
            // or is not an array.
            if (co["moves"] is JArray moves)
                foreach (JObject mv in moves.OfType<JObject>())
                    r.Moves.Add(MoveRecipe.FromJson(c.Moves, mv, null));
            else if (co["abilities"] is JObject abilities)
            {
                // Older classes list abilities by kind: each becomes the matching preset
                // on its button, keeping its damage and cooldown where it gave them.
                foreach (JProperty pr in abilities.Properties())
                {
                    if (!(pr.Value is JObject a)) continue;
                    // AddPreset replaces any move on that button and may set the weapon look,
                    // since WeaponChosen is still false unless the look section set it.
                    MoveRecipe proposal = r.AddPreset(c, PresetOfKind(Str(a, "kind")), pr.Name);
                    if (proposal == null) continue;
                    // Only the first damage hit across all steps gets the saved damage, and only a
                    // damage of at least 1 is used; the cooldown is set only when the preset
                    // defines one.
                    HitRecipe hit = proposal.Steps.SelectMany(s => s.Hits).FirstOrDefault(h => h.Kind == "damage");
                    if (hit != null && IsNumber(a["damage"]) && (double)a["damage"] >= 1)
                        hit.Values["amount"] = (double)a["damage"];
                    if (IsNumber(a["cooldown"]) && proposal.Values.ContainsKey("cooldown"))
                        proposal.Values["cooldown"] = (double)a["cooldown"];
                }
            }
            // Only string entries are taken as removed buttons; Normalize then drops unknown or
            // occupied ones.
            if (co["remove"] is JArray removed)
                r.RemovedButtons.AddRange(removed.Where(t => t.Type == JTokenType.String).Select(t => (string)t));
            // Normalize runs last, so every value read above, old bar ids included, is checked and
            // remapped.
            r.Normalize(c);
            return r;
        }

        /// <summary>
        /// Float and Integer tokens count as numbers; numeric text does not.
        /// </summary>
        private static bool IsNumber(JToken t) { return t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer); }
        private static string Str(JObject o, string key) { return o[key] != null && o[key].Type == JTokenType.String ? (string)o[key] : ""; }
    }
}
