// Stand-in for the Input System's actions (UnityEngine.InputSystem InputAction, InputActionMap,
// InputBinding, interactive rebinding): a binding path resolves against the devices' controls
// each time the action's controls are read.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public sealed class InputAction
    {
        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();

        public InputAction(string name = null, InputActionType type = InputActionType.Value)
        {
            this.name = name;
            this.type = type;
        }

        public string name { get; }
        public InputActionType type { get; }
        public IReadOnlyList<InputBinding> bindings => m_Bindings.ToArray();

        /// <summary>Every control of every device that one of the bindings' effective paths names.</summary>
        public IReadOnlyList<InputControl> controls
        {
            get
            {
                var found = new List<InputControl>();
                foreach (var binding in m_Bindings)
                {
                    if (string.IsNullOrEmpty(binding.effectivePath)) continue;
                    foreach (var device in InputSystem.devices)
                    {
                        var control = InputControlPath.TryFindControl(device, binding.effectivePath);
                        if (control != null && !found.Contains(control)) found.Add(control);
                    }
                }
                return found;
            }
        }

        public InputAction AddBinding(string path)
        {
            m_Bindings.Add(new InputBinding { path = path });
            return this;
        }

        public void ApplyBindingOverride(int bindingIndex, string path)
        {
            var b = m_Bindings[bindingIndex];
            b.overridePath = path;
            m_Bindings[bindingIndex] = b;
        }

        public void RemoveBindingOverride(int bindingIndex)
        {
            var b = m_Bindings[bindingIndex];
            b.overridePath = null;
            m_Bindings[bindingIndex] = b;
        }

        public InputActionRebindingExtensions.RebindingOperation PerformInteractiveRebinding(int bindingIndex = -1)
            => new InputActionRebindingExtensions.RebindingOperation(this, bindingIndex < 0 ? 0 : bindingIndex);
    }

    public sealed class InputActionMap
    {
        private readonly List<InputAction> m_Actions = new List<InputAction>();

        public InputActionMap(string name = null) { this.name = name; }

        public string name { get; }
        public IReadOnlyList<InputAction> actions => m_Actions.ToArray();

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("An action must have a name", nameof(name));
            if (FindAction(name) != null) throw new InvalidOperationException($"Cannot add action with duplicate name '{name}' to set '{this.name}'");
            var action = new InputAction(name, type);
            if (!string.IsNullOrEmpty(binding)) action.AddBinding(binding);
            m_Actions.Add(action);
            return action;
        }

        /// <summary>
        /// Only action names are matched here, ignoring case. Unity's FindAction also accepts an
        /// action's id.
        /// </summary>
        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false)
        {
            var action = m_Actions.FirstOrDefault(a => string.Equals(a.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (action == null && throwIfNotFound) throw new ArgumentException($"No action '{nameOrId}' in '{name}'", nameof(nameOrId));
            return action;
        }
    }

    public static class InputActionRebindingExtensions
    {
        /// <summary>Waits for the next press of a button that passes the filters, then
        /// overrides the binding with its path ("&lt;Keyboard&gt;/g"). A press of a cancel path
        /// cancels instead. Presses are looked at once a frame, after the queued states.</summary>
        public sealed class RebindingOperation : IDisposable
        {
            internal static readonly List<RebindingOperation> s_Active = new List<RebindingOperation>();

            private readonly List<string> includes = new List<string>();
            private readonly List<string> excludes = new List<string>();
            private readonly List<string> cancels = new List<string>();
            private readonly int bindingIndex;
            private string expectedControlType;
            private Action<RebindingOperation> onComplete, onCancel;

            internal RebindingOperation(InputAction action, int bindingIndex)
            {
                this.action = action;
                this.bindingIndex = bindingIndex;
            }

            public InputAction action { get; }
            private bool started;

            public RebindingOperation WithExpectedControlType(string layoutName) { expectedControlType = layoutName; return this; }
            public RebindingOperation WithCancelingThrough(string binding) { cancels.Add(binding); return this; }
            public RebindingOperation WithControlsHavingToMatchPath(string path) { includes.Add(path); return this; }
            public RebindingOperation WithControlsExcluding(string path) { excludes.Add(path); return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { onComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { onCancel = callback; return this; }

            public RebindingOperation Start()
            {
                if (started) return this;
                started = true;
                s_Active.Add(this);
                return this;
            }

            public void Cancel()
            {
                if (!started) return;
                started = false;
                s_Active.Remove(this);
                onCancel?.Invoke(this);
            }

            public void Dispose()
            {
                started = false;
                s_Active.Remove(this);
            }

            internal static void UpdateAll()
            {
                foreach (var op in s_Active.ToArray())
                    if (op.started) op.Update();
            }

            private void Update()
            {
                // Only buttons that crossed their press point this frame can be candidates in this
                // stub. Unity's rebinding also takes other controls, such as axes and sticks, once
                // they are actuated past a magnitude threshold.
                var pressed = InputSystem.devices.Where(d => d.enabled).SelectMany(d => d.allControls)
                    .Where(c => c is ButtonControl b && b.wasPressedThisFrame).ToList();
                if (pressed.Any(c => cancels.Any(p => InputControlPath.Matches(p, c)))) { Cancel(); return; }
                var chosen = pressed.FirstOrDefault(Accepts);
                if (chosen != null) Complete(chosen);
            }

            private bool Accepts(InputControl control)
            {
                if (expectedControlType != null && !string.Equals(expectedControlType, "Button", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(expectedControlType, control.GetType().Name.Replace("Control", ""), StringComparison.OrdinalIgnoreCase))
                    return false;
                if (includes.Count > 0 && !includes.Any(p => InputControlPath.MatchesPrefix(p, control))) return false;
                return !excludes.Any(p => InputControlPath.MatchesPrefix(p, control));
            }

            private void Complete(InputControl control)
            {
                string relative = control.path.Substring(control.device.path.Length);
                action.ApplyBindingOverride(bindingIndex, "<" + control.device.layout + ">" + relative);
                started = false;
                s_Active.Remove(this);
                onComplete?.Invoke(this);
            }
        }
    }
}
