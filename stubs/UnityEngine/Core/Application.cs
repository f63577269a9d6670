// Stand-in for UnityEngine.Application and RuntimePlatform.
using System;
using System.Collections.Concurrent;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Action<bool> focusChanged;

        private static readonly ConcurrentQueue<(string, string, LogType)> otherThreadLogs = new ConcurrentQueue<(string, string, LogType)>();
        private static int mainThread = Environment.CurrentManagedThreadId;
        internal static bool quitRequested;
        internal static int exitCode;

        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        public static string persistentDataPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "CyleMex");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string version => "1.0";
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused { get; private set; } = true;
        /// <summary>
        /// Fixed at LinuxPlayer in this stub, while Unity reports the platform the game is actually
        /// running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        public static void Quit() => Quit(0);

        /// <summary>
        /// Unlike Unity, which closes the player, this stub only records the request. The first
        /// call's exit code is kept, and later calls are ignored.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (quitRequested) return;
            quitRequested = true;
            Application.exitCode = exitCode;
        }

        /// <summary>
        /// Unity opens the URL with the system's handler, while this stub only writes it to the
        /// log.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        /// <summary>logMessageReceived is raised on the main thread only, like Unity: other threads' messages wait for the next frame.</summary>
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            if (Environment.CurrentManagedThreadId == mainThread) logMessageReceived?.Invoke(condition, stackTrace, type);
            else otherThreadLogs.Enqueue((condition, stackTrace, type));
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }

        internal static void DeliverOtherThreadLogs()
        {
            while (otherThreadLogs.TryDequeue(out var m)) logMessageReceived?.Invoke(m.Item1, m.Item2, m.Item3);
        }

        internal static void RaiseQuitting() => quitting?.Invoke();

        internal static void SetFocus(bool focus)
        {
            isFocused = focus;
            focusChanged?.Invoke(focus);
        }

        internal static void Reset()
        {
            mainThread = Environment.CurrentManagedThreadId;
            otherThreadLogs.Clear();
            logMessageReceived = null;
            logMessageReceivedThreaded = null;
            quitting = null;
            focusChanged = null;
            quitRequested = false;
            exitCode = 0;
            isFocused = true;
            targetFrameRate = -1;
            runInBackground = false;
        }
    }
}
