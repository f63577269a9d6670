/*
 * Fills {alias.path} placeholders in tooltip strings with tuning numbers taken from the content
 * database. Resolve looks up each match through GetTuning, divides it by 1000 when ":s" is present
 * and formats it with Format; ResolveInPlace overwrites a tooltip's text fields with the resolved
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CyleMex.Scripting
{
    /// <summary>
    /// Resolves {alias.path} tuning placeholders in tooltip text; a ":s" suffix turns
    /// milliseconds into seconds. Unknown placeholders stay as written.
    /// </summary>
    public static class TooltipText
    {
        /// <summary>
        /// Group 1 is a single-segment alias, group 2 a dotted path and group 3 the optional
        /// suffix; e.g. "{bolt.damage.max:s}" gives "bolt" and "damage.max".
        /// </summary>
        private static readonly Regex Placeholder = new Regex(
            @"\{([A-Za-z0-9_]+)\.([A-Za-z0-9_]+(?:\.[A-Za-z0-9_]+)*)(:s)?\}",
            RegexOptions.CultureInvariant);

        public static string Resolve(string text, ContentDatabase db, List<string> unknown = null)
        {
            // Null, empty or brace-free text is returned as it is, without querying the database.
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0)
                return text;
            return Placeholder.Replace(text, delegate(Match m)
            {
                float? value = db.GetTuning(m.Groups[1].Value, m.Groups[2].Value);
                if (!value.HasValue)
                {
                    // Every unresolved placeholder is added, repeats included.
                    unknown?.Add(m.Value);
                    return m.Value;
                }
                // E.g. a tuning value of 1500 with ":s" shows as "1.5".
                return Format(m.Groups[3].Success ? value.Value / 1000f : value.Value);
            });
        }

        public static void ResolveInPlace(HudTooltipJson tip, ContentDatabase db, List<string> unknown = null)
        {
            tip.title = Resolve(tip.title, db, unknown);
            tip.cooldown = Resolve(tip.cooldown, db, unknown);
            tip.key = Resolve(tip.key, db, unknown);
            tip.description = Resolve(tip.description, db, unknown);
            // cooldownKey is left unchanged, since it names a manifest key rather than holding
            // display text.
            tip.description2 = Resolve(tip.description2, db, unknown);
        }

        public static string Format(float value)
        {
            // Rounds to two decimals and drops trailing zeros, always with a '.' separator: 2.0
            // gives "2" and 1.256 gives "1.26".
            return Math.Round((double)value, 2).ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
