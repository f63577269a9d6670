// Stand-in for Unity's text types (Font, CharacterInfo, TextGenerator and the text enums). No
// glyphs are rasterised: sizes are a plain estimate from the character count and the font size.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public struct CharacterInfo
    {
        public int advance;
    }

    public sealed class Font : Object
    {
        public Material material { get; set; }
        public int fontSize { get; private set; }

        public Font() { }
        public Font(string name) { this.name = name; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };

        /// <summary>
        /// The body is empty in this stub, whereas Unity adds the characters to the font texture;
        /// GetCharacterInfo here estimates any character without it.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }

        /// <summary>
        /// This always returns true with an estimated advance, even for a character never
        /// requested, while Unity returns false for a character not in the font texture. A size of
        /// zero or less falls back to fontSize, then to 14: at 14, 'A' gets round(0.62 × 14) = 9.
        /// </summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal)
        {
            if (size <= 0) size = fontSize > 0 ? fontSize : 14;
            info = new CharacterInfo { advance = Mathf.RoundToInt(TextMetrics.Advance(ch, style) * size) };
            return true;
        }
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
    }

    public sealed class TextGenerator
    {
        public float GetPreferredWidth(string str, TextGenerationSettings settings)
            => TextMetrics.Width(str, settings.fontSize, settings.fontStyle, settings.richText) * Scale(settings);

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap ? settings.generationExtents.x : 0f;
            return TextMetrics.Height(str, settings.fontSize, settings.fontStyle, settings.richText, settings.lineSpacing, wrap) * Scale(settings);
        }

        private static float Scale(TextGenerationSettings s) => s.scaleFactor > 0f ? s.scaleFactor : 1f;
    }

    /// <summary>The size estimate every text type shares: a character is about half its
    /// font size wide, a line 1.15 font sizes tall.</summary>
    internal static class TextMetrics
    {
        private static readonly Regex Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        public static float Advance(char c, FontStyle style)
        {
            float w = c == ' ' ? 0.28f : char.IsUpper(c) || char.IsDigit(c) ? 0.62f : c == 'i' || c == 'l' || c == '.' || c == ',' ? 0.28f : 0.52f;
            return style == FontStyle.Bold || style == FontStyle.BoldAndItalic ? w * 1.08f : w;
        }

        public static string Plain(string text, bool richText) => text == null ? "" : richText ? Tags.Replace(text, "") : text;

        private static float LineWidth(string line, int size, FontStyle style)
        {
            float w = 0f;
            foreach (char c in line) w += Advance(c, style) * size;
            return w;
        }

        public static float Width(string text, int size, FontStyle style, bool richText)
        {
            float widest = 0f;
            foreach (var line in Plain(text, richText).Split('\n')) widest = Math.Max(widest, LineWidth(line, size, style));
            return widest;
        }

        public static float Height(string text, int size, FontStyle style, bool richText, float lineSpacing, float wrapWidth)
        {
            int lines = 0;
            foreach (var line in Plain(text, richText).Split('\n'))
                lines += wrapWidth > 0f ? WrappedLines(line, size, style, wrapWidth) : 1;
            return lines * size * 1.15f * (lineSpacing > 0f ? lineSpacing : 1f);
        }

        private static int WrappedLines(string line, int size, FontStyle style, float width)
        {
            int lines = 1;
            float x = 0f;
            foreach (var word in line.Split(' '))
            {
                float w = LineWidth(word, size, style), space = Advance(' ', style) * size;
                if (x > 0f && x + space + w > width) { lines++; x = w; }
                else x += (x > 0f ? space : 0f) + w;
            }
            return lines;
        }
    }
}
