using System;
using System.Text;

namespace CyleMex.Server
{
    /// <summary>
    /// Makes a peer-supplied or user-named string safe for one line of a log.
    /// </summary>
    public static class LogText
    {
        public const int MaxLineChars = 400;

        /// <summary>Control, format and line-breaking characters become spaces, and the text is cut at <paramref name="maxChars"/>.</summary>
        public static string Clean(string text, int maxChars = MaxLineChars)
        {
            // Null and empty both become an empty string, so callers can log unchecked input.
            if (string.IsNullOrEmpty(text)) return "";
            // One extra character is reserved for the ellipsis added on truncation.
            var sb = new StringBuilder(Math.Min(text.Length, maxChars + 1));
            foreach (char c in text)
            {
                // At maxChars the text is cut and an ellipsis appended; a 500-character input logs
                // 400 characters plus the ellipsis.
                if (sb.Length >= maxChars) { sb.Append('…'); break; }
                System.Globalization.UnicodeCategory category = char.GetUnicodeCategory(c);
                // These categories could break or disguise a log line, so they become spaces.
                bool bad = category == System.Globalization.UnicodeCategory.Control ||
                           category == System.Globalization.UnicodeCategory.Format ||
                           category == System.Globalization.UnicodeCategory.LineSeparator ||
                           category == System.Globalization.UnicodeCategory.ParagraphSeparator;
                sb.Append(bad ? ' ' : c);
            }
            return sb.ToString();
        }
    }
}
