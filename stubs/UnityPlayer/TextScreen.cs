// The player's screen as text (stand-in for looking at the window and using mouse and keyboard):
// prints the active UI as a tree and points, clicks, drags, types, sets sliders and presses keys and
// mouse buttons as a player would, through the engine stand-in's public API.
using System;
using System.Collections.Generic;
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
        // The object the pointer is on and its parents, as uGUI keeps them: entered from the object up.
        private static readonly List<GameObject> hovered = new List<GameObject>();
        private static Vector2 pointer, sentPointer, sentDelta;
        private static ushort sentButtons;
        // The keys and mouse buttons held down, with the frames they stay down.
        private static readonly Dictionary<Key, int> heldKeys = new Dictionary<Key, int>();
        private static readonly Dictionary<MouseButton, int> heldButtons = new Dictionary<MouseButton, int>();
        private static Key[] sentKeys = new Key[0];

        /// <summary>A fresh start: nothing hovered or held, the pointer at the corner.</summary>
        public static void Reset()
        {
            hovered.Clear();
            heldKeys.Clear();
            heldButtons.Clear();
            sentKeys = new Key[0];
            pointer = sentPointer = sentDelta = Vector2.zero;
            sentButtons = 0;
        }

        /// <summary>Before each frame: the UI object under the pointer is found again (a screen opened over it
        /// takes it), and the keyboard and mouse take what is held (a change only), held for one frame less after it.</summary>
        public static void BeforeFrame()
        {
            Hover();
            var down = heldKeys.Keys.OrderBy(k => k).ToArray();
            var keyboard = Keyboard.current ?? InputSystem.devices.OfType<Keyboard>().FirstOrDefault();
            if (keyboard != null && !down.SequenceEqual(sentKeys))
            {
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(down));
                sentKeys = down;
            }
            var state = new MouseState { position = pointer, delta = pointer - sentPointer };
            foreach (var button in heldButtons.Keys) state = state.WithButton(button);
            var mouse = Mouse.current;
            if (mouse != null && (state.buttons != sentButtons || state.delta != Vector2.zero || sentDelta != Vector2.zero))
            {
                InputSystem.QueueStateEvent(mouse, state);
                sentButtons = state.buttons;
                sentPointer = pointer;
                sentDelta = state.delta;
            }
            foreach (var key in heldKeys.Keys.ToArray()) if (--heldKeys[key] <= 0) heldKeys.Remove(key);
            foreach (var button in heldButtons.Keys.ToArray()) if (--heldButtons[button] <= 0) heldButtons.Remove(button);
        }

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
            var image = go.GetComponent<Image>();
            if (image != null && image.enabled && image.type == Image.Type.Filled)
                s += " [fill " + image.fillAmount.ToString("0.##", CultureInfo.InvariantCulture) + "]";
            var field = go.GetComponent<InputField>();
            var toggle = go.GetComponent<Toggle>();
            var slider = go.GetComponent<Slider>();
            string control = field != null && field.enabled ? " [input: " + Quote(field.text) + "]"
                : toggle != null && toggle.enabled ? " [toggle " + (toggle.isOn ? "on" : "off") + "]"
                : slider != null && slider.enabled ? " [slider " + slider.value.ToString("0.##", CultureInfo.InvariantCulture) + "]"
                : Clickable(go) ? " [button]" : "";
            var selectable = go.GetComponent<Selectable>();
            if (control.Length > 0 && selectable != null && !selectable.IsInteractable()) control += " (disabled)";
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == go) control += " (selected)";
            return s + control;
        }

        private static string Quote(string text) => "\"" + text.Replace("\r", "").Replace("\n", "\\n") + "\"";

        private static bool Clickable(GameObject go) =>
            go.GetComponents<Component>().Any(c => c is IPointerClickHandler && !(c is EventTrigger)
                && (!(c is Behaviour b) || b.isActiveAndEnabled));

        /// <summary>Clicks the first active clickable object of that name, or else whose text
        /// reads that: the pointer moves onto it, presses and releases, and it gets the click.</summary>
        public static string Click(string name)
        {
            var target = Find(go => Clickable(go) && Named(go, name)) ?? Find(go => Clickable(go) && Reads(go, name));
            if (target == null) return "no such button: " + name;
            var selectable = target.GetComponent<Selectable>();
            if (selectable != null && !selectable.IsInteractable()) return "button is disabled: " + name;

            var pointer = MoveOnto(target);
            pointer.pointerPress = target;
            ExecuteEvents.Execute(target, pointer, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(target, pointer, ExecuteEvents.pointerUpHandler);
            // The press and release may have hidden or destroyed it (a closing popup).
            if (target && target.activeInHierarchy) ExecuteEvents.Execute(target, pointer, ExecuteEvents.pointerClickHandler);
            return null;
        }

        /// <summary>Moves the pointer to screen pixels "X Y" (off any UI object), or onto the object
        /// of that name (or the control whose text, or the world object whose label, reads that).</summary>
        public static string Point(string where)
        {
            string[] xy = where.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                pointer = new Vector2(x, y);
                Hover();
                return null;
            }
            var target = Find(go => Named(go, where))
                ?? Find(go => (Clickable(go) || go.GetComponent<IPointerEnterHandler>() != null) && Reads(go, where))
                ?? Find(go => go.GetComponent<Canvas>() == null && Labelled(go, where));
            if (target == null) return "no such object: " + where;
            MoveOnto(target);
            return null;
        }

        /// <summary>Drags the object of that name (or whose text reads that) onto another, as uGUI
        /// does: press, begin drag, drag, and on release the drop and the end of the drag.</summary>
        public static string Drag(string from, string onto)
        {
            var source = Find(go => Named(go, from)) ?? Find(go => ExecuteEvents.GetEventHandler<IDragHandler>(go) != null && Reads(go, from));
            GameObject dragged = source == null ? null : ExecuteEvents.GetEventHandler<IDragHandler>(source);
            if (dragged == null) return "nothing to drag: " + from;
            var target = Find(go => Named(go, onto)) ?? Find(go => ExecuteEvents.GetEventHandler<IDropHandler>(go) != null && Reads(go, onto));
            if (target == null) return "no such object: " + onto;

            var pointer = MoveOnto(source);
            GameObject pressed = ExecuteEvents.GetEventHandler<IPointerDownHandler>(source);
            pointer.pointerPress = pressed;
            ExecuteEvents.Execute(pressed, pointer, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(dragged, pointer, ExecuteEvents.beginDragHandler);
            ExecuteEvents.Execute(dragged, pointer, ExecuteEvents.dragHandler);
            var over = MoveOnto(target);
            pointer.position = over.position;
            ExecuteEvents.Execute(dragged, pointer, ExecuteEvents.dragHandler);
            ExecuteEvents.Execute(pressed, pointer, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.Execute(ExecuteEvents.GetEventHandler<IDropHandler>(target), pointer, ExecuteEvents.dropHandler);
            ExecuteEvents.Execute(dragged, pointer, ExecuteEvents.endDragHandler);
            return null;
        }

        /// <summary>Sets the slider of that name to the value, as dragging its handle would.</summary>
        public static string Set(string name, string value)
        {
            var target = Find(go => go.GetComponent<Slider>() != null && Named(go, name));
            if (target == null) return "no such slider: " + name;
            var slider = target.GetComponent<Slider>();
            if (!slider.IsInteractable()) return "slider is disabled: " + name;
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return "not a number: " + value;
            slider.value = v;
            return null;
        }

        /// <summary>The pointer moves onto the object (a UI object's middle, or where the camera shows
        /// a world object): uGUI's exit and enter go to what it leaves and what it enters.</summary>
        private static PointerEventData MoveOnto(GameObject target)
        {
            var rt = target.transform as RectTransform;
            if (target.GetComponentInParent<Canvas>() != null && rt != null) pointer = rt.TransformPoint(rt.rect.center);
            else if (ViewCamera() is Camera cam) pointer = cam.WorldToScreenPoint(target.transform.position);
            Hover();
            return new PointerEventData(EventSystem.current)
            {
                button = PointerEventData.InputButton.Left, clickCount = 1, position = pointer, pointerEnter = target
            };
        }

        /// <summary>The camera drawn last: the one a world object is seen through.</summary>
        private static Camera ViewCamera() =>
            Camera.main ?? UnityEngine.Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).LastOrDefault();

        /// <summary>As uGUI: the UI object under the pointer is found by its raycast, then the exit goes to the hovered
        /// objects the pointer leaves, from the old object up, and the enter to those it comes onto, from the new one up.</summary>
        private static void Hover()
        {
            var target = EngineHost.UIObjectAt(pointer);
            if (hovered.Count > 0 && ReferenceEquals(hovered[0], target)) return;
            var now = new List<GameObject>();
            for (Transform t = target ? target.transform : null; t != null; t = t.parent) now.Add(t.gameObject);
            var data = new PointerEventData(EventSystem.current) { position = pointer, pointerEnter = target };
            foreach (var left in hovered.Where(h => !now.Contains(h)).ToArray()) ExecuteEvents.Execute(left, data, ExecuteEvents.pointerExitHandler);
            foreach (var entered in now.Where(n => !hovered.Contains(n)).ToArray()) ExecuteEvents.Execute(entered, data, ExecuteEvents.pointerEnterHandler);
            hovered.Clear();
            hovered.AddRange(now);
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

        /// <summary>Holds the key (a name of InputSystem.Key) or mouse button (leftButton,
        /// rightButton, middleButton) down through the next frames.</summary>
        public static string Hold(string name, int frames)
        {
            MouseButton? button = name.ToLowerInvariant() switch
            {
                "leftbutton" => MouseButton.Left,
                "rightbutton" => MouseButton.Right,
                "middlebutton" => MouseButton.Middle,
                _ => null,
            };
            if (button != null) { heldButtons[button.Value] = frames; return null; }
            if (!Enum.TryParse(name, true, out Key key) || key == UnityEngine.InputSystem.Key.None || !Enum.IsDefined(typeof(Key), key) || int.TryParse(name, out _))
                return "no such key: " + name;
            heldKeys[key] = frames;
            return null;
        }

        private static bool Same(string a, string b) =>
            string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        private static bool Named(GameObject go, string name) => Same(go.name, name);

        private static bool Reads(GameObject go, string name) =>
            go.GetComponentsInChildren<Text>().Any(t => t.enabled && Same(t.text, name));

        /// <summary>A world object labelled so by a text among its own children (a fighter's name).</summary>
        private static bool Labelled(GameObject go, string name)
        {
            for (int i = 0; i < go.transform.childCount; i++)
                if (go.transform.GetChild(i).GetComponent<TextMesh>() is TextMesh label && Same(label.text, name)) return true;
            return false;
        }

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
