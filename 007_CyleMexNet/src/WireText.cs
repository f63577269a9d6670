using System;
using System.Globalization;
using System.Text;

namespace CyleMex.Net
{
    /// <summary>
    /// The disallowed character set and the bounded-string codec.
    /// <para>The set: Unicode scalars with general categories <c>Cc</c> <c>Cf</c> <c>Co</c>
    /// <c>Cs</c> <c>Zl</c> <c>Zp</c>. Cleaning also drops unassigned (<c>Cn</c>) characters.
    /// Every ordinary character — letters, digits, punctuation and symbols such as 🔥 — is
    /// allowed.</para>
    /// </summary>
    public static class WireText
    {
        public static bool IsAllowed(UnicodeCategory category)
        {
            // Cn (unassigned) is not in this list. Clean drops it, but Decode does not check for
            // it.
            return category != UnicodeCategory.Control
                && category != UnicodeCategory.Format
                && category != UnicodeCategory.PrivateUse
                && category != UnicodeCategory.Surrogate
                && category != UnicodeCategory.LineSeparator
                && category != UnicodeCategory.ParagraphSeparator;
        }

        /// <summary>Drop disallowed and unassigned characters, stopping before <paramref name="maxBytes"/> of UTF-8 or <paramref name="maxChars"/> would be exceeded.</summary>
        public static string Clean(string text, int maxBytes, int maxChars = int.MaxValue)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            // The buffer is sized at the smaller of the input length and the byte cap, which is
            // enough for ASCII text.
            var sb = new StringBuilder(Math.Min(text.Length, maxBytes));
            int bytes = 0, chars = 0;
            for (int i = 0; i < text.Length; i += CharLength(text, i))
            {
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(text, i);
                if (!IsAllowed(category) || category == UnicodeCategory.OtherNotAssigned)
                {
                    continue;
                }
                int len = CharLength(text, i);
                int size = Utf8Size(text, i);
                // Cleaning stops at the first character that would not fit rather than skipping
                // it, so the result is always a prefix of the kept characters.
                if (bytes + size > maxBytes || chars + 1 > maxChars)
                {
                    break;
                }
                sb.Append(text, i, len);
                bytes += size;
                chars++;
            }
            return sb.ToString();
        }

        /// <summary>Strict UTF-8: malformed sequences are an error, not replacement characters.</summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
            throwOnInvalidBytes: true);

        /// <summary>The bytes of an already-cleaned string.</summary>
        public static byte[] Encode(string cleanText)
        {
            return StrictUtf8.GetBytes(cleanText ?? "");
        }

        /// <summary>Bytes to string, rejecting invalid UTF-8 and disallowed characters.</summary>
        public static string Decode(byte[] bytes, int maxChars = int.MaxValue)
        {
            string text;
            try
            {
                text = StrictUtf8.GetString(bytes);
            }
            catch (ArgumentException)
            {
                throw new NetProtocolException("invalid UTF-8");
            }
            // Count by scalar, using the same primitives Clean uses.
            int chars = 0;
            // The loop steps by scalar, so a surrogate pair counts once, as it does in Clean.
            for (int i = 0; i < text.Length; i += CharLength(text, i))
            {
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(text, i);
                if (IsAllowed(category))
                {
                    chars++;
                    continue;
                }
                throw new NetProtocolException($"disallowed character U+{CodePoint(text, i):X4}");
            }
            if (chars > maxChars)
            {
                throw new NetProtocolException($"text of {chars} characters is over {maxChars}");
            }
            return text;
        }

        /// <summary>Unicode scalar count, for the text caps that count characters.</summary>
        public static int CountChars(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            int n = 0;
            for (int i = 0; i < text.Length; i += CharLength(text, i))
            {
                n++;
            }
            return n;
        }

        private static int CharLength(string text, int i)
        {
            // A surrogate pair is one scalar spanning two chars. A lone surrogate counts as one
            // char.
            return char.IsSurrogatePair(text, i) ? 2 : 1;
        }

        private static int CodePoint(string text, int i)
        {
            return char.IsSurrogatePair(text, i) ? char.ConvertToUtf32(text, i) : text[i];
        }

        private static int Utf8Size(string text, int i)
        {
            if (char.IsSurrogatePair(text, i))
            {
                return 4;
            }
            char c = text[i];
            // Byte counts by range: 'A' is 1, 'é' is 2, '€' is 3, and a pair such as 🔥 is 4.
            return c < 0x80 ? 1 : c < 0x800 ? 2 : 3;
        }
    }
}
