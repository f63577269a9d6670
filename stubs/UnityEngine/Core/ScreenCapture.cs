// Stand-in for UnityEngine.ScreenCapture and UnityEngine.Rendering.SplashScreen: nothing is drawn, so a screenshot
// is a blank placeholder PNG and the splash screen is always over.
using System.IO;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);

        public static void CaptureScreenshot(string filename, int superSize)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            Directory.CreateDirectory(dir);
            var blank = new Texture2D(Screen.width / 10, Screen.height / 10);
            File.WriteAllBytes(filename, ImageConversion.EncodeToPNG(blank));
        }
    }
}

namespace UnityEngine.Rendering
{
    public static class SplashScreen
    {
        public static bool isFinished => true;
    }
}
