using CyleMex.Model;
using CyleMex.Presentation;
using UnityEngine;

namespace CyleMex.View3D
{
    /// <summary>
    /// The coordinate bridge. The simulation is 2D: x grows right, y
    /// grows down, measured in pixels. The 3D world has y up, and the
    /// simulation's y runs along -z.
    /// </summary>
    public static class Space3D
    {
        /// <summary>How many 3D units one pixel is.</summary>
        public const float UnitsPerPixel = 0.01f;

        /// <summary>The overlay camera's layer.</summary>
        public const int OverlayLayer = 31;

        /// <summary>The arena's ground, for anything that should sit
        /// on it rather than on the flat plane; null for a flat world.</summary>
        public static Terrain Ground;

        public static Vector3 ToWorld(Vector2 sim, float height = 0)
            => new(sim.x * UnitsPerPixel, height + GroundHeight(sim), -sim.y * UnitsPerPixel);

        /// <summary>A shape's resting altitude on this ground: the surface
        /// under its lowest point.</summary>
        public static Vector3 OnFooting(HitShape hitBox, Vector2 at)
        {
            if (Ground == null) return ToWorld(at);
            return new Vector3(at.x * UnitsPerPixel, Ground.Footing(hitBox, at) * UnitsPerPixel, -at.y * UnitsPerPixel);
        }

        /// <summary>The ground's height at a position, in world units.</summary>
        public static float GroundHeight(Vector2 sim)
            => Ground == null ? 0 : Ground.Height(sim) * UnitsPerPixel;

        /// <summary>The rotation that lays a mesh along the surface under a position.</summary>
        public static Quaternion Lie(Vector2 sim)
            => Ground == null ? Quaternion.identity : Quaternion.FromToRotation(Vector3.up, Ground.Normal(sim));

        /// <summary>
        /// Drops height; the inverse of ToWorld on the plane only.
        /// </summary>
        public static Vector2 ToSim(Vector3 world) => new(world.x / UnitsPerPixel, -world.z / UnitsPerPixel);

        /// <summary>A rotation in radians as a yaw in degrees, a quarter turn on.</summary>
        public static float Yaw(float rotation) => 90f + rotation * Mathf.Rad2Deg;

        /// <summary>A sprite mesh's pose: its face laid flat, then turned
        /// about its own axis by its rotation (less a quarter turn) plus
        /// an optional spin.</summary>
        public static Quaternion FlatSprite(float rotation, float spin = 0) =>
            Quaternion.Euler(90, 0, 0) * Quaternion.Euler(0, 0, -(rotation - Mathf.PI / 2 + spin) * Mathf.Rad2Deg);

        /// <summary>A sorting order from a layer between 0 (front) and 1
        /// (back): ten orders per step of the layer, the tie-break picking
        /// among them.</summary>
        public static int FlatOrder(float layer, int tieBreak = 0)
            => Mathf.RoundToInt((1 - Mathf.Clamp01(layer)) * 3000) * 10 + tieBreak % 10;
    }
}
