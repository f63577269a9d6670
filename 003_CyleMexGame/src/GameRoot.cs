using UnityEngine;

namespace CyleMex.Game
{
    /// <summary>The game: the one object that owns and drives everything. Bootstrap creates it once the first scene has loaded.</summary>
    public sealed class GameRoot : MonoBehaviour
    {
        public static GameRoot Instance { get; private set; }

        /// <summary>The boot-time progress screen.</summary>
        public LoadingScreen Loading { get; private set; }

        private void Awake()
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            UIFactory.Font = Font.CreateDynamicFontFromOSFont("Arial", 32);
            UIFactory.EnsureEventSystem();
            Loading = LoadingScreen.Create(transform, Application.version);
            Loading.Stage("Loading...", 0, 1, 5);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
