using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyleMex.Scripting;
using UnityEngine;

namespace CyleMex.View3D
{
    /// <summary>
    /// A scene's background props, and -- lacking a shape of its own --
    /// the shape of its ground: from the game type's package when it
    /// carries a dressing, else the arena's `<id>.json` in
    /// `StreamingAssets/View3D/Arenas/` (format: "nq-scenery").
    /// </summary>
    public sealed class Scenery
    {
        public const string None = "none";
        /// <summary>How far from a spawn an object entry still counts as that actor's.</summary>
        const float Tolerance = 8f;

        /// <summary>This arena's ground shape, or `null` for the flat world.</summary>
        public Terrain Terrain { get; private set; }

        /// <summary>Reads the game type's dressing when it carries one, the
        /// arena's shared file when it doesn't; an empty scenery when there's no arena to dress.</summary>
        public static Scenery Load(string arenaId, Func<string, string> packageText = null)
        {
            // Returned as is on every early exit, so callers never get null; it holds no terrain
            // and no props.
            var empty = new Scenery();
            if (string.IsNullOrEmpty(arenaId)) return empty;
            // The package carries its scene's dressing; the shared
            // `Arenas/<id>.json` is the fallback.
            var path = packageText != null ? ModelFiles.PathOf("arenas", arenaId) : null;
            // A null text means the package has no dressing for this arena, so the shared file is
            // tried instead.
            var text = path != null ? packageText(path) : null;
            if (text != null)
            {
                try
                {
                    // Scripting's reader, with the package's JSON depth limit.
                    var dressing = ModelFiles.Read("arenas", text, PackageLimits.Protocol.MaxJsonDepth, out var why);
                    if (dressing != null)
                    {
                        // A package dressing fills only props and object entries; its terrain is
                        // never read, so Terrain stays null here.
                        empty.Fill(((JToken)dressing).ToObject<SceneryJson>());
                        return empty;
                    }
                    Debug.LogWarning($"[View3D] The game type's arena dressing {path}: {why}");
                }
                catch (Exception ex)
                    { Debug.LogWarning($"[View3D] The game type's arena dressing {path}: {ex.Message}"); }
                // A malformed package overrides nothing: the
                // shared file below still dresses the arena.
                empty = new Scenery();
            }
            // The id becomes part of a file path; a separator or ".." in it could reach outside
            // the Arenas folder, so such ids get no dressing.
            if (arenaId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || arenaId.Contains(".."))
                return empty;
            var file = Path.Combine(Application.streamingAssetsPath, "View3D", "Arenas", arenaId + ".json");
            if (!File.Exists(file)) return empty;

            try
            {
                var data = JsonConvert.DeserializeObject<SceneryJson>(File.ReadAllText(file));
                // A file must name its format and hold objects or decor; a terrain-only file is
                // rejected and fills nothing.
                if (data?.format != "nq-scenery" || (data.objects == null && data.decor == null))
                    throw new InvalidDataException("not an nq-scenery file");
                empty.Fill(data);
                if (data.terrain != null)
                {
                    // A shape that fails the grid checks gives null, leaving the flat world while
                    // the props still load.
                    empty.Terrain = Terrain.From(data.terrain.origin, data.terrain.cell, data.terrain.heights);
                    if (empty.Terrain == null) Debug.LogWarning($"[View3D] Arena dressing {file}: its terrain isn't a grid of heights");
                }
            }
            catch (Exception ex) { Debug.LogWarning($"[View3D] Arena dressing {file}: {ex.Message}"); }
            return empty;
        }

        void Fill(SceneryJson data)
        {
            foreach (var e in data.objects ?? Array.Empty<ObjectJson>())
            {
                // Entries without an actor, a model or exactly two coordinates are skipped
                // silently.
                if (string.IsNullOrEmpty(e.actor) || string.IsNullOrEmpty(e.model) || e.at is not { Length: 2 }) continue;
                entries.Add((e.actor, new Vector2(e.at[0], e.at[1]), e.model));
            }
            if (data.decor != null)
                foreach (var e in data.decor)
                {
                    if (string.IsNullOrEmpty(e.model) || e.at is not { Length: 2 } || e.size is not { Length: >= 1 }) continue;
                    // A single size value serves as both width and length, so [40] gives a 40 by
                    // 40 prop.
                    Decor.Add((e.model, new Vector2(e.at[0], e.at[1]), e.rotation, e.size[0], e.size.Length > 1 ? e.size[1] : e.size[0]));
                }
        }

        /// <summary>`actorId`'s catalog model among the scene's objects:
        /// the first entry for that actor placed near the given spawn --
        /// null for a scene that cast no such actor with a model.</summary>
        public string ModelFor(string actorId, Vector2 at)
        {
            foreach (var e in entries)
                if (e.actor == actorId && (e.at - at).sqrMagnitude <= Tolerance * Tolerance) return e.model;
            return null;
        }
        readonly List<(string actor, Vector2 at, string model)> entries = new();

        /// <summary>The scene's props: model, position, rotation, width and length.</summary>
        public readonly List<(string model, Vector2 at, float rotation, float width, float length)> Decor = new();

        sealed class SceneryJson
        {
            public string format;
            public ObjectJson[] objects;
            public DecorJson[] decor;
            public TerrainJson terrain;
        }

        sealed class TerrainJson
        {
            public float[] origin;
            public float cell;
            public float[][] heights;
        }

        sealed class DecorJson
        {
            public string model;
            public float[] at;
            public float rotation;
            public float[] size;
        }

        sealed class ObjectJson
        {
            public string actor;
            public float[] at;
            public string model;
        }
    }
}
