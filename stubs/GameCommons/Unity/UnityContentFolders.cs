// Stand-in for the maker's GameCommons library (GameCommons.Unity): where custom content lives beside the game.
using System;
using System.IO;

namespace GameCommons.Unity
{
    public static class UnityContentFolders
    {
        /// <summary>The folder the game runs from.</summary>
        public static string GameFolder() => Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);

        /// <summary>A content folder by name: beside the game, or under <paramref name="parent"/>; the player's data folder
        /// when the game's own cannot be written.</summary>
        public static string Root(string name, string parent)
        {
            string path = Path.Combine(parent ?? GameFolder(), name);
            try { Directory.CreateDirectory(path); return path; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                path = Path.Combine(UnityEngine.Application.persistentDataPath, name);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>Shows a folder to the player; here there is no file browser, so it is made and named in the log.</summary>
        public static void Open(string folder)
        {
            Directory.CreateDirectory(folder);
            UnityEngine.Debug.Log("[Folders] " + Path.GetFullPath(folder));
        }
    }
}
