using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace CyleMex.Game
{
    /// <summary>Every rebindable input, one binding path per device family. Defaults
    /// come from the ControlSettings; the player's overrides are saved as JSON.</summary>
    public sealed class ControlBindings
    {
        /// <summary>The action order of the binding list.</summary>
        public static readonly string[] Ids = { "up", "down", "left", "right", "primary",
            "secondary", "e", "r", "q", "mobility", "ultimate", "mount", "scoreboard" };

        private readonly InputActionMap keyboard = new("KeyboardMouse");
        private readonly InputActionMap gamepad = new("Gamepad");
        private readonly string savePath;

        /// <summary>The control data the binding set was built from.</summary>
        public ControlSettings Settings { get; }

        public ControlBindings(ControlSettings settings, string savePath)
        {
            Settings = settings;
            this.savePath = savePath;
            foreach (BindingJson b in settings.bindings)
            {
                // Each action gets exactly one binding, and every other method reads and overrides
                // index 0. A missing path becomes "", which leaves the action unbound.
                keyboard.AddAction(b.id, InputActionType.Button).AddBinding(b.keyboard ?? "");
                gamepad.AddAction(b.id, InputActionType.Button).AddBinding(b.gamepad ?? "");
            }
            // Load runs after both maps are built, so saved overrides find their actions by name.
            Load();
        }

        /// <summary>True when the id names a known action.</summary>
        public bool Has(string id) => keyboard.FindAction(id, false) != null;

        /// <summary>True while any input bound to the action is held. Gamepad triggers are
        /// analog buttons whose IsPressed uses the press threshold, so holding RT/LT
        /// still fires.</summary>
        public bool Held(string id, bool pad, bool allowMouse = true)
        {
            InputAction action = Map(pad).FindAction(id, false);
            return action != null && Held(action, allowMouse);
        }

        /// <summary>True while any action of the device's map is held.</summary>
        public bool AnyHeld(bool pad)
        {
            foreach (InputAction action in Map(pad).actions)
                if (Held(action, true)) return true;
            return false;
        }

        /// <summary>Pressed-state over an action's controls. A keyboard action's control list
        /// can also hold mouse buttons (the action map spans the KeyboardMouse device
        /// group), so callers that must ignore the mouse pass allowMouse false.</summary>
        private static bool Held(InputAction action, bool allowMouse)
        {
            var controls = action.controls;
            for (int i = 0; i < controls.Count; i++)
                if (controls[i] is ButtonControl b && b.isPressed
                    && (allowMouse || b.device is not Mouse))
                    return true;
            return false;
        }

        /// <summary>True when any action in the device's map is bound to the path.</summary>
        public bool Taken(string path, bool pad = false)
        {
            // Compares effective paths, so overrides count and defaults that were left alone do
            // too. The comparison ignores case, matching SetPath.
            foreach (InputAction action in Map(pad).actions)
                if (string.Equals(action.bindings[0].effectivePath, path, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>The bound path, "" when unbound.</summary>
        public string PathOf(string id, bool pad)
        {
            InputAction action = Map(pad).FindAction(id, false);
            // An unknown id and an unbound action both give "".
            return action == null ? "" : action.bindings[0].effectivePath ?? "";
        }

        /// <summary>The bound input's own display name ("E", "LEFT SHOULDER"); "" when
        /// unbound. Resolved against the connected device, so the menu spells out the pad
        /// the player actually has.</summary>
        public string Label(string id, bool pad)
        {
            string path = PathOf(id, pad);
            if (string.IsNullOrEmpty(path)) return "";
            InputControl device = null;
            if (pad && Gamepad.current != null)
                device = InputControlPath.TryFindControl(Gamepad.current, path);
            if (!pad && Keyboard.current != null)
                device = InputControlPath.TryFindControl(Keyboard.current, path);
            // A mouse binding finds nothing on the keyboard, so a miss against the
            // keyboard falls back to the mouse.
            if (!pad && device == null && Mouse.current != null)
                device = InputControlPath.TryFindControl(Mouse.current, path);
            return InputControlPath
                .ToHumanReadableString(path,
                    InputControlPath.HumanReadableStringOptions.OmitDevice
                  | InputControlPath.HumanReadableStringOptions.UseShortNames, device)
                .ToUpperInvariant();
        }

        /// <summary>Bumps on every change to the bindings, so a screen that spells them
        /// out can redraw its rows only when they really moved.</summary>
        public int Version { get; private set; }

        /// <summary>Starts listening for the next press and binds the action to it,
        /// swapping with whichever action held that press before.</summary>
        public InputActionRebindingExtensions.RebindingOperation Rebind(string id, bool pad, Action<bool> finished)
        {
            InputAction action = Map(pad).FindAction(id, false);
            // The old path is taken before the rebind overwrites it, so it can be given to
            // whichever action is displaced.
            string before = action.bindings[0].effectivePath ?? "";
            var op = action.PerformInteractiveRebinding(0)
                .WithExpectedControlType("Button")
                // escape is the cancel
                .WithCancelingThrough("<Keyboard>/escape");
            if (pad)
                // menu-reserved inputs can't be taken: start opens the menu, the sticks move through it
                op.WithControlsHavingToMatchPath("<Gamepad>")
                  .WithControlsExcluding("<Gamepad>/start")
                  .WithControlsExcluding("<Gamepad>/leftStick")
                  .WithControlsExcluding("<Gamepad>/rightStick");
            else
                op.WithControlsHavingToMatchPath("<Keyboard>").WithControlsHavingToMatchPath("<Mouse>")
                  .WithControlsExcluding("<Keyboard>/escape")
                  // anyKey would claim every press; pointer/press would shadow the
                  // mouse's own buttons
                  .WithControlsExcluding("<Keyboard>/anyKey")
                  .WithControlsExcluding("<Pointer>/press");
            // The operation is disposed before the bindings are read. The override it applied
            // stays on the action.
            op.OnComplete(o =>
            {
                o.Dispose();
                // The path just pressed. Any other action already holding it receives `before`, so
                // no two actions end up sharing an input.
                string taken = action.bindings[0].effectivePath ?? "";
                // exclusive: whoever had the pressed path gets this one's old spot
                foreach (InputAction other in Map(pad).actions)
                    if (other != action
                        && string.Equals(other.bindings[0].effectivePath, taken, StringComparison.OrdinalIgnoreCase))
                        SetPath(other, before, pad);
                // The operation already applied the override; going through SetPath again drops it
                // when it equals the default, so the save file holds only real changes.
                SetPath(action, taken, pad);
                Changed();
                finished?.Invoke(true);
            });
            // A cancel leaves the binding untouched and does not bump Version or save.
            op.OnCancel(o => { o.Dispose(); finished?.Invoke(false); });
            return op.Start();
        }

        /// <summary>Sets an action's binding directly without listening for a press;
        /// "" unbinds it.</summary>
        public void Bind(string id, bool pad, string path)
        {
            InputAction action = Map(pad).FindAction(id, false);
            if (action == null) return;
            // A null path is treated as "", which unbinds unless the default is also empty.
            SetPath(action, path ?? "", pad);
            Changed();
        }

        /// <summary>Back to the JSON defaults.</summary>
        public void ResetToDefaults()
        {
            // Removing every override brings back the JSON defaults. Changed then saves an empty
            // override set.
            foreach (InputAction action in keyboard.actions) action.RemoveBindingOverride(0);
            foreach (InputAction action in gamepad.actions) action.RemoveBindingOverride(0);
            Changed();
        }

        private InputActionMap Map(bool pad) => pad ? gamepad : keyboard;

        /// <summary>A path equal to the default drops the override instead of storing it,
        /// so only real changes are kept as overrides.</summary>
        private void SetPath(InputAction action, string path, bool pad)
        {
            // d is null for an action with no settings entry. Its default then compares as "".
            BindingJson d = Settings.bindings.Find(b => b.id == action.name);
            if (string.Equals(path, (pad ? d?.gamepad : d?.keyboard) ?? "", StringComparison.OrdinalIgnoreCase))
                action.RemoveBindingOverride(0);
            else
                action.ApplyBindingOverride(0, path);
        }

        private void Changed()
        {
            // Every change writes the file at once, so a rebind persists without a separate save
            // step.
            Version++;
            Save();
        }

        /// <summary>The saved overrides, keyed by action name, one dictionary per device
        /// family. A save that can't be read falls back to the defaults with a warning.</summary>
        private sealed class SavedBindings
        {
            public Dictionary<string, string> keyboard = new();
            public Dictionary<string, string> gamepad = new();
        }

        private void Save()
        {
            // No path, no file.
            if (string.IsNullOrEmpty(savePath)) return;
            var saved = new SavedBindings();
            for (int i = 0; i < keyboard.actions.Count; i++)
            {
                var k = keyboard.actions[i];
                // overridePath is null only when nothing overrides the binding. An explicit ""
                // unbind is non-null and is saved.
                if (k.bindings[0].overridePath != null) saved.keyboard[k.name] = k.bindings[0].overridePath;
            }
            for (int i = 0; i < gamepad.actions.Count; i++)
            {
                var g = gamepad.actions[i];
                if (g.bindings[0].overridePath != null) saved.gamepad[g.name] = g.bindings[0].overridePath;
            }
            // A failed write only logs a warning. The in-memory bindings keep the change.
            try { File.WriteAllText(savePath, JsonConvert.SerializeObject(saved, Formatting.Indented)); }
            catch (Exception e) { Debug.LogWarning($"[Controls] Could not save {savePath}: {e.Message}"); }
        }

        private void Load()
        {
            if (string.IsNullOrEmpty(savePath) || !File.Exists(savePath)) return;
            try
            {
                SavedBindings saved = JsonConvert.DeserializeObject<SavedBindings>(File.ReadAllText(savePath));
                // A file holding JSON null deserializes to null, and then the defaults stay.
                if (saved == null) return;
                Apply(keyboard, saved.keyboard, false);
                Apply(gamepad, saved.gamepad, true);
                // Version also moves after a load, so a screen built before loading redraws.
                Version++;
            }
            catch (Exception e) { Debug.LogWarning($"[Controls] {savePath} is unreadable, using the default bindings: {e.Message}"); }
        }

        /// <summary>Overrides stored under their action's name, the same path
        /// SetPath writes; an unknown name is ignored (a renamed action's old binding).</summary>
        private void Apply(InputActionMap map, Dictionary<string, string> paths, bool pad)
        {
            if (paths == null) return;
            foreach (var entry in paths)
            {
                InputAction action = map.FindAction(entry.Key, false);
                // Applied through SetPath, so a saved value equal to the current default is
                // dropped instead of kept as an override.
                if (action != null) SetPath(action, entry.Value ?? "", pad);
            }
        }
    }
}
