using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CyleMex.Game
{
    /// <summary>Spells out the controls in player-facing text: "{primary}" becomes the bound input in
    /// brackets ("[LMB]", or "[RT]" while the gamepad is in use). The game sets <see cref="Input"/>
    /// once its bindings exist; until then the tokens name the actions themselves.</summary>
    public static class KeyLabels
    {
        static readonly Regex Token = new Regex(@"\{([a-z_]+)\}", RegexOptions.CultureInvariant);
        static int sources;

        static LocalInput input;
        /// <summary>Whose bindings and device the labels follow.</summary>
        public static LocalInput Input
        {
            get => input;
            set { input = value; sources++; }
        }

        public static bool PadActive => input != null && input.PadActive;

        /// <summary>Moves whenever a label would read differently: a rebind, the other device, a new input.</summary>
        public static int Version => (sources << 20) + ((input?.Bindings?.Version ?? 0) << 1) + (PadActive ? 1 : 0);

        /// <summary>The name of what an action is bound to on the device in use ("" when unbound);
        /// "back" and "confirm" are the menu keys, which are not rebindable.</summary>
        public static string Name(string id) => Name(id, PadActive);

        static string Name(string id, bool pad)
        {
            switch (id)
            {
                case "back": return pad ? GamepadInput.ButtonName("<Gamepad>/buttonEast") : "ESC";
                case "confirm": return pad ? GamepadInput.ButtonName("<Gamepad>/buttonSouth") : "ENTER";
            }
            var bindings = input?.Bindings;
            if (bindings == null) return id.ToUpperInvariant();
            return bindings.Has(id) ? bindings.Label(id, pad) : null;
        }

        /// <summary>Replaces every known "{id}" with "[NAME]"; unknown braces stay as written. With
        /// showPad false the keyboard is named even while the gamepad is in use.</summary>
        public static string Expand(string text, bool showPad = true)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text ?? "";
            bool pad = showPad && PadActive;
            return Token.Replace(text, m =>
            {
                string name = Name(m.Groups[1].Value, pad);
                if (name == null) return m.Value;
                return "[" + (name.Length == 0 ? "UNBOUND" : name) + "]";
            });
        }

        /// <summary>The bound names of the "{id}" tokens in a label, in order.</summary>
        public static List<string> Names(string raw)
        {
            var names = new List<string>();
            if (string.IsNullOrEmpty(raw)) return names;
            foreach (Match m in Token.Matches(raw))
            {
                string name = Name(m.Groups[1].Value);
                if (!string.IsNullOrEmpty(name)) names.Add(name);
            }
            return names;
        }
    }
}
