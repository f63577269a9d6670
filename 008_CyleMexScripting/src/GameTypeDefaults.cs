using System;
using System.Collections.Generic;
using GameCommons.CustomContent;
using CyleMex.Model;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting
{
    /// <summary>
    /// A game type's own match defaults: the match type or mode, score to win, lives, respawn time and arena.
    /// </summary>
    public sealed class GameTypeDefaults
    {
        /// <summary>A match type by enum name, or null for no default. "Custom" names a mod's
        /// <see cref="Mode"/>.</summary>
        public string MatchType;
        /// <summary>The id of one of the type's modes/&lt;id&gt;.json, or null for no default.</summary>
        public string Mode;
        public int? ScoreToWin;
        public int? Lives;
        public int? RespawnSeconds;
        public string Arena;

        /// <summary>
        /// Text fields of another type quietly become null; only a non-integer number field throws,
        /// and Parse reports that.
        /// </summary>
        internal static GameTypeDefaults From(JObject o)
        {
            GameTypeDefaults d = new GameTypeDefaults
            {
                MatchType = o["matchType"]?.Type == JTokenType.String ? o.Value<string>("matchType") : null,
                ScoreToWin = IntOrNull(o, "scoreToWin"),
                Lives = IntOrNull(o, "lives"),
                RespawnSeconds = IntOrNull(o, "respawnSeconds"),
                Arena = o["arena"]?.Type == JTokenType.String ? o.Value<string>("arena") : null,
                Mode = o["mode"]?.Type == JTokenType.String ? o.Value<string>("mode") : null,
            };
            return d;
        }

        /// <summary>The mode the defaults say, or null: the explicit "mode", else what the legacy name means.</summary>
        public string ModeId => string.IsNullOrEmpty(Mode) ? Model.MatchModes.LegacyModeId(MatchType) : Mode;

        /// <summary>Custom when the defaults name a mode; the named type when the match type is an exact enum
        /// name; null otherwise.</summary>
        public MatchType? TypeOf()
        {
            if (ModeId != null) return Model.MatchType.Custom;
            // An exact, case-sensitive name only: "deathmatch" and numeric strings like "3" give
            // null.
            return MatchType != null && Enum.TryParse(MatchType, false, out MatchType type) && MatchType == type.ToString() ? type : (MatchType?)null;
        }

        private static int? IntOrNull(JObject o, string key)
        {
            JToken token = o[key];
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type != JTokenType.Integer) throw new System.IO.InvalidDataException("defaults." + key + " must be a whole number");
            // Clamped rather than rejected, so 5000000000 becomes int.MaxValue and then fails the
            // range checks in Check.
            return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, token.Value<long>()));
        }

        internal void Check(List<string> errors)
        {
            // A legacy name is accepted as is; the enum rules below apply only to other names.
            bool legacy = Model.MatchModes.LegacyModeId(MatchType) != null;
            // TeamDeathmatch, undefined numbers and names that differ in case or form are all
            // refused.
            if (MatchType != null && !legacy && (!Enum.TryParse(MatchType, false, out MatchType type) || type == Model.MatchType.TeamDeathmatch
                || !Enum.IsDefined(typeof(MatchType), type) || MatchType != type.ToString()))
                errors.Add("gametype.json: defaults.matchType must be Rounds, Stock, Deathmatch, CaptureTheFlag, KingOfTheHill, Domination, Payload, Bomb or Custom");
            if (MatchType == "Custom" && string.IsNullOrEmpty(Mode))
                errors.Add("gametype.json: defaults.matchType Custom needs defaults.mode (one of the type's modes/<id>.json)");
            // 1 to 24 characters that must also form a valid path under modes/.
            if (Mode != null && (Mode.Length == 0 || Mode.Length > 24 || !ContentPath.IsValidPackagePath("modes/" + Mode + ".json")))
                errors.Add("gametype.json: defaults.mode must be the id of one of the type's modes/<id>.json");
            if (Mode != null && MatchType != null && MatchType != "Custom")
                errors.Add("gametype.json: defaults.mode is a mod's mode: leave out defaults.matchType, or make it Custom");
            if (ScoreToWin.HasValue && (ScoreToWin < 1 || ScoreToWin > 3000)) errors.Add("gametype.json: defaults.scoreToWin must be 1-3000");
            if (Lives.HasValue && (Lives < 1 || Lives > 10)) errors.Add("gametype.json: defaults.lives must be 1-10");
            if (RespawnSeconds.HasValue && (RespawnSeconds < 1 || RespawnSeconds > 30)) errors.Add("gametype.json: defaults.respawnSeconds must be 1-30");
            // Only the length is checked here, not whether the arena exists.
            if (Arena != null && (Arena.Length == 0 || Arena.Length > 32))
                errors.Add("gametype.json: defaults.arena must be an arena id");
        }

        /// <summary>
        /// Unset fields are left out, so an empty defaults object writes "{}".
        /// </summary>
        internal JObject ToJson()
        {
            JObject o = new JObject();
            if (MatchType != null) o["matchType"] = MatchType;
            if (ScoreToWin.HasValue) o["scoreToWin"] = ScoreToWin.Value;
            if (Lives.HasValue) o["lives"] = Lives.Value;
            if (RespawnSeconds.HasValue) o["respawnSeconds"] = RespawnSeconds.Value;
            if (Arena != null) o["arena"] = Arena;
            if (Mode != null) o["mode"] = Mode;
            return o;
        }
    }
}
