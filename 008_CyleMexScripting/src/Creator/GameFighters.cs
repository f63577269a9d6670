using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting.Creator
{
    /// <summary>One playable move the game already has.</summary>
    public sealed class OriginalMove
    {
        public string Tip = "";                 // the tooltip row key: "w", "e", ...
        public string Title = "";
        public string Description = "";
        public string Cooldown = "";
        public IReadOnlyList<string> Buttons = Array.Empty<string>();
    }

    /// <summary>One playable fighter class, read the way the game reads it.</summary>
    public sealed class GameFighter
    {
        public string Id = "";
        public string Name = "";
        public string Tagline = "";
        public string Description = "";
        public int MenuOrder;
        public string MenuColor = "#c0c0c0";
        /// <summary>
        /// Defaults to the class id when classes/&lt;id&gt;.json has no "tuning" string.
        /// </summary>
        public string TuningSection = "";        // tuning.json's key for the class
        public string Playbook = "default";
        public int StunRow;
        /// <summary>
        /// Set to the parsed file for every loaded fighter.
        /// </summary>
        public JObject Json = new JObject();     // classes/<id>.json
        public JObject Hud = new JObject();      // huds/<id>.json
        /// <summary>
        /// A deep copy of the shared section, so editing one fighter's Tuning never changes
        /// GameFighters.Tuning.
        /// </summary>
        public JObject Tuning = new JObject();   // tuning.json[<class>]
        public string Texture = "";              // sprite.texture, as written
        public string Script = "";               // the class's own lua, for the script view
        public int FrameWidth = 64, FrameHeight = 64, Columns = 1, Rows = 1;
        public IReadOnlyList<OriginalMove> Moves = Array.Empty<OriginalMove>();

        /// <summary>Every tuning section named by this fighter's actors.</summary>
        public IReadOnlyList<string> ActorSections = Array.Empty<string>();

        public OriginalMove MoveOn(string button)
        {
            // Null when no move rests on the button. When several do, the first one in HUD order
            // wins.
            return Moves.FirstOrDefault(m => m.Buttons.Contains(button));
        }

        /// <summary>Every button any move here rests on, in HUD order.</summary>
        public IEnumerable<string> Buttons
        {
            // A button shared by several moves is listed once, at its first place.
            get { return Moves.SelectMany(m => m.Buttons).Distinct(); }
        }

        /// <summary>The game's own value for one basic-strike key, or null.</summary>
        public double? Basic(string key)
        {
            return TuningPatch.GetLeaf(Tuning, "basic." + key);
        }
    }

    /// <summary>
    /// The fighter classes the game ships, read off disk the way the game reads them.
    ///
    /// A fighter is a class folder plus a tuning section. classes/&lt;id&gt;.json is the
    /// name, the art and the menu entry; classes/&lt;id&gt;.lua is the behaviour;
    /// huds/&lt;id&gt;.json is this fighter's HUD. system/tuning.json holds the
    /// numbers, matched to a class by section name.
    /// </summary>
    public sealed class GameFighters
    {
        public const string TuningPath = "system/tuning.json";

        public IReadOnlyList<GameFighter> All { get; private set; } = Array.Empty<GameFighter>();
        public JObject Tuning { get; private set; } = new JObject();
        public TuningLimits Limits { get; private set; } = TuningLimits.None;

        public GameFighter Get(string id)
        {
            // A null or empty id always gives null.
            return string.IsNullOrEmpty(id) ? null : All.FirstOrDefault(f => f.Id == id);
        }

        public bool Has(string id) { return Get(id) != null; }

        /// <summary>One number out of tuning.json, dotted path, or null.</summary>
        public double? BaseNumber(string dottedKey)
        {
            return TuningPatch.GetLeaf(Tuning, dottedKey);
        }

        public static GameFighters Load(IContentSource source, List<string> problems)
        {
            GameFighters f = new GameFighters();
            // With no source, the result holds empty lists and objects, not null.
            if (source == null) return f;
            try
            {
                // A tuning.json that fails to parse is recorded under "tuning" and leaves Tuning
                // empty. Loading still goes on, so every class simply finds no section.
                if (source.Exists(TuningPath)) f.Tuning = JObject.Parse(source.ReadText(TuningPath));
                // The limits file is read only after tuning.json has parsed. A parse failure above
                // skips it, and Limits stays None.
                if (source.Exists("system/tuning.limits.json"))
                    f.Limits = TuningLimits.Parse(source.ReadText("system/tuning.limits.json"), problems);
            }
            catch (Exception e)
            {
                problems?.Add("tuning: " + e.Message);
            }

            List<GameFighter> all = new List<GameFighter>();
            // A bad classes file is reported and skipped. The other classes still load.
            foreach (string file in source.List("classes", ".json", false))
            {
                string id = Path.GetFileNameWithoutExtension(file);
                JObject json;
                try { json = JObject.Parse(source.ReadText(file)); }
                catch (Exception e) { problems?.Add(file + ": " + e.Message); continue; }

                // A nonCombatant class is a prop, not a fighter.
                if (json["nonCombatant"]?.Type == JTokenType.Boolean && (bool)json["nonCombatant"]) continue;
                // Checked before ReadText below, so the script read is only made for a file that
                // exists.
                if (!source.Exists("classes/" + id + ".lua")) continue;   // no script, not playable

                GameFighter g = new GameFighter
                {
                    Id = id,
                    Json = json,
                    Name = Str(json, "displayName", id),
                    Tagline = Str(json, "tagline"),
                    Description = Str(json, "description"),
                    MenuColor = Str(json, "menuColor", "#c0c0c0"),
                    MenuOrder = json["menuOrder"]?.Type == JTokenType.Integer ? (int)json["menuOrder"] : 50,
                    TuningSection = Str(json, "tuning", id),
                    Playbook = source.Exists("bots/" + id + ".lua") ? id : "default",
                    StunRow = json["stunRow"]?.Type == JTokenType.Integer ? (int)json["stunRow"] : 0,
                    Script = source.ReadText("classes/" + id + ".lua")
                };

                JObject sprite = json["sprite"] as JObject;
                if (sprite != null)
                {
                    g.Texture = Str(sprite, "texture");
                    g.FrameWidth = Int(sprite, "frameWidth", 64);
                    g.FrameHeight = Int(sprite, "frameHeight", 64);
                    // Columns and rows never fall below 1, even when written as 0 or negative.
                    // Frame size has no such floor.
                    g.Columns = Math.Max(1, Int(sprite, "columns", 1));
                    g.Rows = Math.Max(1, Int(sprite, "rows", 1));
                }

                // A section name missing from tuning.json, or pointing at a non-object, leaves the
                // fighter with an empty Tuning.
                JObject section = f.Tuning[g.TuningSection] as JObject;
                if (section != null) g.Tuning = (JObject)section.DeepClone();

                try
                {
                    string hudPath = "huds/" + id + ".json";
                    // A broken HUD is reported, and the fighter is still added with an empty HUD
                    // and therefore no moves.
                    if (source.Exists(hudPath)) g.Hud = JObject.Parse(source.ReadText(hudPath));
                }
                catch (Exception e)
                {
                    problems?.Add("huds/" + id + ".json: " + e.Message);
                }
                g.Moves = MovesOf(g.Hud);
                g.ActorSections = ActorSectionsOf(source, id, f.Tuning);
                all.Add(g);
            }
            // Sorted by menu order, then by name ignoring case. Two fighters at order 50 named
            // "bully" and "Archer" come out Archer first.
            f.All = all.OrderBy(g => g.MenuOrder).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
            return f;
        }

        /// <summary>The move tips on a HUD, in button order.</summary>
        /// <remarks>A tip with no key never fires, so it is description, not input.</remarks>
        public static List<OriginalMove> MovesOf(JObject hud)
        {
            List<OriginalMove> moves = new List<OriginalMove>();
            // No HUD, or a HUD without a tooltips object, gives an empty list.
            JObject tips = hud?["tooltips"] as JObject;
            if (tips == null) return moves;
            foreach (var p in tips.Properties())
            {
                JObject t = p.Value as JObject;
                if (t == null) continue;
                List<string> keys = CharacterFiles.ButtonsIn(Str(t, "key"));
                string title = Str(t, "title");
                // A tip needs both at least one button and a title to count as a move.
                if (keys.Count == 0 || title.Length == 0) continue;
                moves.Add(new OriginalMove
                {
                    Tip = p.Name,
                    Title = title,
                    Description = (Str(t, "description") + " " + Str(t, "description2")).Trim(),
                    Cooldown = Str(t, "cooldown"),
                    Buttons = keys
                });
            }
            return moves;
        }

        /// <summary>Every tuning section named by any actor actors/&lt;id&gt;/*.json.</summary>
        private static List<string> ActorSectionsOf(IContentSource source, string id, JObject tuning)
        {
            List<string> sections = new List<string>();
            // The search goes through subfolders of actors/<id>.
            foreach (string file in source.List("actors/" + id, ".json", true))
            {
                try
                {
                    string s = Str(JObject.Parse(source.ReadText(file)), "tuning");
                    // Only names that are objects in tuning.json are kept, each once, in the order
                    // first found.
                    if (s.Length > 0 && tuning[s] is JObject && !sections.Contains(s)) sections.Add(s);
                }
                catch (Exception) { }
            }
            return sections;
        }

        private static string Str(JObject o, string key, string fallback = "")
        {
            // Any value that is not a string, including a number, gives the fallback.
            return o != null && o[key]?.Type == JTokenType.String ? (string)o[key] : fallback;
        }

        private static int Int(JObject o, string key, int fallback)
        {
            // Only integer tokens count. A value such as 64.0 falls back.
            return o != null && o[key]?.Type == JTokenType.Integer ? (int)o[key] : fallback;
        }
    }
}
