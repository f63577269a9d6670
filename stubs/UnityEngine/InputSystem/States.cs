// Stand-in for UnityEngine.InputSystem.LowLevel: the device state structs a test or the player
// queues with InputSystem.QueueStateEvent.
using System;

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo { }

    public struct KeyboardState : IInputStateTypeInfo
    {
        private ulong low, high;

        public KeyboardState(params Key[] pressedKeys)
        {
            low = high = 0;
            if (pressedKeys != null)
                foreach (var key in pressedKeys) Set(key, true);
        }

        public void Set(Key key, bool state)
        {
            int k = (int)key;
            if (k <= 0 || k >= 128) return;
            ulong bit = 1UL << (k & 63);
            if (k < 64) low = state ? low | bit : low & ~bit;
            else high = state ? high | bit : high & ~bit;
        }

        public bool Get(Key key)
        {
            int k = (int)key;
            if (k <= 0 || k >= 128) return false;
            return ((k < 64 ? low : high) & (1UL << (k & 63))) != 0;
        }
    }

    public enum MouseButton { Left, Right, Middle, Forward, Back }

    /// <summary>
    /// Only position, delta, scroll and the button bits are kept. Unity's MouseState also carries
    /// displayIndex and clickCount.
    /// </summary>
    public struct MouseState : IInputStateTypeInfo
    {
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            ushort bit = (ushort)(1 << (int)button);
            buttons = state ? (ushort)(buttons | bit) : (ushort)(buttons & ~bit);
            return this;
        }

        internal bool Has(MouseButton button) => (buttons & (1 << (int)button)) != 0;
    }

    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3, North = 4, East = 5, South = 6, West = 7,
        LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11, Start = 12, Select = 13,
        LeftTrigger = 32, RightTrigger = 33,
        X = West, Y = North, A = South, B = East, Cross = South, Square = West, Triangle = North, Circle = East
    }

    public struct GamepadState : IInputStateTypeInfo
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        /// <summary>The triggers are analog: pressing one sets it fully down.</summary>
        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            if (button == GamepadButton.LeftTrigger) leftTrigger = value ? 1f : 0f;
            else if (button == GamepadButton.RightTrigger) rightTrigger = value ? 1f : 0f;
            else
            {
                uint bit = 1U << (int)button;
                buttons = value ? buttons | bit : buttons & ~bit;
            }
            return this;
        }

        internal bool Has(GamepadButton button) => (buttons & (1U << (int)button)) != 0;
    }
}
