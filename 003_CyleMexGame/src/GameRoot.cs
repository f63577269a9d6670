/*
 * Boots the game and then runs it every frame as a single MonoBehaviour. Update follows the
 * content preload on the loading screen until the lobby is built. After that it ticks the master
 * room, settles the loading screen and handles escape, debug and back keys. It then drives either
 * the offline MatchSession or, failing that, the online match through OnlineMatchDriver; both
 * paths end in Present, which fills the shared ViewFrame and dresses the HUD. Menus, the room and
 * the online driver call back in through IGameFlow, IDebugMenu and IOnlineMatchView, and every
 * offline start path calls EndSession before StartSession.
 */
using System;
using System.IO;
using System.Linq;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using GameCommons.CustomContent;
using MoonSharp.Interpreter;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CyleMex.Game
{
    /// <summary>The game: the one object that owns and drives everything. Bootstrap creates it once the first scene has loaded.</summary>
    public sealed class GameRoot : MonoBehaviour, IGameFlow, IDebugMenu, IOnlineMatchView
    {
        /// <summary>The name under which the menu Lua reaches the game's flow (GameLua).</summary>
        private const string LuaGlobal = "game";

        /// <summary>
        /// Set in Awake; OnDestroy clears it only while it still points at this object.
        /// </summary>
        public static GameRoot Instance { get; private set; }

        /// <summary>The boot-time progress screen.</summary>
        public LoadingScreen Loading { get; private set; }
        /// <summary>The lobby is built.</summary>
        public bool Booted { get; private set; }
        /// <summary>The Play database is in.</summary>
        public bool PlayContentReady { get; private set; }

        public MasterRoomController MasterRoom { get; private set; }
        public MasterRoomView MasterRoomView { get; private set; }
        public MenuHost Menus { get; private set; }
        /// <summary>
        /// Null until BuildLobby has created the MenuHost.
        /// </summary>
        public string OpenMenuId => Menus?.OpenId;
        /// <summary>The database holding the Lua menus.</summary>
        public ContentDatabase Shell { get; private set; }
        /// <summary>The content of the current play; a game type's own database while one is tried.</summary>
        public ContentDatabase Content { get; private set; }
        public AssetService Assets { get; private set; }
        public MatchSession Session { get; private set; }
        /// <summary>
        /// Null until the online driver exists and holds a match.
        /// </summary>
        public RemoteMatch OnlineMatch => online?.Match;
        /// <summary>What the online match draws from: the replica's ticks eased between.</summary>
        public RenderInterpolation OnlineDrawn { get; } = new RenderInterpolation();
        public IMatchView View { get; private set; }
        public ViewFrame Frame { get; } = new ViewFrame();
        public Vector2? WatchedCursor => Frame.WatchedCursor;
        public HudView Hud { get; private set; }
        public ScoreboardView Scoreboard { get; private set; }
        /// <summary>Forces the scoreboard open.</summary>
        public bool ShowScoreboard { get; set; }
        public ModeScreensView ModeScreens { get; private set; }
        public LocalInput LocalInput { get; private set; }
        public ControlBindings Bindings { get; private set; }
        public DebugOptions Options { get; } = new DebugOptions();

        /// <summary>
        /// Cast from -1 so that FollowPreload's first comparison sees a change and stages the
        /// loading screen, as long as no step carries that value.
        /// </summary>
        private ContentPreload.Step shownStep = (ContentPreload.Step)(-1);
        /// <summary>
        /// The content source BuildLobby received, handed on to the master room again when the Play
        /// database arrives.
        /// </summary>
        private IContentSource baseSource;
        /// <summary>
        /// The Play database once TakePlay has it; EndSession restores Content to this.
        /// </summary>
        private ContentDatabase play;
        private AudioService audio;
        private AutoPilot pilot;
        private Transform viewParent;
        /// <summary>
        /// MountView overwrites this with the id of the entry it actually mounted, so an unknown id
        /// never stays here.
        /// </summary>
        private string viewId = MatchViews.DefaultId;
        /// <summary>
        /// A class id asked for before the Play database arrived; TakePlay clears it and starts
        /// that practice.
        /// </summary>
        private string queuedTest;
        /// <summary>
        /// Once true, SettleLoading returns at once for the rest of the run.
        /// </summary>
        private bool lobbySettled;
        /// <summary>
        /// Kept across sessions: StartSession copies it into each new session, and the Speed setter
        /// also updates a running one.
        /// </summary>
        private float speed = 1;
        /// <summary>
        /// Set only by StartCustomMatch; GoToLobby and PlayAgain use it to tell a room's match from
        /// practice.
        /// </summary>
        private OfflineRoom customRoom;
        /// <summary>
        /// Built in BuildLobby; Update reads online.Active only after Booted, so the driver exists
        /// there.
        /// </summary>
        private OnlineMatchDriver online;

        private void Awake()
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            // UIFactory draws its text with an OS Arial font at size 32, set before any UI is
            // created.
            UIFactory.Font = Font.CreateDynamicFontFromOSFont("Arial", 32);
            UIFactory.EnsureEventSystem();
            // Created before any content is read, so FollowPreload and LoadNow have a screen to
            // stage.
            Loading = LoadingScreen.Create(transform, Application.version);
        }

        private void Update()
        {
            // Runs before the Booted check because this is the call that builds the lobby in the
            // first place.
            FollowPreload();
            if (!Booted) return;
            // Starts the input frame before the room, the keys or the match read any input.
            LocalInput.BeginFrame();
            MasterRoom.Tick();
            SettleLoading();
            HandleKeys();
            // A running offline session takes precedence; the online match is driven only when no
            // session exists.
            if (Session != null) RunSession();
            else if (online.Active) RunOnline();
        }

        /// <summary>
        /// Focus can arrive before the lobby is built, hence the null check.
        /// </summary>
        private void OnApplicationFocus(bool focus) => MasterRoom?.SetFocused(focus);

        private void OnDestroy()
        {
            // Tears down in turn: the online driver, the master room, then any offline session.
            online?.Dispose();
            MasterRoom?.Dispose();
            Session?.End();
            if (Instance == this) Instance = null;
        }

        // ==============================================================================================
        // Boot
        // ==============================================================================================

        /// <summary>Moves the loading screen through the preload's stages; builds the lobby once the menus are in and takes the Play database when it comes.</summary>
        private void FollowPreload()
        {
            // Once the Play database is in, or the preload failed, nothing more is followed.
            if (PlayContentReady) return;
            var run = ContentPreload.Current;
            // With no preload running, LoadNow reads everything at once and sets PlayContentReady,
            // so this branch runs at most once.
            if (run == null) { LoadNow(); return; }
            var step = run.Current;
            // Only the Play step reports fine-grained progress; the other steps move the bar
            // through their stage alone.
            if (step == ContentPreload.Step.Play) Loading.Fraction = run.PlayProgress.Fraction;
            // The stage text is set only when the step changes, not on every frame.
            if (step != shownStep)
            {
                shownStep = step;
                switch (step)
                {
                    // The second and third numbers of successive stages chain together: 0 to 0.2,
                    // 0.2 to 0.35, 0.35 to 0.5, then 0.5 to 1.
                    case ContentPreload.Step.ReadingFiles: Loading.Stage("Reading the game's files...", 0, 0.2f, 1); break;
                    case ContentPreload.Step.Presentation: Loading.Stage("Preparing the art...", 0.2f, 0.35f, 0.5f); break;
                    case ContentPreload.Step.Menus: Loading.Stage("Building the menus...", 0.35f, 0.5f, 0.5f); break;
                    case ContentPreload.Step.Play: Loading.Stage("Loading the fighters...", 0.5f, 1, 3); break;
                }
            }
            // A failed preload ends the loading screen with its error and sets PlayContentReady so
            // it is not followed again. If this happens before the lobby is built, Booted stays
            // false and Update does nothing past FollowPreload.
            if (run.Error != null) { Debug.LogError("[Startup] The content could not be read: " + run.Error); Loading.Finish(run.Error); PlayContentReady = true; return; }
            // Guarded by Booted so the lobby is built once, while the Play database may still be
            // loading.
            if (!Booted && run.LobbyReady) BuildLobby(run.Base, run.Presentation, run.Shell);
            // Runs once: on the next frame PlayContentReady is true and FollowPreload returns at
            // its first line.
            if (run.PlayReady) TakePlay(run.Play);
        }

        /// <summary>No preload is running: the content is read here, on the main thread.</summary>
        private void LoadNow()
        {
            // Blocks the main thread while it runs, so the screen shows a single stage.
            Loading.Stage("Loading...", 0, 1, 3);
            var source = ContentSources.LoadBase(Path.Combine(Application.streamingAssetsPath, "Data"));
            var db = ContentDatabase.Load(new ContentLoadOptions { Source = source, IncludeMenus = true });
            // One database serves as presentation, shell and Play content alike.
            BuildLobby(source, db, db);
            TakePlay(db);
        }

        /// <summary>
        /// Creates the services, the UI layers, the menus, the master room and the online driver,
        /// then mounts the view. Booted is set only at the end, so Update's frame work starts after
        /// all of it exists.
        /// </summary>
        private void BuildLobby(IContentSource source, ContentDatabase presentation, ContentDatabase shell)
        {
            baseSource = source;
            Shell = shell;
            // Content stays the presentation database until TakePlay swaps in the Play database.
            Content = presentation;
            Assets = new AssetService();
            audio = gameObject.AddComponent<AudioService>();
            audio.Init(Assets, presentation);
            string dataRoot = Path.Combine(Application.streamingAssetsPath, "Data");
            // When the autopilot names an output folder, the bindings and the profile are kept
            // there instead of in persistentDataPath, and the master room is told so.
            string outDir = AutoPilot.RequestedOutputDir();
            Bindings = new ControlBindings(ControlSettings.Load(dataRoot),
                Path.Combine(outDir ?? Application.persistentDataPath, "bindings.json"));
            LocalInput = new LocalInput { Bindings = Bindings };
            // KeyLabels resolves "{id}" input names through this LocalInput, so it must be set
            // before menus or tooltips expand text.
            KeyLabels.Input = LocalInput;

            viewParent = new GameObject("View").transform;
            viewParent.SetParent(transform, false);
            Hud = new GameObject("Hud").AddComponent<HudView>();
            Hud.transform.SetParent(transform, false);
            // The numbers given to CreateCanvas rise from the HUD (10) to the mode screens (20) to
            // the menus (50).
            var hudCanvas = UIFactory.CreateCanvas("HudCanvas", 10);
            hudCanvas.transform.SetParent(Hud.transform, false);
            Hud.Init(Assets, presentation, hudCanvas);
            Scoreboard = new GameObject("Scoreboard").AddComponent<ScoreboardView>();
            Scoreboard.transform.SetParent(transform, false);
            Scoreboard.Init(Assets, Scoreboard.transform);
            var screens = UIFactory.CreateCanvas("ModeScreens", 20);
            screens.transform.SetParent(transform, false);
            ModeScreens = new ModeScreensView(Assets, (RectTransform)screens.transform);
            // A mode screen's command goes to the offline session if there is one, otherwise to
            // the online match if it is active; with neither, it is dropped.
            ModeScreens.Command += (command, arg) =>
            {
                if (Session != null) Session.QueueModeCommand(command, arg);
                else if (IsOnlineMatch) online.SendModeCommand(command, arg);
            };
            var menuCanvas = UIFactory.CreateCanvas("Menus", 50);
            menuCanvas.transform.SetParent(transform, false);
            Menus = new MenuHost(menuCanvas);

            // The menu Lua gets the "game" global only when the shell database runs Lua.
            if (shell.RunsLua) shell.Lua.SetGlobal(LuaGlobal, UserData.Create(new GameLua(this)));
            MasterRoom = new MasterRoomController(this, presentation, Assets, Menus, audio,
                Path.Combine(outDir ?? Application.persistentDataPath, "profile.json"), outDir != null,
                source, GameTypeFolders.Root(outDir));
            MasterRoomView = MasterRoomView.Create(transform, MasterRoom, presentation, Assets);
            // The driver shares the master room's server session, so the lobby and the match use
            // the same connection.
            online = new OnlineMatchDriver(MasterRoom.Session);
            // A room's match runs on the room's content, whose key the server's match start carries.
            online.SetContent(presentation, ContentHash.KeyOf(presentation.BaseHash, Hash32.Zero));
            // Whenever the room's content changes, the driver is re-keyed with the room's hash; a
            // null database leaves the previous content in place.
            MasterRoom.RoomContentChanged += db => { if (db != null) online.SetContent(db, ContentHash.KeyOf(db.BaseHash, MasterRoom.Session.Content.RoomHash)); };
            online.Started += OnOnlineStarted;
            // Both a normal end and a failure go through EndOnline, so either way the lobby comes
            // back.
            online.Ended += (match, end) => EndOnline();
            online.Failed += reason => { Debug.LogWarning("[Online] " + reason); EndOnline(); };
            // Mounted before Booted; with no Session yet, MountView shows no arena.
            MountView(viewId);
            Booted = true;
            StartupClock.Mark("lobby built");
            // Tried last, once everything it might drive already exists.
            pilot = AutoPilot.TryStart(this);
        }

        /// <summary>
        /// Runs once, when the Play database arrives, and updates every holder of content that took
        /// the presentation database at boot.
        /// </summary>
        private void TakePlay(ContentDatabase db)
        {
            play = Content = db;
            PlayContentReady = true;
            MasterRoom.SetContent(db, baseSource);
            MasterRoomView.SetContent(db);
            audio.Content = db;
            Hud.Content = db;
            StartupClock.Mark("play content in");
            // queuedTest is cleared before StartTest runs, so the same request is never replayed.
            if (queuedTest != null) { string id = queuedTest; queuedTest = null; StartTest(id); }
        }

        /// <summary>The loading screen stays up until the lobby has connected, or has settled offline.</summary>
        private void SettleLoading()
        {
            // Runs every frame until settled, and only after the Play database is in.
            if (lobbySettled || !PlayContentReady) return;
            var model = MasterRoom.Model;
            // While connecting, the stage text carries the server address and is reset only when
            // that text changes.
            if (model.Connection == ServerStatus.Connecting)
            {
                string stage = "Connecting to " + model.ServerAddress + "...";
                if (Loading.StageText != stage) Loading.Stage(stage, Loading.Shown, 1, 5);
                return;
            }
            // Any status other than Connecting, whether connected or offline, counts as settled.
            lobbySettled = true;
            Loading.Finish("Ready");
            StartupClock.Finish("lobby " + model.Connection);
        }

        private void MountView(string id)
        {
            // Read before Dispose, because CenteredCamera reads from the current View.
            bool centred = CenteredCamera;
            View?.Dispose();
            // An unknown id falls back to the default view's entry.
            var entry = MatchViews.Find(id) ?? MatchViews.Find(MatchViews.DefaultId);
            viewId = entry.Id;
            View = entry.Create();
            View.Init(new ViewServices { Assets = Assets, Sounds = audio }, viewParent);
            View.Content = Content;
            View.CenteredCamera = centred;
            // Only an offline session's arena is shown again on the new view.
            if (Session != null) View.ShowArena(Session.Arena);
        }

        // ==============================================================================================
        // Frames
        // ==============================================================================================

        private void HandleKeys()
        {
            // Escape can come from the keyboard's Escape key or the gamepad's start button.
            var keyboard = Keyboard.current;
            bool esc = keyboard != null && keyboard[Key.Escape].wasPressedThisFrame
                       || Gamepad.current != null && Gamepad.current.startButton.wasPressedThisFrame;
            if (esc)
            {
                // The first match wins: cancel an open menu, else close mode screens, else open
                // the escape menu in a match, else let the lobby handle it.
                if (Menus.IsOpen) Menus.Cancel();
                else if (ModeScreens.IsOpen) ModeScreens.Close();
                else if (Session != null || IsOnlineMatch) OpenMenu("esc_menu");
                else MasterRoom.Escape();
            }
            // Every debug command with a key that went down this frame runs; Run itself drops
            // practice-only commands outside practice.
            foreach (var command in DebugCommands.All)
                if (DebugCommands.Keys(command).Any(Input.GetKeyDown)) Run(command);
            // B backs out of a menu, and stays out of play until it is let go.
            if (!esc && Menus.IsOpen && GamepadInput.BackPressed) { Menus.Cancel(); LocalInput.HoldPadForMenu(); }
        }

        /// <summary>
        /// Steps the offline simulation, routes its events to the view and HUD, then presents the
        /// frame and renders the HUD, mode screens, scoreboard and result.
        /// </summary>
        private void RunSession()
        {
            var s = Session;
            // Read once before Advance, so every simulated tick this frame sees the same menu
            // state.
            bool blocked = Menus.BlocksGameInput;
            // Cleared first so that the loop below sees only the events from this frame's ticks.
            s.Events.Clear();
            // Input for each tick comes first from a script, then the autopilot's brain, then
            // local input, and is mapped to the local player by BoundInputs; a blocking menu gives
            // an empty frame.
            s.Advance(Time.deltaTime, f => blocked ? new InputFrame()
                : BoundInputs.Apply(s.LocalPlayerId, pilot?.ScriptedInput?.Invoke(f) ?? pilot?.LocalBrain?.Think(f, s.World) ?? LocalInput.Read(View, f, s.World)));
            foreach (var e in s.Events)
            {
                View.Handle(e);
                // A clean sweep is called on the HUD, and the camera shows the sweeper off for the sweep's round over.
                if (e.Type == SimEventType.CleanSweep)
                {
                    Hud.CleanSweep(e.Team, e.A);
                    Frame.Showcase = s.World.Find(e.EntityId) as Fighter;
                }
            }
            // The showcase lasts only while the match is sweeping; after that the camera returns
            // to its usual target.
            if (!s.Match.Sweeping) Frame.Showcase = null;

            var local = s.LocalFighter;
            // A spectator, or a dead player waiting, may watch someone else.
            Present(s.World, s.Match, s.Interpolation, local, local != null && local.ViewTargetId != 0 ? s.World.Find(local.ViewTargetId) as Fighter : null, null, s.World.Tick);
            // Called after Present, which has just set Frame.FrameTicks for this frame.
            Hud.Render(local, s.Match, s.Kind, s.World.Tick, Frame.FrameTicks, LocalInput.AttackHeld);
            RunModeScreens(s.Match, s.Content);
            Scoreboard.Render(ShowScoreboard || ScoreboardHeld, s.Match, s.Content, s.LocalPlayerId);
            // Only competitive sessions open a result screen; practice has none.
            if (s.Kind == SessionKind.Competitive) ShowResult(s.Match, s.Content, s.LocalPlayerId);
        }

        /// <summary>The "scoreboard" binding is held, on the keyboard or the pad.</summary>
        private bool ScoreboardHeld => Bindings.Held("scoreboard", false) || Bindings.Held("scoreboard", true);

        /// <summary>A won match opens its result screen.</summary>
        private void ShowResult(Match match, ContentDatabase content, int localPlayerId)
        {
            // Returns while the win menu is already open, so a won match opens it once rather than
            // on every frame.
            if (match.State != MatchState.Win || Menus.OpenId == "win_menu") return;
            var def = Shell.Menus.Get("win_menu");
            // Nothing opens when the shell defines no "win_menu".
            if (def != null) Menus.Show(VictoryScreen.For(def, match, content, Assets, localPlayerId));
        }

        /// <summary>The world and tick the last frame showed, so each frame counts the ticks simulated since.</summary>
        private World presentedWorld;
        /// <summary>
        /// With presentedWorld, lets Present count ticks between frames; a different world restarts
        /// the count.
        /// </summary>
        private int presentedTick;

        /// <summary>Builds this frame's view of the match and presents it: the camera and the cursor follow whom the local player watches.</summary>
        private void Present(World world, Match match, RenderInterpolation drawn, Fighter local, Fighter watched, Fighter cameraTarget, int tick)
        {
            Frame.World = world;
            Frame.Match = match;
            Frame.Interpolation = drawn;
            Frame.Local = local;
            // Without a separate watched fighter, the frame watches the local one, and the watched
            // cursor is shown only when someone else is watched.
            Frame.Watched = watched ?? local;
            Frame.ShowsWatchedCursor = watched != null;
            // Camera target precedence: an explicit target, then the watched fighter, then the
            // local one.
            Frame.CameraTarget = cameraTarget ?? watched ?? local;
            // The pointer is the mouse, or the aim of the fighter the autopilot drives.
            Frame.Cursor = local != null && (pilot?.ScriptedInput != null || pilot?.LocalBrain != null)
                ? local.Cursor : View.ScreenToSim(Input.mousePosition);
            // Frame length expressed in 60 Hz ticks: a 1/30 s frame gives 2.
            Frame.FrameTicks = Time.deltaTime * 60f;
            // Ticks simulated since the last frame of the same world: last tick 100, now 103,
            // gives 3; a new world gives 0.
            Frame.ClockTicks = world == presentedWorld ? tick - presentedTick : 0;
            presentedWorld = world;
            presentedTick = tick;
            Frame.Debug = Options.Layers;
            // Screen shake is either full or off, as the profile setting says.
            Frame.ShakeScale = MasterRoom.Profile.screenShake ? 1 : 0;
            Frame.Prepare();
            View.Present(Frame);
            // The HUD takes the view as its camera and learns whom the player watches once the
            // view has presented this frame.
            Hud.Camera = View;
            Hud.Watching = watched;
            DressHud(world, local);
        }

        /// <summary>
        /// Each command's label shown beside its first debug key in the practice hint.
        /// </summary>
        private static readonly (DebugCommand command, string label)[] PracticeKeyLabels =
        {
            (DebugCommand.OpenMenu, "Debug menu"), (DebugCommand.NextClass, "Next class"), (DebugCommand.NextTeam, "Next team"),
            (DebugCommand.AddEnergy, "+50 energy"), (DebugCommand.TakeOverNext, "Take over next"), (DebugCommand.AddDummy, "Add dummy"),
            (DebugCommand.RemoveBot, "Remove bot"), (DebugCommand.AddEasyBot, "Easy bot"), (DebugCommand.AddMediumBot, "Medium bot"),
            (DebugCommand.AddHardBot, "Hard bot"),
        };
        /// <summary>
        /// Cached text, rebuilt only when Bindings.Version moves on.
        /// </summary>
        private string practiceKeys;
        /// <summary>
        /// Starts at -1 so that the first call builds the text.
        /// </summary>
        private int practiceKeysOf = -1;

        /// <summary>What the HUD shows beside the fight: whose eyes, the mode's overlay, the ping, a halted match, the practice keys
        /// and clock, the frame rate and the debug stats.</summary>
        private void DressHud(World world, Fighter local)
        {
            Hud.Viewer = local;
            // Without an offline session, including in the lobby, the mode UI comes from the
            // online driver.
            Hud.ModeUi = Session != null ? Session.Ui : online.ModeUi;
            // Ping is shown only during an online match; null hides it.
            Hud.PingMs = IsOnlineMatch ? MasterRoom.Session.PingMs : (float?)null;
            Hud.Notice = Session != null && Session.Faulted ? "The game type's scripts stopped: the match is halted" : null;
            // Outside practice the hint is empty.
            Hud.PracticeHint = Practice ? PracticeKeys() : "";
            // Empty outside practice, "Paused" while paused, otherwise the speed as a percentage
            // when below 1 (0.25 reads "25% speed"), and empty at full speed or above.
            Hud.ClockNote = !Practice ? "" : Session.Paused ? "Paused" : speed < 1 ? Mathf.RoundToInt(speed * 100) + "% speed" : "";
            Hud.ShowFps = MasterRoom.Profile.showFps;
            var net = online.Match;
            // The network line is built only when the Network layer is on and an online match
            // exists.
            Hud.RenderStats(Options.Has(DebugLayers.Stats), world, Options.Has(DebugLayers.Network) && net != null
                ? $"ping {MasterRoom.Session.PingMs} ms   {net.KBytesPerSecond:0.0} KB/s   {net.InvalidPackets} bad packets" : null);
        }

        /// <summary>The practice keys that no control is bound to, each as "KEY  what it does".</summary>
        private string PracticeKeys()
        {
            // Returns the cached string while the bindings have not changed.
            if (practiceKeysOf == Bindings.Version) return practiceKeys;
            practiceKeysOf = Bindings.Version;
            // Each command's first key is checked against the bindings as "<Keyboard>/" plus its
            // lowercased name; taken keys drop out. A key named X with label Y reads "X  Y", and
            // entries are joined with three spaces.
            return practiceKeys = string.Join("   ", PracticeKeyLabels
                .Select(p => (key: DebugCommands.KeyName(DebugCommands.Keys(p.command)[0]), p.label))
                .Where(p => !Bindings.Taken("<Keyboard>/" + p.key.ToLowerInvariant()))
                .Select(p => p.key + "  " + p.label));
        }

        /// <summary>The mode's own screens: bound to the match's mode, opened by their keys or by the mode's values.</summary>
        private void RunModeScreens(Match match, ContentDatabase content)
        {
            // Only custom-rules matches carry a mode; any other match binds no screens, which
            // clears them.
            var mode = match != null && match.Rules.Type == Model.MatchType.Custom ? match.Rules.Custom : null;
            // The screens are looked up by the mode's id in the match's content; a mode without
            // screens binds null.
            ModeScreens.Bind(mode != null && content.ModeScreens.TryGetValue(mode.Id, out var defs) ? defs : null);
            if (mode == null) return;
            // The predicate reports keys that a control binding already takes; the last argument
            // is false while a menu is open.
            ModeScreens.HandleKeys(key => Bindings.Taken("<Keyboard>/" + Keyboard.current[key].name), Hud.ModeValues, !Menus.IsOpen);
            ModeScreens.Render(Hud.ModeValues, Hud.ModeContext);
        }

        /// <summary>The lobby steps back for a match on this content and arena.</summary>
        private void ShowMatch(ContentDatabase content, ArenaJson arena)
        {
            // Closes any menu, points the view and HUD at the match content and arena, and hides
            // the lobby canvas.
            Menus.Close();
            View.Content = content;
            View.ShowArena(arena);
            Hud.Content = content;
            MasterRoomView.Canvas.enabled = false;
        }

        /// <summary>The match is gone: the view idles and the lobby comes back.</summary>
        private void ShowLobby()
        {
            // Renders the HUD, scoreboard and mode screens once with nulls to clear what the match
            // left, then shows the lobby canvas again.
            Menus.Close();
            View.ClearPersistentEffects();
            View.ShowIdle(LobbyStyle.Backdrop);
            DressHud(null, null);
            RunModeScreens(null, null);
            Hud.Render(null, null, SessionKind.Test, 0, 0, false);
            Scoreboard.Render(false, null, null, 0);
            MasterRoomView.Canvas.enabled = true;
        }

        private void OnOnlineStarted(RemoteMatch match)
        {
            // Options -> Prediction, as the profile keeps it.
            var policy = MasterRoom.Profile.Policy;
            // Applied at each online start, so a change in the options takes effect from the next
            // match.
            online.PredictShots = policy.PredictMyShots;
            online.PredictAbilities = policy.PredictMyAbilities;
            online.PredictOwnFighter = policy.PredictMyActions;
            // The online match brings its own content and arena.
            ShowMatch(match.Content, match.Arena);
        }

        private void RunOnline()
        {
            // Read before the driver's frame.
            var match = online.Match;
            online.Frame(Time.deltaTime, this);
            // Nothing is drawn once the driver is no longer active after its frame, or while the
            // match is not rendering yet.
            if (!online.Active || !match.Rendering) return;
            var local = match.LocalFighter;
            var watched = match.WatchedFighter;
            // A watched fighter equal to the local one is passed as null, so no watched cursor
            // shows; the driver supplies the camera target.
            Present(match.World, match.Match, OnlineDrawn, local, watched != local ? watched : null, online.CameraTarget, match.Tick);
            Hud.Render(local, match.Match, SessionKind.Competitive, match.Tick, Frame.FrameTicks, LocalInput.AttackHeld, match.Hud, match.ModeHud);
            RunModeScreens(match.Match, match.Content);
            Scoreboard.Render(ShowScoreboard || ScoreboardHeld, match.Match, match.Content, match.LocalPlayerId);
            // Online matches always check for a win screen, unlike offline practice.
            ShowResult(match.Match, match.Content, match.LocalPlayerId);
        }

        /// <summary>
        /// Shared end of every online match, ended or failed.
        /// </summary>
        private void EndOnline()
        {
            ShowLobby();
            MasterRoom.ReturnedFromOnlineMatch();
        }

        /// <summary>
        /// The online match gets no hook before its ticks.
        /// </summary>
        Action<World> IOnlineMatchView.BeforeTick => null;
        /// <summary>
        /// An open menu that blocks game input blocks the online player's input too.
        /// </summary>
        bool IOnlineMatchView.InputBlocked => Menus.BlocksGameInput;

        /// <summary>
        /// Online events reach the view only; unlike the offline path, the HUD gets no clean-sweep
        /// call here.
        /// </summary>
        void IOnlineMatchView.Route(System.Collections.Generic.List<SimEvent> events, Fighter local)
        {
            foreach (var e in events) View.Handle(e);
        }

        /// <summary>
        /// Same input precedence as the offline session, mapped for the online match's local
        /// player.
        /// </summary>
        InputFrame IOnlineMatchView.ReadInput(Fighter own, World world) =>
            BoundInputs.Apply(online.Match.LocalPlayerId, pilot?.ScriptedInput?.Invoke(own) ?? pilot?.LocalBrain?.Think(own, world) ?? LocalInput.Read(View, own, world));

        // ==============================================================================================
        // IGameFlow
        // ==============================================================================================

        public string CurrentMode => Session == null ? "MasterRoom" : Session.Kind.ToString();
        /// <summary>
        /// Active only while the driver runs a match; false before the driver exists.
        /// </summary>
        public bool IsOnlineMatch => online != null && online.Active;
        public bool IsOnlineHost => IsOnlineMatch && online.IsHost;

        public void StartTest(string classId)
        {
            // Before the Play database is in, practice waits behind the loading screen.
            if (!PlayContentReady) { queuedTest = classId; Loading.Stage("Loading the fighters...", Loading.Shown, 1, 3); return; }
            EndSession();
            StartSession(new MatchSession(SessionKind.Test, play, DefaultArena(play), new MatchRules { Type = Model.MatchType.Practice }), classId);
            // Practice starts against a standing dummy of the player's class.
            SpawnSparringBot(false);
        }

        public void StartTypeTest(ContentDatabase typeContent, string typeName, string classId)
        {
            EndSession();
            // Unlike StartTest, no sparring bot is added and no wait for the Play database is
            // made.
            StartSession(new MatchSession(SessionKind.Test, typeContent, DefaultArena(typeContent), new MatchRules { Type = Model.MatchType.Practice }), classId);
        }

        /// <summary>A bot of the local fighter's class on the other team: a standing dummy, or one that fights.</summary>
        public void SpawnSparringBot(bool smart) => AddBot(Session?.LocalFighter?.Def.Id, smart ? BotSkill.Default : null);

        /// <summary>
        /// A fighting bot of the next class after the local fighter's.
        /// </summary>
        public void SpawnPlayerBot(BotSkill skill) => AddBot(NextClass(Session?.LocalFighter?.Def.Id), skill);

        /// <summary>
        /// The class of the last bot added; AddAnotherBot cycles on from it.
        /// </summary>
        private string lastBotClass;

        /// <summary>Adds a bot against the local fighter; a null skill gives a dummy that stands idle.</summary>
        private void AddBot(string classId, BotSkill skill)
        {
            // Nothing happens without a session or a class.
            if (Session == null || classId == null) return;
            var local = Session.LocalFighter;
            lastBotClass = classId;
            // The bot joins Blue when the local fighter is Red, otherwise Red. A null skill gives
            // a plain BotBrain; otherwise the seed is the tick plus the player count, so tick 600
            // with 3 players seeds 603.
            Session.AddBot(classId, local != null && local.Team == Team.Red ? Team.Blue : Team.Red,
                skill == null ? new BotBrain() : Session.Content.Bots.Create(skill, Session.World.Tick + Session.Match.Players.Count));
        }

        /// <summary>The playable class after this one, in the order the content lists them.</summary>
        private string NextClass(string classId)
        {
            // Spectator class excluded, in content order.
            var ids = Session.Content.Fighters.AllJson.Where(c => c.id != Session.Content.SpectatorClassId).Select(c => c.id).ToList();
            if (ids.Count == 0) return classId;
            // Wraps around: with [a, b, c], c gives a. An unknown or null id has index -1 and so
            // gives the first class.
            return ids[(ids.IndexOf(classId) + 1) % ids.Count];
        }

        public void StartCustomMatch(OfflineRoom room)
        {
            EndSession();
            customRoom = room;
            // A room without its own content plays on the Play database.
            var content = room.Content ?? play;
            // An unknown arena id falls back to the default arena.
            var arena = content.Arenas.Get(room.Settings.ArenaId) ?? DefaultArena(content);
            var session = new MatchSession(SessionKind.Competitive, content, arena, room.Settings.ToRules(content));
            // Each bot takes the next seed: 1, 2, 3 and so on, in member order.
            int seed = 1;
            // A spectating local member watches with the spectator class, as the server seats spectators.
            foreach (var m in room.Members.Where(m => m.OnTeam || m == room.Local && m.Slot == RoomSlots.Spectators))
            {
                if (m.IsBot) session.AddBot(m.ClassId, m.Team, content.Bots.Create(SkillOf(m.Skill), seed++), m.Name);
                else session.AddLocal(m.Name, m.OnTeam ? m.ClassId : content.SpectatorClassId, m.OnTeam ? m.Team : default(Team));
            }
            // A competitive match waits in its lobby until the host begins the rounds, as the server's runner does.
            session.Match.BeginRounds();
            // No local class is passed, since the members above already include the local player.
            StartSession(session, null);
        }

        public void GoToLobby()
        {
            EndSession();
            // Only a room's match closes its room on the way out.
            if (customRoom != null) { customRoom = null; MasterRoom.CloseRoom(); }
            MasterRoom.ReturnedFromMatch(null);
        }

        public void BackToRoom()
        {
            // An ended match's banner line is noted in its room; a match left before its end notes none.
            string result = Session?.Match.State >= MatchState.MatchOver ? ModeTexts.Result(Session.Match, Session.Content) : null;
            EndSession();
            MasterRoom.ReturnedFromMatch(result);
        }

        /// <summary>A custom match goes back to its room, where the host starts the next; practice starts afresh.</summary>
        public void PlayAgain()
        {
            // A custom match returns to the room; practice restarts with the same class.
            if (customRoom != null) BackToRoom();
            else if (Session != null) StartTest(Session.LocalFighter?.Def.Id);
        }

        public void ExitGame() => Application.Quit();
        public void CloseMenu() => Menus.Close();

        public void OpenControls()
        {
            // Captured before Show replaces the open menu, so the screen's back action can return
            // to it.
            string back = Menus.OpenId;
            Menus.Show(ControlsScreen.For(Bindings, () => Back(back)));
        }

        public void OpenAudio()
        {
            string back = Menus.OpenId;
            Menus.Show(AudioScreen.For(MasterRoom, () => Back(back)));
        }

        public void OpenDebugMenu() => Menus.Show(DebugScreen.For(this));

        /// <summary>
        /// The menu's kind picks the screen type; returns the screen shown, or null when the shell
        /// has no such menu.
        /// </summary>
        public MenuScreen OpenMenu(string id)
        {
            var def = Shell.Menus.Get(id);
            if (def == null) { Debug.LogWarning("[Menus] No menu " + id); return null; }
            MenuScreen screen;
            switch (def.Json.kind)
            {
                case "classes": screen = ClassSelectScreen.ForMenu(def, Content, Assets); break;
                // Without a session the victory screen gets a null match and player 0.
                case "victory": screen = VictoryScreen.For(def, Session?.Match, Content, Assets, Session?.LocalPlayerId ?? 0); break;
                default: screen = ListMenuScreen.For(def); break;
            }
            return Menus.Show(screen);
        }

        public void OnlinePlayAgain() { Menus.Close(); online.PlayAgain(); }
        /// <summary>Leaves the game; the driver ends the match, and its Ended brings the lobby back.</summary>
        public void LeaveOnlineMatch() => online.Leave();

        /// <summary>Back to the menu a screen was opened from, or closed when it was opened on its own.</summary>
        private void Back(string from)
        {
            // Returns to the earlier menu only if it is still defined; otherwise closes.
            if (from != null && Shell.Menus.Get(from) != null) OpenMenu(from);
            else Menus.Close();
        }

        // ==============================================================================================
        // IDebugMenu
        // ==============================================================================================

        public bool Practice => Session != null && Session.Kind == SessionKind.Test;
        /// <summary>
        /// Reads false with no view, and setting it without a view does nothing.
        /// </summary>
        public bool CenteredCamera { get => View != null && View.CenteredCamera; set { if (View != null) View.CenteredCamera = value; } }
        public string ViewName => MatchViews.Find(viewId)?.Name;
        public bool ViewsToSwitch => MatchViews.All.Count > 1;
        public bool Paused => Session != null && Session.Paused;
        /// <summary>
        /// Stored even with no session, so the next session starts at this speed.
        /// </summary>
        public float Speed { get => speed; set { speed = value; if (Session != null) Session.Speed = value; } }

        public void Run(DebugCommand command)
        {
            // Practice-only commands are ignored outside practice.
            if (DebugCommands.PracticeOnly(command) && !Practice) return;
            var local = Session?.LocalFighter;
            switch (command)
            {
                // Toggles the debug menu; it opens only during a session.
                case DebugCommand.OpenMenu: if (Menus.OpenId == "debug") Menus.Close(); else if (Session != null) OpenDebugMenu(); break;
                case DebugCommand.HitboxView: Options.ToggleHitboxView(); break;
                case DebugCommand.CenterCamera: CenteredCamera = !CenteredCamera; break;
                case DebugCommand.NetworkView: Options.Toggle(DebugLayers.ConnectionInfo); break;
                case DebugCommand.NextView:
                    var all = MatchViews.All.ToList();
                    // Cycles through the views and wraps from the last one back to the first.
                    MountView(all[(all.FindIndex(e => e.Id == viewId) + 1) % all.Count].Id);
                    break;
                case DebugCommand.Pause: Session.Paused = !Session.Paused; break;
                // A single step, fed from local input, and only while paused.
                case DebugCommand.Step: if (Session.Paused) Session.StepOnce(f => LocalInput.Read(View, f, Session.World)); break;
                case DebugCommand.NextClass: if (local != null) Session.Match.ChangeLoadout(Session.LocalPlayerId, NextClass(local.Def.Id), local.Team); break;
                case DebugCommand.NextTeam: if (local != null) Session.Match.ChangeLoadout(Session.LocalPlayerId, local.Def.Id, local.Team == Team.Red ? Team.Blue : Team.Red); break;
                // Adds 50 energy, capped at the maximum: 80 of 100 becomes 100.
                case DebugCommand.AddEnergy: if (local != null) local.Energy = Mathf.Min(local.Energy + 50, local.MaxEnergy); break;
                case DebugCommand.TakeOverNext: Session.PossessNext(); break;
                case DebugCommand.AddDummy: AddBot(local?.Def.Id, null); break;
                case DebugCommand.AddEasyBot: AddBot(NextClass(local?.Def.Id), BotSkill.Easy); break;
                case DebugCommand.AddMediumBot: AddBot(NextClass(local?.Def.Id), BotSkill.Medium); break;
                case DebugCommand.AddHardBot: AddBot(NextClass(local?.Def.Id), BotSkill.Hard); break;
                // Continues the class cycle from the last bot's class, or from the player's if
                // none was added.
                case DebugCommand.AddAnotherBot: AddBot(NextClass(lastBotClass ?? local?.Def.Id), BotSkill.Default); break;
                case DebugCommand.AddBotOfYourClass: AddBot(local?.Def.Id, BotSkill.Default); break;
                case DebugCommand.RemoveBot:
                    // Removes the last bot in the player list.
                    var bot = Session.Match.Players.LastOrDefault(p => Session.IsBot(p.PlayerId));
                    if (bot != null) Session.RemoveBot(bot.PlayerId);
                    break;
            }
        }

        /// <summary>
        /// All keys of a command, joined with "/".
        /// </summary>
        public string KeyHint(DebugCommand command) => string.Join("/", DebugCommands.Keys(command).Select(DebugCommands.KeyName));

        // ==============================================================================================
        // Sessions
        // ==============================================================================================

        /// <summary>Takes up a new session; the one before must have ended, as its content runs one simulation at a time.</summary>
        private void StartSession(MatchSession session, string localClass)
        {
            // Expects any previous session to be ended by the caller.
            Session = session;
            // A given class seats the local player on Red; a null class means the caller has
            // seated everyone.
            if (localClass != null) session.AddLocal(MasterRoom.Model.PlayerName, localClass, Team.Red);
            session.Speed = speed;
            Content = session.Content;
            ShowMatch(session.Content, session.Arena);
        }

        private void EndSession()
        {
            // Does nothing without a session; otherwise ends it, restores the Play content and
            // brings the lobby back.
            if (Session == null) return;
            Session.End();
            Session = null;
            Content = play;
            ShowLobby();
        }

        /// <summary>
        /// The arena with id "arena", else the first listed, else null.
        /// </summary>
        private static ArenaJson DefaultArena(ContentDatabase content) =>
            content.Arenas.Get("arena") ?? content.Arenas.All.FirstOrDefault();

        /// <summary>
        /// An unknown skill name falls back to the default skill.
        /// </summary>
        private static BotSkill SkillOf(string name) => BotSkill.Find(name) ?? BotSkill.Default;
    }
}
