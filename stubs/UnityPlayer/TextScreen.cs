// The player's screen as text (stand-in for looking at the window and using mouse and keyboard):
// prints the active UI as a tree and clicks, types and presses keys as a player would, through
// the engine stand-in's public API.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace UnityPlayer
{
    public static class TextScreen
    {
        // The object the pointer was last moved onto by a click; the next click elsewhere leaves it.
        private static GameObject hovered;

        /// <summary>Every active root holding UI, one line per active object that shows
        /// something or has something shown below it.</summary>
        public static void Print(TextWriter output)
        {
            foreach (var root in EngineHost.RootGameObjects.ToArray())
            {
                if (!root || !root.activeInHierarchy) continue;
                if (root.GetComponentInChildren<Canvas>() == null) continue;
                Print(output, root.transform, 0);
            }
        }

        private static void Print(TextWriter output, Transform t, int depth)
        {
            if (!Shows(t)) return;
            output.WriteLine(new string(' ', depth * 2) + t.name + Describe(t.gameObject));
            if (t.GetComponent<InputField>() != null) return;   // its own texts are the value and placeholder
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i);
                if (child.gameObject.activeInHierarchy) Print(output, child, depth + 1);
            }
        }

        /// <summary>True when the object or an active child shows a text or a control.</summary>
        private static bool Shows(Transform t)
        {
            if (Undrawn(t)) return false;
            if (Describe(t.gameObject).Length > 0) return true;
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i);
                if (child.gameObject.activeInHierarchy && Shows(child)) return true;
            }
            return false;
        }

        private static string Describe(GameObject go)
        {
            string s = "";
            var text = go.GetComponent<Text>();
            if (text != null && text.enabled && !string.IsNullOrWhiteSpace(text.text)) s += " " + Quote(text.text);
            var field = go.GetComponent<InputField>();
            var toggle = go.GetComponent<Toggle>();
            var slider = go.GetComponent<Slider>();
            if (field != null && field.enabled) s += " [input: " + Quote(field.text) + "]";
            else if (toggle != null && toggle.enabled) s += " [toggle " + (toggle.isOn ? "on" : "off") + "]";
            else if (slider != null && slider.enabled) s += " [slider " + slider.value.ToString("0.##", CultureInfo.InvariantCulture) + "]";
            else if (Clickable(go)) s += " [button]";
            else return s;
            var selectable = go.GetComponent<Selectable>();
            if (selectable != null && !selectable.IsInteractable()) s += " (disabled)";
            return s;
        }

        private static string Quote(string text) => "\"" + text.Replace("\r", "").Replace("\n", "\\n") + "\"";

        private static bool Clickable(GameObject go) =>
            go.GetComponents<Component>().Any(c => c is IPointerClickHandler && !(c is EventTrigger)
                && (!(c is Behaviour b) || b.isActiveAndEnabled));

        /// <summary>Clicks the first active clickable object of that name, or else whose text
        /// reads that: the pointer enters it, presses and releases, and it gets the click.</summary>
        public static string Click(string name)
        {
            var target = Find(go => Clickable(go) && Named(go, name)) ?? Find(go => Clickable(go) && Reads(go, name));
            if (target == null) return "no such button: " + name;
            var selectable = target.GetComponent<Selectable>();
            if (selectable != null && !selectable.IsInteractable()) return "button is disabled: " + name;

            var system = EventSystem.current;
            var pointer = new PointerEventData(system)
            {
                button = PointerEventData.InputButton.Left, clickCount = 1, pointerEnter = target, pointerPress = target
            };
            if (hovered != target)
            {
                if (hovered) ExecuteEvents.Execute(hovered, new PointerEventData(system), ExecuteEvents.pointerExitHandler);
                hovered = target;
                ExecuteEvents.Execute(target, pointer, ExecuteEvents.pointerEnterHandler);
            }
            ExecuteEvents.Execute(target, pointer, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(target, pointer, ExecuteEvents.pointerUpHandler);
            // The press and release may have hidden or destroyed it (a closing popup).
            if (target && target.activeInHierarchy) ExecuteEvents.Execute(target, pointer, ExecuteEvents.pointerClickHandler);
            return null;
        }

        /// <summary>Types the text into the input field of that name (or whose placeholder
        /// reads that), replacing its text, and presses Enter.</summary>
        public static string Type(string name, string text)
        {
            var target = Find(go => go.GetComponent<InputField>() != null && Named(go, name))
                ?? Find(go => go.GetComponent<InputField>() is InputField f && f.placeholder is Text p && Same(p.text, name));
            if (target == null) return "no such input: " + name;
            var field = target.GetComponent<InputField>();
            if (!field.IsInteractable()) return "input is disabled: " + name;
            if (field.readOnly) return "input is read-only: " + name;

            field.text = text ?? "";
            if (field.lineType != InputField.LineType.MultiLineNewline) field.onSubmit.Invoke(field.text);
            if (field.isFocused) field.DeactivateInputField();
            else field.onEndEdit.Invoke(field.text);
            return null;
        }

        /// <summary>Presses the key (a name of InputSystem.Key) on the keyboard for one frame.</summary>
        public static string Key(string name)
        {
            if (!Enum.TryParse(name, true, out Key key) || key == UnityEngine.InputSystem.Key.None || !Enum.IsDefined(typeof(Key), key) || int.TryParse(name, out _))
                return "no such key: " + name;
            var keyboard = Keyboard.current ?? InputSystem.devices.OfType<Keyboard>().FirstOrDefault();
            if (keyboard == null) return "no keyboard";
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(key));
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            return null;
        }

        private static bool Same(string a, string b) =>
            string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        private static bool Named(GameObject go, string name) => Same(go.name, name);

        private static bool Reads(GameObject go, string name) =>
            go.GetComponentsInChildren<Text>().Any(t => t.enabled && Same(t.text, name));

        private static GameObject Find(Func<GameObject, bool> match)
        {
            foreach (var root in EngineHost.RootGameObjects.ToArray())
            {
                if (!root || !root.activeInHierarchy) continue;
                var found = Find(root.transform, match);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>A canvas switched off is not drawn, and nothing on it can be clicked.</summary>
        private static bool Undrawn(Transform t) => t.GetComponent<Canvas>() is Canvas c && !c.enabled;

        private static GameObject Find(Transform t, Func<GameObject, bool> match)
        {
            if (Undrawn(t)) return null;
            if (match(t.gameObject)) return t.gameObject;
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i);
                if (!child.gameObject.activeInHierarchy) continue;
                var found = Find(child, match);
                if (found != null) return found;
            }
            return null;
        }
    }
}
