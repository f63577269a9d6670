using UnityEngine;

namespace CyleMex.Game
{
    /// <summary>A pop-out panel effect: grows from a small scale to full size while shown and
    /// shrinks away when hidden.</summary>
    public sealed class Pop : MonoBehaviour
    {
        /// <summary>When true, panels appear and disappear instantly instead of animating.</summary>
        public static bool SkipAnimation;

        public float Target = 1f;
        private bool showing;

        public static Pop Add(GameObject go, float target = 1f)
        {
            var pop = go.AddComponent<Pop>();
            pop.Target = target;
            return pop;
        }

        /// <summary>True while the panel is meant to be visible (vs. animating away).</summary>
        public bool Showing => showing;

        public void Show()
        {
            showing = true;
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
                // Only a newly activated panel restarts from zero; calling Show during a hide
                // animation resumes growth from the current scale.
                transform.localScale = SkipAnimation ? Vector3.one * Target : Vector3.zero;
            }
        }

        /// <summary>
        /// Without the skip flag the panel stays active until Update has shrunk it.
        /// </summary>
        public void Hide() { showing = false; if (SkipAnimation) gameObject.SetActive(false); }

        private void Update()
        {
            float goal = showing ? Target : 0f;
            // Frame-rate independent easing: each 0.02 s of unscaled time closes 25% of the gap,
            // so it also runs while time is paused.
            float blend = 1f - Mathf.Pow(0.75f, Time.unscaledDeltaTime / 0.02f);
            float value = SkipAnimation ? goal : Mathf.Lerp(transform.localScale.x, goal, blend);
            // Snaps when within 0.002 so the grow ends exactly at Target.
            if (showing && Mathf.Abs(value - goal) < 0.002f) value = goal;
            transform.localScale = new Vector3(value, value, 1f);
            // Deactivates at a quarter of Target rather than waiting for zero, which the easing
            // only approaches.
            if (!showing && value <= 0.25f * Target) gameObject.SetActive(false);
        }
    }
}
