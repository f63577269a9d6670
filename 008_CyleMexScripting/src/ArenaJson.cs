using System;
using System.Collections.Generic;
using GameCommons.CustomContent;
using CyleMex.Model;
using UnityEngine;

namespace CyleMex.Scripting
{
    public sealed class SpawnCircleJson
    {
        public float[] center;
        public int count = 7;
        public float radius = 400f;
    }

    /// <summary>
    /// One decoration in an arena.
    /// </summary>
    public sealed class ArenaObjectJson
    {
        public string actor;    // actor id
        public float x, y;
        public float rotation;
        public Newtonsoft.Json.Linq.JObject args;   // actor args, arena-authored
    }

    public sealed class ArenaZoneJson
    {
        public string id;
        public float x, y, width, height;
        public string menu;     // menu id for Lua to open; absent = no menu
    }

    /// <summary>
    /// An arena or background.
    /// </summary>
    public sealed class ArenaJson : BaseJson
    {
        public string displayName;

        public string background;
        public float[] backgroundScale;     // [x, y]
        public string foreground;
        public float foregroundAlpha = 0.95f;
        public string filler;               // tile so the camera never sees the void
        public float zoom = 1.0f;

        // xmin, ymin, xmax, ymax; absent means rect(0, 0, 1000, 1000)
        public float[] bounds;

        public float[][] spawnPoints;       // overrides spawnCircle
        public SpawnCircleJson spawnCircle; // default: 7 around the bounds' centre, 400 radius

        public ArenaObjectJson[] objects;  // scenery
        public ArenaZoneJson[] zones;      // authored triggers
        public string[] music;
        public float[] clearColor;          // camera background under the textures

        // Which game modes this arena can host. Absent or empty accepts every
        // non-objective mode.
        public string[] modes;
        public int menuOrder;                           // arena picker order

        public bool selectable = true;

        // Built-in modes this arena supports, in menu order.
        public List<MatchType> RoomModes()
        {
            // Order follows MatchModes.MenuOrder, not the order of the arena's modes list.
            List<MatchType> assigned = new List<MatchType>();
            foreach (MatchType type in MatchModes.MenuOrder)
            {
                if (Supports(type))
                    assigned.Add(type);
            }
            return assigned;
        }

        // Custom mode ids this arena lists; empty, reserved and duplicate ids
        // are skipped.
        public List<string> CustomModes()
        {
            List<string> ids = new List<string>();
            if (modes == null)
                return ids;
            foreach (string id in modes)
            {
                // Duplicates are found by exact, case-sensitive match, unlike SupportsCustom
                // below.
                if (string.IsNullOrEmpty(id) || MatchModes.IsReservedKey(id))
                    continue;
                if (!ids.Contains(id))
                    ids.Add(id);
            }
            return ids;
        }

        // The lobby is always supported; a missing mode list accepts every
        // non-objective mode.
        public bool Supports(MatchType type)
        {
            if (type == MatchType.Lobby)
                return true;
            // Checked before the empty-list rule, so an arena with no custom ids never supports
            // Custom.
            if (type == MatchType.Custom)
                return CustomModes().Count > 0;
            if (modes == null || modes.Length == 0)
                return !MatchModes.IsObjective(type);
            // Any listed id that FromKey maps to this type is enough.
            foreach (string id in modes)
                if (MatchModes.FromKey(id) == type)
                    return true;
            return false;
        }

        public bool SupportsCustom(string modeId)
        {
            // Reserved ids are not filtered here, and the comparison ignores case.
            if (string.IsNullOrEmpty(modeId) || modes == null)
                return false;
            foreach (string id in modes)
                if (string.Equals(id, modeId, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        public Vector2 BackgroundScale
        {
            // A single entry scales both axes; absent or empty gives (1, 1).
            get { return backgroundScale != null && backgroundScale.Length > 0
                    ? new Vector2(backgroundScale[0],
                        backgroundScale.Length > 1 ? backgroundScale[1] : backgroundScale[0])
                    : Vector2.one; }
        }

        public Rect Bounds
        {
            // Fewer than four entries falls back to the default rect; extra entries are ignored.
            get { return bounds != null && bounds.Length >= 4
                    ? Rect.MinMaxRect(bounds[0], bounds[1], bounds[2], bounds[3])
                    : new Rect(0f, 0f, 1000f, 1000f); }
        }

        public List<Vector2> BuildSpawnPoints()
        {
            List<Vector2> result = new List<Vector2>();
            // Explicit points win even when the array is empty, which yields no spawns; each point
            // needs at least two entries.
            if (spawnPoints != null)
            {
                foreach (float[] p in spawnPoints) result.Add(new Vector2(p[0], p[1]));
                return result;
            }
            // No spawnCircle behaves like one with every field absent: 7 points, radius 400,
            // centred on Bounds.
            SpawnCircleJson c = spawnCircle ?? new SpawnCircleJson();
            // An authored centre needs two entries; absent, the circle centres on Bounds, (500,
            // 500) by default.
            Vector2 center = c.center != null ? new Vector2(c.center[0], c.center[1]) : Bounds.center;
            for (int i = 0; i < c.count; i++)
            {
                // Angle 0 with sin for x puts the first point at +y from the centre; e.g. count 4,
                // radius 400 around (500, 500) gives (500, 900), (900, 500), (500, 100), (100,
                // 500). A count of 0 or less gives none.
                double a = i * 2 * Math.PI / c.count;
                result.Add(center + new Vector2((float)(Math.Sin(a) * c.radius), (float)(Math.Cos(a) * c.radius)));
            }
            return result;
        }
    }
}
