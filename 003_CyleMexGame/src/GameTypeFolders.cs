using System;
using System.IO;
using GameCommons.Unity;
using CyleMex.Scripting;
using UnityEngine;

namespace CyleMex.Game
{
    /// <summary>The game types folder the game actually reads: in its own folder ("Custom"),
    /// with Maps and Saves inside. The autotest names its own folder instead.
    ///
    /// One-time copies move anything from the earlier "GameTypes" folders (next to the game, and
    /// in the persistent data folder) to here: copies only, never deletes the old one: if you've
    /// been putting a pack in either, it's still there for you to move yourself.</summary>
    public static class GameTypeFolders
    {
        public const string FolderName = "Custom";
        private const string OldFolderName = "GameTypes";

        /// <summary>Where the Creator reads, saves and launches: under "Custom" in the content
        /// folder. <paramref name="autotestDir"/> is the autotest's folder: everything else is one
        /// place. Outside the editor, one-time copies from the earlier "GameTypes" folders (next to
        /// the game and in the persistent data folder).</summary>
        public static string Root(string autotestDir)
        {
            // The autotest folder skips the copies from older folders, so a test run never takes
            // in a player's old packs.
            if (autotestDir != null) { return Path.Combine(autotestDir, FolderName); }
            string root = UnityContentFolders.Root(FolderName, null);
            // Skipped in the editor, so older folders are copied only in built players.
            if (!Application.isEditor) {
                // The folder next to the game is copied before the one in persistent data; both go
                // into the same root.
                Migrate(Path.Combine(UnityContentFolders.GameFolder(), OldFolderName), root);
                Migrate(Path.Combine(Application.persistentDataPath, OldFolderName), root);
            }

            return root;
        }

        public static string Maps(string root) => Path.Combine(root, "Maps");
        public static string Saves(string root) => Path.Combine(root, "Saves");

        private static void Migrate(string old, string root)
        {
            try {
                // Runs on every start; whether a copy is redone is up to GameTypeMigration, and
                // only a non-zero count is logged.
                int copied = GameTypeMigration.Migrate(old, root);
                if (copied > 0) { Debug.Log($"[Custom] Copied {copied} game types and files from {old} to {root}."); }
            } catch (Exception e) {
                // a failed copy is tried again next start: logging is enough.
                Debug.LogWarning($"[Custom] Copying the game types in {old} to {root} failed (the next start tries again): {e.Message}");
            }
        }
    }
}
