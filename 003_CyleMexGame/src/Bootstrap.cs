using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.Rendering;

namespace CyleMex.Game {
    public static class Bootstrap {
        /// <summary>
        /// Runs once the first scene has loaded. Quits if a GameRoot is already there, so there is
        /// only ever one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Boot() {
            // No scene sits open behind the game any more, so after the first one closes there is nothing left to carry the game.
            if (GameRoot.Instance != null || Object.FindAnyObjectByType<GameRoot>() != null) return;
            // Records whether Unity's splash screen was still showing at this point.
            StartupClock.Mark(SplashScreen.isFinished ? "first scene loaded" : "first scene loaded (Unity's splash still showing)");
            // The game is this one object, exactly as if it were carried in by hand.
            new GameObject("CyleMex").AddComponent<GameRoot>();
        }
    }
}
