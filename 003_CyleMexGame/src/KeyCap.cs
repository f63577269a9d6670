using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>A keycap token — <c>[LCLICK]</c> and friends — as a small sunken key in the game's own
    /// language, sized to its text. The product descriptions write their controls in this notation, and
    /// this draws them as keys instead of bracketed text.</summary>
    public static class KeyCap
    {
        /// The caps a key token shows: brackets and spaces trimmed, uppercased, mouse buttons shortened.
        public static string KeyName(string key)
        {
            // Null reads as empty; brackets are trimmed with spaces either side, so "[ lclick ]"
            // gives "LMB".
            key = (key ?? "").Trim().Trim('[', ']').Trim().ToUpperInvariant();
            return key switch { "LCLICK" => "LMB", "RCLICK" => "RMB", _ => key };
        }

        /// The keys a label names ("WSAD TO MOVE, [LCLICK] TO FIRE"); a label without tokens is one key itself.
        public static List<string> KeyTokens(string raw)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(raw)) return list;
            var names = KeyLabels.Names(raw);
            // Names KeyLabels finds win; bracket tokens are the fallback.
            if (names.Count > 0) return names;
            foreach (Match m in Regex.Matches(raw, @"\[([^\]]+)\]")) list.Add(KeyName(m.Groups[1].Value));
            // No bracketed token: the whole text is taken as a single key name.
            if (list.Count == 0) list.Add(KeyName(raw));
            return list;
        }

        public static RectTransform Create(Transform parent, string key, int fontSize = 16)
        {
            string name = KeyName(key);
            var box = UITheme.Box("Key_" + name, parent, UITheme.Sunken, UITheme.Line, 2f, 5f);
            var text = UITheme.Label("Label", box.Fill.transform, name, fontSize, UITheme.Bright, TextAnchor.MiddleCenter, false);
            UIFactory.Stretch(text.rectTransform);
            // Width follows the text plus 20 of padding, at least 34, so one-letter keys are still
            // square-ish.
            box.Root.sizeDelta = new Vector2(Mathf.Max(34f, text.preferredWidth + 20f), 30f);
            return box.Root;
        }
    }
}
