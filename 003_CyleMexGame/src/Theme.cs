using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>The looks a text field can be given.</summary>
    public enum StyleKinds
    {
        /// <summary>Script text: a fixed-width face, light on dark, nothing read as markup.</summary>
        CodeText,
    }

    /// <summary>Applies the shared text looks to a screen's fields and tells whether one still has its look
    /// (a field rebuilt by its owner loses it).</summary>
    public sealed class Theme
    {
        static readonly Theme shared = new Theme();
        static Font codeFont;

        /// <summary>The theme of the screen rooted at owner: every screen shares the game's one.</summary>
        public static Theme Of(GameObject owner) => shared;

        static Font CodeFont => codeFont ??= Font.CreateDynamicFontFromOSFont("Consolas", 15);

        public bool Is(InputField field, StyleKinds kind)
        {
            var text = field == null ? null : field.textComponent;
            return text != null && text.font == CodeFont && !text.supportRichText;
        }

        public void Apply(InputField field, StyleKinds kind)
        {
            var text = field == null ? null : field.textComponent;
            if (text == null) return;
            text.font = CodeFont;
            text.supportRichText = false;
            text.color = new Color32(0xE8, 0xE8, 0xE8, 0xFF);
        }
    }
}
