using UnityEngine;
using CyleMex.Model;

namespace CyleMex.Presentation
{
    /// <summary>
    /// A fighter's hurt-red flash, taken from drops in its health: a drop of more than three
    /// while it stays above ten sets the red to full, and the red then fades with the view's
    /// own clock. A view-width twin of <see cref="MotionHeading"/> — each view owns one, per fighter.
    /// </summary>
    public struct DamageFlash
    {
        float lastHealth;
        bool started;

        /// <summary>The red now, in 0..1.</summary>
        public float Red { get; private set; }

        /// <param name="clockTicks">How much of the view's own-entity clock one render frame
        /// is, in ticks — feeling-paced views pass their slow-mo'd delta.</param>
        public void Step(Fighter f, float clockTicks)
        {
            // Example: a drop from 50 to 40 flashes; a drop from 12 to 5 does not, because 5 is
            // not above 10; nor does a 3-point drop. The first step only records health, so
            // spawning never flashes.
            if (started && f.Health < lastHealth - 3f && f.Health > 10f
                && !f.Def.NonCombatant)
                Red = 1f;
            started = true;
            lastHealth = f.Health;
            // At 0.05 per tick, a full flash fades out in 20 ticks of the view's clock.
            Red = Mathf.Max(0f, Red - 0.05f * clockTicks);
        }
    }
}
