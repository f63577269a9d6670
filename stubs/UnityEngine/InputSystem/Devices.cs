// Stand-in for the Input System's devices (UnityEngine.InputSystem InputDevice, Keyboard,
// Pointer, Mouse, Gamepad): their controls by Unity's control names, filled from queued states.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        private List<InputControl> m_AllControls;

        public bool added { get; internal set; }
        public bool enabled { get; internal set; } = true;
        public bool wasUpdatedThisFrame { get; internal set; }

        public IReadOnlyList<InputControl> allControls
        {
            get
            {
                if (m_AllControls == null)
                {
                    m_AllControls = new List<InputControl>();
                    Collect(m_AllControls);
                }
                return m_AllControls;
            }
        }

        /// <summary>The device's layout: its class and the classes it derives from.</summary>
        internal bool IsLayout(string layout)
        {
            for (Type t = GetType(); t != null && t != typeof(InputControl); t = t.BaseType)
                if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal string layout => GetType().Name;

        public virtual void MakeCurrent() { }

        internal virtual void OnRemoved() { }

        internal virtual void Apply(object state)
        {
            throw new ArgumentException($"{state?.GetType().Name} is not a state of {layout}");
        }
    }

    public class Keyboard : InputDevice
    {
        private static Keyboard s_Current;
        private readonly KeyControl[] keys = new KeyControl[(int)Key.OEM5 + 1];

        public static Keyboard current
        {
            get { InputSystem.EnsureStarted(); return s_Current; }
            private set => s_Current = value;
        }

        public AnyKeyControl anyKey { get; }
        public KeyControl this[Key key] => key > Key.None && (int)key < keys.Length ? keys[(int)key] : throw new ArgumentOutOfRangeException(nameof(key));

        public Keyboard()
        {
            anyKey = Add(new AnyKeyControl(), "anyKey", "Any Key");
            // The first name declared for each value is the key's own (AltGr and the like are aliases).
            foreach (var field in typeof(Key).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                int k = (int)field.GetValue(null);
                if (k <= 0 || k >= keys.Length || keys[k] != null) continue;
                string n = field.Name;
                string control = n.StartsWith("Digit") ? n.Substring(5)
                    : n.StartsWith("OEM") ? n
                    : char.ToLowerInvariant(n[0]) + n.Substring(1);
                // Display names are fixed here, built from the enum name: "A" for letters, "1" for
                // Digit1, and "Left Shift" from LeftShift by Words. Unity instead takes a key's
                // displayName from the system keyboard layout.
                string display = n.Length == 1 || n.StartsWith("Digit") ? control.ToUpperInvariant() : Words(n);
                keys[k] = Add(new KeyControl { keyCode = (Key)k }, control, display);
            }
        }

        private static string Words(string name)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && (char.IsUpper(name[i]) || char.IsDigit(name[i]) && !char.IsDigit(name[i - 1]))) sb.Append(' ');
                sb.Append(name[i]);
            }
            return sb.ToString();
        }

        public override void MakeCurrent() => current = this;

        internal override void OnRemoved()
        {
            if (s_Current == this) s_Current = null;
        }

        internal override void Apply(object state)
        {
            if (state is not KeyboardState k) { base.Apply(state); return; }
            bool any = false;
            for (int i = 1; i < keys.Length; i++)
            {
                bool down = k.Get((Key)i);
                keys[i].value = down ? 1f : 0f;
                any |= down;
            }
            anyKey.value = any ? 1f : 0f;
        }
    }

    public class Pointer : InputDevice
    {
        private static Pointer s_Current;

        public static Pointer current
        {
            get { InputSystem.EnsureStarted(); return s_Current; }
            internal set => s_Current = value;
        }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }

        public Pointer()
        {
            position = Add(new Vector2Control(), "position", "Position");
            delta = Add(new Vector2Control(), "delta", "Delta");
            press = Add(new ButtonControl(), "press", "Press");
        }

        public override void MakeCurrent() => current = this;

        internal override void OnRemoved()
        {
            if (s_Current == this) s_Current = null;
        }
    }

    public class Mouse : Pointer
    {
        private static Mouse s_Current;

        public static new Mouse current
        {
            get { InputSystem.EnsureStarted(); return s_Current; }
            private set => s_Current = value;
        }

        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        public Mouse()
        {
            scroll = Add(new Vector2Control(), "scroll", "Scroll");
            leftButton = Add(new ButtonControl(), "leftButton", "Left Button", "LMB");
            rightButton = Add(new ButtonControl(), "rightButton", "Right Button", "RMB");
            middleButton = Add(new ButtonControl(), "middleButton", "Middle Button", "MMB");
        }

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }

        internal override void OnRemoved()
        {
            base.OnRemoved();
            if (s_Current == this) s_Current = null;
        }

        /// <summary>
        /// The Forward and Back bits of MouseState reach no control here, because this Mouse has no
        /// forwardButton or backButton as Unity's does. press always copies the left button.
        /// </summary>
        internal override void Apply(object state)
        {
            if (state is not MouseState m) { base.Apply(state); return; }
            position.Set(m.position);
            delta.Set(m.delta);
            scroll.Set(m.scroll);
            leftButton.value = m.Has(MouseButton.Left) ? 1f : 0f;
            rightButton.value = m.Has(MouseButton.Right) ? 1f : 0f;
            middleButton.value = m.Has(MouseButton.Middle) ? 1f : 0f;
            press.value = leftButton.value;
        }
    }

    public class Gamepad : InputDevice
    {
        private static Gamepad s_Current;

        public static Gamepad current
        {
            get { InputSystem.EnsureStarted(); return s_Current; }
            private set => s_Current = value;
        }

        public static IReadOnlyList<Gamepad> all => InputSystem.devices.OfType<Gamepad>().ToList();

        public DpadControl dpad { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }

        public Gamepad()
        {
            dpad = Add(new DpadControl(), "dpad", "D-Pad");
            buttonSouth = Add(new ButtonControl(), "buttonSouth", "Button South", "A");
            buttonEast = Add(new ButtonControl(), "buttonEast", "Button East", "B");
            buttonWest = Add(new ButtonControl(), "buttonWest", "Button West", "X");
            buttonNorth = Add(new ButtonControl(), "buttonNorth", "Button North", "Y");
            leftShoulder = Add(new ButtonControl(), "leftShoulder", "Left Shoulder", "LB");
            rightShoulder = Add(new ButtonControl(), "rightShoulder", "Right Shoulder", "RB");
            startButton = Add(new ButtonControl(), "start", "Start");
            selectButton = Add(new ButtonControl(), "select", "Select");
            leftStick = Add(new StickControl(), "leftStick", "Left Stick", "LS");
            rightStick = Add(new StickControl(), "rightStick", "Right Stick", "RS");
            leftStickButton = Add(new ButtonControl(), "leftStickPress", "Left Stick Press");
            rightStickButton = Add(new ButtonControl(), "rightStickPress", "Right Stick Press");
            leftTrigger = Add(new ButtonControl(), "leftTrigger", "Left Trigger", "LT");
            rightTrigger = Add(new ButtonControl(), "rightTrigger", "Right Trigger", "RT");
        }

        public override void MakeCurrent() => current = this;

        internal override void OnRemoved()
        {
            if (s_Current == this) s_Current = null;
        }

        internal override void Apply(object state)
        {
            if (state is not GamepadState g) { base.Apply(state); return; }
            dpad.SetButtons(g.Has(GamepadButton.DpadUp), g.Has(GamepadButton.DpadDown), g.Has(GamepadButton.DpadLeft), g.Has(GamepadButton.DpadRight));
            buttonSouth.value = g.Has(GamepadButton.South) ? 1f : 0f;
            buttonEast.value = g.Has(GamepadButton.East) ? 1f : 0f;
            buttonWest.value = g.Has(GamepadButton.West) ? 1f : 0f;
            buttonNorth.value = g.Has(GamepadButton.North) ? 1f : 0f;
            leftShoulder.value = g.Has(GamepadButton.LeftShoulder) ? 1f : 0f;
            rightShoulder.value = g.Has(GamepadButton.RightShoulder) ? 1f : 0f;
            startButton.value = g.Has(GamepadButton.Start) ? 1f : 0f;
            selectButton.value = g.Has(GamepadButton.Select) ? 1f : 0f;
            leftStickButton.value = g.Has(GamepadButton.LeftStick) ? 1f : 0f;
            rightStickButton.value = g.Has(GamepadButton.RightStick) ? 1f : 0f;
            leftStick.Set(g.leftStick);
            rightStick.Set(g.rightStick);
            leftTrigger.value = Mathf.Clamp01(g.leftTrigger);
            rightTrigger.value = Mathf.Clamp01(g.rightTrigger);
        }
    }
}
