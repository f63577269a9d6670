/*
 * Describes and lists the modes a room can run on an arena. RoomMode pairs a MatchType with a
 * ModeDef only when the type is Custom, and compares by type plus a case-insensitive custom id.
 * RoomModes.Of lists the arena's built-in types in menu order, then its custom modes that the
 * content database can resolve, with repeats removed, sorted by menu order and then id. Default,
 * Offers and From build on Of or on the same database lookup, and WhyNoBots returns a reason
 * string, or null when bots are allowed.
 */
using System;
using System.Collections.Generic;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    /// <summary>
    /// A mode a room can run: a built-in match type, or a custom mode definition.
    /// </summary>
    public readonly struct RoomMode : IEquatable<RoomMode>
    {
        public readonly MatchType Type;
        public readonly ModeDef Custom;

        public RoomMode(MatchType type, ModeDef custom = null)
        {
            Type = type;
            // A definition passed with a non-Custom type is dropped, so a built-in mode never
            // carries one and its CustomId is "".
            Custom = type == MatchType.Custom ? custom : null;
        }

        public string CustomId { get { return Custom?.Id ?? ""; } }

        public string DisplayName { get { return MatchModes.DisplayName(Type, Custom); } }

        public bool IsCustom { get { return Type == MatchType.Custom; } }

        public bool Equals(RoomMode other)
        {
            // Built-in modes compare by type alone, since their CustomId is always ""; custom ids
            // that differ only in case count as equal.
            return Type == other.Type && string.Equals(CustomId, other.CustomId, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is RoomMode && Equals((RoomMode)obj);
        }

        public override int GetHashCode()
        {
            // Hashes the id with the same case-insensitive comparer that Equals uses, so values
            // that compare equal also hash alike.
            return (int)Type * 397 ^ StringComparer.OrdinalIgnoreCase.GetHashCode(CustomId);
        }
    }

    /// <summary>
    /// The modes a room offers on an arena: built-in ones first, then the arena's
    /// custom modes by menu order and id.
    /// </summary>
    public static class RoomModes
    {
        public static List<RoomMode> Of(ContentDatabase content, ArenaJson arena)
        {
            List<RoomMode> result = new List<RoomMode>();
            if (arena == null)
                return result;
            foreach (MatchType type in arena.RoomModes())
                result.Add(new RoomMode(type, null));
            if (content == null)
                return result;

            List<ModeDef> custom = new List<ModeDef>();
            foreach (string id in arena.CustomModes())
            {
                ModeDef def = content.GetMode(id);
                // Ids the database cannot resolve are skipped, and a definition reached through
                // two ids is added only once.
                if (def != null && !custom.Contains(def))
                    custom.Add(def);
            }
            custom.Sort(delegate(ModeDef a, ModeDef b)
            {
                // Orders by menu order first, then by ordinal id; e.g. (1, "zeta") comes before
                // (2, "bomb"), which comes before (2, "ctf").
                return a.MenuOrder != b.MenuOrder
                    ? a.MenuOrder.CompareTo(b.MenuOrder)
                    : string.CompareOrdinal(a.Id, b.Id);
            });
            foreach (ModeDef def in custom)
                result.Add(new RoomMode(MatchType.Custom, def));
            return result;
        }

        public static RoomMode Default(ContentDatabase content, ArenaJson arena)
        {
            List<RoomMode> offered = Of(content, arena);
            foreach (RoomMode mode in offered)
                if (mode.Type == MatchType.Invasion)
                    return mode;
            // Invasion wins when it is offered; otherwise the first offered mode is used; with
            // nothing offered, such as for a null arena, it still falls back to Invasion.
            return offered.Count > 0 ? offered[0] : new RoomMode(MatchType.Invasion, null);
        }

        public static RoomMode From(ContentDatabase content, int matchType, string customMode)
        {
            MatchType type = (MatchType)matchType;
            if (type != MatchType.Custom)
                return new RoomMode(type, null);
            // An unknown id or a null database yields Custom with a null definition, which Offers
            // then rejects.
            return new RoomMode(type, content?.GetMode(customMode));
        }

        public static bool Offers(ContentDatabase content, ArenaJson arena, RoomMode mode)
        {
            if (arena == null)
                return false;
            // Lobby is never offered as a room choice, even though ArenaJson.Supports always
            // accepts it.
            if (!mode.IsCustom)
                return mode.Type != MatchType.Lobby && arena.Supports(mode.Type);
            // A custom mode passes only when its definition is the same instance the database
            // returns now for its id, so a definition from another load fails.
            if (mode.Custom != null && ReferenceEquals(content?.GetMode(mode.CustomId), mode.Custom))
                return arena.SupportsCustom(mode.CustomId);
            return false;
        }

        public static string WhyNoBots(ContentDatabase content, int matchType, string customMode)
        {
            GameTypeManifest manifest = content?.Package?.Manifest;
            // The package-wide bots setting is checked first, so its message takes precedence over
            // the mode's own.
            if (manifest != null && !manifest.Bots)
                return (string.IsNullOrWhiteSpace(manifest.Name) ? "This game type" : manifest.Name.Trim())
                    + " is played without bots";
            if (matchType == (int)MatchType.Custom)
            {
                ModeDef def = content?.GetMode(customMode);
                if (def != null && !def.AllowsBots)
                    return def.DisplayName + " is played without bots";
            }
            return null;
        }
    }
}
