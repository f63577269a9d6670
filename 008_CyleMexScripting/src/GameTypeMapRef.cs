/*
 * Holds a game type's reference to an installed map package and moves it between JSON and memory.
 * From reads a "map" object leniently: a field that is missing or not a string falls back to its
 * default, and non-string entries in "files" are dropped, the rest normalized as content paths.
 * Check appends one message per problem to the caller's error list instead of throwing, so the
 * manifest's own Check reports map problems alongside its other errors. ToJson writes every field,
 * putting the same defaults in place of nulls.
 */
using System.Collections.Generic;
using System.Linq;
using GameCommons.CustomContent;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting
{
    /// <summary>
    /// Which installed map this game type plays on: a reference to the map package's name, author, version,
    /// description, hash and files, not a copy of them.
    /// </summary>
    public sealed class GameTypeMapRef
    {
        public string Name = "";
        public string Author = "";
        public string Version = "1";
        public string Description = "";
        /// <summary>64 hex digits: the map package's hash.</summary>
        public string Hash = "";
        /// <summary>The package's content paths belonging to the map (arenas and sprites).</summary>
        public List<string> Files = new List<string>();

        internal static GameTypeMapRef From(JObject o)
        {
            // A missing "files", or one that is not an array, leaves this null, which becomes an
            // empty list below.
            JArray files = o["files"] as JArray;
            return new GameTypeMapRef
            {
                Name = o["name"]?.Type == JTokenType.String ? o.Value<string>("name") : "",
                Author = o["author"]?.Type == JTokenType.String ? o.Value<string>("author") : "",
                Version = o["version"]?.Type == JTokenType.String ? o.Value<string>("version") : "1",
                Description = o["description"]?.Type == JTokenType.String ? o.Value<string>("description") : "",
                Hash = o["hash"]?.Type == JTokenType.String ? o.Value<string>("hash") : "",
                Files = files == null ? new List<string>() : files.Where(t => t.Type == JTokenType.String).Select(t => ContentPath.Normalize(t.Value<string>())).ToList(),
            };
        }

        internal void Check(List<string> errors)
        {
            // Whitespace-only names fail too; the 32, 24 and 500 limits here equal the manifest's
            // own name, author and description limits.
            if (string.IsNullOrWhiteSpace(Name) || Name.Length > 32)
                errors.Add("gametype.json: map.name must be 1-32 characters");
            if ((Author ?? "").Length > 24) errors.Add("gametype.json: map.author is longer than 24 characters");
            if ((Description ?? "").Length > 500) errors.Add("gametype.json: map.description is longer than 500 characters");
            if (!Hash32.TryParseHex(Hash, out _)) errors.Add("gametype.json: map.hash must be 64 hex digits");
            // Each bad path adds its own error, so two bad files give two messages.
            foreach (string path in Files)
                if (!MapLibrary.IsMapContentPath(path))
                    errors.Add($"gametype.json: map.files names '{path}', which is not a map file (arenas/*.json, sprites/**.png)");
        }

        internal JObject ToJson()
        {
            return new JObject
            {
                ["name"] = Name ?? "",
                ["author"] = Author ?? "",
                ["version"] = Version ?? "1",
                ["description"] = Description ?? "",
                ["hash"] = Hash ?? "",
                ["files"] = new JArray(Files.Cast<object>().ToArray()),
            };
        }
    }
}
