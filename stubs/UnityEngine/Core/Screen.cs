// Stand-in for UnityEngine.Screen, Cursor and QualitySettings: one 1920x1080 display, nothing shown.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct RectInt
    {
        public int x, y, width, height;
        public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct DisplayInfo : System.IEquatable<DisplayInfo>
    {
        public ulong handle;
        public int width, height;
        public RefreshRate refreshRate;
        public RectInt workArea;
        public string name;

        public bool Equals(DisplayInfo o) => handle == o.handle && width == o.width && height == o.height && name == o.name;
        public override bool Equals(object o) => o is DisplayInfo d && Equals(d);
        public override int GetHashCode() => handle.GetHashCode();
    }

    public static class Screen
    {
        private static readonly DisplayInfo display = new DisplayInfo
        {
            handle = 1, width = 1920, height = 1080, name = "Display 1",
            refreshRate = new RefreshRate { numerator = 60, denominator = 1 },
            workArea = new RectInt(0, 0, 1920, 1080),
        };

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static DisplayInfo mainWindowDisplayInfo => display;
        public static Vector2Int mainWindowPosition { get; private set; }

        /// <summary>
        /// Always fills the list with this one fixed display, unlike Unity, which lists each
        /// connected display.
        /// </summary>
        public static void GetDisplayLayout(List<DisplayInfo> displayLayout)
        {
            displayLayout.Clear();
            displayLayout.Add(display);
        }

        /// <summary>
        /// Only stores the position and ignores the display argument, so no window moves, unlike
        /// Unity, which moves the main window there.
        /// </summary>
        public static AsyncOperation MoveMainWindowTo(in DisplayInfo display, Vector2Int position)
        {
            mainWindowPosition = position;
            return new AsyncOperation();
        }

        internal static void Reset()
        {
            width = 1920;
            height = 1080;
            fullScreen = false;
            fullScreenMode = FullScreenMode.Windowed;
            mainWindowPosition = Vector2Int.zero;
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
