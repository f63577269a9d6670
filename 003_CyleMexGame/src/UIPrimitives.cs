using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>A themed box: the root, its border image and the fill inside it.</summary>
    public struct Box
    {
        public RectTransform Root;
        public Image Border;
        public Image Fill;
    }

    /// <summary>The looks a menu button can wear.</summary>
    public enum ButtonStyle
    {
        /// <summary>
        /// Values are fixed explicitly, so reordering the members does not change their numbers.
        /// </summary>
        Normal = 0,
        Primary = 1,
        Danger = 2,
        DangerGhost = 3,
    }
}
