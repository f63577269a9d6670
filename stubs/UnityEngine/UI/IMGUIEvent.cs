// Stand-in for Unity's IMGUI Event queue (what InputField reads typing from): each frame it holds
// a KeyDown event for every key pressed that frame on the Input System keyboards.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, ValidateCommand = 13, ExecuteCommand = 14 }

    public sealed class Event
    {
        private static readonly Queue<Event> s_Queue = new Queue<Event>();

        public EventType type { get; set; }
        /// <summary>
        /// Always the same as type here, whereas in Unity rawType keeps the original type after an
        /// event is used and type turns to Used.
        /// </summary>
        public EventType rawType => type;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public string commandName { get; set; }

        public static bool PopEvent(Event outEvent)
        {
            if (s_Queue.Count == 0) return false;
            var e = s_Queue.Dequeue();
            outEvent.type = e.type;
            outEvent.keyCode = e.keyCode;
            outEvent.character = e.character;
            outEvent.commandName = e.commandName;
            return true;
        }

        /// <summary>Start of a frame, after the input states: last frame's unread events go,
        /// this frame's key presses come in.</summary>
        internal static void BeginFrame(IEnumerable<InputDevice> devices)
        {
            s_Queue.Clear();
            foreach (var device in devices)
            {
                if (device is not Keyboard kb || !kb.enabled) continue;
                bool shift = kb[Key.LeftShift].isPressed || kb[Key.RightShift].isPressed;
                for (var key = Key.Space; key <= Key.OEM5; key++)
                    if (kb[key].wasPressedThisFrame)
                        s_Queue.Enqueue(new Event { type = EventType.KeyDown, keyCode = ToKeyCode(key), character = Character(key, shift) });
            }
        }

        private static KeyCode ToKeyCode(Key key)
        {
            string n = key.ToString();
            if (n.StartsWith("Digit", StringComparison.Ordinal)) n = "Alpha" + n.Substring(5);
            else if (n.StartsWith("Numpad", StringComparison.Ordinal)) n = "Keypad" + n.Substring(6);
            else n = n switch
            {
                "Enter" => "Return",
                "LeftCtrl" => "LeftControl",
                "RightCtrl" => "RightControl",
                "Backquote" => "BackQuote",
                "NumLock" => "Numlock",
                "PrintScreen" => "Print",
                "ContextMenu" => "Menu",
                _ => n,
            };
            return Enum.TryParse(n, out KeyCode code) ? code : KeyCode.None;
        }

        /// <summary>
        /// Uses a fixed US layout: Caps Lock is ignored and shifted digits stay digits, while Unity
        /// takes the character from the system's keyboard layout.
        /// </summary>
        private static char Character(Key key, bool shift)
        {
            if (key >= Key.A && key <= Key.Z) return (char)((shift ? 'A' : 'a') + (key - Key.A));
            if (key >= Key.Digit1 && key <= Key.Digit9) return (char)('1' + (key - Key.Digit1));
            if (key == Key.Digit0) return '0';
            if (key >= Key.Numpad0 && key <= Key.Numpad9) return (char)('0' + (key - Key.Numpad0));
            return key switch
            {
                Key.Space => ' ', Key.Enter or Key.NumpadEnter => '\n', Key.Tab => '\t',
                Key.Minus or Key.NumpadMinus => shift && key == Key.Minus ? '_' : '-',
                Key.Period or Key.NumpadPeriod => '.', Key.Comma => ',', Key.Slash or Key.NumpadDivide => '/',
                Key.Equals => shift ? '+' : '=', Key.NumpadPlus => '+', Key.NumpadMultiply => '*',
                Key.Semicolon => shift ? ':' : ';', Key.Quote => shift ? '"' : '\'', Key.Backslash => '\\',
                Key.LeftBracket => '[', Key.RightBracket => ']', Key.Backquote => '`',
                _ => '\0',
            };
        }
    }
}
