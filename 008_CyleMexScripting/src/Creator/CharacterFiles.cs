using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting.Creator
{
    /// <summary>
    /// The files a character made in the Fighter Editor is written as: its class json and class script,
    /// its hud, its bot playbook, its sprite, and, when it is built on a base, a copy of the base's script.
    /// The class script calls creatormoves with the moves as tables; the playbook calls creatormovesbot.
    /// </summary>
    public static class CharacterFiles
    {
        /// <summary>Every id the editor makes is <see cref="IdPrefix"/> and then lower letters, digits and "_".</summary>
        public const string IdPrefix = "my_";

        /// <summary>The longest id the editor makes.</summary>
        public const int MaxIdChars = 32;

        /// <summary>The folder beside the game's own sheets the art imports into.</summary>
        public const string TextureFolder = "Characters";

        /// <summary>Where made characters sort in the menu, past the shipped ones.</summary>
        public const int MenuOrder = 100;

        /// <summary>The line a copy of the base's script opens with, so the editor can tell it apart.</summary>
        public const string BaseScriptMark = "-- Its own copy of the game's ";

        /// <summary>What a class script that plays the creatormoves format opens with.</summary>
        public const string KitCall = "return require(\"creatormoves\").";

        /// <summary>What a playbook that plays the creatormovesbot format opens with.</summary>
        public const string BotCall = "return require(\"creatormovesbot\").";

        /// <summary>What a class script in the older creatorkit format opens with.</summary>
        public const string OldKitCall = "return require(\"creatorkit\").class(";

        /// <summary>What a playbook in the older creatorbot format opens with.</summary>
        public const string OldBotCall = "return require(\"creatorbot\").playbook(";

        /// <summary>The view key that names a base's model.</summary>
        public const string ModelHint = "model3d";

        /* ----------------------- the files ------------------------- */

        public static string ClassPath(string id) { return "classes/" + id + ".json"; }
        public static string ScriptPath(string id) { return "classes/" + id + ".lua"; }
        public static string HudPath(string id) { return "huds/" + id + ".json"; }
        public static string BotPath(string id) { return "bots/" + id + ".lua"; }
        public static string SpritePath(string id) { return "sprites/" + TextureFolder.ToLowerInvariant() + "/" + id + ".png"; }
        public static string ModelPath(string id) { return "view3d/fighters/" + id + ".json"; }
        public static string PosesPath(string id) { return "view3d/poses/" + id + ".json"; }

        /// <summary>Where a character's copy of its base's script lives.</summary>
        public static string BaseScriptPath(string id) { return "system/" + BaseScriptModule(id) + ".lua"; }

        /// <summary>The copy's module name. Prefixed so a shipped system file keeps its own name whatever its base is called.</summary>
        public static string BaseScriptModule(string id) { return "fighter_" + id; }

        public static IReadOnlyList<string> PathsOf(string id) { return new[] { ClassPath(id), ScriptPath(id), HudPath(id), BotPath(id), SpritePath(id), CharacterArt.ImportPath(id), ModelPath(id), PosesPath(id), BaseScriptPath(id) }; }

        /* ----------------------- the copy of the base's script ------------------------- */

        /// <summary>
        /// The copy of the base's own script: a header that says which character it is a copy of, then the
        /// game's script with "tuning.<i>base</i>." renamed to "tuning.<i>id</i>." when the two differ.
        /// </summary>
        public static string BaseScriptCopy(string baseId, string baseName, string id, string name, string gameScript)
        {
            var sb = new StringBuilder();
            sb.Append(BaseScriptMark).Append(Comment(baseName)).Append(" script (Data/Classes/").Append(baseId).Append(".lua), for ").Append(Comment(string.IsNullOrEmpty(name) ? id : name)).Append(", made on the Fighter Editor's Script page.\n");
            sb.Append("-- Change anything: this is what ").Append(Comment(string.IsNullOrEmpty(name) ? id : name)).Append(" runs. The moves the editor's Moves page adds or changes come on top of it\n");
            sb.Append("-- (").Append(ScriptPath(id)).Append("). docs/LUA_API.md is the guide.");
            // The rename sentence is only written when the ids differ, matching when RenameTuning
            // actually changes anything.
            if (id != baseId) sb.Append(" Its numbers are its own: tuning.").Append(id).Append(" where the game's reads tuning.").Append(baseId).Append(".");
            sb.Append("\n\n");
            // Line endings are folded to "\n" before the rename so the header and the body share
            // one style; a null game script yields a header alone.
            sb.Append(RenameTuning((gameScript ?? "").Replace("\r\n", "\n"), baseId, id));
            // The copy always ends in a newline, even when the game's script did not.
            if (sb[sb.Length - 1] != '\n') sb.Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Renames "tuning.&lt;from>" to "tuning.&lt;to>". A longer name that only starts with the section's
        /// own (tuning.fighter_speed) is left alone.
        /// </summary>
        public static string RenameTuning(string script, string from, string to)
        {
            // An empty script, an empty from or a rename onto itself returns the input unchanged,
            // null included.
            if (string.IsNullOrEmpty(script) || string.IsNullOrEmpty(from) || from == to) return script;
            // The negative lookahead stops a longer section name that merely starts with the old
            // one from being renamed: with from "fighter", "tuning.fighter_speed" stays, while
            // "tuning.fighter.x" becomes "tuning.<to>.x". The leading \b keeps "mytuning.fighter"
            // from matching.
            return Regex.Replace(script, @"\btuning\." + Regex.Escape(from) + @"(?![A-Za-z0-9_])", "tuning." + to);
        }

        /* ----------------------- ids, descriptions and colours ------------------------- */

        /// <summary>The path without its extension, as art and scripts name a sprite.</summary>
        public static string TextureKey(string id) { return TextureFolder + "/" + id; }

        public static bool IsCreatorId(string id)
        {
            // An id must be longer than the prefix alone, at most MaxIdChars long and only a to z,
            // 0 to 9 and "_"; upper case, other letters and null all fail.
            return id != null && id.StartsWith(IdPrefix, StringComparison.Ordinal) && id.Length > IdPrefix.Length && id.Length <= MaxIdChars && id.All(ch => ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9' || ch == '_');
        }

        /// <summary>
        /// A free id for a name: lower case, digits, "_" for the runs of anything else, with the one prefix
        /// every made character keeps. Ids are for the save and the file system, so they are kept plain.
        /// </summary>
        public static string NewId(string name, Func<string, bool> taken)
        {
            var sb = new StringBuilder();
            foreach (var ch in (name ?? "").ToLowerInvariant())
            {
                // Only ASCII letters and digits survive; any run of other characters, accented
                // letters included, becomes one "_", and none is added at the very start.
                if (ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9') sb.Append(ch);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '_') sb.Append('_');
            }
            var slug = sb.ToString().Trim('_');
            // A name already starting with "my_" has it taken off so the id does not read
            // "my_my_".
            if (slug.StartsWith(IdPrefix, StringComparison.Ordinal)) slug = slug.Substring(IdPrefix.Length);
            // A name with no usable characters falls back to "hero", so the id is never just the
            // prefix.
            if (slug.Length == 0) slug = "hero";
            // Three characters are held back for the "_n" suffix the loop below may add: 32 - 3 -
            // 3 leaves a 26 character slug, so "my_" + 26 + "_9" is 31 and fits. Once n reaches 10
            // the suffix is four characters and the id can pass MaxIdChars.
            var room = MaxIdChars - IdPrefix.Length - 3;
            // Trimming "_" after the cut keeps a slug from ending in the separator, which would
            // give "__2" on a clash.
            if (slug.Length > room) slug = slug.Substring(0, room).TrimEnd('_');
            var id = IdPrefix + slug;
            // The first clash becomes "_2", not "_1"; with no taken check the first id is returned
            // as is.
            for (var n = 2; taken != null && taken(id); n++) id = IdPrefix + slug + "_" + n;
            return id;
        }

        /// <summary>
        /// A description from what the moves are, when the Details step left it empty. The moves read
        /// down in the buttons' own order.
        /// </summary>
        public static string AutoDescription(CreatorCatalog c, CharacterRecipe r)
        {
            // Buttons with no move are left out, so the order follows the catalog's buttons, not
            // the recipe's move list.
            var parts = c.Moves.Buttons.Select(b => new { button = b, recipe = r.MoveOn(b.Id) }).Where(x => x.recipe != null).Select(x => x.button.Label + ": " + x.recipe.Name).ToList();
            return parts.Count != 0 ? string.Join(". ", parts) + "." : "Made in the Fighter Editor.";
        }

        /// <summary>One line under the name, for the same reason.</summary>
        public static string AutoTagline(CreatorCatalog c, CharacterRecipe r)
        {
            // The primary button's move leads when there is one; otherwise the first move in the
            // recipe. The count in "and N more" covers every move, so it is the total less one.
            var first = r.MoveOn("primary") ?? r.Moves.FirstOrDefault();
            return first != null ? first.Name + (r.Moves.Count > 1 ? string.Format(" and {0} more", r.Moves.Count - 1) : "") : "Made in the Fighter Editor";
        }

        /// <summary>The tint of the hud's icons and the class script: the accent swatch's light colour, white without one.</summary>
        public static string Tint(CreatorCatalog c, CharacterRecipe r)
        {
            string accent;
            // A missing accent, or a swatch id the catalog does not know, falls back to white.
            var s = r.Look.TryGetValue("accent", out accent) ? c.SwatchOf("accent", accent) : null;
            return s != null && s.Light.Hex != null ? s.Light.Hex : "#ffffff";
        }

        /// <summary>The colour the menu shows the character in: its own art's average, or its main swatch.</summary>
        public static string MenuColor(CreatorCatalog c, CharacterRecipe r)
        {
            // Own art wins over any main swatch, whichever swatch is picked.
            if (r.UsesOwnArt) return CharacterArt.AverageColour(r.ArtImage).Hex;
            string main;
            var s = r.Look.TryGetValue("main", out main) ? c.SwatchOf("main", main) : null;
            return s != null && s.Main.Hex != null ? s.Main.Hex : "#c0c0c0";
        }

        /* ----------------------- the one sentence per move ------------------------- */

        public static string Describe(MoveCatalog c, MoveRecipe m)
        {
            var text = DescribeSteps(c, m.Steps);
            // Combo swings are numbered from 2, since the main move counts as swing 1.
            for (var v = 0; v < m.Combo.Count; v++) text += string.Format(" Press again soon after (swing {0}): ", v + 2) + DescribeSteps(c, m.Combo[v].Steps);
            if (m.HasFinisher) text += " Keep holding after it and let go fully charged: " + DescribeSteps(c, m.Finisher.Steps);
            return text;
        }

        public static string DescribeSteps(MoveCatalog c, IReadOnlyList<StepRecipe> steps)
        {
            var lines = new List<string>();
            foreach (var s in steps)
            {
                var k = c.Step(s.Kind);
                // A step kind the catalog does not know is dropped from the sentence, not written
                // as a blank.
                if (k == null) continue;
                // Number reads numbers only: a value stored as anything but a double counts as 0,
                // as does a missing key.
                double Number(string key) { object v; return s.Values.TryGetValue(key, out v) && v is double ? (double)v : 0; }
                string Choice(string key) { object v; return s.Values.TryGetValue(key, out v) ? v as string ?? "" : ""; }
                bool Flag(string key) { object v; return s.Values.TryGetValue(key, out v) && v is bool && (bool)v; }
                // IsSet needs the field to exist in the catalog's step as well, so a buff that
                // leaves a stat at 0 or lacks the field is left out of the list.
                bool IsSet(string key) { return k.Field(key) != null && Number(key) != 0; }
                // formatted goes through the catalog field's own formatter; a field the step kind
                // lacks gives "".
                Func<string, string> formatted = key => { object v; return k.Field(key)?.Format(s.Values.TryGetValue(key, out v) ? v : null) ?? ""; };
                string line;
                switch (s.Kind)
                {
                    case "projectile":
                    {
                        // One projectile reads "a", more read the number and a plural "s" on the
                        // look.
                        var n = (int)Number("count");
                        line = "Shoot " + (n == 1 ? "a" : n.ToString(CultureInfo.InvariantCulture)) + " " + formatted("look").ToLowerInvariant() + (n == 1 ? "" : "s")
                            + (Number("explode") > 0 ? " that burst " + formatted("explode") + " wide" : "")
                            + (Number("pierce") > 0 ? ", through " + formatted("pierce") : "")
                            + (Number("homing") > 0 ? ", homing" : "")
                            + (Number("bounce") > 0 ? ", bouncing " + formatted("bounce") : "")
                            + (Choice("on_wall") == "pull" ? ", pulling you to a wall it hits" : "")
                            + (Choice("after") == "back" ? ", coming back to you" : Choice("after") == "pickup" ? ", to pick up again" : "");
                        break;
                    }
                    case "melee":
                        line = formatted("shape") + (Number("lunge") > 0 ? ", carrying you " + formatted("lunge") + " forward" : "") + (Flag("deflect") ? ", sending shots back" : "");
                        break;
                    case "blast":
                        line = "A " + formatted("radius") + " " + formatted("look").ToLowerInvariant() + " " + formatted("at").ToLowerInvariant() + (Number("delay") > 0 ? " after " + formatted("delay") : "");
                        break;
                    case "zone":
                        line = "A " + formatted("radius") + " area " + formatted("at").ToLowerInvariant() + " for " + formatted("time") + ", every " + formatted("every")
                            + (s.Values.TryGetValue("affects", out var af) && (af as string) == "allies" ? " (your team)" : "");
                        break;
                    case "trap":
                        line = "Drop a trap (up to " + formatted("max") + " at once)";
                        break;
                    case "dash":
                        line = "Dash " + formatted("distance") + " " + formatted("direction").ToLowerInvariant();
                        break;
                    case "teleport":
                        line = "Teleport up to " + formatted("distance");
                        break;
                    case "leap":
                        line = "Jump " + formatted("distance") + (Number("land") > 0 ? ", landing with a " + formatted("land") + " blast" : "");
                        break;
                    case "buff":
                        line = "Boost " + (Flag("ult_drain") ? "while the ultimate bar lasts" : "for " + formatted("time")) + ": "
                            + string.Join(", ", new[] { "speed", "damage", "size", "armor", "force", "lifesteal" }.Where(IsSet).Select(key => k.Field(key).Label.ToLowerInvariant() + " " + (Number(key) > 0 ? "+" : "") + formatted(key)))
                            + (Number("regen") > 0 ? ", heal " + formatted("regen") : "");
                        break;
                    case "heal":
                        line = "Heal " + formatted("amount") + (Number("radius") > 0 ? ", and your team within " + formatted("radius") : "");
                        break;
                    case "block":
                        line = (Flag("hold") ? "Block while held, up to " : "Block for up to ") + formatted("time") + (Number("reflect") > 0 ? ", sending shots back for the first " + formatted("reflect") : "");
                        break;
                    case "wait":
                        line = "Wait " + formatted("time");
                        break;
                    case "repeat":
                        // The count is the repeats after the first run, so 1 reads "1 more time"
                        // and 2 reads "2 more times".
                        line = "Do it " + formatted("count") + " more time" + (Number("count") == 1 ? "" : "s");
                        break;
                    default:
                        line = k.Name;
                        break;
                }
                if (s.Hits.Count > 0)
                {
                    line += ": " + string.Join(", ", s.Hits.Select(h =>
                    {
                        var e = c.Effect(h.Kind);
                        // Toggle fields are skipped because they have no words to show; an unknown
                        // hit kind gives "" and is filtered out below.
                        return e == null ? "" : e.Name.ToLowerInvariant() + " " + string.Join(" ", e.Fields.Where(f => f.Type != FieldType.Toggle).Select(f => { object v; return f.Format(h.Values.TryGetValue(f.Key, out v) ? v : null); }));
                    }).Where(x => x.Length > 0));
                }
                // Trim removes the stray space some cases leave when a formatted part is empty.
                lines.Add(line.Trim());
            }
            // Steps are joined with ". Then " so each step reads as its own sentence; no known
            // step at all gives the hint text.
            return lines.Count != 0 ? string.Join(". Then ", lines) + "." : "Does nothing yet: add a step.";
        }

        /* ----------------------- class json ------------------------- */

        public static string ClassJson(CreatorCatalog c, CharacterRecipe r, string id)
        {
            var o = new JObject();
            o["displayName"] = string.IsNullOrEmpty(r.Name) ? "Hero" : r.Name;
            o["description"] = string.IsNullOrEmpty(r.Description) ? AutoDescription(c, r) : r.Description;
            o["tagline"] = string.IsNullOrEmpty(r.Tagline) ? AutoTagline(c, r) : r.Tagline;
            o["menuColor"] = MenuColor(c, r);
            o["tuning"] = id;
            o["size"] = new JArray(27, 27);
            o["shape"] = "circle";
            // The recipe's sheet row is counted from 1 in the editor, while the file counts from
            // 0.
            o["stunRow"] = OwnSheet(r) ? r.SheetStunRow - 1 : c.StunRow;
            o["shadow"] = true;
            o["testArena"] = "forest";
            o["menuOrder"] = MenuOrder;
            o["sprite"] = Sprite(c, r, id);
            o["creator"] = r.ToJson(c);
            // StableJson is used so the same recipe writes the same bytes each save.
            return StableJson.Write(o);
        }

        /// <summary>Whether the recipe brought its own sheet rather than the one the catalog lays out.</summary>
        public static bool OwnSheet(CharacterRecipe r) { return r.UsesOwnArt && r.Art == "sheet"; }

        /// <summary>The sprite entry: the recipe's own sheet when it has one, else the catalog's layout.</summary>
        static JObject Sprite(CreatorCatalog c, CharacterRecipe r, string id)
        {
            return OwnSheet(r)
                ? new JObject { ["texture"] = TextureKey(id), ["frameWidth"] = r.SheetFrameWidth, ["frameHeight"] = r.SheetFrameHeight, ["columns"] = r.SheetColumns, ["rows"] = r.SheetRows }
                : new JObject { ["texture"] = TextureKey(id), ["frameWidth"] = c.FrameWidth, ["frameHeight"] = c.FrameHeight, ["columns"] = c.Columns, ["rows"] = c.Rows };
        }

        /// <summary>The class script: the Script page's own when it has one, else the generated one.</summary>
        public static string ScriptOf(CreatorCatalog c, CharacterRecipe r, string id) { return r.CustomScript ?? ClassLua(c, r, id); }

        /* ----------------------- class script ------------------------- */

        public static string ClassLua(CreatorCatalog c, CharacterRecipe r, string id)
        {
            var sb = new StringBuilder();
            // The header warns that the file is rewritten while the KitCall line stays; removing
            // that line is how a user keeps their own script.
            sb.Append("-- ").Append(Comment(r.Name)).Append(": made with the Fighter Editor").Append(r.HasBase ? ", built on the game's " + r.BaseClass : "").Append(". Its new moves are the tables below,\n");
            sb.Append("-- played by Data/System/creatormoves.lua (docs/design/06_character_creator.md §9). The editor writes this file anew\n");
            sb.Append("-- whenever it saves the fighter, as long as it still has the line below; replace that with your own script\n");
            sb.Append("-- (docs/LUA_API.md) and the editor leaves the file alone.\n");
            if (r.HasBase) sb.Append("-- The moves it keeps are the game's ").Append(r.BaseClass).Append(" script's: ")
                .Append(r.BaseScript != null ? BaseScriptPath(id) + " (its own copy" : "Data/Classes/" + r.BaseClass + ".lua (the game's")
                .Append("; the Script page shows it).\n");
            sb.Append(KitCall);
            // With its own copy, the base is required through the copy's module so edits to the
            // copy take effect.
            if (r.HasBase && r.BaseScript != null) sb.Append("extend(").Append(Quote(id)).Append(", require(").Append(Quote(BaseScriptModule(id))).Append("), ");
            else if (r.HasBase) sb.Append("extend(").Append(Quote(id)).Append(", require(").Append(Quote("base:classes/" + r.BaseClass)).Append(id != r.BaseClass ? ", " + Quote(id) : "").Append("), ");
            else sb.Append("class(").Append(Quote(id)).Append(", ");

            var t = new LuaTable();
            t.Add("tint", Tint(c, r));
            if (r.Bars.Count > 0) t.Add("bars", BarsTable(c, r));
            // Poses only matter when the art plays sheet rows; they are sorted by key so the file
            // stays the same between saves.
            if (r.PlaysSheetRows && r.Poses.Count > 0)
            {
                var poses = new LuaTable();
                // Row and frame count are cast to double so they print through the same number
                // writer as every other value.
                foreach (var pose in r.Poses.OrderBy(kv => kv.Key, StringComparer.Ordinal)) { var row = new LuaTable(); row.Add("row", (double)pose.Value.Item1); row.Add("frames", (double)pose.Value.Item2); poses.Add(pose.Key, row); }
                t.Add("poses", poses);
            }
            t.Add("moves", MovesTable(c.Moves, r));
            // Removed buttons are only listed on top of a base; a character without one has
            // nothing to remove.
            if (r.HasBase && r.RemovedButtons.Count > 0) t.Add("remove", new LuaList(r.RemovedButtons.Cast<object>()));
            t.Write(sb, 0);
            sb.Append(")\n");
            return sb.ToString();
        }

        /// <summary>
        /// The playbook Data/System/creatormovesbot.lua plays the character with: each move's role, reach,
        /// trigger and what else a bot needs to know of it. <paramref name="basePlaybook"/> is the game's
        /// playbook a character built on a base extends; without it the base's class id names it.
        /// </summary>
        public static string BotLua(CreatorCatalog c, CharacterRecipe r, string id, string basePlaybook = null)
        {
            var sb = new StringBuilder();
            sb.Append("-- How bots play ").Append(Comment(r.Name)).Append(" (made with the Fighter Editor): Data/System/creatormovesbot.lua, told\n");
            sb.Append("-- what each new move does. Replace the line below to write your own playbook.\n");
            sb.Append(BotCall);
            // The base's playbook name is the given one when passed, else the base class id.
            if (r.HasBase) sb.Append("extend(").Append(Quote(id)).Append(", require(").Append(Quote("base:" + (basePlaybook ?? r.BaseClass))).Append("), ");
            else sb.Append("playbook(").Append(Quote(id)).Append(", ");
            var t = new LuaTable();
            var list = new LuaList(new object[0]);
            for (var i = 0; i < r.Moves.Count; i++)
            {
                var m = r.Moves[i];
                var row = new LuaTable();
                // Moves are numbered m1, m2… by list position, the same ids MovesTable and the hud
                // use, so the three files must be built from the same move order.
                row.Add("id", MoveId(i)); row.Add("button", m.Button); row.Add("role", RoleOf(c.Moves, m)); row.Add("reach", Math.Round(ReachOf(c.Moves, m))); row.Add("trigger", m.Choice("trigger", "press"));
                // An unknown button is treated as not an ultimate.
                row.Add("ultimate", c.Moves.Button(m.Button)?.Ultimate ?? false);
                // A bar is only named when the recipe still has a bar by that id, so a move
                // pointing at a deleted bar plays without one.
                if (m.Choice("bar", "").Length > 0 && r.Bar(m.Choice("bar", "")) != null) row.Add("bar", m.Choice("bar", ""));
                // Projectile steps from the main move, combo swings and finisher are all looked
                // at, so a pickup or hook anywhere marks the whole move.
                var ss = m.AllSteps().SelectMany(part => part).Where(s => s.Kind == "projectile").ToList();
                if (ss.Any(s => { object after; return s.Values.TryGetValue("after", out after) && (after as string) == "pickup"; })) row.Add("pickup", true);
                if (ss.Any(s => { object pull; return s.Values.TryGetValue("on_wall", out pull) && (pull as string) == "pull"; })) row.Add("hook", true);
                // The combo count includes the opening swing: two extra swings give combo 3.
                if (m.Combo.Count > 0) row.Add("combo", (double)(m.Combo.Count + 1));
                if (m.HasFinisher)
                {
                    var fin = new LuaTable();
                    fin.Add("role", RoleOfSteps(c.Moves, m.Finisher.Steps));
                    fin.Add("reach", Math.Round(ReachOfSteps(c.Moves, m.Finisher.Steps)));
                    // The charge is converted to tuning units through the catalog's charge field;
                    // if the catalog has no such field the bot gets 1000.
                    fin.Add("charge", c.Moves.FinisherFields.FirstOrDefault(f => f.Key == "charge")?.Number.ToTuning(m.Finisher.Number("charge", 1)) ?? 1000);
                    row.Add("finisher", fin);
                }
                list.Items.Add(row);
            }
            t.Add("moves", list);
            if (r.HasBase && r.RemovedButtons.Count > 0) t.Add("remove", new LuaList(r.RemovedButtons.Cast<object>()));
            t.Write(sb, 0);
            sb.Append(")\n");
            return sb.ToString();
        }

        public static string MoveId(int index) { return "m" + (index + 1).ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// What a bot uses a move for: the role of its first step that has one, "heal" for an area that
        /// affects allies, and "attack" when no step has a role.
        /// </summary>
        public static string RoleOf(MoveCatalog c, MoveRecipe m) { return RoleOfSteps(c, m.Steps); }

        public static string RoleOfSteps(MoveCatalog c, IReadOnlyList<StepRecipe> steps)
        {
            foreach (var s in steps)
            {
                var k = c.Step(s.Kind);
                // Steps whose kind is unknown or has role "none" are passed over, so a wait ahead
                // of a blast yields the blast's role.
                if (k == null || k.Role == "none") continue;
                object af;
                // An ally zone is the one case where a step's values override its kind's role.
                if (k.Id == "zone" && s.Values.TryGetValue("affects", out af) && (af as string) == "allies") return "heal";
                return k.Role;
            }
            return "attack";
        }

        /// <summary>How far a move reaches for a bot: the farthest any of its steps reaches.</summary>
        public static double ReachOf(MoveCatalog c, MoveRecipe m) { return ReachOfSteps(c, m.Steps); }

        public static double ReachOfSteps(MoveCatalog c, IReadOnlyList<StepRecipe> steps)
        {
            double reach = 0;
            foreach (var s in steps)
            {
                // Like si above, non-double or missing values count as 0.
                double Num(string key) { object v; return s.Values.TryGetValue(key, out v) && v is double ? (double)v : 0; }
                switch (s.Kind)
                {
                    case "projectile": reach = Math.Max(reach, Num("range")); break;
                    case "melee":
                    {
                        // An "around" swing reaches its radius scaled by size: reach 80 at size
                        // 150 gives 120. Other shapes add 30 scaled by size to reach: 80 at size
                        // 100 gives 110. Lunge adds on top in both.
                        object shape; reach = Math.Max(reach, (s.Values.TryGetValue("shape", out shape) && (shape as string) == "around" ? Num("reach") * Num("size") / 100 : Num("reach") + 30 * Num("size") / 100) + Num("lunge"));
                        break;
                    }
                    case "blast":
                    {
                        // Aimed blasts reach their range; others go off at the user and reach
                        // their radius.
                        object at; reach = Math.Max(reach, s.Values.TryGetValue("at", out at) && (at as string) == "aim" ? Num("range") : Num("radius"));
                        break;
                    }
                    case "zone":
                    {
                        object at; reach = Math.Max(reach, s.Values.TryGetValue("at", out at) && (at as string) == "aim" ? Num("range") : Num("radius"));
                        break;
                    }
                    // A trap has no range field, so it is given a fixed 60.
                    case "trap": reach = Math.Max(reach, 60); break;
                    case "dash": case "teleport": case "leap": reach = Math.Max(reach, Num("distance")); break;
                }
            }
            // A move with no reaching steps reports 0.
            return reach;
        }

        static LuaList BarsTable(CreatorCatalog c, CharacterRecipe r)
        {
            var list = new LuaList(new object[0]);
            foreach (var b in r.Bars)
            {
                var row = new LuaTable();
                row.Add("id", b.Id); row.Add("name", b.Name);
                // A bar field the bar lacks takes the field's default, so every bar row has every
                // field.
                foreach (var f in c.Moves.BarFields) { object v; row.Add(f.Key, LuaValue(f, b.Values.TryGetValue(f.Key, out v) ? v : f.Default)); }
                row.Add("color", BarColor(c, b));
                list.Items.Add(row);
            }
            return list;
        }

        /// <summary>A bar's colour: its accent swatch's light colour, or a light blue.</summary>
        public static string BarColor(CreatorCatalog c, BarRecipe b) { var s = c.SwatchOf("accent", b.Color); return s != null && s.Light.Hex != null ? s.Light.Hex : "#66ccff"; }

        /// <summary>A field's value as it reads in the generated lua; a field only for sheet characters is 0 on the others.</summary>
        static object PartValue(MoveField f, IReadOnlyDictionary<string, object> values, bool sheetRows)
        {
            // Sheet-only fields are forced to 0 when the art does not play sheet rows, so a stale
            // value from a sheet never reaches the script.
            if (!sheetRows && f.OnlyIf == "@sheet") return 0d;
            object v;
            return LuaValue(f, values.TryGetValue(f.Key, out v) ? v : f.Default);
        }

        static LuaList MovesTable(MoveCatalog c, CharacterRecipe r)
        {
            var list = new LuaList(new object[0]);
            var sheetRows = r.PlaysSheetRows;
            for (var i = 0; i < r.Moves.Count; i++)
            {
                var m = r.Moves[i];
                var row = new LuaTable();
                row.Add("id", MoveId(i)); row.Add("button", m.Button); row.Add("name", m.Name);
                foreach (var f in c.MoveFields) row.Add(f.Key, PartValue(f, m.Values, sheetRows));
                row.Add("steps", StepsTable(c, m.Steps));
                if (m.Combo.Count > 0)
                {
                    var combo = new LuaList(new object[0]);
                    foreach (var p in m.Combo)
                    {
                        var part = new LuaTable();
                        foreach (var f in c.VariantFields) part.Add(f.Key, PartValue(f, p.Values, sheetRows));
                        part.Add("steps", StepsTable(c, p.Steps));
                        combo.Items.Add(part);
                    }
                    row.Add("combo", combo);
                }
                if (m.HasFinisher)
                {
                    var fin = new LuaTable();
                    foreach (var f in c.FinisherFields) fin.Add(f.Key, PartValue(f, m.Finisher.Values, sheetRows));
                    fin.Add("steps", StepsTable(c, m.Finisher.Steps));
                    row.Add("finisher", fin);
                }
                list.Items.Add(row);
            }
            return list;
        }

        static LuaList StepsTable(MoveCatalog c, IReadOnlyList<StepRecipe> stepList)
        {
            var list = new LuaList(new object[0]);
            foreach (var s in stepList)
            {
                var k = c.Step(s.Kind);
                // Unknown step kinds are skipped here as in DescribeSteps, so the script and
                // tooltip agree on which steps exist.
                if (k == null) continue;
                var row = new LuaTable();
                row.Add("kind", k.Id);
                foreach (var f in k.Fields) { object v; row.Add(f.Key, LuaValue(f, s.Values.TryGetValue(f.Key, out v) ? v : f.Default)); }
                // A hits list, even empty, is only written for step kinds that take hits; hits
                // stored on other kinds are dropped.
                if (k.Hits)
                {
                    var hits = new LuaList(new object[0]);
                    foreach (var h in s.Hits)
                    {
                        var e = c.Effect(h.Kind);
                        if (e == null) continue;
                        var hr = new LuaTable();
                        hr.Add("kind", e.Id);
                        foreach (var f in e.Fields) { object v; hr.Add(f.Key, LuaValue(f, h.Values.TryGetValue(f.Key, out v) ? v : f.Default)); }
                        hits.Items.Add(hr);
                    }
                    row.Add("hits", hits);
                }
                list.Items.Add(row);
            }
            return list;
        }

        /// <summary>A value in the units its script reads: numbers in tuning units, the rest as cleaned.</summary>
        static object LuaValue(MoveField f, object value)
        {
            var v = f.Clean(value);
            // Only Number fields are converted; the cast assumes Clean returns a double for them.
            return f.Type == FieldType.Number ? f.Number.ToTuning((double)v) : v;
        }

        /* ----------------------- tuning and hud ------------------------- */

        /// <summary>The character's own tuning section: its stats under "basic", in tuning units.</summary>
        public static JObject TuningSection(CreatorCatalog c, CharacterRecipe r)
        {
            var basic = new JObject();
            foreach (var k in c.Stats)
            {
                double v;
                // A stat the recipe lacks takes the catalog default; Canonical keeps the stored
                // number in one form.
                basic[k.Key] = TuningPatch.Canonical(k.ToTuning(r.Stats.TryGetValue(k.Key, out v) ? v : k.Default));
            }
            return new JObject { ["basic"] = basic };
        }

        /// <summary>The hud file on its own, without a base's.</summary>
        public static string HudJson(CreatorCatalog c, CharacterRecipe r, string id)
        {
            return StableJson.Write(Hud(c, r, null));
        }

        /// <summary>
        /// The character's whole hud file: an icon per move, a gauge for an ultimate, an icon per bar and a
        /// tooltip for each, with what the base's hud has for the buttons the recipe left alone.
        /// </summary>
        public static JObject Hud(CreatorCatalog c, CharacterRecipe r, JObject baseHud)
        {
            var widgets = new JArray();
            var tips = new JObject();
            var ability = new JArray();
            var bars = new JArray();
            var tint = Tint(c, r);
            var changed = new System.Collections.Generic.HashSet<string>(r.Moves.Select(m => m.Button).Concat(r.RemovedButtons));
            // Icons start at x 124 and move right; base widgets kept below push the start past the
            // farthest of them, with a 6 gap.
            double key = 124;

            // the base's widgets, tooltips, abilities and hovers stay, save those whose tooltip's key line
            // names only buttons the recipe changed or removed
            if (baseHud != null)
            {
                var baseTips = baseHud["tooltips"] as JObject ?? new JObject();
                foreach (var o in (baseHud["widgets"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    var s = o["tooltip"] != null && o["tooltip"].Type == JTokenType.String ? (string)o["tooltip"] : null;
                    // A base widget stays unless its tooltip's key line names only buttons the
                    // recipe changed or removed.
                    if (!Kept(changed, s, baseTips)) continue;
                    widgets.Add(o.DeepClone());
                    var x = IsNumber(o["x"]) ? (double)o["x"] : 0;
                    // A base widget without a width counts as 48, the width of a move icon.
                    var width = IsNumber(o["width"]) ? (double)o["width"] : 48;
                    key = Math.Max(key, x + width + 6);
                }
                foreach (var p in baseTips.Properties())
                    if (Kept(changed, p.Name, baseTips)) tips[p.Name] = p.Value.DeepClone();
                foreach (var t in (baseHud["abilities"] as JArray ?? new JArray()).Where(tok => tok.Type == JTokenType.String))
                    if (Kept(changed, (string)t, baseTips) && !((string)t == "ultimate" && r.MoveOn("ultimate") != null)) ability.Add(t.DeepClone());
                foreach (var v in (baseHud["hovers"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    var t = v["tooltip"];
                    var tip = t != null && t.Type == JTokenType.String ? (string)v["tooltip"] : null;
                    if (Kept(changed, tip, baseTips) && !(tip == "ultimate" && r.MoveOn("ultimate") != null)) bars.Add(v.DeepClone());
                }
            }

            // the moves: an ultimate is a gauge at the foot of the screen, the others icons in a row
            for (var i0 = 0; i0 < r.Moves.Count; i0++)
            {
                var i = i0 + 1; var m = r.Moves[i - 1]; var name = MoveId(i - 1);
                var mb = c.Moves.Button(m.Button);
                var tip = new JObject { ["title"] = m.Name };
                // An ultimate is a hover rectangle, not an icon, so it does not advance the icon
                // position.
                if (mb != null && mb.Ultimate) bars.Add(new JObject { ["tooltip"] = name, ["rect"] = new JArray(-125, -24, 250, 24) });
                else { widgets.Add(new JObject { ["name"] = "creator_" + name, ["texture"] = "Creator/Icons", ["width"] = 48, ["height"] = 48, ["col"] = c.Moves.IconColumn(m.Icon), ["x"] = key, ["y"] = -50, ["crop"] = name, ["croppedAlpha"] = 0.5, ["tint"] = tint, ["tooltip"] = name }); key += 52; }
                ability.Add(name);
                var cd = m.Number("cooldown", 0);
                // Cooldowns of 0.1 seconds or less read as none.
                tip["cooldown"] = mb != null && mb.Ultimate ? "ULTIMATE" : cd <= 0.1 ? "NO COOLDOWN" : "COOLDOWN: " + Seconds(cd);
                tip["key"] = mb?.Key ?? "";
                tip["description"] = Describe(c.Moves, m);
                tip["description2"] = m.Choice("trigger", "") == "hold" ? "Hold to keep using it." : m.Choice("trigger", "") == "charge" ? "Hold to charge, let go to use it." : "";
                tips[name] = tip;
            }

            // the bars the moves spend, after a gap
            if (r.Bars.Count > 0) key += 16;
            foreach (var b in r.Bars)
            {
                var name = "bar_" + b.Id;
                widgets.Add(new JObject { ["name"] = "creator_" + name, ["texture"] = "Creator/Icons", ["width"] = 40, ["height"] = 40, ["col"] = c.Moves.IconColumn(b.Icon), ["x"] = key, ["y"] = -46, ["crop"] = name, ["croppedAlpha"] = 0.25, ["tint"] = BarColor(c, b), ["tooltip"] = name });
                // Bar icons are 40 wide and spaced 44.
                key += 44;
                tips[name] = new JObject
                {
                    ["title"] = b.Name,
                    ["cooldown"] = "HOLDS " + b.Number("max", 0).ToString("0", CultureInfo.InvariantCulture),
                    ["key"] = "",
                    ["description"] = "What your moves that use it spend. It refills " + b.Number("regen", 0).ToString("0.#", CultureInfo.InvariantCulture) + " a second" + (b.Number("empty_stun", 0) > 0 ? "; running it dry stuns you for " + Seconds(b.Number("empty_stun", 0)) + "." : "."),
                    ["description2"] = ""
                };
            }

            return new JObject { ["widgets"] = widgets, ["hovers"] = bars, ["abilities"] = ability, ["tooltips"] = tips };
        }

        /// <summary>
        /// Whether a base's hud entry stays: it does unless its tooltip's key line names buttons and all of
        /// them are ones the recipe changed or removed.
        /// </summary>
        static bool Kept(HashSet<string> changed, string tip, JObject baseTips)
        {
            var o = tip != null ? baseTips[tip] as JObject : null;
            // An entry with no tooltip, or one the base's tooltips lack, always stays.
            if (o == null) return true;
            var buttons = ButtonsIn(MoveCatalog.Str(o, "key", ""));
            // A key line naming no buttons keeps its entry; one naming several stays while any of
            // them is untouched.
            return buttons.Count == 0 || buttons.Any(b => !changed.Contains(b));
        }

        /// <summary>The buttons a key line can name.</summary>
        static readonly string[] KeyButtons = { "primary", "secondary", "mobility", "e", "r", "q", "ultimate" };

        /// <summary>The buttons a key line names, each written as "{button}".</summary>
        public static List<string> ButtonsIn(string keyText)
        {
            var found = new List<string>();
            if (string.IsNullOrEmpty(keyText)) return found;
            // A button counts only when written in braces, so "{e}" names e while a bare "e" in
            // the text does not.
            foreach (var b in KeyButtons) if (keyText.Contains("{" + b + "}")) found.Add(b);
            return found;
        }

        static bool IsNumber(JToken t) { return t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer); }

        /// <summary>Seconds the way tooltips show them: no trailing zeros unless the number needs them.</summary>
        static string Seconds(double s) { return s.ToString(s == Math.Floor(s) ? "0" : "0.##", CultureInfo.InvariantCulture) + " sec"; }

        /* ----------------------- the class json a base keeps ------------------------- */

        /// <summary>
        /// The class json of a character built on a base: the base's whole file, with the recipe's names,
        /// its own tuning section and menu place when its id differs, its own art when it has some, and
        /// the recipe in full under "creator". Every other key stays the base's.
        /// </summary>
        public static string BaseClassJson(CreatorCatalog c, CharacterRecipe r, string id, GameFighter b)
        {
            // The base's json is cloned so the edits below never change the base's own copy.
            var o = (JObject)((JToken)b.Json).DeepClone();
            o["displayName"] = string.IsNullOrEmpty(r.Name) ? b.Name : r.Name;
            o["tagline"] = string.IsNullOrEmpty(r.Tagline) ? b.Tagline : r.Tagline;
            o["description"] = string.IsNullOrEmpty(r.Description) ? b.Description : r.Description;
            o["playable"] = true;

            // When the character keeps the base's id it is the base itself, so its tuning, menu
            // place and model stay.
            if (id != b.Id)
            {
                o["tuning"] = id;
                o["menuOrder"] = MenuOrder;
                if (!r.UsesOwnArt)
                {
                    // the base's own model shows until the character has art of its own
                    var view = o["view"] as JObject ?? new JObject();
                    // Without own art the base's model is named under its id so the new fighter
                    // still shows it.
                    view[ModelHint] = b.Id;
                    o["view"] = view;
                }
            }

            if (OwnSheet(r))
            {
                // the character's own sheet replaces the base's model
                o["sprite"] = new JObject { ["texture"] = TextureKey(id), ["frameWidth"] = r.SheetFrameWidth, ["frameHeight"] = r.SheetFrameHeight, ["columns"] = r.SheetColumns, ["rows"] = r.SheetRows };
                o["stunRow"] = r.SheetStunRow - 1;
                o["menuColor"] = MenuColor(c, r);
                // Own art of either kind removes the model hint set above so the sprite shows
                // instead.
                if (o["view"] is JObject view) view.Remove(ModelHint);
            }
            else if (r.UsesOwnArt)
            {
                // its own picture on the base's sheet layout
                o["sprite"] = new JObject { ["texture"] = TextureKey(id), ["frameWidth"] = c.FrameWidth, ["frameHeight"] = c.FrameHeight, ["columns"] = b.Columns, ["rows"] = b.Rows };
                o["menuColor"] = MenuColor(c, r);
                if (o["view"] is JObject view) view.Remove(ModelHint);
            }

            // An own model also drops the hint, whatever the art.
            if (r.UsesOwnModel && o["view"] is JObject v) v.Remove(ModelHint);
            o["creator"] = r.ToJson(c);
            return StableJson.Write(o);
        }

        /// <summary>Whether a dotted tuning key is one of the base's basic stats the editor's stat page sets.</summary>
        public static bool IsStatKey(CreatorCatalog c, GameFighter b, string dottedKey) { return c.Stats.Any(s => dottedKey == b.TuningSection + ".basic." + s.Key); }

        /// <summary>
        /// The numbers written onto a base: the recipe's stats where they differ from the base's, and the
        /// recipe's other numbers in the base's own or its actors' sections; those in the base's own
        /// section only where the base has the leaf and it differs.
        /// </summary>
        public static Dictionary<string, double> BaseEdits(CreatorCatalog c, CharacterRecipe r, GameFighter b)
        {
            var edits = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var kv in r.Numbers)
            {
                var dot = kv.Key.IndexOf('.');
                var sec = dot > 0 ? kv.Key.Substring(0, dot) : "";
                // Numbers outside the base's own section and its actors' sections are ignored; a
                // key with no dot has an empty section and is always skipped.
                if (sec != b.TuningSection && !b.ActorSections.Contains(sec)) continue;
                // Stat keys are left to the stat loop below, which compares in tuning units.
                if (IsStatKey(c, b, kv.Key)) continue;
                if (sec == b.TuningSection)
                {
                    var same = TuningPatch.GetLeaf(b.Tuning, kv.Key.Substring(dot + 1));
                    // A number in the base's own section is only written when the base has that
                    // leaf and it differs by more than 1e-9; actor sections are written as given.
                    if (!same.HasValue || Math.Abs(same.Value - kv.Value) <= 1e-9) continue;
                }
                edits[kv.Key] = kv.Value;
            }
            foreach (var s in c.Stats)
            {
                double v;
                var want = s.ToTuning(r.Stats.TryGetValue(s.Key, out v) ? v : s.Default);
                var baseValue = b.Basic(s.Key);
                // A stat the base lacks is always written; one within 1e-9 of the base's is not.
                if (!baseValue.HasValue || Math.Abs(baseValue.Value - want) > 1e-9) edits[b.TuningSection + ".basic." + s.Key] = want;
            }
            return edits;
        }

        /// <summary>
        /// A new fighter's tuning section: a copy of the base's, with the edits to the base's section laid over.
        /// </summary>
        public static JObject NewFighterSection(GameFighter b, IReadOnlyDictionary<string, double> edits)
        {
            var root = (JObject)((JToken)b.Tuning).DeepClone();
            var prefix = b.TuningSection + ".";
            // Only edits in the base's own section are laid on; actor section edits are left for
            // elsewhere.
            foreach (var kv in edits) if (kv.Key.StartsWith(prefix, StringComparison.Ordinal)) TuningPatch.SetLeaf(root, kv.Key.Substring(prefix.Length), kv.Value);
            return root;
        }

        /* ----------------------- small lumps ------------------------- */

        static string Comment(string name) { return string.IsNullOrEmpty(name) ? "This character" : name.Replace("\n", " ").Replace("\r", " "); }

        internal static string Quote(string s)
        {
            // a quoted lua literal: backslash and quote escaped, control characters dropped
            var sb = new StringBuilder("\"");
            var t = s ?? "";
            // Control characters and DEL are dropped rather than escaped, so the literal always
            // stays on one line.
            for (var i = 0; i < t.Length; i++) { var ch = t[i]; if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch); else if (ch >= ' ' && ch != 127) sb.Append(ch); }
            return sb.Append('"').ToString();
        }

        static void Value(StringBuilder sb, object v, int indent)
        {
            if (v is LuaTable t) t.Write(sb, indent);
            else if (v is LuaList l) l.Write(sb, indent);
            else if (v is bool) sb.Append((bool)v ? "true" : "false");
            else if (v is double) sb.Append(StableJson.Number((double)v));
            else if (v is int) sb.Append(((int)v).ToString(CultureInfo.InvariantCulture));
            else if (v is string) sb.Append(Quote((string)v));
            else sb.Append("nil");
        }

        /// <summary>An ordered lua table, rendered on one line when every value is a plain thing.</summary>
        sealed class LuaTable
        {
            public readonly List<KeyValuePair<string, object>> Fields = new List<KeyValuePair<string, object>>();
            public void Add(string key, object value) { Fields.Add(new KeyValuePair<string, object>(key, value)); }
            public void Write(StringBuilder sb, int indent)
            {
                // A table holding any table or list is written across lines, one field per line
                // with a trailing comma.
                bool flat = Fields.All(f => !(f.Value is LuaTable || f.Value is LuaList));
                if (flat)
                {
                    sb.Append("{ ");
                    // Keys are written bare, so every key must be a valid lua name.
                    for (var i = 0; i < Fields.Count; i++) { if (i > 0) sb.Append(", "); sb.Append(Fields[i].Key).Append(" = "); Value(sb, Fields[i].Value, indent); }
                    sb.Append(" }");
                    return;
                }
                sb.Append("{\n");
                foreach (var f in Fields) { sb.Append(' ', (indent + 1) * 4).Append(f.Key).Append(" = "); Value(sb, f.Value, indent + 1); sb.Append(",\n"); }
                sb.Append(' ', indent * 4).Append('}');
            }
        }

        sealed class LuaList
        {
            public readonly List<object> Items;
            public LuaList(IEnumerable<object> items) { Items = items.ToList(); }
            public void Write(StringBuilder sb, int indent)
            {
                // An empty list is written as "{}" so it never prints as "{  }".
                if (Items.Count == 0) { sb.Append("{}"); return; }
                bool flat = Items.All(i => !(i is LuaTable || i is LuaList));
                if (flat)
                {
                    sb.Append("{ ");
                    for (var i = 0; i < Items.Count; i++) { if (i > 0) sb.Append(", "); Value(sb, Items[i], indent); }
                    sb.Append(" }");
                    return;
                }
                sb.Append("{\n");
                foreach (var i in Items) { sb.Append(' ', (indent + 1) * 4); Value(sb, i, indent + 1); sb.Append(",\n"); }
                sb.Append(' ', indent * 4).Append('}');
            }
        }
    }
}
