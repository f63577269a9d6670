/*
 * Drives the game by itself when it is started with the autotest flag, writing an auto-flushing
 * autotest.log and PNG screenshots into a chosen directory. TryStart adds the component and sets
 * the output directory; Start then opens the log, hooks Unity's log stream and starts the Run
 * coroutine. The helpers are coroutines that wait out frames or simulation ticks, capture the
 * finished frame, push synthetic gamepad and mouse states through the Input System and press UI
 * elements through event-system handlers. Check writes an ok line on success, while every failure
 * goes through Expect as a Unity error, which OnLog counts and writes to the log. RingTest is one
 * full scenario built from these pieces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using CyleMex.Server;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Game
{
    /// <summary>The autotest harness: when the game is started with -nq-autotest, it drives the game itself,
    /// writing screenshots and a log into the directory given after the flag.</summary>
    public sealed partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// The switch for the whole harness; RequestedOutputDir looks for it and takes the argument
        /// after it as the output directory.
        /// </summary>
        private const string Flag = "-nq-autotest";
        private const string LanFlag = "-nq-lan";

        /// <summary>
        /// Each of these flags selects a scenario, and its predicate below checks only that the
        /// flag is present, wherever it appears on the command line.
        /// </summary>
        private const string GameTypesFlag = "-nq-gametypes";
        private const string CtfFlag = "-nq-ctf";
        private const string PayloadFlag = "-nq-payload";
        private const string BombFlag = "-nq-bomb";
        private const string DelveFlag = "-nq-delve";
        private const string MobaFlag = "-nq-moba";
        private const string FogFlag = "-nq-fog";
        private const string FriendlyFireFlag = "-nq-friendly-fire";
        private const string HitPauseFlag = "-nq-hitpause";
        private const string CleanSweepFlag = "-nq-clean-sweep";
        private const string CreateFormFlag = "-nq-create-form";
        private const string RoomTypesFlag = "-nq-room-types";
        private const string CreatorFlag = "-nq-creator";
        private const string StartupFlag = "-nq-startup";
        private const string KothFlag = "-nq-koth";
        private const string DominationFlag = "-nq-dom";
        private const string RingFlag = "-nq-ring";
        private const string FanFlag = "-nq-fan";

        /// <summary>
        /// Assigned by TryStart before Unity calls Start, which creates this directory and the log
        /// inside it.
        /// </summary>
        private string outDir;
        /// <summary>
        /// None of these predicates caches anything: each call scans the whole argument list again.
        /// </summary>
        private static bool GameTypesRun() => Environment.GetCommandLineArgs().Contains(GameTypesFlag);
        private static bool CtfRun() => Environment.GetCommandLineArgs().Contains(CtfFlag);
        private static bool PayloadRun() => Environment.GetCommandLineArgs().Contains(PayloadFlag);
        private static bool BombRun() => Environment.GetCommandLineArgs().Contains(BombFlag);
        private static bool DelveRun() => Environment.GetCommandLineArgs().Contains(DelveFlag);
        private static bool MobaRun() => Environment.GetCommandLineArgs().Contains(MobaFlag);
        private static bool FogRun() => Environment.GetCommandLineArgs().Contains(FogFlag);
        private static bool FriendlyFireRun() => Environment.GetCommandLineArgs().Contains(FriendlyFireFlag);
        private static bool HitPauseRun() => Environment.GetCommandLineArgs().Contains(HitPauseFlag);
        private static bool CleanSweepRun() => Environment.GetCommandLineArgs().Contains(CleanSweepFlag);
        private static bool CreateFormRun() => Environment.GetCommandLineArgs().Contains(CreateFormFlag);
        private static bool RoomTypesRun() => Environment.GetCommandLineArgs().Contains(RoomTypesFlag);
        private static bool CreatorRun() => Environment.GetCommandLineArgs().Contains(CreatorFlag);
        private static bool StartupRun() => Environment.GetCommandLineArgs().Contains(StartupFlag);
        private static bool KothRun() => Environment.GetCommandLineArgs().Contains(KothFlag);
        private static bool DominationRun() => Environment.GetCommandLineArgs().Contains(DominationFlag);
        private static bool RingRun() => Environment.GetCommandLineArgs().Contains(RingFlag);
        private static bool FanRun() => Environment.GetCommandLineArgs().Contains(FanFlag);

        /// <summary>-nq-online-arena &lt;arena&gt;: the arena given after the flag, or null when none is.</summary>
        private static string OnlineArena()
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-nq-online-arena");
            // An argument after the flag that starts with "-" is taken as the next flag, so
            // "-nq-online-arena -nq-lan" gives null, as does the flag coming last.
            return i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[i + 1] : null;
        }
        private static string GameTypesRole()
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, GameTypesFlag);
            // Only the exact words "host" or "join" count, so "-nq-gametypes Host" or a bare
            // "-nq-gametypes" gives null.
            return i >= 0 && i + 1 < args.Length && (args[i + 1] == "host" || args[i + 1] == "join") ? args[i + 1] : null;
        }
        /// <summary>
        /// Counts every Error, Exception and Assert message OnLog sees after Start subscribes it,
        /// including the failures Expect raises.
        /// </summary>
        private int errors;
        private StreamWriter log;

        /// <summary>
        /// Only this class can assign these, and readers get null until it does.
        /// </summary>
        public BotBrain LocalBrain { get; private set; }
        public Func<Fighter, InputFrame> ScriptedInput { get; private set; }

        /// <summary>The directory autotest mode is writing to, or null when the game was started normally.</summary>
        public static string RequestedOutputDir()
        {
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, Flag);
            if (i < 0)
            {
                return null;
            }
            // For example, "-nq-autotest out" gives "out", while a flag that comes last or is
            // followed by "-nq-lan" falls back to an "autotest" folder under persistentDataPath.
            // With no flag at all, the result is null.
            return i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[i + 1] : Path.Combine(Application.persistentDataPath, "autotest");
        }

        /// <summary>Attaches the pilot to a game that is about to start, when autotest was asked for.</summary>
        public static AutoPilot TryStart(GameRoot root)
        {
            string dir = RequestedOutputDir();
            // A null directory means a normal start: no component is added and the caller gets
            // null.
            if (dir == null) return null;
            // Hung on the root's own GameObject. Unity calls Start later, so outDir is already set
            // when Start reads it.
            AutoPilot pilot = root.gameObject.AddComponent<AutoPilot>();
            pilot.outDir = dir;
            Pop.SkipAnimation = true;
            return pilot;
        }

        private void Start()
        {
            // Does nothing when the directory already exists.
            Directory.CreateDirectory(outDir);
            // This constructor overwrites any earlier autotest.log. AutoFlush writes each line
            // through at once, so the file is complete up to its last line even if the process
            // ends suddenly.
            log = new StreamWriter(Path.Combine(outDir, "autotest.log")) { AutoFlush = true };
            log.WriteLine("math fingerprint: " + MathFingerprint.Compute());
            // Subscribed before KeepOutOfTheWay, so a failed silence check there is already
            // counted as an error.
            Application.logMessageReceived += OnLog;
            KeepOutOfTheWay();
            StartCoroutine(Run());
        }

        /// <summary>Checks that the run is silent and, unless -monitor was given, moves the window to the
        /// second monitor when there is one.</summary>
        private void KeepOutOfTheWay()
        {
            // The volume must be exactly zero for this to pass.
            Check(AudioListener.volume == 0f, "the autotest is silent");
            var displays = new List<DisplayInfo>();
            Screen.GetDisplayLayout(displays);
            // IndexOf gives -1 when the window's display is not in the list, which the next line
            // logs as monitor 0.
            int on = displays.IndexOf(Screen.mainWindowDisplayInfo);
            log.WriteLine($"window on monitor {on + 1} of {displays.Count}");
            // The window stays where it is when -monitor is given in any letter case, when there
            // is only one display, or when it is already on the second one (index 1).
            if (Environment.GetCommandLineArgs().Any(a => a.Equals("-monitor", StringComparison.OrdinalIgnoreCase)) || displays.Count < 2 || on == 1)
            {
                return;
            }
            DisplayInfo second = displays[1];
            // Puts the window's corner at the top-left of the second display's work area.
            Screen.MoveMainWindowTo(ref second, new Vector2Int(second.workArea.x, second.workArea.y));
            log.WriteLine("moving the window to monitor 2");
        }

        private void OnApplicationQuit()
        {
            // Writes 0 to the UnitySelectMonitor pref and saves it straight away, so the value is
            // on disk when the process exits.
            PlayerPrefs.SetInt("UnitySelectMonitor", 0);
            PlayerPrefs.Save();
        }

        private void OnLog(string message, string stack, LogType type)
        {
            // Errors, exceptions and asserts are counted and logged with their stack. Warnings are
            // logged without one, and plain messages are ignored.
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
            {
                errors++;
                log.WriteLine("ERROR " + message + "\n" + stack);
            }
            else if (type == LogType.Warning)
            {
                log.WriteLine("WARN " + message);
            }
        }

        private IEnumerator Shot(string name)
        {
            // Waiting for the end of the frame means the capture holds the fully rendered frame.
            // One more frame passes before the caller goes on.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(outDir, name + ".png"));
            log.WriteLine($"shot {name} at {Time.frameCount}");
            yield return null;
        }

        /// <summary>Waits out n whole frames.</summary>
        private static IEnumerator Frames(int n)
        {
            // With n of zero or less, this returns without waiting at all.
            for (int i = 0; i < n; i++)
            {
                yield return null;
            }
        }

        /// <summary>Shows the scoreboard, logs the match's stats and screenshots it, then its damage breakdown.</summary>
        private IEnumerator ScoreboardShots(GameRoot root, string name, Match match)
        {
            root.ShowScoreboard = true;
            // Three frames give the scoreboard time to build before its visibility is checked.
            yield return Frames(3);
            Expect(root.Scoreboard.Visible, "holding Scoreboard did not show it");
            if (match != null)
            {
                // Players are sorted by id, with damage rounded to whole numbers, e.g. "player 2
                // 3k/1d 450 dealt 120 taken".
                log.WriteLine(name + ": " + string.Join("; ", match.Stats.All
                    .OrderBy(s => s.PlayerId)
                    .Select(s => $"player {s.PlayerId} {s.Kills}k/{s.Deaths}d {s.Damage:0} dealt {s.DamageTaken:0} taken")));
            }
            yield return Shot(name);
            // The largest damage number is hovered so that its breakdown opens.
            Text damageCell = ((Component)root.Scoreboard).GetComponentsInChildren<Text>()
                .Where(t => ((UnityEngine.Object)t).name == "Damage" && t.raycastTarget)
                .OrderByDescending(t => int.TryParse(t.text.Replace(",", ""), out int v) ? v : 0)
                .FirstOrDefault();
            Expect(damageCell != null, "the scoreboard has no damage number to point at");
            if (damageCell != null)
            {
                // The pointer-enter event is sent straight to the cell's GameObject; no real
                // pointer is moved.
                ExecuteEvents.Execute<IPointerEnterHandler>(((Component)damageCell).gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
                yield return Frames(2);
                // The breakdown counts as open when any RectTransform named "DamageBreakdown"
                // exists under the scoreboard.
                Expect(((Component)root.Scoreboard).GetComponentsInChildren<RectTransform>()
                    .Any(r => ((UnityEngine.Object)r).name == "DamageBreakdown"), "pointing at a damage number did not open its breakdown");
                yield return Shot(name + "_breakdown");
                // The exit event is sent before the scoreboard is hidden, so the breakdown is
                // closed first.
                ExecuteEvents.Execute<IPointerExitHandler>(((Component)damageCell).gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerExitHandler);
            }
            root.ShowScoreboard = false;
            yield return Frames(2);
        }

        private static bool Overlap(RectTransform a, RectTransform b)
        {
            // Turns a RectTransform into a world-space axis-aligned rect using its corners 0 and
            // 2, which GetWorldCorners gives as bottom-left and top-right.
            Rect Corners(RectTransform t)
            {
                var c = new Vector3[4];
                t.GetWorldCorners(c);
                return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
            }
            // If either transform is null, there is no overlap.
            if (a == null || b == null)
            {
                return false;
            }
            // Rect.Overlaps uses strict comparisons, so rects that only touch at an edge do not
            // count as overlapping.
            return Corners(a).Overlaps(Corners(b));
        }

        /// <summary>
        /// Static so that static helpers can report too. Success writes nothing; a failure becomes
        /// a Unity error with the [AutoPilot] prefix, and OnLog counts it.
        /// </summary>
        private static void Expect(bool ok, string what)
        {
            if (!ok)
            {
                Debug.LogError($"[AutoPilot] {what}");
            }
        }

        private void Click(string menuId, string buttonId)
        {
            // The menu definition is looked up by id through GameRoot.Instance, and the button is
            // pressed by id through MenuScript.
            var def = GameRoot.Instance.Shell.Menus.Get(menuId);
            MenuScript.Click(def, buttonId);
            log.WriteLine($"click {menuId}/{buttonId}");
        }

        private void LeaveToMainMenu(GameRoot root)
        {
            Click("esc_menu", "lobby");
            // OpenMenuId is read straight after the first click, without waiting a frame. The
            // confirm step is taken only when that click opened confirm_leave.
            if (root.OpenMenuId == "confirm_leave")
            {
                Click("confirm_leave", "leave");
            }
        }
        /// <summary>The centre of a HUD widget's drawn square, or of a hover region, by tooltip.</summary>
        private Vector2? HoverPoint(ClassHudJson layout, string tooltip)
        {
            // Widgets are searched before hover regions, and the first match wins; widgets without
            // a texture are skipped.
            foreach (var w in layout.widgets ?? new HudWidgetJson[0])
            {
                if (w.tooltip != tooltip || w.texture == null) continue;
                var tex = GameRoot.Instance.Assets.Texture(w.texture);
                // A positive widget size wins over the texture's size, and with neither the size
                // is 0. For example, x 10, y 20, no size and a 64×32 texture give (42, 36).
                float width = w.width > 0 ? w.width : tex != null ? tex.width : 0;
                float height = w.height > 0 ? w.height : tex != null ? tex.height : 0;
                return new Vector2(w.x + width / 2f, w.y + height / 2f);
            }
            foreach (var h in layout.hovers ?? new HudHoverJson[0])
            {
                // A hover rect is read as x, y, width, height, and rects with fewer than four
                // numbers are skipped. For example, [100, 50, 40, 20] gives (120, 60).
                if (h.tooltip == tooltip && h.rect != null && h.rect.Length >= 4)
                {
                    return new Vector2(h.rect[0] + h.rect[2] / 2f, h.rect[1] + h.rect[3] / 2f);
                }
            }
            // Null when no widget or hover region has this tooltip.
            return null;
        }

        private static IEnumerator Ticks(int n)
        {
            // The simulation is read once when the coroutine starts. The target is counted from
            // that tick.
            var sim = GameRoot.Instance.Session.Sim;
            int until = sim.Tick + n;
            // This checks once per frame, so when several ticks run in one frame it can overshoot;
            // n of zero or less returns at once.
            while (sim.Tick < until)
            {
                yield return null;
            }
        }

        private static void SetPad(Gamepad pad, Vector2 leftStick = default, Vector2 rightStick = default, float fire = 0f, GamepadButton? button = null)
        {
            // Each call sends a whole new state, so any stick, trigger or button left out is set
            // back to zero or released.
            GamepadState state = new GamepadState { leftStick = leftStick, rightStick = rightStick, rightTrigger = fire };
            if (button.HasValue)
            {
                // Only one button can be held per call.
                state = state.WithButton(button.Value);
            }
            InputSystem.QueueStateEvent(pad, state);
        }

        private void Check(bool ok, string what)
        {
            // An ok line is logged only on success. A failure reaches the log through Expect and
            // OnLog.
            if (ok) log.WriteLine("ok   " + what);
            Expect(ok, what);
        }

        /// <summary>Submits the named button of a screen.</summary>
        private static void Submit(MenuScreen screen, string button)
        {
            // Takes the first MenuButton whose GameObject has exactly this name. A null screen
            // gives no button.
            MenuButton b = screen != null ? screen.GetComponentsInChildren<MenuButton>().FirstOrDefault(x => ((UnityEngine.Object)x).name == button) : null;
            // A missing button is logged as an error, which is counted, and nothing is pressed.
            if (b == null) { Debug.LogError("[AutoPilot] no button " + button); return; }
            // Acts as if the button were confirmed, through its ISubmitHandler.
            ExecuteEvents.Execute<ISubmitHandler>(((Component)b).gameObject, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
        }

        /// <summary>Waits until the screen has taken in the press (or times out).</summary>
        private static IEnumerator UntilBound(ControlsScreen screen)
        {
            // A two-second cap in real time, which does not depend on Time.timeScale.
            float until = Time.realtimeSinceStartup + 2f;
            // Always waits at least one frame before reading CapturingInput. The loop also ends
            // once the screen object is destroyed.
            yield return null;
            while (screen != null && screen.CapturingInput && Time.realtimeSinceStartup < until)
            {
                yield return null;
            }
        }

        /// <summary>A three-team room with a closing ring: a stealthed bot's shadow, the ring's timing and
        /// damage, and how a ring kill's credit is split.</summary>
        private IEnumerator RingTest(GameRoot root)
        {
            MasterRoomController rooms = root.MasterRoom;
            RoomSettings settings = rooms.DefaultSettings();
            settings.Name = "Autopilot rings";
            settings.Type = MatchType.TeamDeathmatch;
            settings.Lives = 1;
            settings.HostOnline = false;
            settings.Teams = 3;
            // Later checks expect these as 240 and 600 ticks, that is 4×60 and 10×60.
            settings.Mode = new ModeTuning { RingAfterSeconds = 4, RingCloseSeconds = 10 };
            rooms.CreateGame(settings);
            Expect(rooms.LocalRoom != null, "the ring test's room did not open");
            if (rooms.LocalRoom == null)
            {
                yield break;
            }
            // Two bots with no team chosen, plus the local player.
            for (int b = 0; b < 2; b++)
            {
                rooms.AddBot(default(Team?));
            }
            rooms.StartMatch();
            MatchSession session = root.Session;
            Expect(session != null, "the ring test's match did not start");
            if (session == null)
            {
                yield break;
            }
            // Waits up to 400 ticks for the fight to begin.
            for (int i = 0; i < 400 && session.Match.State != MatchState.Fighting; i++)
            {
                yield return Ticks(1);
            }
            Expect(session.Match.State == MatchState.Fighting, "the ring test's fight did not start");
            // Player id 1 is taken as the local player.
            Fighter me = session.Match.FindPlayer(1)?.Fighter;
            List<MatchPlayer> bots = session.Match.Players.Where(p => p.IsBot && p.Fighter != null).ToList();
            Expect(me != null && bots.Count == 2, $"the player and two bots ({bots.Count})");
            if (me == null || bots.Count < 2)
            {
                yield break;
            }
            foreach (MatchPlayer bot in bots)
            {
                // The bots are locked from moving, aiming and firing, so the positions set below
                // hold.
                bot.Fighter.Locks |= LockFlags.Move | LockFlags.Aim | LockFlags.Fire;
            }
            Rect bounds = session.World.Config.Bounds;
            Vector2 center = bounds.center;
            Fighter sneak = bots[0].Fighter;
            // Layout: the player at the centre, the second bot 300 px to the left and the hidden
            // bot 150 px to the right.
            me.Position = center;
            bots[1].Fighter.Position = center + new Vector2(-300f, 0f);
            sneak.Position = center + new Vector2(150f, 0f);
            sneak.Visible = false;
            // Ticks first so the simulation takes in the new positions, then frames so the view
            // draws them.
            yield return Ticks(3);
            yield return Frames(2);
            IViewProbe drawn = Probe(root);
            if (drawn != null)
            {
                float? alpha = DrawnAlpha(drawn, sneak, "shadow");
                // The shadow must be drawn at alpha 0.025, within 0.001.
                Check(alpha.HasValue && Mathf.Abs(alpha.Value - 0.025f) < 0.001f, $"a stealthed bot 150 px away casts its faint shadow (alpha {alpha})");
                Check(!DrawnAlpha(drawn, sneak, "body").HasValue, "and shows nothing else");
            }
            yield return Shot("ring_00_shadow_near");
            sneak.Position = center + new Vector2(600f, 0f);
            yield return Ticks(3);
            yield return Frames(2);
            if (drawn != null)
            {
                Check(!DrawnAlpha(drawn, sneak, "shadow").HasValue && !DrawnAlpha(drawn, sneak, "body").HasValue, "600 px away it shows nothing");
            }
            // The hidden bot is made visible again, so it takes no further part in the stealth
            // checks.
            sneak.Visible = true;
            sneak.Position = center + new Vector2(150f, 0f);
            DeathRingTuning tuning = session.World.Config.DeathRing;
            Check(tuning.StartTicks == 240 && tuning.CloseTicks == 600, $"the room's ring numbers reach the match ({tuning.StartTicks}, {tuning.CloseTicks})");
            Check(!session.World.Ring.Active, "no ring yet");
            // Waits up to 300 more ticks, which is more than the 240-tick start.
            for (int i = 0; i < 300 && !session.World.Ring.Active; i++)
            {
                yield return Ticks(1);
            }
            Check(session.World.Ring.Active, "the ring comes on its timer, three fighters in or not");
            // Waits 300 ticks, half of CloseTicks. The radius must then be 40–60% of half the
            // bounds' diagonal: for 1600×1200 bounds, that is between 400 and 600.
            yield return Ticks(300);
            DeathRing ring = session.World.Ring;
            float halfDiagonal = new Vector2(bounds.width, bounds.height).magnitude / 2f;
            log.WriteLine($"ring at {ring.Center} radius {ring.Radius:0} of {halfDiagonal:0}");
            Check(ring.Active && ring.Radius > halfDiagonal * 0.4f && ring.Radius < halfDiagonal * 0.6f, $"half closed after half the closing time ({ring.Radius:0} of {halfDiagonal:0})");
            if (drawn != null)
            {
                Check(drawn.DrawsDeathRing, "the ring is drawn");
            }
            yield return Shot("ring_01_closing");
            // Puts the player 60 px outside the ring's edge, on the line from the ring's centre
            // toward the bounds' minimum corner.
            me.Position = ring.Center + (bounds.min - ring.Center).normalized * (ring.Radius + 60f);
            float before = me.Health;
            yield return Ticks(70);
            yield return Frames(2);
            log.WriteLine(string.Format("outside at {0}, {1:0} px from the center of a {2:0} px ring; center on screen {3}",
                me.Position, (me.Position - session.World.Ring.Center).magnitude, session.World.Ring.Radius,
                ((IWorldPointer)root.View).SimToScreen(session.World.Ring.Center)));
            Check(me.Health < before, $"outside the ring: hurt ({before} to {me.Health})");
            Check(FindObjectsOfType<Text>().Any(t => t.text == "Get back inside the ring!"), "and warned");
            yield return Shot("ring_02_outside");
            // The player goes back to the centre at full health, so it does not die during the
            // split check.
            me.Position = session.World.Ring.Center;
            me.Health = me.MaxHealth;
            MatchPlayer victim = bots[1];
            // The teams that should share the credit: one entry per other team that still has a
            // fighter, a player not yet eliminated and a combatant.
            List<Team> others = session.Match.Players
                .Where(p => p.Fighter != null && p != victim && !p.Eliminated && p.Team != victim.Team && !p.Fighter.Def.NonCombatant)
                .Select(p => p.Team)
                .Distinct()
                .ToList();
            // The victim is put 40 px in from the bottom-left corner at 1 health, so the ring
            // finishes it quickly.
            victim.Fighter.Position = new Vector2(bounds.xMin + 40f, bounds.yMin + 40f);
            victim.Fighter.Health = 1f;
            for (int i = 0; i < 120 && !victim.Eliminated; i++)
            {
                yield return Ticks(1);
            }
            Check(victim.Eliminated, "a bot falls to the ring");
            // For example, two teams give "0.5" and three give "0.33". Math.Max guards against an
            // empty list, which gives "1".
            string share = (1f / Math.Max(1, others.Count)).ToString("0.##", CultureInfo.InvariantCulture);
            log.WriteLine($"ring kill split among {others.Count}: " + string.Join(", ", others.Select(t => t + " " + session.Match.ScoreLabel(t))));
            // Every other team's score label must match the share text exactly.
            Check(others.Count > 0 && others.All(t => session.Match.ScoreLabel(t) == share), "its kill split evenly (" + share + " each)");
            yield return Frames(3);
            // Passes when any Text in the scene shows the share text.
            Check(FindObjectsOfType<Text>().Any(t => t.text == share), "the HUD's scores show " + share);
            yield return Shot("ring_03_split");
            yield return Ticks(10);
        }

        /// <summary>The view's render probe, or null (logged) when the view has none.</summary>
        private IViewProbe Probe(GameRoot root)
        {
            // Render checks run only when the view itself implements IViewProbe.
            IViewProbe probe = root.View as IViewProbe;
            if (probe != null)
            {
                return probe;
            }
            log.WriteLine("render checks skipped: the " + root.View.GetType().Name + " view has no probe (IViewProbe)");
            return null;
        }

        /// <summary>The alpha a part of an entity was drawn with, or null when it was not drawn.</summary>
        private static float? DrawnAlpha(IViewProbe probe, Entity e, string part)
        {
            // The second out value from TryGetDrawn is not used.
            if (!probe.TryGetDrawn(e, part, out float alpha, out _))
            {
                return null;
            }
            return alpha;
        }

        private static IEnumerator MouseClick(Mouse mouse, MouseButton button)
        {
            // Presses the button, holds it for three simulation ticks, then sends an empty state,
            // which releases every button and zeroes the other fields.
            InputSystem.QueueStateEvent(mouse, new MouseState().WithButton(button, true));
            yield return Ticks(3);
            InputSystem.QueueStateEvent(mouse, new MouseState());
            // Waits 25 more ticks after the release. Like the press, this counts simulation ticks,
            // so it needs a running session.
            yield return Ticks(25);
        }
    }
}
