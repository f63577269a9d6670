using UnityEngine;

namespace CyleMex.Presentation
{
    /// <summary>
    /// The policy behind flying numbers, shared by every view so the 2D and voxel floats
    /// rise the same way. A view decides for itself what is shown, with whose tint, and
    /// pushes particles through the match host's bridge.
    /// </summary>
    public static class CombatNumbers
    {
        /// <summary>How close to a rising number a new one must land to join it.</summary>
        public const float MergeReach = 100f;

        /// <summary>
        /// Whether an amount a fighter took goes on the number already rising for that
        /// fighter, rather than starting a new one.
        /// </summary>
        public static bool Merges(Vector2 lastAt, Vector2 at) =>
            (at - lastAt).sqrMagnitude <= MergeReach * MergeReach;

        /// <summary>
        /// How large a number is drawn for the amount it shows, from 1 up to 1.5 at 80 and above.
        /// </summary>
        public static float Scale(float amount) =>
            1f + 0.5f * Mathf.Clamp01(amount / 80f);
    }
}
