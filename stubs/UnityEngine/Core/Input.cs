// Stand-in for UnityEngine.Input (the legacy input manager): it reads the Input System devices, as Unity's
// "Both" input handling does.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly Dictionary<KeyCode, Key> keys = new Dictionary<KeyCode, Key>();

        private static Key ToKey(KeyCode code)
        {
            if (keys.TryGetValue(code, out Key key)) return key;
            string n = code.ToString();
            if (n.StartsWith("Alpha", StringComparison.Ordinal)) n = "Digit" + n.Substring(5);
            else if (n.StartsWith("Keypad", StringComparison.Ordinal)) n = "Numpad" + n.Substring(6);
            else n = n switch
            {
                "Return" => "Enter",
                "LeftControl" => "LeftCtrl",
                "RightControl" => "RightCtrl",
                "LeftCommand" => "LeftMeta",
                "LeftWindows" => "LeftMeta",
                "RightCommand" => "RightMeta",
                "RightWindows" => "RightMeta",
                "BackQuote" => "Backquote",
                "Numlock" => "NumLock",
                "Print" => "PrintScreen",
                "Menu" => "ContextMenu",
                _ => n,
            };
            key = Enum.TryParse(n, out Key k) ? k : Key.None;
            keys[code] = key;
            return key;
        }

        private static ButtonControl Button(KeyCode code)
        {
            if (code >= KeyCode.Mouse0 && code <= KeyCode.Mouse6) return MouseButton((int)(code - KeyCode.Mouse0));
            Key key = ToKey(code);
            return key == Key.None ? null : Keyboard.current?[key];
        }

        /// <summary>
        /// Button numbers above 2, including those reached through KeyCode.Mouse3 to Mouse6, always
        /// read as not pressed here, while Unity's legacy input reports those buttons.
        /// </summary>
        private static ButtonControl MouseButton(int button)
        {
            Mouse m = Mouse.current;
            if (m == null) return null;
            switch (button)
            {
                case 0: return m.leftButton;
                case 1: return m.rightButton;
                case 2: return m.middleButton;
                default: return null;
            }
        }

        public static bool GetKey(KeyCode key) => Button(key)?.isPressed ?? false;
        public static bool GetKeyDown(KeyCode key) => Button(key)?.wasPressedThisFrame ?? false;
        public static bool GetMouseButton(int button) => MouseButton(button)?.isPressed ?? false;
        public static bool GetMouseButtonDown(int button) => MouseButton(button)?.wasPressedThisFrame ?? false;
        public static bool GetMouseButtonUp(int button) => MouseButton(button)?.wasReleasedThisFrame ?? false;

        public static bool anyKey => (Keyboard.current?.anyKey.isPressed ?? false) || GetMouseButton(0) || GetMouseButton(1) || GetMouseButton(2);

        public static Vector3 mousePosition
        {
            get
            {
                Mouse m = Mouse.current;
                return m == null ? Vector3.zero : (Vector3)m.position.ReadValue();
            }
        }

        public static Vector2 mouseScrollDelta => Mouse.current?.scroll.ReadValue() ?? Vector2.zero;
    }
}
