using UnityEngine;
using CyleMex.Model;

namespace CyleMex.Presentation
{
    /// <summary>
    /// The camera's framing in sim units, shared by the views: where it looks, how far it is
    /// zoomed, its shake and its spin. A view only places its own camera from these.
    /// </summary>
    public sealed class CameraFollow
    {
        /// <summary>How much of the gap to the goal is closed per tick.</summary>
        const float Ease = 0.15f;
        /// <summary>How far towards the pointer or the aim the camera leads.</summary>
        const float LeadShare = 0.3f;
        const float MaxLead = 400f;
        const float SpinPerTick = 0.02f;
        const float ShakeReach = 14f;
        /// <summary>How close a showcase brings the camera, over the arena's zoom.</summary>
        const float ShowcaseZoom = 2f;

        Vector2 lead;
        float shake;
        float userZoom = 1f;
        float clock;
        float dumbSpin;

        /// <summary>The arena's zoom; the player's scroll multiplies it.</summary>
        public float Zoom { get; set; } = 1f;

        /// <summary>Centred: on the target at once, with no lead.</summary>
        public bool FollowDirectly { get; set; }

        public float ShakeScale { private get; set; } = 1f;

        public Vector2 Position { get; private set; }
        public Vector2 ShakeOffset { get; private set; }
        public float SmoothZoom { get; private set; } = 1f;
        /// <summary>The camera's roll, in radians.</summary>
        public float Spin { get; private set; }

        public void SnapTo(Vector2 sim)
        {
            Position = sim;
            lead = Vector2.zero;
        }

        /// <summary>Adds shake; it dies away over the next ticks.</summary>
        public void Shake(float amount)
        {
            if (amount > 0f) shake = Mathf.Min(1.5f, shake + amount);
        }

        /// <param name="frameTicks">How long this render frame is, in ticks.</param>
        /// <param name="screen">The screen's size in pixels; <paramref name="mouse"/> is a point on it.</param>
        public void Follow(in CameraIntent intent, float frameTicks, float scrollY, Vector2 mouse, Vector2 screen)
        {
            if (!intent.Follows) return;
            float ticks = Mathf.Max(0f, frameTicks);
            clock += ticks;
            float blend = 1f - Mathf.Pow(1f - Ease, ticks);

            if (scrollY != 0f && !intent.Showcase)
                userZoom = Mathf.Clamp(userZoom * Mathf.Pow(1.1f, scrollY), 0.25f, 4f);
            float zoom = Mathf.Max(intent.MinZoom, Zoom * (intent.Showcase ? ShowcaseZoom : userZoom));
            SmoothZoom = FollowDirectly ? zoom : Mathf.Lerp(SmoothZoom, zoom, blend);

            // The lead: towards the aim stick's point, else the pointer; held while the target asks.
            if (FollowDirectly || intent.Showcase) lead = Vector2.zero;
            else if (!intent.HoldLead)
            {
                Vector2 want;
                if (intent.Lead.HasValue) want = intent.Lead.Value - intent.Target;
                else
                {
                    // Screen y runs up and sim y down; the camera's roll turns the offset with it.
                    Vector2 off = (mouse - screen / 2f) / Mathf.Max(0.05f, SmoothZoom);
                    float c = Mathf.Cos(Spin), s = Mathf.Sin(Spin);
                    want = new Vector2(off.x * c - off.y * s, -(off.x * s + off.y * c));
                }
                want *= LeadShare;
                if (want.sqrMagnitude > MaxLead * MaxLead) want = want.normalized * MaxLead;
                lead = Vector2.Lerp(lead, want, blend);
            }

            Vector2 goal = intent.Target + lead;
            float sway = 0f;
            if (intent.Drunk)
            {
                goal += new Vector2(Mathf.Sin(clock * 0.05f), Mathf.Cos(clock * 0.037f)) * 40f;
                sway = 0.12f * Mathf.Sin(clock * 0.03f);
            }
            Position = FollowDirectly ? goal : Vector2.Lerp(Position, goal, blend);

            // A dumb spin turns on; without one the roll unwinds the short way.
            if (intent.Spin != 0) dumbSpin = SimMath.WrapAngle(dumbSpin + intent.Spin * SpinPerTick * ticks);
            else dumbSpin = SimMath.WrapAngle(dumbSpin - SimMath.WrapAngle(dumbSpin) * blend);
            Spin = dumbSpin + sway;

            shake *= Mathf.Pow(0.85f, ticks);
            if (shake < 0.01f) shake = 0f;
            float reach = shake * ShakeReach * ShakeScale;
            ShakeOffset = reach > 0f ? new Vector2(Random.Range(-reach, reach), Random.Range(-reach, reach)) : Vector2.zero;
        }
    }
}
