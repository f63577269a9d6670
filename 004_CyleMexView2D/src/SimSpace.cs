using System;
using UnityEngine;

namespace CyleMex.View2D
{
    /// <summary>
    /// The one place sim coordinates (x right, y down—the original screen space) meet
    /// world coordinates (y up). Everything else stays in sim space and converts here.
    /// </summary>
    public static class SimSpace
    {
        /// <summary>Sim position to world, flipping y; <paramref name="z"/> is passed through.</summary>
        public static Vector3 ToWorld(Vector2 sim, float z = 0f)
        {
            // A sim point at (10, 20) lands at world (10, -20).
            return new Vector3(sim.x, -sim.y, z);
        }

        public static Vector2 ToSim(Vector3 world)
        {
            return new Vector2(world.x, -world.y);
        }

        /// <summary>
        /// Sim rotation (radians, y-down so it turns *clockwise* on screen) to a Unity z
        /// rotation (degrees, counter-clockwise positive).
        /// </summary>
        /// <remarks>
        /// The art's "up" is taken as π/2, and <paramref name="spin"/> is added on top of
        /// the rotation.
        /// </remarks>
        public static float SpriteAngle(float rotation, float spin = 0f)
        {
            // A sim rotation of π/2 with no spin gives 0 degrees, the art's upright pose; a
            // rotation of π gives -90.
            return -(rotation - (float)(Math.PI / 2) + spin) * 57.29578f;
        }

        /// <summary>
        /// Sprite sorting order from a layer (smaller draws in front).
        /// </summary>
        /// <remarks>
        /// The last digit of <paramref name="tieBreak"/> orders sprites within one layer.
        /// </remarks>
        public static int SortingOrder(float layer, int tieBreak = 0)
        {
            // A layer is clamped to 0–1, so 0 gives 30000 plus the tie-break and 1 gives only the
            // tie-break; a negative id gives a negative tie-break digit.
            return Mathf.RoundToInt((1f - Mathf.Clamp01(layer)) * 3000f) * 10 + tieBreak % 10;
        }
    }
}
