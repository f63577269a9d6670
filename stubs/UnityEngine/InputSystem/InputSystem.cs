// Stand-in for UnityEngine.InputSystem.InputSystem and InputSettings: the device list and the
// state event queue. A keyboard and a mouse exist from the start, as in a player; queued states
// are applied at the start of the following frames (BeginFrame, called by EngineHost.Frame),
// one per device and frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public class InputSettings : ScriptableObject
    {
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices, ResetAndDisableAllDevices, IgnoreFocus }

        public BackgroundBehavior backgroundBehavior { get; set; }
        public float defaultButtonPressPoint { get; set; } = 0.5f;
    }

    public static class InputSystem
    {
        private static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        private static readonly List<(InputDevice device, object state)> s_Queue = new List<(InputDevice, object)>();
        private static InputSettings s_Settings;
        private static bool s_Started;

        public static InputSettings settings
        {
            get { EnsureStarted(); return s_Settings; }
            set => s_Settings = value ?? throw new ArgumentNullException(nameof(value));
        }

        public static IReadOnlyList<InputDevice> devices
        {
            get { EnsureStarted(); return s_Devices.ToArray(); }
        }

        internal static void EnsureStarted()
        {
            if (s_Started) return;
            s_Started = true;
            s_Settings = ScriptableObject.CreateInstance<InputSettings>();
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        /// <summary>Back to a fresh player's input: the starting keyboard and mouse only.</summary>
        internal static void Reset()
        {
            foreach (var d in s_Devices.ToArray()) RemoveDevice(d);
            s_Queue.Clear();
            InputActionRebindingExtensions.RebindingOperation.s_Active.Clear();
            s_Started = false;
            EnsureStarted();
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            EnsureStarted();
            var device = (TDevice)Activator.CreateInstance(typeof(TDevice), true);
            string baseName = string.IsNullOrEmpty(name) ? typeof(TDevice).Name : name;
            string unique = baseName;
            for (int i = 1; s_Devices.Any(d => string.Equals(d.name, unique, StringComparison.OrdinalIgnoreCase)); i++) unique = baseName + i;
            device.name = unique;
            device.displayName = baseName;
            device.added = true;
            device.enabled = true;
            s_Devices.Add(device);
            device.MakeCurrent();
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !s_Devices.Remove(device)) return;
            device.added = false;
            device.Clear();
            s_Queue.RemoveAll(e => e.device == device);
            device.OnRemoved();
        }

        public static void EnableDevice(InputDevice device)
        {
            if (device != null) device.enabled = true;
        }

        /// <summary>A disabled device is reset and takes no more state events until enabled.</summary>
        public static void DisableDevice(InputDevice device, bool keepSendingEvents = false)
        {
            if (device == null || !device.enabled) return;
            device.enabled = false;
            device.Clear();
        }

        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1)
            where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added) throw new InvalidOperationException($"Device '{device.name}' has not been added to the system");
            s_Queue.Add((device, state));
        }

        /// <summary>Start of a frame: last frame's values become the previous ones, then each
        /// device takes its oldest queued state (so a press and a release queued together hold
        /// the key for one frame; the device becomes current), then the key presses go to the
        /// IMGUI event queue and running rebinds look at the presses.</summary>
        internal static void BeginFrame()
        {
            EnsureStarted();
            foreach (var d in s_Devices)
            {
                d.Roll();
                d.wasUpdatedThisFrame = false;
            }
            var later = new List<(InputDevice, object)>();
            foreach (var (device, state) in s_Queue)
            {
                if (device.wasUpdatedThisFrame) { later.Add((device, state)); continue; }
                if (!device.added || !device.enabled) continue;
                device.Apply(state);
                device.wasUpdatedThisFrame = true;
                device.MakeCurrent();
            }
            s_Queue.Clear();
            s_Queue.AddRange(later);
            Event.BeginFrame(s_Devices);
            InputActionRebindingExtensions.RebindingOperation.UpdateAll();
        }
    }
}
