using UnityEngine;

namespace CyleMex.Presentation
{
    /// <summary>
    /// What a cast bar looks like, and where it sits. Shared between the bar a fighter wears
    /// under itself and the one it shows in the corner someone is not looking at, so the two
    /// can move apart without either guessing what it charges for.
    /// </summary>
    public static class CastBarLook
    {
        /// <summary>
        /// Sizes in pixels, shared by both bars so they keep one shape.
        /// </summary>
        public const float Width = 44f;
        public const float Height = 6f;
        public const float Border = 1f;
        /// <summary>Off the figure, but under it — for the bar that charges for what the body is doing.</summary>
        public const float Gap = 4f;

        /// <summary>
        /// Translucent backing so the figure under the bar stays readable.
        /// </summary>
        public static readonly Color Back = new Color(0f, 0f, 0f, 0.7f);
        public static readonly Color Fill = new Color(0.95f, 0.8f, 0.35f, 1f);
    }
}
