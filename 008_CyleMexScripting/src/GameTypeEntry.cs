using System;
using System.Collections.Generic;
using System.IO;
using GameCommons.CustomContent;

namespace CyleMex.Scripting
{
    /// <summary>One row of the game type menu: a shipped game type, or one of yours.</summary>
    public sealed class GameTypeEntry
    {
        public GameTypeOrigin Origin;

        /// <summary>Mine, unpacked: the folder to edit in place.</summary>
        public string Folder;

        /// <summary>Mine, archived: the .zip.</summary>
        public string File;

        public Hash32 Hash;
        public bool HasScripts;
        public bool HasArt;
        public int ArchiveBytes;

        /// <summary>The id is the game type's name inside Play.</summary>
        public string Id = "standard";

        public string Name = "Standard";
        public string Author = "";
        public string Version = "";
        public string Description = "";

        public GameTypeManifest Manifest;
        public DateTime LastUsedUtc;
        public readonly List<string> Problems = new List<string>();

        public bool IsStandard { get { return Origin == GameTypeOrigin.Standard; } }

        /// <summary>Only what you put in Mine, unpacked into a folder, can be edited in place.</summary>
        public bool IsEditable { get { return Origin == GameTypeOrigin.Mine && Folder != null; } }

        public bool IsReadOnly { get { return !IsEditable; } }

        /// <summary>Where the content is: a folder for a source game type, a file for a sealed one.</summary>
        public string Location { get { return Folder ?? File; } }

        public string Label
        {
            // Standard has no author or hash in its label; other entries are told apart by the
            // short hash even when names match.
            get { return IsStandard ? Name : Name + (string.IsNullOrEmpty(Author) ? "" : " · " + Author) + " · #" + Hash.Short; }
        }

        public override string ToString() { return Label; }
    }
}
