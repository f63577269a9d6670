using CyleMex.Model;
using UnityEngine;

namespace CyleMex.Presentation
{
    /// <summary>
    /// The shake a hit adds to the screen, from what the simulation recorded that it did.
    /// </summary>
    public static class HitFeel
    {
        /// <summary>A hit of this strength shakes the screen at the full add.</summary>
        public const float FullDamage = 80f;

        /// <summary>
        /// How much of the full shake a hit of this strength adds: a quarter at least, rising
        /// with damage, and a little more for melee.
        /// </summary>
        public static float Strength(float damage, bool melee)
        {
            // A NaN or infinite damage counts as zero, giving the quarter minimum. Example: 40
            // damage gives 0.625, or about 0.72 for melee.
            float v = SimLimits.IsFinite(damage) ? Mathf.Clamp01(damage / FullDamage) : 0f;
            float strength = 0.25f + 0.75f * v;
            // The melee bonus is clamped, so a full-damage melee hit stays at 1.
            return Mathf.Clamp01(melee ? strength * 1.15f : strength);
        }

        /// <summary>
        /// What a recorded hit adds — the viewer's own at full, hits by the viewer or what he
        /// owns a little under it, anyone else's nothing, so a crowd of small hits stays a clear
        /// beat and not a background hum.
        /// </summary>
        public static float Shake(in SimEvent hit, ViewFrame frame, float strength)
        {
            Fighter watched = frame.Watched;
            if (watched == null) return 0f;
            // Ranges from 0.25 to 0.6. Being hit always shakes, even at zero strength.
            if (hit.TargetId == watched.Id) return 0.25f + 0.35f * strength;
            Entity context = frame.World?.Find(hit.ContextId);
            // Only the direct owner counts; something owned by one of the watcher's own entities
            // adds nothing.
            return context != null && (context == watched || context.Owner == watched)
                ? 0.3f * strength : 0f;
        }

        /// <summary>
        /// What a death adds — the viewer's own at full, and a visible death nearby (within
        /// 500 units) a little under it.
        /// </summary>
        public static float DeathShake(in SimEvent died, ViewFrame frame)
        {
            Fighter watched = frame.Watched;
            if (watched == null) return 0f;
            if (died.EntityId == watched.Id) return 0.7f;
            Entity entity = frame.World?.Find(died.EntityId);
            // Deaths the frame cannot see add nothing, so shake never gives away a hidden kill.
            return entity != null && frame.Sees(entity)
                && (died.Position - watched.Position).sqrMagnitude < 500f * 500f
                ? 0.3f : 0f;
        }
    }
}
