using CyleMex.Presentation;
using UnityEngine;

namespace CyleMex.View3D
{
    /// <summary>
    /// The screen-filling effects drawn over everything. The player's
    /// blind is a dark overlay with a hole cut out around the player's
    /// position, sized by that hole's radius on screen; the whiteout is a
    /// white overlay at the lens center whose alpha is the frame's whiteout
    /// strength. Each is a sprite quad in front of the overlay camera.
    /// </summary>
    internal sealed class ScreenEffects
    {
        const float Scale2D = 6f;
        /// <summary>The blind sprite's hole radius, in its own units.</summary>
        const float HoleRadius = 20.5f;
        /// <summary>Overlay quad's distance in front of the lens.</summary>
        const float Distance = 1f;

        readonly Camera overlay;
        readonly SpriteRenderer blind;
        readonly SpriteRenderer whiteout;

        public ScreenEffects(Camera overlay, AssetService assets)
        {
            this.overlay = overlay;
            // Both sprites are centered explicitly at 960x540.
            blind = Make("Blind", assets.Whole(@"Player Effects/blindCircle", new Vector2(960, 540)), Space3D.FlatOrder(0, 8));
            whiteout = Make("Whiteout", assets.Whole(@"Player Effects/whiteBlind", new Vector2(960, 540)), Space3D.FlatOrder(0, 9));
        }

        SpriteRenderer Make(string label, Sprite sprite, int order)
        {
            var go = new GameObject(label) { layer = Space3D.OverlayLayer };
            go.transform.SetParent(overlay.transform, false);
            var r = go.AddComponent<SpriteRenderer>(); r.sprite = sprite; r.sortingOrder = order; go.SetActive(false);
            return r;
        }

        public void Draw(ViewFrame frame, Camera world)
        {
            // Without a blind position, or with a sprite that failed to load, the overlay is
            // hidden instead of drawn.
            bool blindOn = frame.BlindAt is Vector2 && blind.sprite != null;
            blind.gameObject.SetActive(blindOn);
            if (blindOn)
            {
                var at = frame.BlindAt.Value;
                // The hole sits at the player's position, so project the
                // world directly, and measure its radius on screen.
                var center = world.WorldToScreenPoint(Space3D.ToWorld(at));
                // A known 123-unit offset along x measures how many screen pixels that distance
                // spans at the player; the hole is scaled by that ratio.
                var edge = world.WorldToScreenPoint(Space3D.ToWorld(at + new Vector2(123f, 0)));
                // At least 8 pixels, so the hole never collapses to nothing when the camera is far
                // away.
                float pixels = center.z > 0 ? Mathf.Max(8, Vector2.Distance(center, edge)) : 8;
                // Behind the player entirely: fall back to the lens center.
                if (center.z <= 0) center = new Vector3(Screen.width / 2f, Screen.height / 2f, 1);
                Hold(blind, center, pixels / HoleRadius);
            }

            bool whiteOn = frame.Whiteout > 0 && whiteout.sprite != null;
            whiteout.gameObject.SetActive(whiteOn);
            if (whiteOn)
            {
                var center = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
                // Scaled with the screen against a 1920x1080 reference.
                float pixels = 1.2f * Mathf.Max(Screen.width / 1920f, Screen.height / 1080f);
                Hold(whiteout, center, pixels);
                whiteout.color = new Color(1f, 1f, 1f, frame.Whiteout);
            }
        }

        /// <summary>Places a sprite at a screen point in front of the
        /// overlay lens, facing it, scaled so one of its units spans
        /// <paramref name="pixels"/> screen pixels at the quad's distance.</summary>
        void Hold(SpriteRenderer r, Vector3 screen, float pixels)
        {
            // The height of the view at distance 1 divided by screen pixels; at 60 degrees and
            // 1080 rows this is about 0.00107 per pixel. Max(1, ...) guards a zero-height screen.
            float worldPerPixel = 2 * Mathf.Tan(overlay.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, Screen.height);
            // The quad depth must match Distance (1), because worldPerPixel above is measured at
            // distance 1.
            r.transform.position = overlay.ScreenToWorldPoint(new Vector3(screen.x, screen.y, Distance));
            r.transform.rotation = overlay.transform.rotation;
            float k = pixels * worldPerPixel;
            r.transform.localScale = new Vector3(k, k, 1);
        }
    }
}
