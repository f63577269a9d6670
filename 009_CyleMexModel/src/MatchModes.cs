using System;
using System.Collections.Generic;

namespace CyleMex.Model
{
    /// <summary>What the built-in match types are called and how they play, in one place.</summary>
    public static class MatchModes
    {
        /// <summary>The built-in types in the order menus list them.</summary>
        public static readonly IReadOnlyList<MatchType> MenuOrder = new[]
        {
            MatchType.Deathmatch, MatchType.Rounds, MatchType.Stock, MatchType.Free,
        };

        public static string Key(MatchType type)
        {
            switch (type)
            {
                case MatchType.Rounds: return "rounds";
                case MatchType.Stock: return "stock";
                case MatchType.Deathmatch: return "deathmatch";
                case MatchType.Free: return "free";
                case MatchType.Lobby: return "lobby";
                default: return "custom";
            }
        }

        /// <summary>The built-in type a key names, or null for a custom mode's id.</summary>
        public static MatchType? FromKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (MatchType t in new[] { MatchType.Rounds, MatchType.Stock, MatchType.Deathmatch, MatchType.Free, MatchType.Lobby })
                if (string.Equals(Key(t), key, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        /// <summary>A name a custom mode may not take: a built-in key or a type's name.</summary>
        public static bool IsReservedKey(string key) =>
            key != null && (FromKey(key).HasValue || string.Equals(key, "custom", StringComparison.OrdinalIgnoreCase)
                || Enum.TryParse(key, true, out MatchType _));

        /// <summary>Scores come from the mode's own objectives (World.AddScore), not from kills alone.</summary>
        public static bool IsObjective(MatchType type) => type == MatchType.Custom;

        /// <summary>The mode id an old game type's built-in objective type became.</summary>
        public static string LegacyModeId(string matchType)
        {
            switch (matchType)
            {
                case "CaptureTheFlag": return "ctf";
                case "KingOfTheHill": return "koth";
                case "Domination": return "domination";
                case "Payload": return "payload";
                case "Bomb": return "bomb";
                default: return null;
            }
        }

        public static string DisplayName(MatchType type, ModeDef custom)
        {
            switch (type)
            {
                case MatchType.Rounds: return "Rounds";
                case MatchType.Stock: return "Stock";
                case MatchType.Deathmatch: return "Deathmatch";
                case MatchType.Free: return "Free Play";
                case MatchType.Lobby: return "Lobby";
                default: return custom?.DisplayName ?? custom?.Id ?? "Custom";
            }
        }

        /// <summary>How many teams the type needs exactly, or 0 when any number plays.</summary>
        public static int FixedTeams(MatchType type, ModeDef custom) =>
            type == MatchType.Custom && custom != null ? custom.Teams : 0;

        public static int UsualScore(MatchType type, ModeDef custom)
        {
            switch (type)
            {
                case MatchType.Rounds: return 5;
                case MatchType.Stock: return 1;
                case MatchType.Deathmatch: return 10;
                case MatchType.Custom: return custom != null && custom.UsualScore > 0 ? custom.UsualScore : 10;
                default: return 0;
            }
        }

        /// <summary>With sides, red attacks the first half of the rounds and blue the second.</summary>
        public static Team SideAttackers(int scoreToWin, int roundsPlayed)
        {
            int half = Math.Max(1, scoreToWin - 1);
            return roundsPlayed / half % 2 == 0 ? Team.Red : Team.Blue;
        }

        public static bool ScoresRoundWins(MatchType type, ref ModeTuning mode) =>
            type == MatchType.Rounds && mode.RoundWins > 0;

        public static bool RespawnsInWaves(MatchType type, ModeDef custom) =>
            type == MatchType.Custom && custom != null && custom.Respawn == ModeRespawn.Waves;

        /// <summary>Mounts: 1 on, 2 off, otherwise what the mode does by default.</summary>
        public static bool AllowsMount(MatchType type, ModeTuning mode, ModeDef custom) =>
            mode.Mounts == 1 || (mode.Mounts != 2 && (type != MatchType.Custom || custom == null || custom.MountsByDefault));

        public static bool AllowsMount(MatchType type, ref ModeTuning mode, ModeDef custom) =>
            AllowsMount(type, mode, custom);
    }

    /// <summary>The words a client may send a mode script.</summary>
    public static class ModeCommands
    {
        /// <summary>1-24 letters, digits or '_'.</summary>
        public static bool IsCommand(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 24) return false;
            foreach (char c in s)
                if (!(IsAsciiLetterOrDigit(c) || c == '_')) return false;
            return true;
        }

        /// <summary>At most 48 letters, digits, '_', '-', '.' or ':'.</summary>
        public static bool IsArg(string s)
        {
            if (s == null || s.Length > 48) return false;
            foreach (char c in s)
                if (!(IsAsciiLetterOrDigit(c) || c == '_' || c == '-' || c == '.' || c == ':')) return false;
            return true;
        }

        private static bool IsAsciiLetterOrDigit(char c) => c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9';
    }
}
