using UnityEngine;

namespace CyleMex.View3D
{
    /// <summary>
    /// How steeply we look at the game. Higher is the classic top-down viewpoint, lower looks across it.
    /// </summary>
    public sealed class CameraTilt
    {
        public const float Default = 60f;
        public const float Min = 25f;
        public const float Max = 90f;

        /// <summary>
        /// This is the PlayerPrefs key. Changing it drops every saved tilt.
        /// </summary>
        const string Pref = "CyleMex.View3D.Tilt";

        // Middle-drag turns the camera about the board centre. Degrees of pitch per pixel of drag.
        const float DegreesPerPixel = 0.25f;

        // Keys nudge it. Degrees of pitch per tick, so the speed does not change with frame rate.
        const float DegreesPerTick = 1f;

        // Roughly how long the on-screen readout lingers after it lands.
        const float HintSeconds = 2.5f;

        readonly bool remember;
        readonly TiltHint hint;

        bool dragging;
        bool unsaved;
        float lastMouseY;

        public float Pitch { get; private set; }

        public CameraTilt(GameObject host)
        {
            // Automated test runs always start at the default tilt and never save it.
            remember = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-nq-autotest") < 0;
            // The stored value is clamped, so a saved tilt from outside Min..Max cannot escape the
            // range.
            Pitch = remember ? Mathf.Clamp(PlayerPrefs.GetFloat(Pref, Default), Min, Max) : Default;
            hint = host.AddComponent<TiltHint>();
        }

        public void Update(float ticks)
        {
            float pitch = Pitch;

            // Drag uses the delta from the previous frame so releasing the button never snaps the view back.
            bool dragNow = Input.GetMouseButton(2);
            if (dragNow)
            {
                float y = Input.mousePosition.y;
                // Moving the mouse up lowers the pitch. On the first frame of a drag, only the
                // start position is recorded.
                if (dragging) pitch -= (y - lastMouseY) * DegreesPerPixel;
                lastMouseY = y;
            }
            dragging = dragNow;

            bool raise = Input.GetKey(KeyCode.PageUp);
            bool lower = Input.GetKey(KeyCode.PageDown);
            if (raise) pitch += DegreesPerTick * ticks;
            if (lower) pitch -= DegreesPerTick * ticks;

            if (Input.GetKeyDown(KeyCode.Home)) pitch = Default;

            pitch = Mathf.Clamp(pitch, Min, Max);
            // The hint is shown and a save is flagged only on a real change, so clamping at a
            // limit stays quiet.
            if (!Mathf.Approximately(pitch, Pitch))
            {
                Pitch = pitch;
                unsaved = true;
                hint.Show($"Camera tilt {Mathf.RoundToInt(Pitch)}°" +
                    "   (middle-drag, or Page Up / Page Down; Home resets)", HintSeconds);
            }

            // Written once the input goes quiet rather than every frame of a drag.
            if (unsaved && !dragNow && !raise && !lower)
            {
                unsaved = false;
                if (remember) { PlayerPrefs.SetFloat(Pref, Pitch); PlayerPrefs.Save(); }
            }
        }
    }
}
