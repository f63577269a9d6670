// The stand-in's host interface: what the player (stubs/UnityPlayer) and the tests call to run the engine
// (a frame of the player loop, quit and focus, a fresh start, the live scene's roots, the UI object at a point).
// Not part of Unity's API.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>Destroys every object and clears the engine's statics, for a fresh start in the same process.</summary>
        public static void Reset()
        {
            Lifecycle.Reset();
            Time.Reset();
            Application.Reset();
            Screen.Reset();
            PlayerPrefs.Reset();
            InputSystem.InputSystem.Reset();
            Cursor.visible = true;
        }

        /// <summary>Runs one frame of the player loop.</summary>
        public static void Frame()
        {
            InputSystem.InputSystem.BeginFrame();
            Time.BeginFrame();
            Application.DeliverOtherThreadLogs();
            Lifecycle.RunStarts();
            Lifecycle.SendToStarted("Update");
            Coroutines.Tick(false);
            Lifecycle.SendToStarted("LateUpdate");
            Coroutines.Tick(true);
            Lifecycle.RunDestroys();
            Time.Advance();
        }

        /// <summary>True once the game called Application.Quit; ExitCode is the code it gave.</summary>
        public static bool QuitRequested => Application.quitRequested;
        public static int ExitCode => Application.exitCode;

        /// <summary>Quits like the player: OnApplicationQuit to every behaviour, Application.quitting, then the scene's
        /// objects are destroyed (OnDisable, OnDestroy) and PlayerPrefs saved.</summary>
        public static void Quit()
        {
            Application.quitRequested = true;
            Lifecycle.SendToAwoken("OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (GameObject go in Lifecycle.Roots()) Lifecycle.DestroyNow(go);
            PlayerPrefs.Save();
        }

        /// <summary>The window gained or lost focus: OnApplicationFocus to every behaviour.</summary>
        public static void Focus(bool focus)
        {
            Application.SetFocus(focus);
            Lifecycle.SendToAwoken("OnApplicationFocus", focus, typeof(bool));
        }

        /// <summary>The live root GameObjects, in creation order.</summary>
        public static IEnumerable<GameObject> RootGameObjects => Lifecycle.Roots();

        /// <summary>The UI object at the screen point, as uGUI's raycast finds it (null when there is none).</summary>
        public static GameObject UIObjectAt(Vector2 screenPoint) => EventSystems.EventSystem.Raycast(screenPoint);
    }
}
