using System.Collections.Generic;
using GameCommons.CustomContent;
using CyleMex.Client;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Game
{
    /// <summary>The Multiplayer menu's game type list: the server's published game types,
    /// paged the way packs and games are. What each host's list contains is decided by the
    /// servers' configs.</summary>
    public sealed class GameTypeBrowser
    {
        private readonly OnlineLobby online;
        private readonly GameTypeLibrary library;
        /// <summary>
        /// Keeps the description request for each hash, so a pane that is redrawn every frame asks
        /// the server only once; Refresh clears it.
        /// </summary>
        private readonly Dictionary<Hash32, PendingRequest> infoAsked = new Dictionary<Hash32, PendingRequest>();

        public GameTypeBrowser(OnlineLobby online, GameTypeLibrary library)
        {
            this.online = online;
            this.library = library;
        }

        private ClientSession Session => online.Session;
        private ClientContent Content => online.Session.Content;
        private GameTypeCatalog Catalog => online.GameTypes;

        /// <summary>The row that's clicked.</summary>
        public Hash32 Selected { get; private set; }

        /// <summary>Why there's no list at all right now ("Needs the online server" offline, "Leave
        /// the game room first" while in one), or null when the server's publishes can be asked for.</summary>
        public string WhyNotOnline()
        {
            if (!Session.IsOnline) { return "Needs the online server."; }
            return Session.InRoom ? "Leave the game room first." : null;
        }

        public string ServerName => Session.IsOnline ? (Session.Welcome.ServerName ?? "") : "";

        /// <summary>true only online, on a server whose policy takes published game types.</summary>
        public bool TakesPublishes => Session.IsOnline && Session.Welcome.GameTypePolicy == GameTypePolicy.Allowed;

        /// <summary>The rows of the page that's loaded: the server's types, minus those without a
        /// content hash and those hidden in the library.</summary>
        public System.Collections.Generic.List<GameTypeRef> Rows()
        {
            var rows = new System.Collections.Generic.List<GameTypeRef>();
            foreach (GameTypeRef t in Catalog.Types) {
                // A zero hash can't be selected, downloaded or looked up, so such rows are dropped
                // together with the hidden ones.
                if (!t.ContentHash.IsZero && !library.IsHidden(t.ContentHash)) { rows.Add(t); }
            }
            return rows;
        }

        public bool HasMore => Catalog.HasMore;
        public bool Loading => Catalog.Loading;
        public bool Loaded => Catalog.Loaded;

        public void Refresh()
        {
            // Cleared even while offline, so descriptions are asked for again the next time the
            // list can load.
            infoAsked.Clear();
            if (WhyNotOnline() == null) { Catalog.Refresh(); }
        }

        public void EnsureLoaded()
        {
            // Starts a load only when nothing is loaded or loading, so it is cheap to call every
            // frame.
            if (WhyNotOnline() == null && !Catalog.Loaded && !Catalog.Loading) { Catalog.Refresh(); }
        }

        public void More() => Catalog.More();

        /// <summary>The row for this hash, if it's on the page that's loaded: what Download needs,
        /// since the click has the hash and not the whole row.</summary>
        public bool TryGet(Hash32 hash, out GameTypeRef type)
        {
            // Scans only the filtered rows, so a hidden or hashless type is never found here even
            // if the catalog has it.
            foreach (GameTypeRef t in Rows()) {
                if (t.ContentHash == hash) { type = t; return true; }
            }
            type = default;
            return false;
        }

        public void Select(Hash32 hash)
        {
            Selected = hash;
            // Selecting requests the description ahead of time, so the pane may already have it
            // when drawn.
            if (!hash.IsZero) { Description(hash); }
        }

        public void ClearSelection() => Selected = default;

        /// <summary>The detail pane's description for this hash: asked for the first time it's shown
        /// (a GameTypeInfo reply), and null while that reply hasn't come yet, so the caller redraws
        /// instead of using the wrong wording. The catalog's own cache is checked first.</summary>
        public string Description(Hash32 hash)
        {
            // An info reply whose description is null shows as empty text, not as still loading.
            if (Catalog.TryGetInfo(hash, out GameTypeInfo info)) { return info.Description ?? ""; }
            // A request that finished without filling the catalog shows empty text, so the caller
            // stops waiting on it.
            if (infoAsked.TryGetValue(hash, out PendingRequest asked)) { return asked.IsDone ? "" : null; }
            if (WhyNotOnline() != null) { return null; }
            PendingRequest request = online.RequestGameTypeInfo(hash);
            // A null request is left unrecorded, so the next call tries again.
            if (request != null) { infoAsked[hash] = request; }
            return null;
        }

        public bool InLibrary(Hash32 hash) => library.Find(hash) != null;

        /// <summary>Why this row's Download button is off: offline or in a room, already in the
        /// library, or another download is running. null when it will download.</summary>
        public string WhyNotDownload(Hash32 hash)
        {
            string why = WhyNotOnline();
            if (why != null) { return why; }
            if (InLibrary(hash)) { return "It's in your game types already."; }
            // Only one library download runs at a time; the row that owns it shows its progress
            // text in place of a refusal.
            if (Content.LibraryBusy) {
                return Content.LibraryHash == hash ? Content.LibraryStatusText : "Wait for the other download to finish.";
            }
            return null;
        }

        public void Download(Hash32 hash)
        {
            if (WhyNotDownload(hash) == null) { online.DownloadGameType(hash); }
        }

        /// <summary>The line under this row's button, or null when another download owns the line.</summary>
        public string DownloadStatus(Hash32 hash)
            => hash.IsZero || Content.LibraryHash != hash ? null : Content.LibraryStatusText;

        public bool IsDownloading(Hash32 hash) => Content.LibraryBusy && Content.LibraryHash == hash;
        public int DownloadPercent => Content.LibraryPercent;

        /// <summary>Why this game type can't be published right now, in plain words (or null): only
        /// your own valid Mine types, on a connection where the server takes game types, when the
        /// server doesn't list it already and no exchange of yours is still in flight. A bad game type
        /// is refused locally.</summary>
        public string WhyNotPublish(GameTypeEntry entry)
        {
            if (entry == null || entry.Origin != GameTypeOrigin.Mine) { return "Only your own game types can be published."; }
            if (entry.Problems.Count > 0 || entry.Hash.IsZero) {
                return "Fix the game type first: " + (entry.Problems.Count > 0 ? entry.Problems[0] : "its files don't read");
            }
            string offline = WhyNotOnline();
            if (offline != null) { return offline; }
            GameTypePolicy policy = Session.Welcome.GameTypePolicy;
            // Forced and Official both turn publishes away, so the request is refused here before
            // it is sent.
            if (policy == GameTypePolicy.Forced) { return "This server only runs Standard."; }
            if (policy == GameTypePolicy.Official) { return "This server only lists its own game types."; }
            // one exchange at a time: the Publish button reads as busy until the first finishes.
            foreach (PendingRequest pending in online.Pending) {
                if (pending.Kind == RequestKind.PublishGameType) { return "Wait for the game type being published."; }
            }
            // the catalog's own list already has it: "publish" would be a second exchange for the same hash.
            return Catalog.Lists(entry.Hash) ? "It's on this server already: everyone can download it." : null;
        }

        /// <summary>The exchange in flight, or null when publishing is refused.</summary>
        public PendingRequest Publish(GameTypeEntry entry)
            => WhyNotPublish(entry) == null ? online.PublishGameType(entry.Hash) : null;

        /// <summary>"3 numbers · 12 scripts · 1 image", counting what a type changes, plus the number
        /// of removed files. "no changes" for a type that changes nothing.</summary>
        public static string ChangesLine(in GameTypeRef t)
        {
            var parts = new System.Collections.Generic.List<string>();
            if (t.TuningChanges > 0) { parts.Add(Count(t.TuningChanges, "number")); }
            if (t.LuaFiles > 0) { parts.Add(Count(t.LuaFiles, "script")); }
            if (t.JsonFiles > 0) { parts.Add(Count(t.JsonFiles, "data file")); }
            if (t.SpriteFiles > 0) { parts.Add(Count(t.SpriteFiles, "image")); }
            if (t.Removed > 0) { parts.Add($"{t.Removed} removed"); }
            // Example: 3 tuning changes, 12 Lua files and 1 sprite give "3 numbers · 12 scripts ·
            // 1 image".
            return parts.Count == 0 ? "no changes" : string.Join(" · ", parts);
        }

        /// <summary>
        /// Adds "s" for every count other than 1, so 0 would read "0 numbers"; callers only pass
        /// counts above zero.
        /// </summary>
        private static string Count(int n, string what) => $"{n} {what}" + (n == 1 ? "" : "s");
    }
}
