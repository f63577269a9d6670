using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GameCommons.CustomContent;
using CyleMex.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting
{
    /// <summary>
    /// The manifest of a content package - the gametype.json that makes a folder a "gametype".
    /// </summary>
    public sealed class GameTypeManifest
    {
        /// <summary>
        /// Check rejects any other format: a newer one asks for a newer game, an older one is
        /// simply wrong.
        /// </summary>
        public const int SupportedFormat = 1;

        /// <summary>The longest name a game type may have.</summary>
        public const int MaxNameChars = 32;
        /// <summary>The longest author note.</summary>
        public const int MaxAuthorChars = 24;
        /// <summary>The longest description.</summary>
        public const int MaxDescriptionChars = 500;
        public const int MaxTags = 5;
        public const int MaxTagChars = 16;
        public const string ReservedName = "Standard";
        /// <summary>Written to the manifest as "saves" only when true.</summary>
        public bool Saves;
        /// <summary>The map the game type plays on, or null when it names none.</summary>
        public GameTypeMapRef Map;
        /// <summary>
        /// Filled while parsing the lock and only reported by Check, so a bad lock still lets the
        /// manifest load.
        /// </summary>
        private readonly List<string> lockProblems = new List<string>();

        public int Format = SupportedFormat;
        public string Id = "";
        public string Name = "";
        public string Author = "";
        public string Version = "1";
        public string Description = "";
        public int TargetBase = 1;
        public int LuaApi = 1;
        /// <summary>The game type this one is based on.</summary>
        public string ParentId = "standard";
        /// <summary>The hash recorded for the parent game type; empty when none is recorded.</summary>
        public string ParentHash = "";
        /// <summary>Content paths the game type does not ship or use, e.g. "sprites/perks/sonic-boom.png".</summary>
        public List<string> Remove = new List<string>();
        /// <summary>The game type's own match defaults.</summary>
        public GameTypeDefaults Defaults = new GameTypeDefaults();
        /// <summary>The package's own lock on the host's settings. Empty lock means the package leaves the host free.</summary>
        public SettingLocks Locks = new SettingLocks();
        public List<string> Tags = new List<string>();
        /// <summary>Which views the game type is written for: "2d", "3d", or both. Empty means both.</summary>
        public List<string> Views = new List<string>();
        /// <summary>Whether bots may play the game type. True by default; written to the manifest only when false.</summary>
        public bool Bots = true;

        /// <summary>
        /// 3 to 48 characters in all: one leading letter or digit, then 2-47 more that may also be
        /// '_' or '-'.
        /// </summary>
        private static readonly Regex IdPattern = new Regex(@"^[a-z0-9][a-z0-9_-]{2,47}$", RegexOptions.CultureInvariant);
        private static readonly Regex VersionPattern = new Regex(@"^[0-9A-Za-z._-]{1,16}$", RegexOptions.CultureInvariant);

        public static bool IsKnownView(string viewId) => viewId == "2d" || viewId == "3d";

        /// <summary>Whether the game type is written for this view. An empty list means both.</summary>
        public bool AllowsView(string viewId) => Views.Count == 0 || Views.Contains(viewId);

        /// <summary>"2D only" or "3D only" when the game type is written for one view, null otherwise.</summary>
        public string ViewsLabel => Views.Count == 1 ? Views[0].ToUpperInvariant() + " only" : null;

        // ---- Parsing ----

        /// <summary>Parses gametype.json. Broken JSON or a wrong type on a known field adds a problem and
        /// returns null.</summary>
        public static GameTypeManifest Parse(string json, List<string> problems, int maxDepth = 32)
        {
            JObject o;
            // Syntax and depth failures land here; a wrong field type is caught by the second try,
            // so both return null with one problem.
            try { o = ParseObject(json, maxDepth); }
            catch (Exception ex) { problems?.Add("gametype.json is not valid JSON: " + ex.Message); return null; }
            try
            {
                GameTypeManifest m = new GameTypeManifest
                {
                    Format = Int(o, "format", SupportedFormat),
                    Id = Str(o, "id"),
                    Name = Str(o, "name"),
                    Author = Str(o, "author"),
                    Version = Str(o, "version", "1"),
                    Description = Str(o, "description"),
                    TargetBase = Int(o, "targetBase", 1),
                    LuaApi = Int(o, "luaApi", 1),
                    Tags = StrList(o, "tags"),
                    Remove = StrList(o, "remove").Select(ContentPath.Normalize).ToList(),
                    Views = StrList(o, "views").Select(v => (v ?? "").Trim().ToLowerInvariant()).ToList(),
                    Saves = Bool(o, "saves", false),
                    Bots = Bool(o, "bots", true),
                };
                // A "parent" that is not an object keeps the defaults "standard" and an empty
                // hash.
                if (o["parent"] is JObject parent)
                {
                    m.ParentId = Str(parent, "id", "standard");
                    m.ParentHash = Str(parent, "hash", "");
                }
                if (o["defaults"] is JObject defaults) m.Defaults = GameTypeDefaults.From(defaults);
                // Lock problems go to lockProblems rather than failing the parse; only a
                // non-object, non-null lock is fatal.
                if (o["lock"] is JObject lockObject) m.Locks = SettingLocks.Parse(lockObject, "gametype.json", m.lockProblems);
                else if (o["lock"] != null && o["lock"].Type != JTokenType.Null)
                    throw new InvalidDataException("'lock' must be an object of settings");
                // A "map" that is not an object is ignored and leaves Map null.
                if (o["map"] is JObject mapObject) m.Map = GameTypeMapRef.From(mapObject);
                return m;
            }
            catch (Exception ex) { problems?.Add("gametype.json: " + ex.Message); return null; }
        }

        /// <summary>Parses one JSON object with a hard depth cap.</summary>
        public static JObject ParseObject(string json, int maxDepth)
        {
            // Dates stay strings and floats stay doubles, so reading does not reshape values;
            // MaxDepth bounds nesting before any tree is built.
            JsonTextReader reader = new JsonTextReader(new StringReader(json)) { MaxDepth = maxDepth, DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
            using (reader)
            {
                JToken root = JToken.ReadFrom(reader);
                // Only comments may follow the root; any other token after it fails, so "{} {}" is
                // rejected.
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.Comment) throw new JsonReaderException("additional text after the JSON object");
                }
                return root as JObject ?? throw new JsonReaderException("the file must hold one JSON object");
            }
        }

        private static string Str(JObject o, string key, string fallback = "")
        {
            JToken t = o[key];
            // A missing key and an explicit null both give the fallback.
            if (t == null || t.Type == JTokenType.Null) return fallback;
            if (t.Type != JTokenType.String) throw new InvalidDataException("'" + key + "' must be text");
            return t.Value<string>();
        }
        private static int Int(JObject o, string key, int fallback)
        {
            JToken t = o[key];
            if (t == null || t.Type == JTokenType.Null) return fallback;
            if (t.Type != JTokenType.Integer) throw new InvalidDataException("'" + key + "' must be a whole number");
            // Read as long and range-checked, so 3000000000 is reported as out of range instead of
            // wrapping.
            long v = t.Value<long>();
            if (v < int.MinValue || v > int.MaxValue) throw new InvalidDataException("'" + key + "' is out of range");
            return (int)v;
        }
        private static bool Bool(JObject o, string key, bool fallback)
        {
            JToken t = o[key];
            if (t == null || t.Type == JTokenType.Null) return fallback;
            if (t.Type != JTokenType.Boolean) throw new InvalidDataException("'" + key + "' must be true or false");
            return t.Value<bool>();
        }
        private static List<string> StrList(JObject o, string key)
        {
            JToken t = o[key];
            if (t == null || t.Type == JTokenType.Null) return new List<string>();
            if (!(t is JArray array)) throw new InvalidDataException("'" + key + "' must be a list of text");
            List<string> list = new List<string>();
            foreach (JToken item in array)
            {
                // One non-string item fails the whole list rather than being skipped.
                if (item.Type != JTokenType.String) throw new InvalidDataException("'" + key + "' must be a list of text");
                list.Add(item.Value<string>());
            }
            return list;
        }

        // ---- Checking ----

        /// <summary>Checks this manifest against the game as it is. Strings become errors (the package will not
        /// install) and warnings (it installs, loudly).</summary>
        public void Check(int luaApi, List<string> errors, List<string> warnings)
        {
            if (Format > SupportedFormat)
                errors.Add($"gametype.json: package format {Format} needs a newer CyleMex (this one reads {SupportedFormat})");
            else if (Format < SupportedFormat)
                errors.Add($"gametype.json: 'format' must be {SupportedFormat}");
            if (!IsValidId(Id))
                errors.Add("gametype.json: 'id' must be 3-48 lower-case letters, digits, '_' or '-', starting with a letter or digit");
            // Emptiness and the reserved name go by the trimmed name; the length limit counts the
            // name as written, spaces included.
            string trimmed = (Name ?? "").Trim();
            if (trimmed.Length == 0)
                errors.Add("gametype.json: the game type needs a name");
            else if (Name.Length > MaxNameChars)
                errors.Add($"gametype.json: the name is longer than {MaxNameChars} characters");
            else if (string.Equals(trimmed, ReservedName, StringComparison.OrdinalIgnoreCase))
                errors.Add($"gametype.json: '{ReservedName}' is the built-in game type's name");
            else if (HasControlChars(Name))
                errors.Add("gametype.json: the name has control characters");
            if ((Author ?? "").Length > MaxAuthorChars)
                errors.Add($"gametype.json: the author is longer than {MaxAuthorChars} characters");
            else if (HasControlChars(Author))
                errors.Add("gametype.json: the author has control characters");
            if (!VersionPattern.IsMatch(Version ?? ""))
                errors.Add("gametype.json: 'version' must be 1-16 letters, digits, '.', '_' or '-'");
            if ((Description ?? "").Length > MaxDescriptionChars)
                errors.Add($"gametype.json: the description is longer than {MaxDescriptionChars} characters");
            if (LuaApi > luaApi)
                errors.Add($"gametype.json: the game type needs Lua API {LuaApi}; this CyleMex has {luaApi}. Update CyleMex.");
            else if (LuaApi < 1)
                errors.Add("gametype.json: 'luaApi' must be 1 or more");
            if (Tags.Count > MaxTags)
                errors.Add($"gametype.json: at most {MaxTags} tags");
            // Every bad tag is reported, even when the count is over the limit too.
            foreach (string tag in Tags)
                if (tag.Length == 0 || tag.Length > MaxTagChars || HasControlChars(tag))
                    errors.Add($"gametype.json: the tag '{tag}' must be 1-{MaxTagChars} characters");
            foreach (string path in Remove)
            {
                if (!ContentPath.IsValidPackagePath(path) || PackageRules.KindOf(path) != PackageFileKind.Content)
                    errors.Add($"gametype.json: 'remove' names '{path}', which is not a content file a game type may hide");
            }
            // Duplicates compare after Normalize, as Parse stores them; a repeat only warns.
            if (Remove.Distinct(StringComparer.Ordinal).Count() != Remove.Count)
                warnings.Add("gametype.json: 'remove' names a file twice");
            foreach (string view in Views)
                if (!IsKnownView(view))
                    errors.Add($"gametype.json: 'views' may name \"2d\" and \"3d\", not '{view}'");
            // Views were trimmed and lower-cased on parse, so " 2D" and "2d" count as the same
            // view.
            if (Views.Distinct(StringComparer.Ordinal).Count() != Views.Count)
                errors.Add("gametype.json: 'views' names a view twice");
            Defaults.Check(errors);
            errors.AddRange(lockProblems);
            // Settings belong to a content mode, so a lock naming a built-in mode cannot also
            // carry settings.
            if (Locks.Settings.Count > 0 && Locks.Mode != null && SettingLocks.BuiltInMode(Locks.Mode).HasValue)
                errors.Add("gametype.json: lock 'settings' are a content mode's own, and the lock names a built-in mode");
            Map?.Check(errors);
        }

        public static bool IsValidId(string id)
        {
            // The pattern alone is not enough; the id must also pass as a package path.
            if (string.IsNullOrEmpty(id) || !IdPattern.IsMatch(id)) return false;
            // The id must also make a valid package path ({id}.json)
            return ContentPath.IsValidPackagePath(id + ".json");
        }

        private static bool HasControlChars(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text) if (char.IsControl(c)) return true;
            return false;
        }

        // ---- Writing ----

        /// <summary>The canonical JSON the editor writes: fixed field order, optional fields only where they mean
        /// something.</summary>
        public string ToJson()
        {
            JObject o = new JObject
            {
                ["format"] = Format,
                ["id"] = Id ?? "",
                ["name"] = Name ?? "",
                ["author"] = Author ?? "",
                ["version"] = Version ?? "1",
                ["description"] = Description ?? "",
                ["targetBase"] = TargetBase,
                ["luaApi"] = LuaApi,
                ["parent"] = new JObject { ["id"] = ParentId ?? "standard", ["hash"] = ParentHash ?? "" },
                ["remove"] = new JArray(Remove.Cast<object>().ToArray()),
                ["defaults"] = Defaults.ToJson(),
                ["tags"] = new JArray(Tags.Cast<object>().ToArray()),
            };
            // The optional fields come after the fixed ones, so the written order holds for every
            // manifest.
            if (Map != null) o["map"] = Map.ToJson();
            // Written only when it says something: a manifest that never named a view reads back unchanged
            if (Views.Count > 0) o["views"] = new JArray(Views.Cast<object>().ToArray());
            if (Saves) o["saves"] = true;
            // Saves and bots are written only when they differ from their read defaults, so
            // leaving them out reads back the same.
            if (!Bots) o["bots"] = false;
            if (!Locks.IsEmpty) o["lock"] = Locks.ToJson();
            // StableJson writes the same text for the same manifest, which Clone relies on.
            return StableJson.Write(o);
        }

        // ---- Making a game type from a map ----

        /// <summary>A game type id from a game type's name: "Jumping_Jacks" becomes "jumping-jacks" (other
        /// characters become single dashes), followed by a random "-xxxxxx" suffix.</summary>
        public static string NewId(string name, Random random)
        {
            StringBuilder slug = new StringBuilder();
            foreach (char c in (name ?? "").ToLowerInvariant())
            {
                // Caps the stem at 32 characters before the 7-character suffix, so the id stays
                // within the 48 the pattern allows.
                if (slug.Length >= MaxNameChars) break;
                if (c >= 'a' && c <= 'z' || c >= '0' && c <= '9') slug.Append(c);
                else if (slug.Length > 0 && slug[slug.Length - 1] != '-') slug.Append('-');
            }
            // "Jumping_Jacks!" gives "jumping-jacks-" and the trim drops the trailing dash; a name
            // with no letters or digits becomes "type".
            string stem = slug.ToString().Trim('-');
            if (stem.Length == 0) stem = "type";
            // 0x1000000 gives 0 to 16777215, always six hex digits, e.g. 255 becomes "0000ff".
            return stem + "-" + random.Next(0x1000000).ToString("x6", CultureInfo.InvariantCulture);
        }

        /// <summary>A copy the editor can change and save without changing the running game.</summary>
        public GameTypeManifest Clone() => Parse(ToJson(), null);
    }
}
