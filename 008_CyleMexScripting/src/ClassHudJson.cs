using System;
using System.Collections.Generic;
using GameCommons.Lua;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting
{
    /// <summary>
    /// A class HUD file: where the ability widgets sit, how big they are, and what their icons look like.
    /// </summary>
    public sealed class ClassHudJson : BaseJson
    {
        /// <summary>The panel the widgets position against.</summary>
        public string anchor;
        /// <summary>
        /// Order matters: when two widgets use one key with different kinds, the later one wins in
        /// HudKeys.Referenced.
        /// </summary>
        public HudWidgetJson[] widgets;
        /// <summary>Region-under-cursor tooltips.</summary>
        public HudHoverJson[] hovers;
        /// <summary>Tooltip defs keyed by id.</summary>
        public Dictionary<string, HudTooltipJson> tooltips;
        public string[] abilities;
    }

    /// <summary>A HUD hover target: a tooltip id over a screen rect.</summary>
    public sealed class HudHoverJson
    {
        public string tooltip;
        public float[] rect;
    }

    /// <summary>One tooltip's text; {alias.path} placeholders resolve through TooltipText.</summary>
    public sealed class HudTooltipJson
    {
        public string title, cooldown, key, description, description2, cooldownKey;
        public float titleAlpha = 0.7f;
    }

    /// <summary>Kinds of manifest values a HUD layout reads.</summary>
    public static class HudKeys
    {
        /// <summary>
        /// "text" is both a value kind and a widget type string compared against in Referenced.
        /// </summary>
        public const string Crop = "crop";
        public const string Flag = "flag";
        public const string Text = "text";
        public const string Number = "number";
        public const string Tint = "tint";

        /// <summary>
        /// Manifest keys a layout reads, each with the kind of value it must hold.
        /// Computed from the widgets and tooltips, not declared.
        /// </summary>
        public static SortedDictionary<string, string> Referenced(ClassHudJson layout)
        {
            // Ordinal sorting gives the same key order on every machine and culture.
            SortedDictionary<string, string> keys = new SortedDictionary<string, string>(StringComparer.Ordinal);
            // Null or empty keys are skipped; a key seen again is overwritten with the newer kind,
            // tooltips coming last.
            void Expect(string key, string kind) { if (!string.IsNullOrEmpty(key)) keys[key] = kind; }

            // A missing widgets array counts as empty.
            foreach (HudWidgetJson w in layout.widgets ?? Array.Empty<HudWidgetJson>())
            {
                Expect(w.crop, HudKeys.Crop);
                Expect(w.blinkWhen, HudKeys.Flag);
                Expect(w.visible, HudKeys.Flag);
                // "text" is the label a widget draws; a bar uses "value" as its
                // 0..1 fraction
                if (w.type == HudKeys.Text || w.type == "toast")
                    Expect(w.text, HudKeys.Text);
                if (w.type == "bar")
                    Expect(w.value, HudKeys.Crop);
                if (w.type == "toast")
                    Expect(w.serial, HudKeys.Number);
                if (w.type == "pointer")
                {
                    Expect(w.entity, HudKeys.Number);
                    Expect(w.atX, HudKeys.Number);
                    Expect(w.atY, HudKeys.Number);
                }
                // Offsets, pulse and tint are read for every widget type, not only the types
                // above.
                Expect(w.offsetX, HudKeys.Number);
                Expect(w.offsetY, HudKeys.Number);
                Expect(w.pulse, HudKeys.Flag);
                // a "#rrggbb" literal is no key; any other string is a tint key
                if (w.tint != null && w.tint.Type == JTokenType.String && !((string)w.tint).StartsWith("#"))
                    Expect((string)w.tint, HudKeys.Tint);
                // Only a string col or row is a key; a number is a literal and is not reported.
                if (w.col != null && w.col.Type == JTokenType.String)
                    Expect((string)w.col, HudKeys.Number);
                if (w.row != null && w.row.Type == JTokenType.String)
                    Expect((string)w.row, HudKeys.Number);
                // a string alpha is a key; a literal number draws as authored
                if (w.alpha != null && w.alpha.Type == JTokenType.String)
                    Expect((string)w.alpha, HudKeys.Number);
            }

            // Tooltips contribute only cooldownKey, as text; their other fields are display text
            // resolved by TooltipText.
            if (layout.tooltips != null)
                foreach (HudTooltipJson t in layout.tooltips.Values)
                    Expect(t.cooldownKey, HudKeys.Text);

            return keys;
        }
    }
}
