using CyleMex.Model;
using UnityEngine;

namespace CyleMex.Presentation
{
    /// <summary>
    /// A fighter's motion heading — the facing the views draw in place of the simulation's,
    /// which is always the last input while the fighter is still. A character's descent spins
    /// that to fresh every few ticks; drawing from it read as the figure shaking around where
    /// it had landed, and the spin set the pace and the distance of its descent. The heading
    /// is driven by real travel and held while there is none — turned across two and a half
    /// ticks of it, so an eight way snap still lands in about one. A view-width twin of
    /// <see cref="HitSquash"/> — each view owns one, per fighter.
    /// </summary>
    public struct MotionHeading
    {
        Vector2 last;
        bool started;

        public float Heading { get; private set; }

        /// <summary>
        /// The position being tracked is the one being drawn, and the step is in the pixel
        /// space the draw is in — so this must run once per render frame, after every smoothing
        /// pass has run, and not in the world's update, where the sim-time step is a different
        /// distance in a different quantity.
        /// </summary>
        public void Track(Vector2 drawPosition, float drawRotation, float clockTicks)
        {
            // The first call only seeds the heading from the simulated rotation, because there is
            // no previous position to step from.
            if (!started) { started = true; last = drawPosition; Heading = drawRotation; return; }

            Vector2 step = drawPosition - last;
            last = drawPosition;
            float speed = step.magnitude;
            // A stall, or a jump across a span (a view failing over between them), says the
            // fighter did not walk this pixel — and dividing one out would aim the figure by
            // nothing. The very fastest a character moves is an eighth of this, stepped once a
            // tick, so real travel is never turned away and the step's own time scale does not
            // bound what counts as travel — viewers pace it to how long a frame's tick lasts.
            float clock = Mathf.Max(clockTicks, 0f);
            // Example: at one tick per frame, steps under 0.4 pixels are a stall. The 0.05 floor
            // keeps a zero-length clock from accepting any tiny jitter.
            if (speed < 0.4f * Mathf.Max(clock, 0.05f) || speed > 200f) return;

            const float perTick = 0.72f; // about two and a half ticks to the new heading
            // Per-tick easing: after one tick 28% of the gap is closed, and after 2.5 ticks about
            // 56%. Taking the power of the clock keeps the result the same whatever the frame
            // rate.
            float follow = 1f - Mathf.Pow(perTick, clock);
            Heading = SimMath.WrapAngle(
                Heading + SimMath.AngleDelta(Heading, SimMath.Angle(step)) * follow);
        }
    }
}
