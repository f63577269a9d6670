using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>
    /// One doctrine for every string that reaches the UI: user- and content-provided strings are
    /// DATA, never layout markup.
    ///
    /// - rich text is OFF on every `Text` this sets, so an authored `<b>…<` is shown as typed;
    /// - every string goes through `Clean`: unpaired UTF-16 surrogates and layout-breaking
    ///   controls are removed and whitespace is collapsed.
    /// </summary>
    public static class SafeText
    {
        /// <summary>Safe display string for a authored sentence / label: sanitised, rich text off.</summary>
        public static void Set(Text t, string s)
        {
            if (t == null) return;
            t.supportRichText = false;
            t.text = Clean(s);
        }

        /// <summary>For the inspector's rich text: sanitised, then authored `<`s are escaped so a
        /// mistyped tag shows literally instead of throwing. Set `supportRichText` yourself.</summary>
        public static string ForRichText(string s)
        {
            // Every '<' left after cleaning becomes '‹', so no tag can form, e.g. "a<b" becomes
            // "a‹b". Colour tags the caller adds afterwards are untouched.
            return Clean(s).Replace('<', '‹');
        }

        /// <summary>One-line safe form: control characters removed, whitespace collapsed to single
        /// spaces (so a pasted name cannot ship a multi-line team banner). The HUD and the menu show
        /// the same string.
        ///
        /// Removed outright (NOT turned into separators): control and format codes, surrogates,
        /// private-use and unassigned characters.</summary>
        public static string Clean(string s, bool keepNewlines = false)
        {
            // Null and empty input both give "".
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            bool pendingSpace = false;
            foreach (char raw in s)
            {
                var c = raw;
                // A kept newline clears the pending space, so no line starts with a space. In
                // "\r\n", the '\r' only sets a pending space, so the result is just "\n".
                if (keepNewlines && c == '\n') { sb.Append('\n'); pendingSpace = false; continue; }
                var cat = char.GetUnicodeCategory(c);
                if (char.IsWhiteSpace(c) || cat == UnicodeCategory.LineSeparator || cat == UnicodeCategory.ParagraphSeparator)
                    { pendingSpace = sb.Length > 0; continue; }
                // removed, not spaced: control and format codes, any surrogate, private-use and
                // unassigned characters.
                if (cat == UnicodeCategory.Control || cat == UnicodeCategory.Format
                    || cat == UnicodeCategory.PrivateUse || cat == UnicodeCategory.Surrogate
                    || cat == UnicodeCategory.OtherNotAssigned) continue;
                if (pendingSpace) sb.Append(' ');
                pendingSpace = false;
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
