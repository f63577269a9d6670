using CyleMex.Model;
using UnityEngine;

namespace CyleMex.Presentation
{
    /// <summary>
    /// A fighter's hit reaction: squash and stretch — compress along the hit and bulge across
    /// it, a damped cosine decaying with elapsed time. Every view owns one per fighter,
    /// stepped once a render frame.
    /// </summary>
    public struct HitSquash
    {
        /// <summary>How long a knock keeps squashing, in ticks.</summary>
        public const float Duration = 18f;

        /// <summary>The first, largest beat's squash for a hit at full strength.</summary>
        public const float MaxSqueeze = 0.26f;

        const float Decay = 5f;
        const float Frequency = 0.4f;

        float peak;
        float age;
        float axis;

        /// <summary>The direction of the last kick, as an angle.</summary>
        public float Axis => axis;

        /// <summary>True while a beat is in flight and still readable.</summary>
        public bool Active => peak > 0f;

        /// <summary>The current squash, 0..<see cref="MaxSqueeze"/>, signed: positive is squashed along <see cref="Axis"/>.</summary>
        public float Amount
        {
            get
            {
                if (peak <= 0f) return 0f;
                // Example: at age 5, the decay is e^-1, about 0.37, and cos 2 is about -0.42, so
                // the body has rebounded and the amount is negative, stretched along the axis.
                return peak * Mathf.Exp(-age / Decay) * Mathf.Cos(age * Frequency);
            }
        }

        /// <summary>Vertical scale multiplier: squashed flat on a vertical hit, taller on a horizontal one.</summary>
        public float Along => 1f - Amount;

        /// <summary>Horizontal scale multiplier: bulged out on a vertical hit, thinner on a horizontal one.</summary>
        public float Across => 1f + 0.6f * Amount;

        /// <param name="direction">The way the body travelled in — high x is the force.</param>
        public void Kick(Vector2 direction, float strength)
        {
            float next = MaxSqueeze * Mathf.Clamp01(strength);
            // Written this way so that NaN is rejected as well as zero and negatives.
            if (!(next > 0f)) return;
            // Only a kick stronger than the beat still running starts a new one.
            if (Mathf.Abs(Amount) > next) return;
            peak = next;
            age = 0f;
            if (direction != Vector2.zero && SimLimits.IsFinite(direction.x) && SimLimits.IsFinite(direction.y))
                axis = SimMath.Angle(direction); // otherwise the last good axis reads again
        }

        /// <param name="clockTicks">How much of the view's own clock one step is, in ticks.</param>
        public void Step(float clockTicks)
        {
            if (peak <= 0f) return;
            age += Mathf.Max(0f, clockTicks);
            // Ends at 18 ticks even if the wave has not fully settled, and resets so that Active
            // turns false.
            if (age >= Duration) { peak = 0f; age = 0f; }
        }
    }
}
