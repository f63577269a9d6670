// Stand-in for the Input System's controls (UnityEngine.InputSystem InputControl and
// UnityEngine.InputSystem.Controls): each control keeps its value now and at the end of the last
// frame, which gives isPressed / wasPressedThisFrame / wasReleasedThisFrame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal readonly List<InputControl> m_Children = new List<InputControl>();
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public string shortDisplayName { get; internal set; }
        public InputControl parent { get; private set; }
        public InputDevice device
        {
            get
            {
                InputControl c = this;
                while (c.parent != null) c = c.parent;
                return c as InputDevice;
            }
        }
        public string path => parent == null ? "/" + name : parent.path + "/" + name;

        internal T Add<T>(T child, string name, string displayName, string shortName = null) where T : InputControl
        {
            child.name = name;
            child.displayName = displayName;
            child.shortDisplayName = shortName;
            child.parent = this;
            m_Children.Add(child);
            return child;
        }

        /// <summary>Start of a frame: the current value becomes the previous one.</summary>
        internal virtual void Roll() { foreach (var c in m_Children) c.Roll(); }

        internal virtual void Clear() { foreach (var c in m_Children) c.Clear(); }

        internal void Collect(List<InputControl> into)
        {
            foreach (var c in m_Children)
            {
                into.Add(c);
                c.Collect(into);
            }
        }

        public override string ToString() => GetType().Name + ":" + path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float value, previous;

        public override float ReadValue() => value;

        internal override void Roll() { previous = value; base.Roll(); }
        internal override void Clear() { value = 0f; base.Clear(); }
    }

    public class ButtonControl : AxisControl
    {
        public float pressPoint = -1f;

        public float pressPointOrDefault => pressPoint > 0f ? pressPoint : InputSystem.settings.defaultButtonPressPoint;
        public bool isPressed => value >= pressPointOrDefault;
        public bool wasPressedThisFrame => value >= pressPointOrDefault && previous < pressPointOrDefault;
        public bool wasReleasedThisFrame => value < pressPointOrDefault && previous >= pressPointOrDefault;

        public bool IsPressed(float buttonPressPoint = 0f) => value >= (buttonPressPoint > 0f ? buttonPressPoint : pressPointOrDefault);
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    /// <summary>Pressed while any key is.</summary>
    public class AnyKeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; }
        public AxisControl y { get; }

        public Vector2Control()
        {
            x = Add(new AxisControl(), "x", "X");
            y = Add(new AxisControl(), "y", "Y");
        }

        public override Vector2 ReadValue() => new Vector2(x.value, y.value);

        internal virtual void Set(Vector2 v)
        {
            x.value = v.x;
            y.value = v.y;
        }
    }

    /// <summary>A thumbstick; its four directions are buttons read from the axes.</summary>
    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        public StickControl()
        {
            up = Add(new ButtonControl(), "up", "Up");
            down = Add(new ButtonControl(), "down", "Down");
            left = Add(new ButtonControl(), "left", "Left");
            right = Add(new ButtonControl(), "right", "Right");
        }

        internal override void Set(Vector2 v)
        {
            base.Set(v);
            up.value = Mathf.Clamp01(v.y);
            down.value = Mathf.Clamp01(-v.y);
            left.value = Mathf.Clamp01(-v.x);
            right.value = Mathf.Clamp01(v.x);
        }
    }

    /// <summary>A d-pad: four buttons, read together as a vector.</summary>
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        public DpadControl()
        {
            up = Add(new ButtonControl(), "up", "Up");
            down = Add(new ButtonControl(), "down", "Down");
            left = Add(new ButtonControl(), "left", "Left");
            right = Add(new ButtonControl(), "right", "Right");
        }

        internal void SetButtons(bool u, bool d, bool l, bool r)
        {
            up.value = u ? 1f : 0f;
            down.value = d ? 1f : 0f;
            left.value = l ? 1f : 0f;
            right.value = r ? 1f : 0f;
            // Diagonals are not normalized here: up and right give (1, 1). Unity's DpadControl
            // normalizes the vector, so the same press reads about (0.707, 0.707).
            base.Set(new Vector2(right.value - left.value, up.value - down.value));
        }
    }
}
