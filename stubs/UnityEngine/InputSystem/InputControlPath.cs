// Stand-in for UnityEngine.InputSystem.InputControlPath: "<Layout>/control/child" and
// "/DeviceName/control" paths, matched without regard to case.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 1 << 1, UseShortNames = 1 << 2 }

        private static readonly Dictionary<string, InputDevice> s_Prototypes = new Dictionary<string, InputDevice>(StringComparer.OrdinalIgnoreCase);

        /// <summary>"A", "Left Shoulder [Gamepad]": the controls' display names, read from the
        /// given control or else from the layout's own controls.</summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string[] parts = Split(path);
            bool shortNames = (options & HumanReadableStringOptions.UseShortNames) != 0;
            control ??= Prototype(parts[0]) is InputDevice proto ? TryFindControl(proto, path) : null;

            string text;
            if (control != null && !(control is InputDevice))
            {
                var names = new List<string>();
                for (var c = control; c != null && !(c is InputDevice); c = c.parent)
                    names.Insert(0, shortNames && !string.IsNullOrEmpty(c.shortDisplayName) ? c.shortDisplayName : c.displayName ?? c.name);
                text = string.Join("/", names);
            }
            else text = string.Join("/", parts, 1, parts.Length - 1);

            if ((options & HumanReadableStringOptions.OmitDevice) == 0)
                text += " [" + Unwrap(parts[0]) + "]";
            return text;
        }

        /// <summary>
        /// indexInPath is ignored in this stub, and parsing always starts at the path's first part,
        /// unlike Unity, which begins matching at that index.
        /// </summary>
        public static InputControl TryFindControl(InputControl control, string path, int indexInPath = 0)
        {
            if (control == null || string.IsNullOrEmpty(path)) return null;
            string[] parts = Split(path);
            if (!(control is InputDevice device) || !DeviceMatches(parts[0], device)) return null;
            InputControl found = device;
            for (int i = 1; i < parts.Length && found != null; i++) found = Child(found, parts[i]);
            return found;
        }

        /// <summary>True when the path names exactly this control.</summary>
        public static bool Matches(string expected, InputControl control) => Resolve(expected, control) == control;

        /// <summary>True when the path names this control or one of its parents (or its device).</summary>
        public static bool MatchesPrefix(string expected, InputControl control)
        {
            var target = Resolve(expected, control);
            for (var c = control; c != null; c = c.parent)
                if (c == target) return true;
            return false;
        }

        private static InputControl Resolve(string path, InputControl control)
        {
            var device = control?.device;
            if (device == null || string.IsNullOrEmpty(path)) return null;
            string[] parts = Split(path);
            if (!DeviceMatches(parts[0], device)) return null;
            InputControl found = device;
            for (int i = 1; i < parts.Length && found != null; i++) found = Child(found, parts[i]);
            return found;
        }

        private static string[] Split(string path) => path.TrimStart('/').Split('/');

        private static string Unwrap(string part) => part.StartsWith("<") && part.EndsWith(">") ? part.Substring(1, part.Length - 2) : part;

        private static bool DeviceMatches(string part, InputDevice device)
        {
            if (part == "*") return true;
            if (part.StartsWith("<")) return device.IsLayout(Unwrap(part));
            return string.Equals(part, device.name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only exact control names match, ignoring case. A "*" wildcard, a "{usage}" part or an
        /// alias such as "a" for buttonSouth finds nothing here, though Unity resolves all three.
        /// </summary>
        private static InputControl Child(InputControl control, string name)
        {
            foreach (var c in control.m_Children)
                if (string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        /// <summary>A device of the layout that is not added anywhere, to read control names from.</summary>
        private static InputDevice Prototype(string part)
        {
            if (!part.StartsWith("<")) return null;
            string layout = Unwrap(part);
            if (s_Prototypes.TryGetValue(layout, out var device)) return device;
            Type type = null;
            // Only these four layouts get a prototype in this stub. Any other "<Layout>" caches
            // null and falls back to the raw path text, whereas Unity reads names from any
            // registered layout.
            foreach (var t in new[] { typeof(Keyboard), typeof(Mouse), typeof(Pointer), typeof(Gamepad) })
                if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) type = t;
            device = type == null ? null : (InputDevice)Activator.CreateInstance(type);
            if (device != null) device.name = layout;
            return s_Prototypes[layout] = device;
        }
    }
}
