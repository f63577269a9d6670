using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using GameCommons.CustomContent;
using CyleMex.Client;
using CyleMex.Game;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.InputSystem;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Game
{
    /// <summary>
    /// The client's common room. Owns the server connection, the two room implementations, and the
    /// models the views render. Views are dumb: every button calls a method here, and every change
    /// to the shown state raises a typed change on a <see cref="LobbyModel"/>.
    /// </summary>
    public sealed class MasterRoomController : ILobbyActions, IGameTypesActions, IDisposable
    {
        private const double WaitingDelaySeconds = 0.25;
        private readonly IGameFlow flow;
        private ContentDatabase content;
        private readonly AssetService assets;
        private readonly MenuHost menus;
        private readonly AudioService audio;
        private readonly bool keepWindowMode; // launched windowed on purpose
        private readonly ClientSession session;
        private readonly ClientConfig clientConfig;
        private readonly BadWords badWords;
        /// <summary>
        /// Hashes of game types whose copied scripts the player agreed to run. These are kept for
        /// this run only and never saved.
        /// </summary>
        private readonly HashSet<Hash32> othersScriptsAccepted = new HashSet<Hash32>();
        private string serverOverride; // -nq-server for this run
        private string lastDisconnectLine;
        private RoomSettings lastSettings;
        private OfflineRoom localRoom;
        private OnlineRoom onlineRoom;
        private readonly ServerHop hop;
        private readonly HostingService hosting;
        private readonly LanBrowser lan = new LanBrowser();
        private readonly IContentSource baseSource;
        /// <summary>
        /// The password and spectator choice from the last join or quick match. OnIntroduced uses
        /// them when the server introduces a host to hop to.
        /// </summary>
        private string introPassword = "";
        private bool introAsSpectator;
        /// <summary>
        /// Set on entering an online room. SetUpSeat then seats the player once, after the room's
        /// state and content are ready.
        /// </summary>
        private bool setUpSeat;
        /// <summary>
        /// The content error that made this client leave an online room. OnRoomExited shows it in
        /// place of the server's exit message.
        /// </summary>
        private string contentFailure;
        private RoomContentState shownContentState;
        private PendingRequest publishRequest;
        private string publishName;
        /// <summary>What's remembered per game type under "Do you want to see this game type's art?".</summary>
        private const string ArtShow = "show", ArtHide = "hide";

        /// <summary>The Fighter Editor, built on first open.</summary>
        private CharacterCreator creator;

        /// <summary>One fighter offered for <see cref="TryCharacter"/>'s next open, not kept for later.</summary>
        private string tryClass;

        /// <summary>The offline room waiting for its game type to load, and where to go once it has.</summary>
        private RoomSettings pendingOffline;
        private bool pendingOfflineToRoom;

        public LobbyModel Model { get; } = new LobbyModel();
        public ClientProfile Profile { get; }
        public ClientSession Session => session;
        public OnlineLobby Online { get; }
        public OfflineRoom LocalRoom => localRoom;
        public OnlineRoom OnlineRoom => onlineRoom;
        public DirectoryModel Games => Online.Games;

        /// <summary>Games whose host's live beacons reached this PC, with no server involved.</summary>
        public System.Collections.Generic.IReadOnlyList<LanBrowser.LanGame> LanGames => lan.Games;
        public ServerHop Hop => hop;
        public HostingService Hosting => hosting;

        /// <summary>-nq-server for this run, or null.</summary>
        public string ServerOverride => serverOverride;
        public bool MenuOpen => menus.IsOpen;

        /// <summary>Raised when the content the room plays on changes.</summary>
        public event Action<ContentDatabase> RoomContentChanged;

        // ==============================================================================================
        // Lifecycle
        // ==============================================================================================

        public MasterRoomController(IGameFlow flow, ContentDatabase content, AssetService assets,
            MenuHost menus, AudioService audio, string profilePath, bool keepWindowMode,
            IContentSource baseContent = null, string gameTypesRoot = null)
        {
            this.flow = flow;
            this.content = content;
            this.assets = assets;
            this.menus = menus;
            this.audio = audio;
            this.keepWindowMode = keepWindowMode;
            this.baseSource = baseContent;
            Profile = ClientProfile.Load(profilePath);
            Model.Version = Application.version;
            Model.PlayerName = Profile.name ?? "";
            ApplyAudio();
            ApplyVsync();
            // When the launch chose the mode, the screen is left alone and the profile follows it.
            // Otherwise the profile drives the screen, unless the run keeps its window.
            if (LauncherChoseWindow())
            {
                // The launcher's fullscreen box decided the screen mode: the profile copies that
                // answer, so the screen, the menu and the profile agree from the first frame.
                if (Profile.fullscreen != Screen.fullScreen)
                {
                    Profile.fullscreen = Screen.fullScreen;
                    // The profile is saved only when the launch's answer differs from what it
                    // held.
                    Profile.Save();
                }
            }
            else if (!keepWindowMode && Screen.fullScreen != Profile.fullscreen)
            {
                Screen.fullScreen = Profile.fullscreen;
            }
            badWords = LoadBadWords();
            clientConfig = ClientConfig.Load(
                Path.Combine(Application.streamingAssetsPath, "Config", "client.json"), out var configError);
            if (configError != null) Debug.LogWarning("[Lobby] client.json: " + configError);
            // BuildId always follows the running application's version, whatever client.json says.
            clientConfig.BuildId = Application.version; // one build: the client always runs the real version
            clientConfig.TuneNet = CommandLineLatency();
            // The connection offers the hash of the content loaded at start. SetContent updates it
            // later.
            clientConfig.BaseHash = content.BaseHash;
            serverOverride = CommandLineServer();
            session = new ClientSession(clientConfig);
            session.StateChanged += _ => RefreshConnection();
            session.StateChanged += s => StartupClock.Mark("server connection " + s);
            session.Welcomed += OnWelcomed;
            session.ChatReceived += OnChat;
            session.OnlineCountChanged += _ => RefreshConnection();
            session.NoticeReceived += n => AddLine(ChatTab.General, ChatLineKind.System,
                n.Seconds > 0 ? $"{n.Text} ({n.Seconds} s)" : n.Text);
            session.Disconnected += OnDisconnected;
            session.Content.StandardPresentation = content;
            // Game types need both a base source and a folder. A library that fails to build is
            // logged, and the lobby runs without game types: Library, Workspace and Browser stay
            // null.
            if (baseContent != null && gameTypesRoot != null)
            {
                try
                {
                    Library = new GameTypeLibrary(gameTypesRoot, baseContent) { Maps = new MapLibrary(GameTypeFolders.Maps(gameTypesRoot)) };
                    session.Content.Library = Library;
                    session.Content.BaseSource = baseContent;
                    Workspace = new GameTypeWorkspace(Library, baseContent, content,
                        () => Profile.name ?? "");
                    Workspace.PracticeReady += OnTypePracticeReady;
                    Workspace.RoomReady += OnOfflineTypeReady;
                    Workspace.Failed += ShowError;
                    Workspace.Validated += OnTypeValidated;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Lobby] The game type library is unavailable: " + e.Message);
                }
            }
            session.Content.RoomContentReady += OnRoomContentReady;
            session.Content.RoomContentFailed += OnRoomContentFailed;
            session.Content.ProgressChanged += OnRoomContentProgress;
            session.Content.LibraryChanged += () => Model.Raise(LobbyChange.Directory);
            session.Content.LibraryDownloadEnded += OnLibraryDownloadEnded;
            // Quick Match's "skip scripted" follows the saved script policy from the start.
            // SetBlockCustomScripts keeps the two in step afterwards.
            Online = new OnlineLobby(session) { QuickMatchSkipsScripted = Profile.Policy.BlockCustomScripts };
            Online.Changed += OnOnlineChanged;
            Online.RoomEntered += OnRoomEntered;
            Online.RoomExited += OnRoomExited;
            Online.RequestFailed += OnRequestFailed;
            if (Library != null) Browser = new GameTypeBrowser(Online, Library);
            hop = new ServerHop(session);
            hop.Ended += OnHopEnded;
            hop.Changed += OnHopChanged;
            session.Introduced += OnIntroduced;
            // Hosting on this PC uses the same base content and word list as the lobby.
            SavesRoot = gameTypesRoot != null ? GameTypeFolders.Saves(gameTypesRoot) : null;
            // Hosting needs base content. An auto-pilot run with an output folder hosts on
            // loopback only.
            hosting = baseContent == null ? null : new HostingService(baseContent, Application.version, badWords)
                { LoopbackOnly = AutoPilot.RequestedOutputDir() != null, SavesRoot = SavesRoot };
            AddLine(ChatTab.General, ChatLineKind.System,
                "Welcome to CyleMex! Practice any fighter, or create a custom game with bots.");
            // With no saved name there is no connection. A required name popup asks first, and
            // SubmitName connects once a name is accepted.
            if (Profile.HasName) Connect();
            else Model.Popups.Add(new PopupRequest { Kind = PopupKind.Name, Required = true });
            RefreshConnection();
        }

        public void Dispose()
        {
            hosting?.Dispose();
            lan.Dispose();
            hop.Dispose();
            Online.Dispose();
            session.Dispose();
        }

        /// <summary>
        /// Online rooms play the downloader's presentation, falling back to standard while it is
        /// null. Offline rooms play their own content.
        /// </summary>
        public CyleMex.Scripting.ContentDatabase RoomContent =>
            onlineRoom != null ? session.Content.RoomPresentation ?? content
                : localRoom?.Content ?? content;

        /// <summary>The game type playing now, online or offline; null when the game is the standard one.</summary>
        public RoomTypeInfo RoomType
        {
            get
            {
                var local = localRoom?.Package;
                // An offline room on a type reports from its package. An online room reports from
                // the server's room model, and only while the session is still in the room.
                if (onlineRoom == null && local != null)
                    return new RoomTypeInfo
                    {
                        Hash = local.Hash, Name = local.Manifest.Name ?? "",
                        Author = local.Manifest.Author ?? "", Version = local.Manifest.Version ?? "",
                        HasScripts = local.HasScripts, HasArt = local.HasArt, ArtShown = assets.ShownArt == local.Hash
                    };
                if (onlineRoom == null || !session.InRoom) return null;
                var type = onlineRoom.Model.GameType;
                // A zero content hash online means the standard game, which has no type info.
                if (type.ContentHash.IsZero) return null;
                return new RoomTypeInfo
                {
                    Hash = type.ContentHash, Name = type.Name ?? "", Author = type.Author ?? "",
                    Version = type.Version ?? "", HasScripts = type.HasScripts, HasArt = type.HasArt,
                    ArtShown = assets.ShownArt == type.ContentHash
                };
            }
        }

        /// <summary>True when this game type is hidden here: hidden in the library, or blocked after a crash.</summary>
        public bool IsGameTypeHidden(ulong hashPrefix) =>
            (Library != null && Library.IsHiddenPrefix(hashPrefix)) ||
            (hashPrefix != 0 && Profile.Policy.CrashBlocked.Any(h => h.Prefix == hashPrefix));

        /// <summary>Shows or hides the current downloaded game type's art, and remembers the answer
        /// for everyone who plays it again.</summary>
        public void ToggleRoomArt()
        {
            var package = RoomPackage;
            if (package == null || !package.HasArt || Library == null) return;
            // The new state is the opposite of what shows now. When this package's art is the one
            // shown, the click hides it; otherwise it shows it.
            bool show = assets.ShownArt != package.Hash; // not currently shown: this click shows it
            // Your own type in an offline room toggles its art directly, with nothing remembered.
            // Any other type stores the choice by hash, so every later room on those bytes follows
            // it.
            if (onlineRoom == null && Library.Find(package.Hash)?.Origin == GameTypeOrigin.Own)
            {
                assets.SetPackageArt(package, show);
            }
            else
            {
                Library.SetArtChoice(package.Hash, show ? ArtShow : ArtHide);
                ApplyRoomArt(false);
            }
            RefreshTypeState();
        }

        /// <summary>A game type's public details (name, author, rating, play count, why it can't run
        /// here), for the game list: filled from the server's catalogue, asked for once otherwise.</summary>
        public bool TryGetGameTypeInfo(ulong hashPrefix, out GameTypeInfo info)
        {
            info = default;
            // A zero prefix is the standard type, which has no catalogue entry.
            if (hashPrefix == 0) return false;
            var hash = Hash32.FromPrefix(hashPrefix);
            if (Online.GameTypes.TryGetInfo(hash, out info)) return true;
            // The details are asked for only while connected and outside a room. Until they
            // arrive, this returns false and the caller asks again on a later refresh.
            if (session.State == ClientState.Connected && !session.InRoom)
                Online.RequestGameTypeInfo(hash);
            return false;
        }

        /// <summary>True when this game type's bytes are already here: open it without a download.</summary>
        public bool HasGameType(ulong hashPrefix) => Library?.FindByPrefix(hashPrefix) != null;

        /// <summary>Reports a game type to the server's moderators, and hides it from this
        /// client's lists.</summary>
        public void ReportGameType(Hash32 hash, string typeName)
        {
            if (hash.IsZero) return;
            var request = new PopupRequest
            {
                Kind = PopupKind.Report,
                Title = "Report game type",
                Message = $"What's wrong with \"{SafeText.Clean(typeName)}\"? It will be hidden for" +
                    " you, and the server's moderators will look at it.",
                Yes = "Report", No = "Cancel",
            };
            request.Answer = yes => { if (yes) SendReport(hash, request.Reason, request.Note); };
            Popup(request);
        }

        private void SendReport(Hash32 hash, ReportReason reason, string note)
        {
            if (session.State == ClientState.Connected)
            {
                session.ReportGameType(hash, reason, note);
                AddLine(ChatTab.General, ChatLineKind.System,
                    "Thanks: the report went to the server's moderators, and that game type is hidden" +
                    " for you.");
            }
            else
            {
                Library?.Hide(hash);
                AddLine(ChatTab.General, ChatLineKind.System,
                    "That game type is hidden for you. (Not connected: the report couldn't be sent.)");
            }
            // If it's the game playing now: take back its art without waiting for the server.
            if (session.Content.RoomPackage != null && session.Content.RoomHash.Prefix == hash.Prefix)
                ApplyRoomArt(false);
            RefreshTypeState();
            Model.Raise(LobbyChange.Chat | LobbyChange.Directory);
        }

        public void Tick()
        {
            session.Update();
            Online.Update();
            Workspace?.Update();
            hop.Update(session.Now);
            // A LAN list change raises a directory change only while browsing is active, which is
            // only on the Join screen.
            if (lan.Active && lan.Update()) Model.Raise(LobbyChange.Directory);
            // A hosting service whose game ended on its own is stopped here. Its listener and
            // state then close on the next tick.
            if (hosting != null && hosting.Ended) hosting.Stop();
            RefreshWhere();
            SyncWaiting();
            Model.PingMs = session.PingMs;
            // The retry countdown rounds up. 0.2 s left shows 1, and 0 s left shows 0. A change is
            // raised only when the whole-second value changes, not every frame.
            int seconds = (int)Mathf.Ceil((float)session.RetryInSeconds);
            if (seconds != Model.RetrySeconds) { Model.RetrySeconds = seconds; Model.Raise(LobbyChange.Connection); }
        }

        /// <summary>Backs out one level: closes the top popup, or steps out of the menu screens.</summary>
        public void Escape()
        {
            var popup = Model.TopPopup;
            if (popup != null)
            {
                if (!popup.Required) Answer(popup, false);
                return;
            }
            // While a field is being typed in, Escape finishes that; it doesn't back out of the editor.
            if (Model.Screen == ContentScreen.CharacterCreator && TypingInAField()) return;
            if (Model.Screen == ContentScreen.CreateCustom || Model.Screen == ContentScreen.EditSettings
                || Model.Screen == ContentScreen.JoinCustom || Model.Screen == ContentScreen.GameTypes
                || Model.Screen == ContentScreen.TuningEditor
                || Model.Screen == ContentScreen.CharacterCreator) Back();
            else ToggleOptions();
        }

        /// <summary>True while a UI text field has the keyboard: Escape and quick keys defer to it.</summary>
        private static bool TypingInAField() => TextFocus.Recently;

        /// <summary>The word filter shipped with the client. A missing or unreadable list filters nothing.</summary>
        private static BadWords LoadBadWords()
        {
            string path = Path.Combine(Application.streamingAssetsPath, "Data", "System", "badWords.xml");
            try { return File.Exists(path) ? BadWords.Load(path) : BadWords.None; }
            catch (Exception e) { Debug.LogWarning("[Lobby] word list " + path + ": " + e.Message); return BadWords.None; }
        }

        /// <summary>-nq-latency N: every packet this client sends and receives waits N ms, so message
        /// latency can be reproduced on one machine.</summary>
        private static Action<NetConfig> CommandLineLatency()
        {
            var args = System.Environment.GetCommandLineArgs();
            int flag = Array.IndexOf(args, "-nq-latency");
            // A missing, non-numeric, zero or negative value after the flag means no simulated
            // latency: null leaves the net config untouched.
            if (flag < 0 || flag + 1 >= args.Length || !int.TryParse(args[flag + 1], out int ms) || ms <= 0)
                return null;
            // A requested latency is capped at 2000 ms. For example, "-nq-latency 5000" runs at
            // 2000 ms, that is 2.0 s per packet.
            ms = Math.Min(ms, 2000); // a mistyped number must not freeze the link for a minute
            Debug.Log($"[Lobby] -nq-latency: every packet waits {ms} ms");
            // Milliseconds are turned into seconds. 150 becomes 0.15.
            return net => net.SimulatedLatency = ms / 1000.0;
        }

        /// <summary>True when the launch said which screen mode to use, either way.</summary>
        private static bool LauncherChoseWindow()
        {
            // Either launcher flag means the launch decided the screen mode. Their letter case is
            // ignored.
            return System.Environment.GetCommandLineArgs().Any(a =>
                a.Equals("-screen-fullscreen", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("-window-mode", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>-nq-server: point this client at another server for the whole run.</summary>
        private static string CommandLineServer()
        {
            var args = System.Environment.GetCommandLineArgs();
            int flag = Array.IndexOf(args, "-nq-server");
            // A flag given as the last argument has no value, so it counts as absent.
            return flag >= 0 && flag + 1 < args.Length ? args[flag + 1] : null;
        }

        /// <summary>The server the client talks to: the run's override, the profile's choice, or the config's.</summary>
        public string ServerAddress
        {
            get
            {
                // The run's -nq-server wins. Then comes the profile's saved server, unless it is
                // blank. Then the config's label.
                string address = serverOverride;
                if (address == null)
                {
                    if (!string.IsNullOrWhiteSpace(Profile.server)) return Profile.server;
                    address = clientConfig.ServerLabel;
                }
                return address;
            }
        }

        // ==============================================================================================
        // Connection and identity
        // ==============================================================================================

        private void Connect()
        {
            if (!Profile.HasName) return;
            // "-nq-server host:port" must win over whatever the profile saved last
            // time: the player's saved choice stays for their own runs, without the flag.
            if (ClientConfig.TryParseAddress(ServerAddress, out string host, out int port))
                session.Connect(host, port, Profile.name, Profile.SecretBytes());
            else session.Connect(Profile.name, Profile.SecretBytes());
            RefreshConnection();
        }

        /// <summary>Reconnect right now, instead of waiting out the backoff that follows a
        /// 'You're already online' disconnect (someone who quit an online match without leaving it
        /// holds the seat on the server until it times out).</summary>
        public void RetryConnect()
        {
            if (session.State == ClientState.ReconnectWait) session.RetryNow();
            else Connect();
        }

        private void RefreshConnection()
        {
            // A client waiting out a reconnect backoff is shown as offline, not connecting.
            // RetrySeconds gives the countdown.
            Model.Connection = session.State switch
            {
                ClientState.Connected => ServerStatus.Connected,
                ClientState.Disconnected => ServerStatus.Offline,
                ClientState.ReconnectWait => ServerStatus.Offline,
                _ => ServerStatus.Connecting,
            };
            // During a hop with a known address, that game is shown. Otherwise the label the
            // server gave is shown, falling back to the configured address.
            Model.ServerAddress = hop.Active && hop.Address.Length > 0
                ? $"{hop.Label} ({hop.Address})"
                : string.IsNullOrEmpty(session.ServerLabel) ? ServerAddress : session.ServerLabel;
            // Until the hop has got past Reaching, the kind still reads "Online".
            Model.ConnectionKind = hop.Active && hop.State != HopState.Reaching
                ? hop.Kind == HopKind.Hosted ? "Hosting" : hop.Kind == HopKind.Match
                    ? hop.Relayed ? "Via the server" : "Direct" : "LAN"
                : "Online";
            Model.ServerName = session.IsOnline ? session.Welcome.ServerName : "";
            Model.Motd = session.IsOnline ? session.Welcome.Motd : "";
            Model.OnlineCount = session.OnlineCount;
            Model.OfflineReason = session.LastDisconnect?.Message;
            Model.RetrySeconds = (int)Mathf.Ceil((float)session.RetryInSeconds);
            Model.Raise(LobbyChange.Connection);
        }

        private void OnWelcomed(ServerWelcome w)
        {
            StartupClock.Mark("welcomed by the server");
            // The General log is cleared on every welcome, reconnects included. lastDisconnectLine
            // is reset, so the next disconnect is always logged.
            Model.General.Clear(); // the General log starts fresh on every connection
            lastDisconnectLine = null;
            if (!string.IsNullOrEmpty(w.Name)) Model.PlayerName = w.Name;
            RefreshConnection();
            Model.Raise(LobbyChange.Chat | LobbyChange.Identity);
        }

        private void OnChat(ChatChannel channel, System.Collections.Generic.IReadOnlyList<ChatLine> lines)
        {
            // Match chat that arrives after leaving the online room is dropped, not added to the
            // empty Game tab.
            if (channel == ChatChannel.Match && onlineRoom == null) return; // a late line after leaving
            var tab = channel == ChatChannel.Match ? ChatTab.Game : ChatTab.General;
            var log = Model.Log(tab);
            foreach (var line in lines)
                log.Add(new ChatEntry
                {
                    Time = DateTimeOffset.FromUnixTimeSeconds(line.UnixTime).LocalDateTime,
                    Kind = line.Kind, Name = line.Name, Text = badWords.Filter(line.Text),
                });
            if (Model.Tab != tab) log.Unread = true;
            // The startup clock is marked once, on the server's own "has connected" line for this
            // player's name.
            if (!StartupClock.Finished && lines.Any(l => l.Kind == ChatLineKind.System &&
                    l.Text == Model.PlayerName + " has connected"))
                StartupClock.Mark("chat shows \"" + Model.PlayerName + " has connected\"");
            Model.Raise(LobbyChange.Chat);
        }

        private void OnDisconnected(DisconnectInfo info)
        {
            // The same disconnect message, repeated on every failed retry, is written to chat only
            // once in a row.
            if (info.Message != lastDisconnectLine)
                AddLine(ChatTab.General, ChatLineKind.Error, info.Message);
            lastDisconnectLine = info.Message;
            // A "name" disconnect updates the open name popup with the server's reason, or opens a
            // new one. That new one is not Required, unlike the first-launch prompt.
            if (info.Code == "name")
            {
                var existing = Model.Popups.FirstOrDefault(p => p.Kind == PopupKind.Name);
                if (existing != null) existing.Message = info.Message;
                else Model.Popups.Add(new PopupRequest { Kind = PopupKind.Name, Message = info.Message });
                Model.Raise(LobbyChange.Popups);
            }
            RefreshConnection();
        }

        private void AddLine(ChatTab channel, ChatLineKind kind, string text, string name = null)
        {
            var log = Model.Log(channel);
            log.Add(new ChatEntry { Time = DateTime.Now, Kind = kind, Name = name ?? "", Text = text });
            if (Model.Tab != channel) log.Unread = true;
            Model.Raise(LobbyChange.Chat);
        }

        /// <summary>Strips color and control markup and caps the length: the server mirrors this, but the
        /// local-only Game log never passes through it.</summary>
        public void SendChat(string text)
        {
            // The text is cleaned first, so the emptiness check and the 160-character cap apply to
            // what would be sent. For example, 200 clean characters send the first 160.
            text = SafeText.Clean(text, false);
            if (text.Length == 0) return;
            if (text.Length > 160) text = text.Substring(0, 160);
            if (Model.Tab == ChatTab.Game)
            {
                if (onlineRoom != null)
                {
                    if (!session.SendChat(ChatChannel.Match, text))
                        AddLine(ChatTab.Game, ChatLineKind.Error, "Not connected to the server.");
                }
                else if (localRoom != null)
                    AddLine(ChatTab.Game, ChatLineKind.Chat, badWords.Filter(text), Profile.name);
                return;
            }
            if (!session.SendChat(ChatChannel.General, text))
                AddLine(ChatTab.General, ChatLineKind.Error, "Not connected to the server.");
        }

        public void ShowChatTab(ChatTab channel)
        {
            // The Game tab exists only inside a room. Asking for it outside one leaves the current
            // tab.
            if (channel == ChatTab.Game && !Model.InRoom) return; // no Game tab outside a room
            Model.Tab = channel;
            Model.Log(channel).Unread = false;
            Model.Raise(LobbyChange.Chat);
        }

        // ==============================================================================================
        // Online flow
        // ==============================================================================================

        private void OnOnlineChanged(OnlineChange change)
        {
            var changes = LobbyChange.None;
            if ((change & (OnlineChange.Games | OnlineChange.GameTypes | OnlineChange.Closed)) != 0)
                changes |= LobbyChange.Directory;
            // A room or membership change repaints the online room and retries the one-time seat
            // setup. Both apply only while this client is in an online room.
            if ((change & (OnlineChange.Room | OnlineChange.Membership)) != 0 && onlineRoom != null)
            {
                onlineRoom.Refresh();
                SetUpSeat();
                changes |= LobbyChange.Room;
            }
            if ((change & (OnlineChange.Pending | OnlineChange.Room | OnlineChange.State)) != 0)
                changes |= LobbyChange.Pending;
            if ((change & OnlineChange.State) != 0)
            {
                // Connection state changes can end or start pending requests, so the waiting
                // popups are resynced and a finished publish is checked.
                SyncWaiting();
                CheckPublished();
            }
            Model.Raise(changes);
        }

        private void OnRoomEntered(RoomModel room)
        {
            // Entering an online room drops any offline room reference. Only one room exists at a
            // time.
            localRoom = null;
            onlineRoom = new OnlineRoom(room);
            setUpSeat = true;
            contentFailure = null;
            Model.Room = onlineRoom;
            Model.Game.Clear();
            Model.Tab = ChatTab.Game;
            GoTo(ContentScreen.Room);
            Model.Raise(LobbyChange.Chat | LobbyChange.Screen | LobbyChange.Room | LobbyChange.Pending);
        }

        private void OnRoomExited(RoomExit exit)
        {
            // A second exit for a room already left does nothing.
            if (onlineRoom == null) return;
            onlineRoom = null;
            setUpSeat = false;
            if (Model.Room is OnlineRoom) Model.Room = null;
            Model.Game.Clear();
            Model.Tab = ChatTab.General;
            if (Model.Screen == ContentScreen.Room || Model.Screen == ContentScreen.EditSettings)
                GoTo(ContentScreen.Home);
            // Leaving puts standard art back before the room content change is announced.
            assets.SetPackageArt(null, false);
            RoomContentChanged?.Invoke(RoomContent);
            Model.Raise(LobbyChange.Chat | LobbyChange.Screen | LobbyChange.Room | LobbyChange.Pending);
            // Only the failure the room itself reported deserves a popup of its own (the server's
            // reason, or this client's download message when the game type could not be loaded).
            string failure = contentFailure;
            contentFailure = null;
            if (failure != null) ShowError("Game type", failure);
            else if (exit.Message != null && !hop.Active) ShowError("Game room", exit.Message);
        }

        private void OnRoomContentReady(ContentDatabase db)
        {
            // A library callback that arrives after leaving the online room is ignored.
            if (onlineRoom == null) return; // an old library callback after leaving
            ApplyRoomArt(true);
            RoomContentChanged?.Invoke(RoomContent);
            SetUpSeat();
            RefreshTypeState();
        }

        /// <summary>Repaints the Room card's game type block to match every piece it shows: the
        /// downloaded bytes and art, and how far a download has got. The identity string is cheap
        /// and only changes when something that shows does.</summary>
        private void RefreshTypeState()
        {
            if (onlineRoom == null)
            {
                // Offline rooms are repainted by touching the room. Outside any room there is
                // nothing to repaint.
                if (localRoom == null) return;
                localRoom.Touch();
                Model.Raise(LobbyChange.Room);
                return;
            }
            var type = RoomType;
            // The identity joins the short hash, whether art shows, and the download state, for
            // example "a1b2c3|True|Ready". It changes only when something the card shows changes.
            onlineRoom.TypeState = type == null ? "" :
                $"{type.Hash.Short}|{type.ArtShown}|{session.Content.State}";
            onlineRoom.Refresh();
            Model.Raise(LobbyChange.Room);
        }

        private void OnRoomContentProgress()
        {
            var state = session.Content.State;
            // Progress is acted on only when the download state changes, not for every byte
            // reported.
            if (state == shownContentState) return;
            shownContentState = state;
            // Leaving standard art in place until the bytes are ready means a package's art never
            // shows over content that isn't its own.
            if (onlineRoom == null || state == RoomContentState.Ready) return;
            // The downloader falls back to Standard until the package arrives; shown art is a client
            // choice, so it waits with the bytes.
            assets.SetPackageArt(null, false);
            RoomContentChanged?.Invoke(RoomContent);
            RefreshTypeState();
        }

        private void OnRoomContentFailed(string error)
        {
            if (onlineRoom == null) return;
            contentFailure = error;
            // A failed room download makes this client leave the room. OnRoomExited then shows the
            // stored failure.
            if (session.InRoom) Online.LeaveRoom();
        }

        private void ApplyRoomArt(bool askFirst)
        {
            var package = RoomPackage;
            if (package == null || !package.HasArt) { assets.SetPackageArt(null, false); return; }
            // Your own type in an offline room always shows its art, and no policy or question
            // applies.
            if (onlineRoom == null && Library?.Find(package.Hash)?.Origin == GameTypeOrigin.Own)
            {
                assets.SetPackageArt(package, true); // your own type: its art shows, no question
                return;
            }
            var policy = Profile.Policy.CustomArt;
            // A fixed Show or Hide policy applies without asking or remembering anything.
            if (policy != CustomArtMode.Ask) { assets.SetPackageArt(package, policy == CustomArtMode.Show); return; }
            string remembered = Library?.ArtChoice(package.Hash);
            // Until it is answered, art shows only if "show" was remembered. An unknown choice
            // means standard art.
            assets.SetPackageArt(package, remembered == ArtShow);
            // The question is asked only once per package: when nothing is remembered and the
            // caller allows asking. Refreshes pass false.
            if (remembered != null || !askFirst) return;
            var manifest = package.Manifest;
            int images = package.ImagePaths.Count, models = package.ModelPaths.Count;
            // Empty parts are dropped. For example, 2 images and 1 model read "2 images, 1 3D
            // model", and 1 image alone reads "1 image".
            string what = string.Join(", ", new[]
            {
                images > 0 ? $"{images} image{(images == 1 ? "" : "s")}" : null,
                models > 0 ? $"{models} 3D model{(models == 1 ? "" : "s")}" : null
            }.Where(part => part != null));
            Popup(new PopupRequest
            {
                Kind = PopupKind.Confirm, Title = "Custom art",
                Message = $"\"{SafeText.Clean(manifest.Name)}\" by {SafeText.Clean(manifest.Author)}" +
                          $" brings its own art ({what}). Show it? Players upload game types; if it's" +
                          " inappropriate, report it from the room.",
                Yes = "Show art", No = "Standard art",
                Answer = yes =>
                {
                    Library?.SetArtChoice(package.Hash, yes ? ArtShow : ArtHide);
                    // The answer is stored in any case, but applied only if the room still plays
                    // that package.
                    if (RoomPackage?.Hash == package.Hash) ApplyRoomArt(false);
                    RefreshTypeState();
                }
            });
        }

        private CyleMex.Scripting.PackageSnapshot RoomPackage =>
            onlineRoom != null ? session.Content.RoomPackage : localRoom?.Package;

        public void ReapplyRoomArt() => ApplyRoomArt(false);

        // ==============================================================================================
        // Game types
        // ==============================================================================================

        /// <summary>The offline list, searching and downloading for online ones. Null when the game has
        /// no game types at all.</summary>
        public GameTypeBrowser Browser { get; }
        public GameTypeLibrary Library { get; }

        /// <summary>Where games you host keep their saves; null when there's no game type folder.</summary>
        public string SavesRoot { get; }
        public GameTypeWorkspace Workspace { get; }

        /// <summary>The open workspace's editor; the view and the controller both read it. Created
        /// while the workspace is open, cleared when it closes.</summary>
        public TuningEdit Tuning { get; private set; }

        public void OpenGameTypes()
        {
            if (Workspace == null) return;
            SetScreen(ContentScreen.GameTypes);
        }

        public void CloseGameTypes() => SetScreen(Model.InRoom ? ContentScreen.Room : ContentScreen.Home);

        /// <summary>The Fighter Editor, built on first open; null without game types.</summary>
        public CharacterCreator Creator => creator ??= Workspace == null ? null
            : new CharacterCreator(Workspace, () => Profile.name ?? "", badWords,
                id => content.GetClassJson(id) != null || content.GetActor(id) != null
                    || content.GetStatus(id) != null || content.Arenas.Get(id) != null);

        public void OpenCreator()
        {
            if (Creator == null) return;
            SetScreen(ContentScreen.CharacterCreator);
        }

        /// <summary>Backs out of the editor, asking first when changes aren't saved.</summary>
        public void CloseCreator() => ConfirmDiscardCharacter(() =>
        {
            creator?.Close();
            SetScreen(Model.InRoom ? ContentScreen.Room : ContentScreen.Home);
        });

        /// <summary>Runs <paramref name="then"/> now, or after "some of those changes aren't saved"
        /// has been answered: Back belongs to the editor, not the window, so Escape and the button
        /// ask the same question.</summary>
        public void ConfirmDiscardCharacter(System.Action then)
        {
            var open = creator;
            // With no open recipe, or no unsaved change, the action runs at once and nothing is
            // asked.
            if (open?.Recipe == null || !open.Dirty) { then(); return; }
            string who = string.IsNullOrEmpty(open.Recipe.Name) ? "Your fighter" : SafeText.Clean(open.Recipe.Name);
            Popup(new PopupRequest
            {
                Kind = PopupKind.Confirm, Title = "Leave without saving?",
                Message = $"{who} has changes you haven't saved. Leave anyway and lose them?",
                Yes = "Leave", No = "Keep editing",
                Answer = yes => { if (yes) then(); }
            });
        }

        /// <summary>Saves into the open workspace's own game type, then (when asked) tries the
        /// fighter: a pick offer for this save only, never a remembered favourite.</summary>
        public void SaveCharacter(bool thenTry)
        {
            var open = Creator;
            if (open == null) return;
            string why = open.WhyNotSave();
            if (why != null) { ShowError("Fighter Editor", why); return; }
            GameTypeEntry entry;
            string classId;
            try { (entry, classId) = open.Save(); }
            catch (Exception e) { ShowError("Fighter Editor", "Your fighter couldn't be saved: " + e.Message); return; }
            AddLine(ChatTab.General, ChatLineKind.System,
                $"Saved {SafeText.Clean(open.Recipe.Name)} in \"{SafeText.Clean(entry.Name)}\"." +
                " Create Custom with that game type to play it with friends.");
            if (!thenTry) return;
            // The fighter is saved even inside a room. Only the try is refused.
            if (Model.InRoom) { ShowError("Try it", "Leave the game room first."); return; }
            string why2 = Workspace.WhyNotPractice(entry);
            if (why2 != null) { ShowError("Try it", why2); return; }
            // The fighter to try is kept for the next practice only. OnTypePracticeReady clears it
            // whether or not it is used.
            tryClass = classId;
            PracticeType(entry);
        }

        /// <summary>Asks before <see cref="CharacterCreator.Delete"/>: a fighter of one's own is
        /// wiped from its game type for good, a shipped one's changes are only taken back.</summary>
        public void ConfirmDeleteCharacter(Scripting.Creator.CreatedCharacter character)
        {
            if (creator == null || character == null) return;
            string name = SafeText.Clean(character.Recipe?.Name ?? character.Id);
            string type = SafeText.Clean(character.Type.Name);
            bool game = character.IsGameFighter;
            string built =
                SafeText.Clean(creator.Fighters.Get(character.Id)?.Name ?? character.Id);
            Popup(new PopupRequest
            {
                Kind = PopupKind.Confirm,
                Title = game ? $"Back to the game's {built}?" : "Delete fighter?",
                Message = game
                    ? $"Every change to the {built} is taken out of \"{type}\": its moves," +
                      " numbers, look and name. It plays as the game's own again."
                    : $"{name} is removed from \"{type}\" for good: its files, art and numbers.",
                Yes = game ? "Undo it all" : "Delete", No = "Keep",
                Answer = yes =>
                {
                    if (!yes) return;
                    try { creator.Delete(character); }
                    catch (Exception e) { ShowError(game ? "Back to the game's" : "Delete fighter", e.Message); }
                }
            });
        }

        /// <summary>True while a room is open.</summary>
        public bool InRoom => Model.InRoom;

        /// <summary>True when the room plays some version of this own list type.</summary>
        private bool RoomPlaysTypeOf(GameTypeEntry entry)
        {
            // Only your own non-standard entries can be "updated" in a room. This matches by
            // manifest id, ignoring case, not by hash.
            if (!Model.InRoom || entry == null || entry.Origin != GameTypeOrigin.Own || entry.IsStandard) return false;
            string playing = RoomPackage?.Manifest.Id ?? Library?.Find(Model.Room.Settings.GameType)?.Id;
            return string.Equals(playing, entry.Id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when the room is already playing this exact list entry.</summary>
        private bool RoomPlaysVersion(GameTypeEntry entry)
        {
            if (!Model.InRoom || entry == null) return false;
            var playing = Model.Room.Settings.GameType;
            // Standard is carried as the empty hash in room settings.
            var wanted = entry.IsStandard ? Hash32.Empty : entry.Hash;
            if (playing == wanted) return true;
            // A map of its own swaps the type's hash for a composed one: opening the same list entry
            // later must not look like a switch.
            var package = RoomPackage;
            // A map composed over a type gives the room a new hash. It still counts as the same
            // list entry when its manifest's ParentHash names the entry, or is empty for Standard.
            // Without this, the card would offer "Use in Room" for what is already playing.
            if (package == null || package.Hash != playing || package.Manifest.Map == null) return false;
            return entry.IsStandard
                ? string.IsNullOrEmpty(package.Manifest.ParentHash)
                : string.Equals(package.Manifest.ParentHash, entry.Hash.ToHex(),
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Use in Room, In Room, or Update Room for a card in the list.</summary>
        public string RoomTypeAction(GameTypeEntry entry)
        {
            if (RoomPlaysVersion(entry)) return "In Room";
            return RoomPlaysTypeOf(entry) ? "Update Room" : "Use in Room";
        }

        /// <summary>Why this card's room button is disabled; null when pressing it would set up the game.</summary>
        public string WhyNotUseInRoom(GameTypeEntry entry)
        {
            if (!Model.InRoom) return "You're not in a game room.";
            var room = Model.Room;
            if (room.IsOnline && !room.IsHost) return "Only the host picks the game type.";
            string why = room.WhyNotEditSettings();
            if (why != null) return why;
            if (entry == null) return "Pick a game type.";
            // A non-standard entry with a zero hash has files that didn't read.
            if (entry.Problems.Count > 0 || (!entry.IsStandard && entry.Hash.IsZero))
                return "Fix the game type first: " + (entry.Problems.Count > 0 ? entry.Problems[0] : "its files don't read");
            return RoomPlaysVersion(entry)
                ? "The room plays this version."
                : WhyNotSwitchTo(entry.IsStandard ? Hash32.Empty : entry.Hash);
        }

        /// <summary>Sets the room up on this type.</summary>
        /// <param name="toRoom">Go straight to the room's screen afterwards.</param>
        public void UseTypeInRoom(GameTypeEntry entry, bool toRoom = false)
        {
            string why = WhyNotUseInRoom(entry);
            if (why != null) { ShowError("Game type", why); return; }
            var settings = Model.Room.Settings.Clone();
            settings.GameType = entry.IsStandard ? Hash32.Empty : entry.Hash;
            // A new type starts on the standard map. Only a start map the player owns carries
            // over, and it is composed straight away.
            settings.Map = Hash32.Empty;
            // The playing type's start map carries over when it is one of your maps.
            var startMap = RoomPackage?.Manifest.Map;
            if (startMap != null && Hash32.TryParseHex(startMap.Hash ?? "", out var mapHash)
                && Library?.Maps?.Find(mapHash) != null)
            {
                settings.Map = mapHash;
                var mapWhy = ApplyMap(settings); // composes bytes or falls back to standard
                if (mapWhy != null) { ShowError("Game type", mapWhy); return; }
            }
            // Leaving the numbers editor for the room drops the edit, as Cancel would.
            if (toRoom && Model.Screen == ContentScreen.TuningEditor) Tuning = null; // leaving the editor for the room
            ApplySettings(settings, toRoom);
        }

        /// <summary>Opens the numbers editor on one type: copies its overrides so Cancel keeps them
        /// untouched.</summary>
        public void OpenTuningEditor(GameTypeEntry entry)
        {
            if (Workspace == null || entry == null || !entry.IsEditable || baseSource == null) return;
            try { Tuning = new TuningEdit(Library, entry, content, baseSource); }
            catch (Exception e) { ShowError("Edit numbers", e.Message); return; }
            SetScreen(ContentScreen.TuningEditor);
        }

        /// <summary>Leaves the editor without saving: the type keeps what it had.</summary>
        public void CloseTuningEditor()
        {
            Tuning = null;
            Workspace?.Refresh(); // the list row's numbers count may have changed
            SetScreen(ContentScreen.GameTypes);
        }

        /// <summary>Writes the edit into the type's own copy, then (only when asked) plays it in the
        /// room or in practice.</summary>
        public void SaveTuning(bool thenPractice)
        {
            var edit = Tuning;
            if (edit == null || Workspace == null) return;
            string why = edit.Save(Library);
            if (why != null) { ShowError("Edit numbers", why); return; }
            int count = edit.ChangedCount;
            // Whether the room plays this type is read before the refresh that follows the save.
            bool playingIt = RoomPlaysTypeOf(edit.Entry);
            Workspace.Refresh();
            AddLine(ChatTab.General, ChatLineKind.System,
                $"Saved \"{edit.Entry.Name}\": {count} number{(count == 1 ? "" : "s")} changed from Standard.");
            // The saved entry is found again by folder location, ignoring case, because saving may
            // have given it a new hash. The selected entry is the fallback.
            var entry = Workspace.Library.All.FirstOrDefault(e => string.Equals(e.Location, edit.Entry.Location,
                StringComparison.OrdinalIgnoreCase)) ?? Workspace.Selected;
            if (Model.InRoom)
            {
                if (thenPractice) UseTypeInRoom(entry, true);
                else if (playingIt && WhyNotUseInRoom(entry) == null) UseTypeInRoom(entry);
                return;
            }
            if (thenPractice) PracticeType(entry);
        }

        /// <summary>Sparring on one type, or the plain practice for the standard type.</summary>
        public void PracticeType(GameTypeEntry entry)
        {
            if (Workspace == null || entry == null) return;
            if (Model.InRoom) { ShowError("Practice", "Leave the game room first."); return; }
            if (entry.IsStandard) { Practice(); return; }
            string why = Workspace.WhyNotPractice(entry);
            if (why != null) { ShowError("Practice", why); return; }
            // This is the same per-hash consent as for offline rooms. The practice start runs only
            // after "Practice", and the hash is stored first, so a second practice of the same
            // bytes doesn't ask.
            if (Workspace.RunsOthersScripts(entry) && !othersScriptsAccepted.Contains(entry.Hash))
            {
                Popup(new PopupRequest
                {
                    Kind = PopupKind.Confirm, Title = "Someone else's scripts",
                    Message = $"\"{SafeText.Clean(entry.Name)}\" has scripts copied from a game type" +
                              " someone else made. In practice they run on your PC. Only practice game" +
                              " types from people you trust.",
                    Yes = "Practice", No = "Cancel",
                    Answer = yes => { if (yes) { othersScriptsAccepted.Add(entry.Hash); Workspace.StartPractice(entry); } }
                });
                return;
            }
            Workspace.StartPractice(entry);
        }

        private void OnTypePracticeReady(GameTypeEntry entry, ContentDatabase db, PackageSnapshot package)
        {
            // A practice load that finishes after the player entered a room is ignored.
            if (Model.InRoom) return; // a late finish after heading to a game
            var playable = db.Fighters.AllJson.Where(c => c.playable && !c.nonCombatant)
                .OrderBy(c => c.menuOrder).Select(c => c.id).ToList();
            if (playable.Count == 0)
            {
                ShowError("Practice", $"\"{entry.Name}\" has no class to play.");
                return;
            }
            // The last picked fighter is preferred when this content has it. Otherwise the first
            // in menu order is used.
            string preferred = Profile.lastClass != null && playable.Contains(Profile.lastClass)
                ? Profile.lastClass : playable[0];
            // Your own type shows its art; another's follows the remembered choice.
            assets.SetPackageArt(package, entry.Origin == GameTypeOrigin.Own || Library?.ArtChoice(package.Hash) == ArtShow);
            string perClass = tryClass;
            tryClass = null;
            // "Try it" skips the picker and does not change the saved pick.
            if (perClass != null && playable.Contains(perClass)) // "Try it": that fighter, not the saved pick
            {
                flow.StartTypeTest(db, entry.Name, perClass);
                flow.SpawnSparringBot(false);
                return;
            }
            menus.Show(ClassSelectScreen.ForPick(db, assets, "Practice: " + entry.Name, preferred,
                false, cls => { Profile.lastClass = cls; Profile.Save(); flow.StartTypeTest(db, entry.Name, cls); },
                "Try the game type against sparring bots. Nothing here counts."), true);
        }

        private void OnTypeValidated(GameTypeEntry entry, ValidationReport report)
        {
            if (report.Accepted)
                Popup(new PopupRequest { Kind = PopupKind.Info, Title = "Valid", Yes = "OK",
                    Message = $"\"{entry.Name}\" passed the server's check. {report.Warnings.Count} warning" +
                              $"{(report.Warnings.Count == 1 ? "" : "s")}; the report is under its details." });
            else
                ShowError("Validate", $"\"{entry.Name}\" didn't pass: " + report.Errors[0]);
        }

        /// <summary>Asks before deleting a type: your own moves to Trash, a downloaded one is removed.</summary>
        public void ConfirmDeleteType(GameTypeEntry entry)
        {
            if (Workspace == null || entry == null || entry.IsStandard) return;
            bool own = entry.Origin == GameTypeOrigin.Own;
            Popup(new PopupRequest
            {
                Kind = PopupKind.Confirm, Title = "Delete game type?",
                Message = own
                    ? $"\"{SafeText.Clean(entry.Name)}\" moves to the Trash folder in your Custom folder (you can get it back from there)."
                    : $"The downloaded \"{SafeText.Clean(entry.Name)}\" is removed. It downloads again from any room that uses it.",
                Yes = "Delete", No = "Keep",
                Answer = yes => { if (yes) Workspace.Delete(entry); }
            });
        }

        /// <summary>Packages a type as .nqgt for sharing, saving it into the Exports folder and
        /// opening that folder.</summary>
        public void ExportType(GameTypeEntry entry)
        {
            string saved = Workspace?.Export(entry);
            if (saved == null) return;
            ShowMessage("Export", "Saved as " + Path.GetFileName(saved)
                + " in the Exports folder of your Custom folder (it opens now). Others drop it into their own Custom folder.");
            // The folder holding the export file is opened, not the game type's own folder.
            Workspace.OpenFolder(new GameTypeEntry { Folder = Path.GetDirectoryName(saved) });
        }

        public void ImportTypes()
        {
            if (Workspace == null) return;
            // Importing only opens the folder. The list picks the files up through the workspace's
            // refresh.
            ShowMessage("Import", "Drop .nqgt files or game type folders into your Custom folder (it opens now): they're listed here as your own. Duplicate one to edit it.");
            Workspace.OpenFolder();
        }

        public void OpenCustomFolder() => Workspace?.OpenFolder();
        public void OpenMapsFolder() => Workspace?.OpenMapsFolder();
        public void RefreshCustomContent() => Workspace?.Refresh();

        /// <summary>Asks before publishing, then sends the upload; the server checks it.</summary>
        public void ConfirmPublishType(GameTypeEntry entry)
        {
            string why = Browser == null ? "Game types aren't available in this game." : Browser.WhyNotPublish(entry);
            if (why != null) { ShowError("Publish", why); return; }
            string name = SafeText.Clean(entry.Name);
            string server = SafeText.Clean(Browser.ServerName);
            Popup(new PopupRequest
            {
                Kind = PopupKind.Confirm, Title = "Publish game type?",
                Message = $"Everyone on {(server.Length > 0 ? server : "the server")} will be able to download" +
                    $" \"{name}\" from Game Types. The server checks it first. Players can report it, and its" +
                    " moderators remove what breaks the rules.",
                Yes = "Publish", No = "Cancel",
                Answer = yes =>
                {
                    if (!yes) return;
                    // The request is kept, so CheckPublished can announce success once it
                    // finishes.
                    var request = Browser.Publish(entry);
                    // Publish can still refuse after the popup, because conditions may have
                    // changed while it was up. The reason is asked for again at that point.
                    if (request == null) { ShowError("Publish", Browser.WhyNotPublish(entry) ?? "It can't be published right now."); return; }
                    publishRequest = request;
                    publishName = name;
                }
            });
        }

        private void CheckPublished()
        {
            var request = publishRequest;
            // A publish shows success once, and the request is then forgotten. A failed publish is
            // shown only by OnRequestFailed.
            if (request == null || !request.IsDone) return;
            publishRequest = null;
            if (request.Result.Succeeded)
                AddLine(ChatTab.General, ChatLineKind.System,
                    $"Published \"{publishName}\": everyone on this server can download it from Game Types.");
            // Failure shows through OnRequestFailed's popup.
        }

        private void OnLibraryDownloadEnded(Hash32 hash, bool ok, string error)
        {
            Workspace?.Refresh();
            string name = Library?.Find(hash)?.Name ?? (Browser != null && Browser.TryGet(hash, out var listed)
                ? listed.Name : "");
            // The name comes from the library, then the browser's listing, then the empty string.
            if (ok) AddLine(ChatTab.General, ChatLineKind.System,
                $"Downloaded \"{SafeText.Clean(name)}\": it's in your game types.");
            else AddLine(ChatTab.General, ChatLineKind.Error, error);
            Model.Raise(LobbyChange.Directory);
        }

        /// <summary>A plain message popup.</summary>
        public void ShowMessage(string title, string message)
        {
            Popup(new PopupRequest { Kind = PopupKind.Info, Title = title, Message = message, Yes = "OK" });
        }

        private void OnRequestFailed(RequestResult result)
        {
            // A failed hop join is reported by the hop's own end message, so it gets no second
            // popup. Failed type-info lookups are silent, and the list simply shows no details.
            if (hop.Active && result.Request == hop.JoinRequest) return; // the hop reports its own end
            if (result.Request.Kind == RequestKind.GameTypeInfo) return;
            // "No match" for Quick Match offers to create a game instead of showing a bare error.
            if (result.Request.Kind == RequestKind.QuickMatch && result.Code == ErrorCode.NoMatch)
            {
                Popup(new PopupRequest
                {
                    Kind = PopupKind.Confirm, Title = "Quick Match", Message = result.Message,
                    Yes = "Create Game", No = "Close",
                    Answer = yes => { if (yes) OpenCreate(); }
                });
                return;
            }
            ShowError(TitleOf(result.Request), result.Message);
        }

        private static string TitleOf(PendingRequest request)
        {
            switch (request.Kind)
            {
                case RequestKind.CreateGame: return "Create Game";
                case RequestKind.JoinGame: return "Join Game";
                case RequestKind.QuickMatch: return "Quick Match";
                case RequestKind.Report: return "Report";
                case RequestKind.Publish: return "Publish";
                case RequestKind.Download: return "Download";
                case RequestKind.RoomCommand:
                    return request.Command == RoomCommandKind.StartMatch ? "Can't start yet" : "Game room";
                default: return "Server";
            }
        }

        /// <summary>Keeps the waiting popups in step with the hop and the requests still pending.</summary>
        private void SyncWaiting()
        {
            bool changed = false;
            string hopText = HopWaitingText();
            bool hopShown = false;
            // The loop walks backwards because entries are removed with RemoveAt inside it. A
            // forward walk would skip the popup after each removal.
            for (int i = Model.Popups.Count - 1; i >= 0; i--)
            {
                var popup = Model.Popups[i];
                // The hop's popup is found by its ForHop flag and retitled in place as the hop
                // moves from Reaching to Connecting to Joining. That way the player sees one popup
                // whose text changes, not a stack.
                if (popup.Kind == PopupKind.Waiting && popup.ForHop && hopText != null)
                {
                    hopShown = true;
                    if (popup.Title != hopText) { popup.Title = hopText; changed = true; }
                }
                else if (popup.Kind == PopupKind.Waiting && popup.Request != null && !popup.Request.IsDone
                    && IsPending(popup.Request))
                {
                    // Only upload-type requests take the downloader's live upload text. When that
                    // text is null, the request's own waiting text is used instead. Other requests
                    // keep the title they were created with.
                    string text = IsUploadRequest(popup.Request)
                        ? session.Content.UploadStatusText ?? popup.Request.WaitingText
                        : null;
                    if (text != null && popup.Title != text) { popup.Title = text; changed = true; }
                }
                else
                {
                    // The "Loading …" popup from LoadOfflineType has no Request and no hop, so
                    // without this check the sweep below would remove it on the next Tick. It
                    // stays while an offline load is pending and the workspace still reports a
                    // job. Once either ends, it is removed like any other stale waiting popup.
                    if (popup.Kind == PopupKind.Waiting && popup.ForTypeLoad && pendingOffline != null
                        && Workspace?.Busy != null) continue; // the offline load is still running
                    if (popup.Kind == PopupKind.Waiting)
                    {
                        Model.Popups.RemoveAt(i);
                        changed = true;
                    }
                }
            }
            // When the hop needs a waiting line and none was found in the sweep, one is added
            // here. It is Required, so Escape cannot dismiss it while the hop runs.
            if (hopText != null && !hopShown)
            {
                // The hop popup is Required, so Escape can't hide a hop that is still running.
                Model.Popups.Add(new PopupRequest { Kind = PopupKind.Waiting, Title = hopText, Required = true, ForHop = true });
                changed = true;
            }
            double now = session.Now;
            var pending = Online.Pending;
            for (int i = 0; i < pending.Count; i++)
            {
                var request = pending[i];
                // A request gets a waiting popup only after it has been pending for
                // WaitingDelaySeconds (0.25 s). An answer that arrives within a quarter second
                // never shows a spinner. HasWaitingPopup keeps it to one popup per request, even
                // though this runs every Tick.
                if (request.WaitingText != null && now - request.SentAt >= WaitingDelaySeconds && !HasWaitingPopup(request))
                {
                    Model.Popups.Add(new PopupRequest { Kind = PopupKind.Waiting, Title = request.WaitingText, Required = true, Request = request });
                    changed = true;
                }
            }
            if (changed) Model.Raise(LobbyChange.Popups);
        }

        /// <summary>
        /// These requests upload content, so their waiting line follows the upload's progress.
        /// </summary>
        private static bool IsUploadRequest(PendingRequest request) =>
            request.Kind == RequestKind.CreateGame || request.Kind == RequestKind.Publish
            || (request.Kind == RequestKind.RoomCommand && request.Command == RoomCommandKind.UpdateSettings);

        private string HopWaitingText()
        {
            switch (hop.State)
            {
                case HopState.Reaching:
                    return "Reaching " + hop.Label + "…";
                case HopState.Connecting:
                    return hop.Kind == HopKind.Hosted ? "Starting the game on this PC…" : "Connecting to " + hop.Label + "…";
                case HopState.Joining:
                    // Joining a game someone else hosts needs no waiting line. Only the game
                    // hosted here still shows "Starting…" while it joins.
                    return hop.Kind == HopKind.Hosted ? "Starting the game on this PC…" : null;
                default:
                    return null;
            }
        }

        private bool IsPending(PendingRequest request)
        {
            var pending = Online.Pending;
            for (int i = 0; i < pending.Count; i++)
                if (pending[i] == request) return true;
            return false;
        }

        private bool HasWaitingPopup(PendingRequest request)
        {
            foreach (var popup in Model.Popups)
                if (popup.Request == request) return true;
            return false;
        }

        public void QuickMatch()
        {
            string why = WhyNotQuickMatch();
            if (why != null) { ShowError("Quick Match", why); return; }
            // A quick match has no password and never spectates. The fields are reset, so a later
            // introduction doesn't reuse an earlier join's values.
            introPassword = "";
            introAsSpectator = false;
            Online.QuickMatch(); // async: the answer arrives later
        }

        public void OpenJoin()
        {
            if (WhyNotOpenJoin() != null) return;
            SetScreen(ContentScreen.JoinCustom);
        }

        public void RefreshGames()
        {
            Online.Games.Refresh();
            // Refreshing the games refreshes both the server's list and the LAN list.
            lan.Refresh();
        }

        public void MoreGames() => Online.Games.More();

        public void JoinGame(ushort roomId, string password, bool asSpectator = false)
        {
            string why = WhyNotBrowse();
            RoomSummary info;
            // Joinability is checked only for a room in the current list. An unlisted id goes to
            // the server, which answers for it.
            if (why == null && Online.Games.TryGet(roomId, out info))
                DirectoryModel.CanJoin(info, asSpectator, out why);
            if (why != null) { ShowError("Join Game", why); return; }
            introPassword = password ?? "";
            introAsSpectator = asSpectator;
            Online.JoinGame(roomId, password ?? "", asSpectator);
        }

        /// <summary>Joins a game a host is broadcasting on this network: no server involved.</summary>
        public void JoinLan(IPEndPoint endPoint, string password, bool asSpectator)
        {
            LanBrowser.LanGame game = null;
            string why = WhyNotHop();
            if (why == null && (endPoint == null || !lan.TryGet(endPoint, out game)))
                why = "That game isn't on your network anymore.";
            // The game was found by the time Compatible is checked, because TryGet succeeded or a
            // reason was already set.
            if (why == null && !game.Compatible)
                why = "That game runs another version of CyleMex.";
            if (why == null) why = LanJoinProblem(game, asSpectator);
            if (why != null) { ShowError("Join Game", why); return; }
            string label = SafeText.Clean(game.Advert.ServerName);
            ConfirmLeavingServer(label, () => hop.JoinLan(endPoint, label, password, asSpectator,
                Profile.name, Profile.SecretBytes()));
        }

        /// <summary>A game by address typed into Join Game.</summary>
        public void ConnectDirect(string address, string password)
        {
            string why = WhyNotHop();
            if (why == null && !ClientConfig.TryParseAddress(address, out string host, out int port))
                why = "\"" + SafeText.Clean(address) + "\" is not an address (host or host:port).";
            if (why != null) { ShowError("Connect", why); return; }
            // The address is parsed again because the first parse may have been skipped when
            // WhyNotHop already refused. Here it is known to parse, and host and port are
            // assigned.
            ClientConfig.TryParseAddress(address, out host, out port);
            ConfirmLeavingServer(host + ":" + port, () => hop.JoinAddress(host, port, password, false,
                Profile.name, Profile.SecretBytes()));
        }

        /// <summary>The reason joining this advertised game can't start from here, or null when it can.</summary>
        private static string LanJoinProblem(LanBrowser.LanGame game, bool asSpectator)
        {
            var summary = game.Advert.Room;
            return DirectoryModel.CanJoin(summary, asSpectator, out string why) ? null : why;
        }

        /// <summary>A client on the online server asks before switching away from it.</summary>
        private void ConfirmLeavingServer(string where, Action go)
        {
            // Only a client welcomed on an online-kind server asks before leaving it. Otherwise
            // the hop starts at once.
            if (!session.IsOnline || session.Welcome.ServerKind != ServerKind.Online) { go(); return; }
            Popup(new PopupRequest
            {
                Kind = PopupKind.Confirm, Title = "Join " + where + "?",
                Message = "You leave the online server (and its chat) while you play there, and come" +
                    " back afterwards.", Yes = "Join", No = "Cancel",
                Answer = yes => { if (yes && WhyNotHop() == null) go(); }
            });
        }

        private void OnIntroduced(HostIntro intro)
        {
            // An introduction is ignored during a hop or while already in a room, so a late or
            // repeated one cannot start a second hop.
            if (hop.Active || Model.InRoom) return;
            hop.JoinHosted(intro, session.ServerEndPoint, introPassword, introAsSpectator,
                Profile.name, Profile.SecretBytes(), session.Now);
        }

        private void OnHopChanged(HopState state)
        {
            RefreshConnection();
            SyncWaiting();
        }

        private void OnHopEnded(string message)
        {
            // Whether this PC was hosting is read before Stop, so the error title can still tell
            // "Game on this PC" from "Game".
            bool wasHosting = hosting != null && hosting.IsHosting;
            hosting?.Stop();     // whatever this PC was hosting just ended
            // Any hop end reconnects to this client's own server, whether the game ended, failed
            // or was left.
            Connect();           // and the client is connecting back to its own server
            SyncWaiting();
            RefreshConnection();
            if (message != null) ShowError(wasHosting ? "Game on this PC" : "Game", message);
        }

        /// <summary>The room's where line: the game this PC hosts, or the game it hopped to.</summary>
        private void RefreshWhere()
        {
            if (onlineRoom == null) return;
            string where = hop.Active && hop.Kind == HopKind.Hosted && hosting != null && hosting.IsHosting
                ? hosting.WhereLine()
                : hop.Active
                    ? "On " + hop.Label + (hop.Kind == HopKind.Match
                        ? hop.Relayed ? " · through the online server" : " · direct connection"
                        : " · " + hop.Address)
                    : null;
            if (where == onlineRoom.Where) return;
            onlineRoom.Where = where;
            onlineRoom.Refresh();
            Model.Raise(LobbyChange.Room);
        }

        // ==============================================================================================
        // Single player
        // ==============================================================================================

        /// <summary>Called after a match on an online server; the room may still be open there.</summary>
        public void ReturnedFromOnlineMatch()
        {
            // The online room is still there only when this client and the online lobby both still
            // hold it.
            bool stillThere = onlineRoom != null && Online.Room != null;
            onlineRoom?.Refresh();
            GoTo(stillThere ? ContentScreen.Room : ContentScreen.Home);
            if (!stillThere && Model.Tab == ChatTab.Game) Model.Tab = ChatTab.General;
            Model.Raise(LobbyChange.Chat | LobbyChange.Screen | LobbyChange.Room | LobbyChange.Pending);
        }

        public void Practice()
        {
            if (Model.InRoom) return;
            string preferred = Profile.lastClass ?? PlayableClasses().FirstOrDefault();
            menus.Show(ClassSelectScreen.ForPick(content, assets, "Practice", preferred, false,
                cls => { Profile.lastClass = cls; Profile.Save(); flow.StartTest(cls); },
                "Pick a fighter and try them out against sparring bots. Nothing here counts."), true);
        }

        public void OpenCreate()
        {
            if (Model.InRoom) return;
            SetScreen(ContentScreen.CreateCustom);
        }

        public void Back()
        {
            if (Model.Screen == ContentScreen.EditSettings) SetScreen(ContentScreen.Room);
            else if (Model.Screen == ContentScreen.CreateCustom || Model.Screen == ContentScreen.JoinCustom
                || Model.Screen == ContentScreen.GameTypes) SetScreen(ContentScreen.Home);
            else if (Model.Screen == ContentScreen.TuningEditor) CloseTuningEditor();
            else if (Model.Screen == ContentScreen.CharacterCreator)
            {
                // With a fighter open, Back closes only that fighter, after asking about unsaved
                // changes. Without one, it leaves the editor.
                if (creator?.Recipe != null) ConfirmDiscardCharacter(() => creator.Close());
                else CloseCreator();
            }
        }

        private void SetScreen(ContentScreen screen)
        {
            // Moving to the screen already shown raises nothing, and does not restart polling.
            if (Model.Screen == screen) return;
            GoTo(screen);
            Model.Raise(LobbyChange.Screen);
        }

        private void GoTo(ContentScreen screen)
        {
            Model.Screen = screen;
            // The server list is polled and LAN beacons are heard only while Join Custom is
            // showing. Every other screen stops both.
            if (screen == ContentScreen.JoinCustom) { Online.Games.StartPolling(); lan.Start(); }
            else { Online.Games.StopPolling(); lan.Stop(); }
        }

        public void Exit() { Profile.Save(); flow.ExitGame(); }

        private void Popup(PopupRequest p)
        {
            Model.Popups.Add(p);
            Model.Raise(LobbyChange.Popups);
        }

        public void ShowError(string title, string message)
            => Popup(new PopupRequest { Kind = PopupKind.Error, Title = title, Message = message, Yes = "Close" });

        public void Answer(PopupRequest popup, bool yes)
        {
            // Removal comes first, so answering a popup that is already gone (a double click, or
            // Escape after a button) does nothing. The change is raised before the callback runs,
            // so a popup the callback opens is raised after this removal.
            if (!Model.Popups.Remove(popup)) return;
            Model.Raise(LobbyChange.Popups);
            popup.Answer?.Invoke(yes);
        }

        public void ToggleOptions()
        {
            var open = Model.Popups.FirstOrDefault(p => p.Kind == PopupKind.Options);
            if (open != null) { Answer(open, false); return; }
            Popup(new PopupRequest
            {
                Kind = PopupKind.Options,
                Answer = _ => Profile.Save(), // any close-by-Back keeps what was changed
            });
        }
        // ==============================================================================================
        // Profile, credentials, server
        // ==============================================================================================

        /// <summary>Returns the reason for refusing the name, or null on success.</summary>
        public string SubmitName(string raw)
        {
            // Words are filtered before normalizing, so the length and character rules judge the
            // filtered name.
            if (!PlayerNames.TryNormalize(badWords.Filter(raw ?? ""), out string name, out string reason)) return reason;
            bool changed = name != Profile.name;
            // A new name would be a new login, so it is refused during an online room or a hop.
            // Re-entering the same name is allowed.
            if (changed && (onlineRoom != null || hop.Active)) return "Leave the game room first.";
            Profile.name = name;
            Profile.Save();
            Model.PlayerName = name;
            var pending = Model.Popups.FirstOrDefault(p => p.Kind == PopupKind.Name);
            // Answering the name popup closes the required first-launch prompt.
            if (pending != null) Answer(pending, true);
            if (localRoom != null) localRoom.Local.Name = name;
            Model.Raise(LobbyChange.Room | LobbyChange.Identity);
            // Only a changed name reconnects.
            if (changed) Connect(); // reconnect under the new login
            return null;
        }

        /// <summary>Opens the same name entry the first launch uses.</summary>
        public void ChangeName() => Popup(new PopupRequest { Kind = PopupKind.Name });

        public void SetServer(string address)
        {
            if (!ClientConfig.TryParseAddress(address, out string host, out int port))
            {
                ShowError("Server", "\"" + SafeText.Clean(address) + "\" is not a server address (host or host:port).");
                return;
            }
            if (onlineRoom != null || hop.Active) { ShowError("Server", "Leave the game room first."); return; }
            string label = host + ":" + port;
            // A server equal to the config's is stored as null, so a later config change still
            // applies.
            Profile.server = label == clientConfig.ServerLabel ? null : label; // same as config = no override
            Profile.Save();
            serverOverride = null; // the typed choice wins over a -nq-server for the rest of the run
            Connect();
            Model.Raise(LobbyChange.Identity);
        }

        public void ResetServer()
        {
            if (onlineRoom != null || hop.Active) { ShowError("Server", "Leave the game room first."); return; }
            Profile.server = null;
            Profile.Save();
            serverOverride = null; // back means back: the config's server, not the run's -nq-server
            Connect();
            Model.Raise(LobbyChange.Identity);
        }

        // ==============================================================================================
        // Options
        // ==============================================================================================

        public void OpenControls() => flow.OpenControls();

        public void SetVolume(int master, int music, int effects)
        {
            // Each volume is kept in 0–10 steps.
            Profile.masterVolume = Mathf.Clamp(master, 0, 10);
            Profile.musicVolume = Mathf.Clamp(music, 0, 10);
            Profile.effectsVolume = Mathf.Clamp(effects, 0, 10);
            ApplyAudio();
        }

        /// <summary>The share of the volume kept while the window is in the background.</summary>
        private const float UnfocusedVolume = 0.25f;
        private bool focused = true;

        // An auto-pilot run with an output folder plays muted.
        private void ApplyAudio()
        {
            // An auto-pilot run with an output folder is muted. Otherwise master 7 gives 0.7
            // focused, and 0.7 × 0.25 = 0.175 in the background.
            float gain = AutoPilot.RequestedOutputDir() != null ? 0f : Profile.masterVolume / 10f;
            AudioListener.volume = focused ? gain : gain * UnfocusedVolume;
            // Music is scaled to at most 0.35 of the effects level. For example, music 10 gives
            // 0.35 and music 4 gives 0.14.
            audio.MusicVolume = 0.35f * Profile.musicVolume / 10f;
            audio.SfxVolume = Profile.effectsVolume / 10f;
        }

        /// <summary>Reports the window's focus; the volume follows it.</summary>
        public void SetFocused(bool on)
        {
            focused = on;
            ApplyAudio();
        }

        /// <summary>A run launched windowed on purpose keeps its window; the profile still records the choice.</summary>
        public void SetFullscreen(bool on)
        {
            Profile.fullscreen = on;
            // The profile records the choice, but a run launched windowed keeps its window. The
            // profile isn't saved here; closing Options saves it.
            if (!keepWindowMode) Screen.fullScreen = on;
        }

        public void SetScreenShake(bool on) { Profile.screenShake = on; Profile.Save(); }
        public void SetRumble(bool on) { Profile.rumble = on; Profile.Save(); }

        public void SetVsync(bool on)
        {
            Profile.vsync = on;
            ApplyVsync();
            Profile.Save();
        }

        private void ApplyVsync() => QualitySettings.vSyncCount = Profile.vsync ? 1 : 0;

        public void SetShowFps(bool on) { Profile.showFps = on; Profile.Save(); }

        // ==============================================================================================
        // Prediction, test ping and custom content
        // ==============================================================================================

        public void SetPrediction(PredictionLevel level)
        {
            Profile.Policy.Prediction = level;
            Profile.Save();
        }

        /// <summary>Simulated transport delay in milliseconds (0 turns it off).</summary>
        public int TestPingMs => (int)Math.Round(session.TestLatencySeconds * 1000);

        public void SetTestPing(int ms)
        {
            // Milliseconds are turned into seconds. 80 becomes 0.08, and 0 turns it off.
            session.TestLatencySeconds = ms / 1000.0;
            Debug.Log(ms > 0 ? $"[Lobby] test ping: every packet waits {ms} ms" : "[Lobby] test ping off");
        }

        public void SetBlockCustomScripts(bool on)
        {
            Profile.Policy.BlockCustomScripts = on;
            Profile.Save();
            // Quick Match follows the new script policy at once, and the directory repaints its
            // blocked rows.
            Online.QuickMatchSkipsScripted = on;
            Model.Raise(LobbyChange.Directory);
        }

        public bool BlocksCustomScripts => Profile.Policy.BlockCustomScripts;

        public void SetCustomArt(CustomArtMode mode)
        {
            Profile.Policy.CustomArt = mode;
            Profile.Save();
            ApplyRoomArt(false);
        }

        /// <summary>The standard content changed: everything built on it follows.</summary>
        public void SetContent(CyleMex.Scripting.ContentDatabase db, IContentSource baseContent = null)
        {
            content = db;
            clientConfig.BaseHash = db.BaseHash;
            session.Content.StandardPresentation = db;
            // The editors read the new base content. Hosting and the downloader get a new base
            // source only when one is given.
            if (Workspace != null) Workspace.BaseContent = db; // the editor picks from the playing base
            if (baseContent != null)
            {
                hosting?.SetContent(baseContent);
                session.Content.BaseSource = baseContent;
            }
            RoomContentChanged?.Invoke(RoomContent); // everything built on the old content rebuilds
        }

        // ==============================================================================================
        // The room screen
        // ==============================================================================================

        public List<string> PlayableClasses() => RoomContent.Fighters.AllJson.Where(c => c.playable && !c.nonCombatant)
            .OrderBy(c => c.menuOrder).Select(c => c.id).ToList();

        public RoomSettings DefaultSettings() => new RoomSettings
        {
            Name = string.IsNullOrEmpty(Profile.name) ? "Custom game" : Profile.name + "'s game",
            ArenaId = content.Arenas.All.Where(a => a.selectable).OrderBy(a => a.menuOrder).Select(a => a.id)
                .FirstOrDefault() ?? "arena",
            HostOnline = WhyNotCreateOnline() == null,
            Mode = new ModeTuning { HitPause = 1 },
        };

        /// <summary>What the Create/Edit screen's form starts from: the last settings made at the
        /// form in this lobby session, or the defaults; where it is hosted is the default's.</summary>
        public RoomSettings FormSettings()
        {
            var form = (lastSettings ?? DefaultSettings()).Clone();
            form.HostOnline = WhyNotCreateOnline() == null;
            return form;
        }

        public void CreateGame(RoomSettings settings)
        {
            if (Model.InRoom) return;
            // The remembered copy is taken before the default name is filled in. A form left
            // nameless comes back nameless, and picks up whatever the default name is by then.
            lastSettings = settings.Clone();
            lastSettings.Password = "";
            if (string.IsNullOrWhiteSpace(settings.Name)) settings.Name = DefaultSettings().Name;
            var picked = settings.GameType.IsZero ? null : Library?.Find(settings.GameType);
            // A downloaded type's scripts only run on the online server, so the other paths below
            // refuse it.
            if (settings.Host != HostMode.Server && picked?.Origin == GameTypeOrigin.Downloaded
                && picked.HasScripts)
            {
                ShowError("Create Game",
                    "A downloaded game type's scripts only run on a server for now: host it on the" +
                    " online server, or duplicate it in Game Types to play your own copy here.");
                return;
            }
            string mapError = ApplyMap(settings);
            if (mapError != null) { ShowError("Create Game", mapError); return; }
            // Hosting on this PC returns here. HostOnline and the offline paths below never see a
            // ThisPc game.
            if (settings.Host == HostMode.ThisPc) { HostHere(settings); return; }
            if (settings.HostOnline)
            {
                string why = WhyNotCreateOnline();
                if (why != null) { ShowError("Create Game", why); return; }
                Online.CreateGame(WireSettings.ToWire(settings), settings.Password ?? "");
            }
            else if (!settings.GameType.IsZero)
                CreateOfflineOnType(settings, picked);
            else
                OpenOfflineRoom(settings, null, null);
        }

        /// <summary>Offline game on a list type: copy the snapshot the setup screen picked (never a
        /// re-search), confirm first if it runs someone else's scripts, then load it off the UI thread.</summary>
        private void CreateOfflineOnType(RoomSettings settings, GameTypeEntry picked)
        {
            // The snapshot's hash is compared with the picked one. A type edited or deleted since
            // the form was filled yields a snapshot with another hash, or none at all, and must be
            // picked again.
            var package = Workspace != null ? Library.Snapshot(settings.GameType) : null;
            if (package == null || package.Hash != settings.GameType)
            {
                ShowError("Create Game", "That game type isn't in your game types any more (it changed or was deleted). Pick it again.");
                return;
            }
            // Consent to someone else's scripts is kept per content hash, for this run only. Any
            // edit gives a new hash and asks again.
            if (picked != null && Workspace.RunsOthersScripts(picked)
                && !othersScriptsAccepted.Contains(picked.Hash))
            {
                Popup(new PopupRequest
                {
                    Kind = PopupKind.Confirm, Title = "Someone else's scripts",
                    Message = $"\"{SafeText.Clean(picked.Name)}\" has scripts copied from a game type" +
                        " someone else made. Offline they run on your PC. Only play game types from" +
                        " people you trust.",
                    Yes = "Play", No = "Cancel",
                    Answer = yes =>
                    {
                        if (!yes) return;
                        othersScriptsAccepted.Add(picked.Hash);
                        LoadOfflineType(settings, package, "Create Game", true);
                    }
                });
                return;
            }
            LoadOfflineType(settings, package, "Create Game", true);
        }

        /// <summary>Starts a game hosted on this PC and joins it, listing it on the online server when asked.</summary>
        private void HostHere(RoomSettings settings)
        {
            string why = WhyNotHostHere();
            if (why != null) { ShowError("Create Game", why); return; }
            CyleMex.Server.RendezvousSetup rendezvous = null;
            // A rendezvous is set up only when listing was asked for and this client is welcomed
            // on an online-kind server with a known endpoint and a parseable address. Otherwise
            // the game starts unlisted (rendezvous stays null).
            if (settings.ListOnline && session.IsOnline && session.Welcome.ServerKind == ServerKind.Online
                && session.ServerEndPoint != null
                && ClientConfig.TryParseAddress(ServerAddress, out string host, out int port))
            {
                rendezvous = new CyleMex.Server.RendezvousSetup
                {
                    Server = session.ServerEndPoint,
                    Hail = CyleMex.Server.RendezvousSetup.HailFor(Profile.name, clientConfig.BaseHash,
                        clientConfig.BuildId, Profile.SecretBytes(), host, port)
                };
            }
            CyleMex.Scripting.PackageSnapshot package = null;
            if (!settings.GameType.IsZero)
            {
                package = Library?.Snapshot(settings.GameType);
                if (package == null || package.Hash != settings.GameType)
                {
                    ShowError("Create Game", "That game type isn't in your game types any more (it changed or was deleted). Pick it again.");
                    return;
                }
            }
            string error = hosting.Start(WireSettings.ToWire(settings), settings.Password ?? "", Profile.name,
                Profile.SecretBytes(), rendezvous, package);
            if (error != null) { ShowError("Create Game", error); return; }
            // The hop to this PC's own game starts only after hosting.Start succeeded, on the port
            // that the running host reports.
            hop.JoinOwnHost(hosting.Current.Port, Profile.name, Profile.SecretBytes(), session.Now);
        }

        /// <summary>Applies the chosen map to the settings: the type's bytes (or Standard's) with the
        /// map composed in (<see cref="MapLibrary.Compose"/>). Returns the reason it can't, or null.</summary>
        private string ApplyMap(RoomSettings settings)
        {
            // A zero Map hash is the standard map, so nothing is composed and the settings are
            // left as they are.
            if (settings.Map.IsZero) return null; // standard map
            var maps = Library?.Maps;
            var entry = maps?.Find(settings.Map);
            if (entry == null) return "That map isn't in your maps any more (it changed or was deleted). Pick it again.";
            var reasons = new List<string>();
            var map = maps.Load(entry, reasons);
            if (map == null) return "\"" + SafeText.Clean(entry.Name) + "\" can't be read: "
                + (reasons.FirstOrDefault() ?? "its files don't read");
            // Standard (a zero GameType) composes over no package. A non-zero type must still have
            // a snapshot, or the composition is refused.
            var basePackage = settings.GameType.IsZero ? null : Library.Snapshot(settings.GameType);
            if (!settings.GameType.IsZero && basePackage == null)
                return "That game type isn't in your game types any more (it changed or was deleted). Pick it again.";
            var composed = MapLibrary.Compose(basePackage, map, settings.ArenaId,
                PackageLimits.Protocol, reasons);
            if (composed == null) return "\"" + SafeText.Clean(map.Name) + "\" doesn't fit with "
                + (basePackage == null ? "Standard" : "\"" + SafeText.Clean(basePackage.Manifest.Name) + "\"")
                + ": " + (reasons.FirstOrDefault() ?? "they don't make a game type together");
            // The composed package is remembered in the library so that later lookups by its hash
            // find the bytes. The room settings below carry that hash.
            Library.Remember(composed);
            // Your own map over Standard or over your own type shows its art.
            bool yours = !entry.IsDownloaded && (basePackage == null
                || Library.Find(basePackage.Hash)?.Origin == GameTypeOrigin.Own);
            if (yours && Library.ArtChoice(composed.Hash) == null) Library.SetArtChoice(composed.Hash, ArtShow);
            // From here on, the composed hash stands in for type plus map, and Map is cleared.
            // Settings that went through ApplyMap never compose twice.
            settings.GameType = composed.Hash;
            settings.Map = Hash32.Empty;
            return null;
        }

        /// <summary>Opens the same form as Create Room, showing the room's current settings
        /// (<see cref="FormSettings"/>). Whoever may edit changes them live; anyone else reads
        /// the form but can't save it.</summary>
        public void OpenSettings()
        {
            if (!Model.InRoom) return;
            var room = Model.Room;
            SettingsReadOnly = room.IsOnline && !room.IsHost;
            string why = SettingsReadOnly ? null : room.WhyNotEditSettings();
            if (why != null) { ShowError("Settings", why); return; }
            SetScreen(ContentScreen.EditSettings);
        }

        /// <summary>True while the Edit Settings screen is showing someone else's game.</summary>
        public bool SettingsReadOnly { get; private set; }

        public void ApplySettings(RoomSettings settings) => ApplySettings(settings, true);

        /// <summary>Applies the form; <paramref name="toRoom"/> goes back to the room's screen.</summary>
        private void ApplySettings(RoomSettings settings, bool toRoom)
        {
            if (!Model.InRoom) return;
            // Only a type switch is checked against the switch rules. Other edits on the same type
            // go straight to the room.
            bool switched = settings.GameType != Model.Room.Settings.GameType;
            string refusal = switched ? WhyNotSwitchTo(settings.GameType) : null;
            if (refusal != null) { ShowError("Settings", refusal); return; }
            lastSettings = settings.Clone(); // remembered for this lobby session only; never the saved profile
            lastSettings.Password = "";
            // The remembered form has no map: its GameType already holds the composed hash. It
            // also never keeps the password.
            lastSettings.Map = Hash32.Empty;
            if (onlineRoom != null)
            {
                var wire = WireSettings.ToWire(settings);
                // The room model judges the wire settings before anything is pinned or sent.
                if (!onlineRoom.Model.CanApplySettings(wire, out string why)) { ShowError("Settings", why); return; }
                // When this PC hosts the room, the new type is snapshotted again and pinned on the
                // hosted game at the moment it is sent. Joiners then download exactly the bytes
                // the settings name. A snapshot whose hash differs means the files changed since
                // the pick.
                if (switched && HostsThisRoom && !settings.GameType.IsZero)
                {
                    var package = Library?.Snapshot(settings.GameType);
                    // A fresh snapshot the moment it's sent, pinned on the game this PC hosts.
                    if (package == null || package.Hash != settings.GameType || !hosting.Current.Pin(package))
                    {
                        ShowError("Settings", "That game type isn't in your game types any more (it changed or was deleted). Pick it again.");
                        return;
                    }
                }
                onlineRoom.Model.UpdateSettings(wire, string.IsNullOrEmpty(settings.Password) ? PasswordMode.Keep : PasswordMode.Set, settings.Password);
                if (toRoom) SetScreen(ContentScreen.Room);
                return;
            }
            // An offline switch of type must load new content first, so it returns here. The room
            // applies the settings when the load ends.
            if (switched)
            {
                SwitchOfflineType(settings, toRoom);
                return;
            }
            localRoom.ApplySettings(settings);
            if (toRoom) Model.Screen = ContentScreen.Room;
            Model.Raise(LobbyChange.Screen | LobbyChange.Room);
        }

        private bool HostsThisRoom => onlineRoom != null && hosting != null && hosting.IsHosting &&
            hop.Active && hop.Kind == HopKind.Hosted;

        /// <summary>Why this room can't be set up on that list entry; null when it can.</summary>
        public string WhyNotRoomType(Hash32 hash)
        {
            // Outside a room, or on the type already playing, there is nothing to refuse.
            if (!Model.InRoom || hash == Model.Room.Settings.GameType) return null;
            return WhyNotSwitchTo(hash);
        }

        private string WhyNotSwitchTo(Hash32 hash)
        {
            if (hash.IsZero) return null; // Standard
            // Offline rooms switch in place; so does an online room this PC is hosting. A joined
            // online room is the host's to set up.
            if (onlineRoom != null && !HostsThisRoom) return null;
            if (Workspace == null || Library == null) return "This game has no game types.";
            if (!Library.Has(hash))
                return "That game type isn't in your game types any more (it changed or was deleted). Pick it again.";
            var entry = Library.Find(hash);
            if (entry?.Origin == GameTypeOrigin.Downloaded && entry.HasScripts)
                return "A downloaded game type's scripts only run on a server for now: duplicate it in" +
                    " Game Types to play your own copy here.";
            // Only offline switches wait for the workspace, since they load through it.
            if (onlineRoom == null && Workspace.Busy != null)
                return "Wait for " + Workspace.Busy.TrimEnd('…').ToLowerInvariant() + " to finish.";
            return null;
        }

        /// <summary>Swaps an offline game's game type: standard at once, a list type after it loads.
        /// Someone else's scripts ask first.</summary>
        private void SwitchOfflineType(RoomSettings settings, bool toRoom)
        {
            // Standard content is already loaded, so it switches at once.
            if (settings.GameType.IsZero)
            {
                FinishOfflineSwitch(settings, null, null, toRoom); // standard needs no loading at all
                return;
            }
            var package = Library.Snapshot(settings.GameType);
            if (package == null || package.Hash != settings.GameType)
            {
                ShowError("Settings", "That game type isn't in your game types any more (it changed or was deleted). Pick it again.");
                return;
            }
            var picked = Library.Find(settings.GameType);
            if (picked != null && Workspace.RunsOthersScripts(picked) && !othersScriptsAccepted.Contains(picked.Hash))
            {
                Popup(new PopupRequest
                {
                    Kind = PopupKind.Confirm, Title = "Someone else's scripts",
                    Message = $"\"{SafeText.Clean(picked.Name)}\" has scripts copied from a game type" +
                        " someone else made. Offline they run on your PC. Only play game types from" +
                        " people you trust.",
                    Yes = "Play", No = "Cancel",
                    Answer = yes =>
                    {
                        if (!yes) return;
                        othersScriptsAccepted.Add(picked.Hash);
                        LoadOfflineType(settings, package, "Settings", toRoom);
                    }
                });
                return;
            }
            LoadOfflineType(settings, package, "Settings", toRoom);
        }

        /// <summary>Loads the snapshot off the UI thread under a waiting popup; one such job runs at a time.</summary>
        private void LoadOfflineType(RoomSettings settings, CyleMex.Scripting.PackageSnapshot package,
            string title, bool toRoom)
        {
            // An online room has its own download progress, so an offline load must not start, or
            // show its spinner, over it.
            if (Model.InRoom && localRoom == null) return; // online room: its downloads own that spinner
            var busy = Workspace.Busy;
            // Only one workspace job runs at a time. A busy workspace, or a start it refuses,
            // becomes a "Wait for … to finish" error instead of a second job.
            if (busy != null || !Workspace.StartRoomLoad(package))
            {
                // The job label loses its trailing ellipsis and is lower-cased to fit the
                // sentence. For example, "Validating…" becomes "Wait for validating to finish."
                ShowError(title, "Wait for " + (busy ?? "the game type's job").TrimEnd('…').ToLowerInvariant() + " to finish.");
                return;
            }
            pendingOffline = settings;
            pendingOfflineToRoom = toRoom;
            // This popup is Required and marked as a type load, so the waiting sweep keeps it
            // until the load ends.
            Popup(new PopupRequest { Kind = PopupKind.Waiting, ForTypeLoad = true, Required = true,
                Title = "Loading \"" + SafeText.Clean(package.Manifest.Name) + "\"…" });
        }

        private void OnOfflineTypeReady(CyleMex.Scripting.PackageSnapshot package, CyleMex.Scripting.ContentDatabase db)
        {
            var settings = pendingOffline;
            pendingOffline = null;
            // A finish whose hash no longer matches the pending settings is stale, so it is
            // dropped. This happens when another load replaced the pending one, or when
            // pendingOffline was never set. pendingOffline is cleared first, so one finish is
            // consumed only once.
            if (settings == null || settings.GameType != package.Hash) return; // a stale finish
            if (Model.InRoom) FinishOfflineSwitch(settings, db, package, pendingOfflineToRoom);
            else OpenOfflineRoom(settings, db, package);
        }

        /// <summary>Opens an offline room: standard content, or the given snapshot's content.</summary>
        private void OpenOfflineRoom(RoomSettings settings, CyleMex.Scripting.ContentDatabase db,
            CyleMex.Scripting.PackageSnapshot package)
        {
            var playable = (db ?? content).Fighters.AllJson.Where(c => c.playable && !c.nonCombatant)
                .OrderBy(c => c.menuOrder).Select(c => c.id).ToList();
            // A type with no playable class is refused. Standard content is not checked.
            if (db != null && playable.Count == 0)
            {
                ShowError("Create Game", $"\"{SafeText.Clean(package.Manifest.Name)}\" has no class to play.");
                return;
            }
            string preferred = Profile.lastClass != null && playable.Contains(Profile.lastClass)
                ? Profile.lastClass : playable.FirstOrDefault();
            // PlayableClasses is passed as a delegate, so the room reads the classes of whatever
            // content it plays at the moment it asks.
            var room = new OfflineRoom(settings, Profile.name, preferred, PlayableClasses, db, package, content);
            room.SystemLine += line => AddLine(ChatTab.Game, ChatLineKind.System, line);
            localRoom = room;
            Model.Room = room;
            Model.Game.Clear();
            string onType = package != null ? $" on \"{SafeText.Clean(package.Manifest.Name)}\"" : "";
            AddLine(ChatTab.Game, ChatLineKind.System,
                $"{Profile.name} created {SafeText.Clean(settings.Name)}{onType}. Add bots, then start.");
            Model.Tab = ChatTab.Game;
            if (package != null)
            {
                // A room on a type applies art, asking when nothing is remembered, before its
                // content is announced.
                ApplyRoomArt(true);
                RoomContentChanged?.Invoke(RoomContent);
            }
            GoTo(ContentScreen.Room);
            Model.Raise(LobbyChange.Chat | LobbyChange.Screen | LobbyChange.Room | LobbyChange.Pending);
        }

        /// <summary>Ends an offline switch: the room takes the new settings, content and package.</summary>
        private void FinishOfflineSwitch(RoomSettings settings, CyleMex.Scripting.ContentDatabase db,
            CyleMex.Scripting.PackageSnapshot package, bool toRoom)
        {
            // A load that finishes after the room closed or changed does nothing.
            if (localRoom == null || Model.Room != localRoom) return; // left while it was loading
            FitToContent(settings, db ?? content);
            localRoom.ApplySettings(settings, db, package);
            // After a switch, the art follows the new package. A newly seen type is asked about.
            ApplyRoomArt(true);
            RoomContentChanged?.Invoke(RoomContent);
            if (toRoom) Model.Screen = ContentScreen.Room;
            Model.Raise(LobbyChange.Chat | LobbyChange.Screen | LobbyChange.Room);
        }

        /// <summary>The form's values re-fit the content they're about to play on (an arena this type
        /// doesn't have falls back like a fresh room would).</summary>
        private static void FitToContent(RoomSettings settings, CyleMex.Scripting.ContentDatabase db)
        {
            var wire = WireSettings.ToWire(settings);
            // The type's locks are applied before the arena and mode are fitted, so locked values
            // win.
            CyleMex.Server.RoomSettingsRules.ApplyLocks(ref wire, db);
            var arena = db.Arenas.Get(wire.ArenaId);
            if (arena == null || !arena.selectable)
            {
                // A missing or unselectable arena falls back to a selectable "arena". Otherwise it
                // takes the first selectable one by menu order, then by ordinal id. With none at
                // all, the arena stays as it was.
                arena = db.Arenas.Get("arena") is var standard && standard is { selectable: true }
                    ? standard
                    : db.Arenas.All.Where(a => a.selectable).OrderBy(a => a.menuOrder)
                        .ThenBy(a => a.id, StringComparer.Ordinal).FirstOrDefault();
                if (arena != null) wire.ArenaId = arena.id;
            }
            // When the mode isn't offered on the arena, the arena's default mode moves in, and the
            // old mode's settings are cleared so they don't leak into it.
            if (arena != null && !RoomModes.Offers(db, arena, RoomModes.From(db, wire.MatchType, wire.CustomMode)))
            {
                // The configured mode isn't offered on this arena: its default moves in.
                var fallback = RoomModes.Default(db, arena);
                wire.MatchType = (int)fallback.Type;
                wire.CustomMode = fallback.CustomId;
                wire.Mode.ClearSettings();
            }
            settings.ArenaId = wire.ArenaId;
            settings.Type = (MatchType)wire.MatchType;
            settings.CustomMode = wire.CustomMode ?? "";
            settings.ScoreToWin = wire.ScoreToWin;
            settings.Lives = wire.Lives;
            settings.RespawnSeconds = wire.RespawnSeconds;
            settings.MaxPlayers = wire.MaxPlayers;
            settings.AllowSpectators = wire.AllowSpectators;
            settings.RequireAllReady = wire.RequireAllReady;
            settings.Mode = wire.Mode;
        }

        private void RoomChanged()
        {
            Model.Raise(LobbyChange.Room);
        }

        /// <summary>An error popup unless the room is where the move is already; returns whether to stop.</summary>
        private bool Refused(string why)
        {
            if (why == null) return false;
            // "You're already there." stops the action without an error popup.
            if (why != "You're already there.") ShowError("Game room", why);
            return true;
        }

        // ==============================================================================================
        // Commands
        // ==============================================================================================

        public void JoinSlot(int slot)
        {
            var room = Model.Room;
            if (room == null || Refused(room.WhyNotJoin(slot))) return;
            if (onlineRoom != null) onlineRoom.Model.JoinSlot(slot);
            else { localRoom.Move(localRoom.Local.Id, slot); RoomChanged(); }
            // Joining a team without a class opens the picker for yourself straight away.
            if (RoomSlot.IsTeam(slot) && room.Local != null && string.IsNullOrEmpty(room.Local.ClassId))
                PickClass(room.Local.Id);
        }

        public void MoveMember(int memberId, int slot)
        {
            var room = Model.Room;
            if (room == null || Refused(room.WhyNotMove(memberId, slot))) return;
            if (onlineRoom != null) { onlineRoom.Model.MovePlayer((ushort)memberId, slot); return; }
            localRoom.Move(memberId, slot);
            RoomChanged();
        }

        public void AddBot(Team? team = null)
        {
            var room = Model.Room;
            if (room == null) return;
            string why = room.WhyNotAddBot(team);
            // A full game names the player limit and points to Settings, instead of giving the
            // bare reason.
            if (why == "The game is full.")
            {
                ShowError("Room full", $"This game allows {room.Settings.MaxPlayers} players. Raise the limit in Settings.");
                return;
            }
            if (Refused(why)) return;
            if (onlineRoom != null)
            {
                // With no team given, the online room picks the bot's slot.
                int slot = team.HasValue ? RoomSlot.ForTeam(team.Value) : onlineRoom.Model.AutoBotSlot();
                onlineRoom.Model.AddBot(slot, "");
                return;
            }
            localRoom.AddBot(team);
            RoomChanged();
        }

        /// <summary>Removes a bot, or kicks a player after asking.</summary>
        public void RemoveMember(int memberId)
        {
            var room = Model.Room;
            var member = room != null ? RoomViews.Find(room, memberId) : null;
            if (member == null || Refused(room.WhyNotRemove(memberId))) return;
            if (onlineRoom == null)
            {
                localRoom.Remove(memberId);
                RoomChanged();
                return;
            }
            if (member.IsBot) { onlineRoom.Model.Kick((ushort)memberId); return; }
            var target = onlineRoom;
            Popup(new PopupRequest
            {
                Kind = PopupKind.Confirm, Title = "Kick " + SafeText.Clean(member.Name) + "?",
                Message = "They can't come back to this game.", Yes = "Kick", No = "Cancel",
                Answer = yes => { if (yes && onlineRoom == target) target.Model.Kick((ushort)memberId); }
            });
        }

        public void CycleBotSkill(int memberId)
        {
            // Bot skill is cycled only in the offline room that is showing.
            if (localRoom == null || Model.Room != localRoom) return;
            localRoom.CycleSkill(memberId);
            RoomChanged();
        }

        public void AddTeam()
        {
            var room = Model.Room;
            if (room == null || Refused(room.WhyNotAddTeam())) return;
            var next = room.NextInactiveTeam;
            // With no inactive team left, this does nothing.
            if (!next.HasValue) return;
            if (onlineRoom != null) { onlineRoom.Model.AddTeam(next.Value); return; }
            localRoom.AddTeam();
            RoomChanged();
        }

        public void RemoveTeam(Team team)
        {
            var room = Model.Room;
            if (room == null || Refused(room.WhyNotRemoveTeam(team))) return;
            if (onlineRoom != null) { onlineRoom.Model.RemoveTeam(team); return; }
            localRoom.RemoveTeam(team);
            RoomChanged();
        }

        /// <summary>Opens the class picker for yourself or for a bot.</summary>
        public void PickClass(int memberId)
        {
            var room = Model.Room;
            var member = room == null ? null : RoomViews.Find(room, memberId);
            if (member == null || Refused(room.WhyNotPickClass(memberId))) return;
            bool me = member == room.Local;
            string title = me ? "Choose your class" : "Choose " + member.Name + "'s class";
            string subtitle = me ? "Your fighter for this game" : member.Name + " will fight as the class you pick";
            // A member on a team gets that team's accent. Others get none.
            Color? accent = member.OnTeam ? TeamColors.Accent(member.Team) : (Color?)null;
            int id = member.Id;
            menus.Show(ClassSelectScreen.ForPick(RoomContent, assets, title, member.ClassId, false, cls =>
            {
                if (me) { Profile.lastClass = cls; Profile.Save(); }
                // The saved pick is written even when the room changed during the picker. Only the
                // room command is dropped, so a pick made for an old room never lands in a new
                // one.
                if (Model.Room != room) return; // the room changed while picking
                if (room is OnlineRoom online)
                {
                    if (me) online.Model.SetClass(cls);
                    else online.Model.SetBotClass((ushort)id, cls);
                    return;
                }
                localRoom.SetClass(id, cls);
                RoomChanged();
            }, subtitle, accent), true);
        }

        public void SetReady(bool ready)
        {
            if (onlineRoom == null) return;
            // Only getting ready is checked. Unreadying is always sent.
            if (ready && Refused(onlineRoom.WhyNotReady())) return;
            onlineRoom.Model.SetReady(ready);
        }

        public void LockTeams(bool locked)
        {
            if (onlineRoom == null || Refused(onlineRoom.WhyNotLock())) return;
            onlineRoom.Model.LockTeams(locked);
        }

        public void StartMatch()
        {
            var room = Model.Room;
            if (room == null) return;
            string why = room.WhyNotStart();
            if (why != null) { ShowError("Can't start yet", why); return; }
            if (onlineRoom != null) { onlineRoom.Model.StartMatch(); return; }
            AddLine(ChatTab.Game, ChatLineKind.System, "The match is starting.");
            // An offline match runs the local room directly. Online, the server starts it.
            flow.StartCustomMatch(localRoom);
        }

        public void CancelCountdown()
        {
            if (onlineRoom != null && onlineRoom.CountingDown) onlineRoom.Model.CancelCountdown();
        }

        /// <summary>Asks before leaving, saying what leaving does to the game.</summary>
        public void LeaveRoom()
        {
            var room = Model.Room;
            if (room == null) return;
            // The message depends on where the game runs: this PC, a hop, or the server. The
            // server cases depend on whether humans remain and on who hosts.
            bool hostedHere = hop.Active && hop.Kind == HopKind.Hosted;
            bool OthersThere() => room.Members.Any(m => !m.IsBot && m != room.Local);
            string message;
            if (!room.IsOnline) message = "The game closes when you leave: it runs on this PC.";
            else if (hostedHere)
                message = OthersThere()
                    ? "The game closes for everyone when you leave: it runs on this PC."
                    : "The game closes when you leave: it runs on this PC.";
            else if (hop.Active) message = "You go back to the online server.";
            else if (!OthersThere()) message = "The game closes when you leave.";
            else if (room.IsHost) message = "Another player becomes the host.";
            else message = "You can join again from Join Custom while it's open.";
            Popup(new PopupRequest
            {
                Kind = PopupKind.Confirm, Title = "Leave the game?", Message = message,
                Yes = "Leave", No = "Stay",
                Answer = yes =>
                {
                    // "Leave" does nothing if the room shown is no longer the one the question was
                    // about. It may have closed or been replaced while the popup was up.
                    if (!yes || Model.Room != room) return;
                    if (room.IsOnline) Online.LeaveRoom();
                    else CloseRoom();
                }
            });
        }

        /// <summary>Closes the offline room and goes home.</summary>
        public void CloseRoom()
        {
            if (localRoom == null) return;
            // Standard art and content are announced only when the closed room had a type, because
            // only then did they change.
            bool hadType = localRoom.Package != null;
            localRoom = null;
            if (Model.Room is OfflineRoom) Model.Room = null;
            if (hadType)
            {
                assets.SetPackageArt(null, false);
                RoomContentChanged?.Invoke(RoomContent);
            }
            Model.Game.Clear();
            Model.Tab = ChatTab.General;
            GoTo(ContentScreen.Home);
            Model.Raise(LobbyChange.Chat | LobbyChange.Screen | LobbyChange.Room | LobbyChange.Pending);
        }

        /// <summary>Called after an offline match; notes its result in the room.</summary>
        public void ReturnedFromMatch(string result)
        {
            if (localRoom == null) return;
            if (!string.IsNullOrEmpty(result)) localRoom.NoteMatchResult(result);
            GoTo(ContentScreen.Room);
            Model.Raise(LobbyChange.Screen | LobbyChange.Room);
        }

        /// <summary>A seat next to the host, so the first Start Match starts a game that can start.</summary>
        private void SetUpSeat()
        {
            var model = onlineRoom?.Model;
            // The seat is set up once: after the room state arrives and the content is ready. The
            // flag is cleared first, so a failed condition below does not retry.
            if (!setUpSeat || model == null || !model.HasState || session.Content.State != RoomContentState.Ready) return;
            setUpSeat = false;
            // A player is seated only while the room is waiting and this player is in it.
            if (model.Phase != RoomPhase.Waiting || !model.TryGetMe(out var me)) return;
            // An empty class takes the saved pick.
            string preferred = PreferredClass();
            if (string.IsNullOrEmpty(me.ClassId) && preferred != null) model.SetClass(preferred);
            // A host alone and unseated goes to the first team.
            var game = model.ActiveTeams();
            // Only a host who is alone and unseated is moved to the first active team. Slot 0 is
            // the unseated slot here.
            if (model.IsHost && me.Slot == 0 && game.Count > 0
                && model.PlayerCount <= 1) model.JoinSlot(RoomSlot.ForTeam(game[0]));
        }

        /// <summary>The fighter to seat this player with: their saved pick, or the first playable
        /// class when they haven't picked one.</summary>
        private string PreferredClass()
        {
            var classes = PlayableClasses();
            // The saved pick is used only when this content offers it. Otherwise the first
            // playable class is used, or null when there are none.
            return Profile.lastClass is { } last && classes.Contains(last) ? last : classes.FirstOrDefault();
        }

        /// <summary>Why this menu entry can't start right now; null when it can.</summary>
        public string WhyNotQuickMatch()
        {
            if (Model.InRoom) return "Leave the game room first.";
            if (hop.Active) return "Still waiting for the server's answer.";
            return Online.CanQuickMatch(out string why) ? null : why;
        }

        public string WhyNotBrowse()
        {
            if (Model.InRoom) return "Leave the game room first.";
            if (hop.Active) return "Still waiting for the server's answer.";
            return Online.CanBrowse(out string why) ? null : why;
        }

        public string WhyNotCreateOnline()
        {
            if (Model.InRoom) return "Leave the game room first.";
            if (hop.Active) return "Still waiting for the server's answer.";
            return Online.CanCreateOnline(out string why) ? null : why;
        }

        public string WhyNotOpenJoin()
        {
            if (Model.InRoom) return "Leave the game room first.";
            return hop.Active ? "Still waiting for the server's answer." : null;
        }

        /// <summary>Why "Host on this PC" (card or form) can't start; null when it can.</summary>
        public string WhyNotHostHere()
        {
            if (Model.InRoom) return "Leave the game room first.";
            if (hop.Active) return "Still waiting for the server's answer.";
            if (hosting == null) return "This build can't host games.";
            if (!Profile.HasName) return "Pick a name first.";
            return null;
        }

        /// <summary>The reason hopping into a game can't start from here, or null when it can:
        /// someone else's game from a card or the address box.</summary>
        public string WhyNotHop()
        {
            if (Model.InRoom) return "Leave the game room first.";
            if (hop.Active) return "Still waiting for the server's answer.";
            return Profile.HasName ? null : "Pick a name first.";
        }
    }
}
