using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using Model = CyleMex.Model;
using UnityEngine.InputSystem;
using Input = UnityEngine.Input;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Game
{
    public sealed class HudView : MonoBehaviour
    {
        /// <summary>
        /// The anchored position of each score label within its row. PulseScores offsets from it
        /// while a row grows.
        /// </summary>
        static readonly Vector2 ScoreAt = new Vector2(90, 1);
        static readonly Vector2 ScoreSize = new Vector2(40, 26);

        AssetService assets;
        ContentDatabase content;
        Canvas canvas;

        RectTransform root;
        RectTransform bottom;
        Image healthFill;
        Image energyFill;
        Image teamIcon;
        Text banner;
        Text subBanner;
        Text practiceHint;
        Text toast;
        Text debugStats;
        Text clockNote;
        Text watchLine;
        float toastUntil;
        Color toastColor = Color.white;
        int fps;
        int fpsFrames;
        float fpsTime;

        RectTransform scoreboard;
        readonly List<GameObject> scoreRows = new List<GameObject>();
        readonly ScoreStamp shownScores = new ScoreStamp();
        ClassHudView classHud;
        float smoothHealth = 1;
        Image cursor;
        Image fade;
        int healthTick;
        FighterDef healthClass;
        float cursorStretch = 1;
        float smoothStretch = 1;
        bool cursorGrowing;
        ClassHudView modeHud;
        readonly LuaHudValues luaValues = new LuaHudValues();
        readonly RemoteHudValues remoteValues = new RemoteHudValues();
        readonly HudContext modeContext = new HudContext();
        readonly ModeUiValues modeUiValues = new ModeUiValues();
        readonly LuaHudValues luaModeValues = new LuaHudValues();
        readonly RemoteHudValues remoteModeValues = new RemoteHudValues();

        // True except when a live game has handed the cursor back to the arena.
        public bool CursorVisible { get; set; } = true;
        public bool ShowFps;

        // The low-health warning: below a quarter of health, a red vignette around the screen edges and a beat on
        // the health bar, eased in and out.
        const float LowHealthShare = 0.25f;
        const float LowHealthBeats = 1.6f;

        Image lowHealth;
        float lowHealthAlpha; // 0 hidden, 1 flat out, eased so it never pops

        string fpsLine; // the last "NN FPS", built once a second instead of every frame
        int fpsLineOf;

        // Score pops: a row grows as it prints the number it has just had added, and the number flares white into
        // its team's colour as it settles there; any value can arrive together (a whole team respawning rewrites
        // itself in one go), hence per team rather than per row.
        const float ScorePop = 0.5f;
        const float ScorePopSeconds = 0.6f;
        Match scoresOf;
        readonly List<Model.Team> rowTeams = new List<Model.Team>();
        readonly Dictionary<Model.Team, float> lastScores = new Dictionary<Model.Team, float>();
        readonly Dictionary<Model.Team, float> scoredAt = new Dictionary<Model.Team, float>();

        public string PracticeHint { get; set; } = "";
        public string ClockNote { get; set; } = "";

        // The announcements: a clean sweep claims the middle of the screen when every point one team scores is a
        // kill, stamped when the match says it happened; the close of the last ring's warning runs on its own clock.
        float ringAnnouncedAt;
        bool ringWasActive;
        Model.Team sweepTeam;
        int sweepPoints;
        /// <summary>
        /// Also read by other code, so the length of the banner lives here.
        /// </summary>
        public const float CleanSweepSeconds = 3;
        const float BannerPunch = 0.45f; // the match clock flexes outward as a round announcement lands
        const float BannerPunchSeconds = 0.3f;
        float bannerAt;
        string shownMain = "";

        public string Notice;
        public ContentDatabase Content
        {
            set { content = value; }
        }
        public ModeUiState ModeUi { get; set; }
        public IWorldPointer Camera { get; set; }
        /// <summary>
        /// When set, this screen point replaces the mouse for both the drawn pointer and class HUD
        /// hovering.
        /// </summary>
        public Vector2? AimCursor { get; set; }
        // If set, used as the mouse position for the class HUD.
        public Vector2? MouseOverride { get; set; }
        public float? PingMs { get; set; }
        public Fighter Viewer { get; set; }
        public Fighter Watching { get; set; }

        public void Init(AssetService assets, ContentDatabase content, Canvas canvas)
        {
            this.assets = assets;
            this.content = content;
            this.canvas = canvas;
            root = UIFactory.Stretch(UIFactory.Rect("HUD", canvas.transform), 0);

            // Over the whole canvas, the arena included: the edge of the screen reddens as health runs out, a beat in
            // it once it is red.
            lowHealth = UIFactory.Image("LowHealth", root, Color.clear, Vignette());
            UIFactory.Stretch(lowHealth.rectTransform, 0);
            lowHealth.raycastTarget = false;
            lowHealth.enabled = false;

            fade = UIFactory.Image("RoundFade", root, Color.clear, null);
            UIFactory.Stretch(fade.rectTransform, 0);
            fade.raycastTarget = false;

            foreach (string id in new[] { "UI/scoreboard", "UI/bar", "UI/healthBar", "UI/energyBar", "UI/teamColors" })
                assets.MarkCanvasArt(id);

            BuildScoreboard();
            BuildBottom();

            modeHud = new ClassHudView(assets, root, true);
            modeContext.Announce = Toast;

            banner = UIFactory.Label("Banner", root, "", 44, Color.white, TextAnchor.MiddleCenter);
            UIFactory.Place(banner.rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -120), new Vector2(1200, 60));
            banner.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.8f);

            subBanner = UIFactory.Label("SubBanner", root, "", 24, new Color(1, 1, 1, 0.85f), TextAnchor.MiddleCenter);
            UIFactory.Place(subBanner.rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -170), new Vector2(1200, 40));
            subBanner.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.8f);

            practiceHint = UIFactory.Label("PracticeHint", root, "", 17, new Color(1, 1, 1, 0.75f), TextAnchor.UpperRight);
            practiceHint.fontStyle = FontStyle.Normal; // dyslexia-aware: no bold body copy
            UIFactory.Place(practiceHint.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-18, -14), new Vector2(900, 60));
            practiceHint.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.7f);

            toast = UIFactory.Label("Toast", root, "", 24, Color.white, TextAnchor.MiddleCenter);
            UIFactory.Place(toast.rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -230), new Vector2(1000, 40));
            toast.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.8f);

            watchLine = UIFactory.Label("WatchLine", root, "", 20, new Color(1, 1, 1, 0.9f), TextAnchor.MiddleCenter);
            watchLine.fontStyle = FontStyle.Normal; // dyslexia-aware: no bold body copy
            // Rich text is off, so fighter names and key labels are shown literally.
            watchLine.supportRichText = false; // the two spaces around {primary} below are load-bearing
            UIFactory.Place(watchLine.rectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0.5f), new Vector2(0, 150), new Vector2(1200, 30));
            watchLine.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.8f);

            debugStats = UIFactory.Label("DebugStats", root, "", 17, Color.white, TextAnchor.UpperLeft);
            debugStats.fontStyle = FontStyle.Normal; // dyslexia-aware: no bold body copy
            UIFactory.Place(debugStats.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(152, -14), new Vector2(900, 30));
            debugStats.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.8f);

            clockNote = UIFactory.Label("ClockNote", root, "", 24, UITheme.Accent, TextAnchor.UpperLeft);
            UIFactory.Place(clockNote.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(152, -40), new Vector2(900, 40));
            clockNote.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.8f);

            // One more overlay above everything; native resolution keeps the pointer pixel-exact while it is chosen.
            Canvas cursorCanvas = UIFactory.CreateCanvas("Cursor", 100);
            // Parented next to the HUD canvas rather than inside it, so its own sort order of 100
            // applies. Its raycaster is removed so the pointer never blocks clicks.
            cursorCanvas.transform.SetParent(canvas.transform.parent, false);
            Destroy(cursorCanvas.GetComponent<GraphicRaycaster>());
            cursor = UIFactory.Image("Cursor", cursorCanvas.transform, Color.white, assets.Frame("UI/cursor", 18, 18, 0, 0));
            cursor.raycastTarget = false;
            UIFactory.Place(cursor.rectTransform, Vector2.zero, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(18, 18));
        }

        void BuildScoreboard()
        {
            scoreboard = UIFactory.Place(UIFactory.Rect("Scoreboard", root),
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(10, -10), new Vector2(130, 224));

            var board = UIFactory.Image("Board", scoreboard, Color.white, assets.Frame("UI/scoreboard", 130, 224, 0, 0, Vector2.zero));
            UIFactory.Stretch(board.rectTransform, 0);
            board.raycastTarget = false;
        }

        void BuildBottom()
        {
            bottom = UIFactory.Place(UIFactory.Rect("Bottom", root), new Vector2(0.5f, 0), new Vector2(0.5f, 0), Vector2.zero, Vector2.zero);

            MakeBar("Health", new Vector2(0, 32), "UI/healthBar", 242, 16, out healthFill);
            MakeBar("Energy", new Vector2(0, 12), "UI/energyBar", 242, 16, out energyFill);

            teamIcon = UIFactory.Image("Team", bottom, Color.white, assets.Frame("UI/teamColors", 46, 46, 0, 0));
            UIFactory.Place(teamIcon.rectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0.5f), new Vector2(-148, 22), new Vector2(46, 46));
            teamIcon.raycastTarget = false;

            classHud = new ClassHudView(assets, bottom, false);
        }

        void MakeBar(string name, Vector2 center, string texture, int w, int h, out Image fill)
        {
            var frame = UIFactory.Image(name + "Frame", bottom, Color.white, assets.Whole("UI/bar", Vector2.zero));
            UIFactory.Place(frame.rectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0.5f), center, new Vector2(250, 24));
            frame.raycastTarget = false;

            fill = UIFactory.Image(name + "Fill", frame.transform, Color.white, assets.Frame(texture, w, h, 0, 0, Vector2.zero));
            UIFactory.Place(fill.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(4, 0), new Vector2(w, h));
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            fill.raycastTarget = false;
        }

        public void Render(Fighter f, Match match, SessionKind kind, int simTick, float deltaTicks, bool actionHeld,
            RemoteHud onlineValues = null, RemoteHud onlineModeValues = null)
        {
            int blink = simTick % 40;
            // Runs one tick behind the main blink, so the class HUD blinks out of phase with the
            // full-energy flash.
            int actionBlink = (simTick + 39) % 40;
            bool combat = f != null && !f.Def.NonCombatant;
            // Below a scale factor of 1 the canvas is drawn smaller than its art. Point filtering
            // would drop pixels there, so bilinear is used instead.
            assets.CanvasFilter = canvas.scaleFactor < 0.999f ? FilterMode.Bilinear : FilterMode.Point;

            bottom.gameObject.SetActive(combat);
            // A non-combatant still sees the board in team modes. In free-for-all it only shows
            // for a fighter in combat.
            scoreboard.gameObject.SetActive(match != null && (combat || match.Rules.Type != MatchType.FreeForAll));

            if (combat)
            {
                StepHealth(f, simTick);
                healthFill.sprite = assets.Region("UI/healthBar", 0, f.IsInvulnerable ? 15 : 0, 242, 16);
                healthFill.fillAmount = f.IsInvulnerable ? 1 : smoothHealth;
                healthFill.color = f.IsGhost ? Color.black : new Color(1, 1, 1, f.IsInvulnerable ? 0.7f : 0.9f);

                // The warning needs health strictly between 0 and 25 percent. It is left out for
                // the invulnerable, ghosts and the dead, so dying clears it rather than holding it
                // at full.
                bool low = !f.IsInvulnerable && !f.IsGhost && !f.IsDead && f.HealthPercent > 0 && f.HealthPercent < LowHealthShare;
                if (low)
                    healthFill.color = Color.Lerp(healthFill.color, new Color(1f, 0.4f, 0.4f), HeartBeat());
                // Eases at 3 units per real second: about a third of a second from hidden to full,
                // and the same back. Unscaled time keeps it moving when the game is paused or
                // slowed.
                lowHealthAlpha = Mathf.MoveTowards(lowHealthAlpha, low ? 1f : 0f, Time.unscaledDeltaTime * 3f);

                float energyPercent = f.MaxEnergy > 0 ? Mathf.Clamp01(f.Energy / f.MaxEnergy) : 0;
                energyFill.fillAmount = energyPercent;
                Color orange = new Color(1f, 0.549f, 0f);

                teamIcon.sprite = assets.Frame("UI/teamColors", 46, 46, (int)f.Team, 0);
                RenderClassHud(f, actionBlink, onlineValues);

                // The ultimate tooltip wins over everything else. A full bar blinks dark red for
                // 19 of every 40 ticks and is orange for the rest.
                energyFill.color = classHud.ActiveTooltip == "ultimate" ? Color.blue
                    : energyPercent >= 1 ? (blink > 20 ? new Color(0.545f, 0, 0) : orange)
                    : new Color(orange.r, orange.g, orange.b, 0.8f);
            }
            else
            {
                healthClass = null;
                classHud.Hide();
            }
            RenderLowHealth(combat);

            if (scoreboard.gameObject.activeSelf)
                RenderScores(match);
            RenderModeHud(f, match, onlineModeValues);
            RenderBanners(f, match, kind);
            RenderWatchLine(match);

            practiceHint.text = kind == SessionKind.Practice ? PracticeHint : "";
            clockNote.text = ClockNote;

            float age = toastUntil - Time.unscaledTime;
            toast.color = new Color(toastColor.r, toastColor.g, toastColor.b, Mathf.Clamp01(age / 0.5f));
            RenderCursor(actionHeld, deltaTicks);
        }

        // Per-frame debug overlay: the sim line when on, otherwise an FPS counter if ShowFps is set, with the
        // network line below it when one is given.
        public void RenderStats(bool on, World world, string network = null)
        {
            // Count every frame; the number on screen is the rate over the last whole second.
            fpsFrames++;
            fpsTime += Time.unscaledDeltaTime;
            if (fpsTime >= 1f)
            {
                fps = fpsFrames;
                fpsFrames = 0;
                // Keeps the leftover past one second so the window does not drift, but caps it at
                // one second so a long stall (say 3.4 s) does not trigger several rollovers in a
                // row.
                fpsTime = Mathf.Min(fpsTime - 1f, 1f);
            }

            if (!on && network == null && !ShowFps || world == null)
            {
                debugStats.text = "";
                return;
            }

            string sim = "";
            if (on)
            {
                int entities = world.LevelObjects.Count + world.Fighters.Count;
                foreach (Fighter other in world.Fighters)
                    entities += other.OwnedActors.Count;
                string checks = world.CollisionChecks != null ? world.CollisionChecks.Count.ToString() : "-";

                sim = $"fps {fps}     tick {world.Tick}     {entities} entities     {checks} checks";
            }
            else if (ShowFps)
            {
                if (fpsLine == null || fps != fpsLineOf)
                    fpsLine = fps + " FPS";
                fpsLineOf = fps;
                sim = fpsLine; // usually unchanged from one frame to the next
            }
            debugStats.text = network == null ? sim : (sim.Length == 0 ? network : sim + "\n" + network);
        }

        static float HeartBeat() { return 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * LowHealthBeats * 2 * Mathf.PI); }

        void RenderLowHealth(bool combat)
        {
            // No warning outside combat.
            if (!combat)
                lowHealthAlpha = 0;
            lowHealth.enabled = lowHealthAlpha > 0;
            if (lowHealth.enabled)
                lowHealth.color = new Color(0.75f, 0, 0, lowHealthAlpha * (0.3f + 0.2f * HeartBeat()));
        }

        static Sprite Vignette()
        {
            const int size = 128; // transparent in the middle, solid in the corners
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "LowHealthVignette";
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size * 2 - 1, v = (y + 0.5f) / size * 2 - 1;
                    // Divided by √2 so that r reaches exactly 1 at the corners.
                    float r = Mathf.Sqrt(u * u + v * v) / Mathf.Sqrt(2);
                    // Alpha is zero out to a radius of 0.45 of the corner distance, then rises
                    // smoothly to full at the corners. This reuses BannerPunch for the inner edge.
                    float a = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(BannerPunch, 1f, r));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            tex.SetPixels32(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        public void Toast(string text) { Toast(text, Color.white); }

        public void Toast(string text, Color color)
        {
            toast.text = text;
            toastColor = new Color(color.r, color.g, color.b, 1); // the fade alpha is decided per frame
            // Shows for 2.5 s. The alpha formula in Render fades it over only the last half
            // second.
            toastUntil = Time.unscaledTime + 2.5f;
        }

        // The bar eases its way to the fighter's true health across the sim ticks of the frame instead of being
        // pinned to whatever a remote snapshot happened to report. A change of class snaps it.
        void StepHealth(Fighter f, int simTick)
        {
            // A new class, or a sim tick that went backwards (a rewind or a fresh session), resets
            // the bar to full. The loop below therefore never counts ticks from a stale base.
            if (f.Def != healthClass || simTick < healthTick)
            {
                healthClass = f.Def;
                smoothHealth = 1;
                healthTick = simTick;
            }

            float target = Mathf.Clamp01(f.HealthPercent);
            // Replays at most the last 60 sim ticks. After a long gap the bar catches up from
            // where it was without looping over every tick it missed.
            int steps = Mathf.Max(healthTick, simTick - 60);
            for (; steps < simTick; steps++)
                smoothHealth = (10 * smoothHealth + target) / 11;
            healthTick = simTick;
        }

        void RenderClassHud(Fighter f, int uiTime, RemoteHud onlineValues)
        {
            content.Huds.TryGetValue(f.Def.Id, out var model);
            classHud.Bind(model);
            classHud.PingMs = PingMs;
            IHudValues values;
            if (onlineValues == null) values = luaValues.Of(f.Def.Behaviour?.GetHudState(f) as MoonSharp.Interpreter.Table);
            else values = remoteValues.Of(onlineValues, f.Def.Id);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(bottom, Input.mousePosition, null, out var p);
            // While an aim cursor is in use, the mouse is pushed out to infinity so no class HUD
            // hover tooltip can trigger from the real pointer. The y is flipped to match the class
            // HUD's downward axis.
            Vector2 mouse = AimCursor.HasValue ? new Vector2(float.MaxValue, float.MaxValue) : new Vector2(p.x, -p.y);
            classHud.Render(values, uiTime, MouseOverride ?? mouse, null);
        }

        void RenderModeHud(Fighter f, Match match, RemoteHud online)
        {
            ModeDef mode = match != null && match.Rules.Type == MatchType.Custom ? match.Rules.Custom : null;
            ClassHudJson model = null;
            if (mode != null) content.ModeHuds.TryGetValue(mode.Id, out model);
            modeHud.Bind(model);
            ModeValues = null;
            if (mode == null) { modeHud.Hide(); return; }
            // -1 tells the mode script there is no playing viewer, whether that is no fighter or a
            // non-combatant.
            int viewerTeam = f == null || f.Def.NonCombatant ? -1 : (int)f.Team;
            IHudValues values;
            if (online == null)
                values = luaModeValues.Of(match.Rules.ModeScript?.GetHudState(match, viewerTeam) as MoonSharp.Interpreter.Table);
            else
                values = remoteModeValues.Of(online, ModeHudKey(mode.Id));
            modeContext.Match = match;
            modeContext.Camera = Camera;
            modeContext.Viewer = Viewer;
            ModeValues = ModeUi == null ? values : modeUiValues.Of(ModeUi, values);
            if (model == null) { modeHud.Hide(); return; }
            modeHud.Render(ModeValues, 0, Vector2.zero, modeContext);
        }

        /// <summary>The mode's values this frame, which its screens read too; null outside a custom mode.</summary>
        public IHudValues ModeValues { get; private set; }
        public HudContext ModeContext => modeContext;

        public static string ModeHudKey(string modeId) { return RemoteHud.ModeKey(modeId); }

        void RenderScores(Match match)
        {
            // Rows are rebuilt only when the score stamp moves. The pulse below runs every frame
            // no matter what.
            if (shownScores.Moved(match, false))
                RedrawScores(match);
            PulseScores(); // every frame: the pop is motion, the body only changes when a row's value does
        }

        // Each row remembers the time its own team last scored (forgotten whenever the board shows a different
        // match): as it grows, the number goes from white to its team's colour; drawn over the rows every frame
        // so the motion does not wait for the next change.
        void PulseScores()
        {
            for (int i = 0; i < scoreRows.Count && i < rowTeams.Count; i++)
            {
                if (!scoreRows[i].activeSelf) continue;
                // With no recorded score, ago equals the full pop length, so pop is 0 and the row
                // sits at normal size in its team colour.
                float ago = scoredAt.TryGetValue(rowTeams[i], out float at) ? Time.unscaledTime - at : ScorePopSeconds;
                float pop = Mathf.Clamp01(1 - ago / ScorePopSeconds);
                var text = scoreRows[i].transform.GetChild(1).GetComponent<Text>();
                // The growth is squared, so it falls off fast. Halfway through the pop (0.5), the
                // scale is 1 + 0.5*0.25 = 1.125.
                float size = 1 + ScorePop * pop * pop;
                text.rectTransform.localScale = new Vector3(size, size, 1);
                // growing from the middle keeps the number under its label instead of parked beside it
                text.rectTransform.anchoredPosition = ScoreAt + new Vector2(-ScoreSize.x, ScoreSize.y) * ((size - 1) / 2);
                Color team = TeamColors.Label(rowTeams[i]);
                text.color = Color.Lerp(Color.white, new Color(team.r, team.g, team.b, 1), pop);
            }
        }

        // Called when the battle's display stamp moves: rebuild the rows only when one of the displayed
        // values actually moved, so the common frame is a single integer compare instead of a per-frame
        // dictionary sort plus string churn.
        void RedrawScores(Match match)
        {
            // A different match clears the last scores. Otherwise the first redraw would compare
            // against the old match's numbers and light up every row.
            if (match != scoresOf) { scoresOf = match; lastScores.Clear(); scoredAt.Clear(); } // a new match starts the spotlight over
            var rows = match.Scores.OrderByDescending(kv => match.ScoreOf(kv.Key)).ToList();
            // The board art has seven frames, one per row count from 1 to 7. Counts outside that
            // range clamp to the nearest frame.
            scoreboard.GetChild(0).GetComponent<Image>().sprite = assets.Frame("UI/scoreboard", 130, 224, Mathf.Clamp(rows.Count - 1, 0, 6), 0, Vector2.zero);

            // Rows are only ever added and never destroyed. Any surplus is hidden by the loop
            // below.
            while (scoreRows.Count < rows.Count)
            {
                var row = UIFactory.Rect("Row" + scoreRows.Count, scoreboard);
                UIFactory.Place(row, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, -4 - scoreRows.Count * 30), new Vector2(130, 30));

                var strip = UIFactory.Image("Strip", row, Color.white, null);
                UIFactory.Place(strip.rectTransform, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(47, 23));

                Text text = UIFactory.Label("Score", row, "", 19, Color.white, TextAnchor.UpperLeft);
                text.fontStyle = FontStyle.Normal; // dyslexia-aware: no bold body copy
                UIFactory.Place(text.rectTransform, new Vector2(0, 1), new Vector2(0, 1), ScoreAt, ScoreSize);
                scoreRows.Add(row.gameObject);
            }

            for (int i = 0; i < scoreRows.Count; i++)
            {
                bool used = i < rows.Count;
                scoreRows[i].SetActive(used);
                if (!used) continue;

                Model.Team team = rows[i].Key;
                scoreRows[i].transform.GetChild(0).GetComponent<Image>().sprite = assets.Frame("UI/actorHealth/healthBars", 47, 10, 0, (int)team, Vector2.zero);
                scoreRows[i].transform.GetChild(1).GetComponent<Text>().text = match.ScoreLabel(team);
                while (rowTeams.Count <= i) rowTeams.Add(team);
                rowTeams[i] = team;
                float score = match.ScoreOf(team);
                // A row pops only on a rise over a value it has already seen. A team's first
                // appearance, or a falling score, does not pop.
                if (lastScores.TryGetValue(team, out float before) && score > before) scoredAt[team] = Time.unscaledTime;
                lastScores[team] = score;
            }
        }

        // The live match stamps the moment a clean sweep happens; the banner shows it for CleanSweepSeconds.
        public void CleanSweep(Model.Team team, float points) { sweepAt = Time.unscaledTime; sweepTeam = team; sweepPoints = Mathf.Max(0, Mathf.RoundToInt(points)); }
        float sweepAt = float.NegativeInfinity;

        void RenderBanners(Fighter f, Match match, SessionKind kind)
        {
            string main = "";
            string sub = "";
            float fadeAlpha = 0;
            Model.Team? mood = null;

            if (match != null)
            {
                switch (match.State)
                {
                    case MatchState.Starting:
                        // The countdown reads the timer against 200 ticks, at 60 per second. A
                        // timer of 80 gives ceil(120/60) = 2, and at 200 or more it shows FIGHT!.
                        int rem = Mathf.CeilToInt((200 - match.Timer) / 60f);
                        main = rem > 0 ? rem.ToString() : "FIGHT!";
                        sub = match.Rules.Type == MatchType.Timed ? "Round start" : "Get ready";
                        fadeAlpha = 1 - match.TimePercent;
                        break;
                    case MatchState.Over:
                        main = "ROUND OVER";
                        if (match.Rules.Type == MatchType.Timed)
                        {
                            Model.Team? winner = StandingTeam(match, out int teams);
                            mood = winner;
                            sub = winner.HasValue ? $"{winner.Value} team takes the round" : teams == 0 ? "A draw: nobody is left standing" : "";
                        }
                        break;
                    case MatchState.MatchOver:
                        bool coop = ModeTexts.IsCoop(match);
                        main = coop ? ModeTexts.CoopTitle(match, content).ToUpperInvariant() : "GAME OVER";
                        // A sub line is shown only when the winning team is one of the teams on
                        // the board. This keeps a team that never scored from being named.
                        if (!coop && match.Rules.Type != MatchType.FreeForAll && match.Scores.ContainsKey(match.WinTeam))
                        {
                            mood = match.WinTeam;
                            sub = ModeTexts.Result(match, content);
                        }
                        break;
                }
            }

            // The round announcement lands with a punch: a stamp taken whenever the main line changes, so the scale
            // decay below is the whole effect.
            if (main != shownMain) { shownMain = main; bannerAt = Time.unscaledTime; }
            float punch = match != null && match.State == MatchState.Starting
                ? 1 + BannerPunch * Mathf.Clamp01(1 - (Time.unscaledTime - bannerAt) / BannerPunchSeconds) : 1;
            banner.rectTransform.localScale = new Vector3(punch, punch, 1);

            Color bannerTint = mood.HasValue ? TeamColors.Label(mood.Value) : Color.white;
            bannerTint.a = 0.85f;
            subBanner.color = bannerTint;

            // A clean sweep claims the middle of the screen in its team's colour for a few seconds; the small
            // line below names the team and how many points the sweep was worth.
            bool sweepLive = match != null && Time.unscaledTime - sweepAt < CleanSweepSeconds;
            if (sweepLive)
            {
                main = "CLEAN SWEEP";
                sub = $"{sweepTeam} team got every kill: double points (+{UITheme.Plural(sweepPoints, "point", "points")})";
            }
            Color mainTint = sweepLive ? TeamColors.Label(sweepTeam) : Color.white;
            mainTint.a = 1;
            banner.color = mainTint;

            if (f != null && f.IsGhost)
            {
                // The death banner gives way to any round or sweep line that is already showing.
                if (string.IsNullOrEmpty(main))
                {
                    int rem = Mathf.CeilToInt(f.RespawnTimer / 60f);
                    main = "YOU DIED";
                    sub = match != null && match.World.RespawnWaveTicks > 0
                        ? $"The spirit guide raises you in {rem}"
                        : $"Respawning in {rem}";
                }
            }

            bool ringNow = match != null && match.World.Ring.Active;
            // The ring's active edge is caught here. The closing notice then runs for three
            // seconds of real time from that moment.
            if (ringNow && !ringWasActive)
                ringAnnouncedAt = Time.unscaledTime; // the ring has just finished its warning
            ringWasActive = ringNow;
            if (ringNow && string.IsNullOrEmpty(main))
            {
                // A warning to get back inside always replaces the closing notice. It never
                // replaces a main line.
                if (f != null && !f.IsGhost && match.World.Ring.Outside(f.Position))
                    sub = "Get back inside the ring!";
                else if (Time.unscaledTime - ringAnnouncedAt < 3)
                    sub = "Sudden death: the ring is closing";
            }

            // A notice only gets the sub line when nothing else wants either line.
            if (!string.IsNullOrEmpty(Notice) && string.IsNullOrEmpty(main) && string.IsNullOrEmpty(sub))
                sub = Notice;

            banner.text = main;
            subBanner.text = sub;
            fade.color = new Color(0, 0, 0, fadeAlpha);
        }

        // The one team with fighters still standing, if there is exactly one; teams counts none, one or more than one.
        static Model.Team? StandingTeam(Match match, out int teams)
        {
            Model.Team first = Model.Team.FFA;
            teams = 0;
            foreach (Fighter candidate in match.World.Fighters)
            {
                if (candidate.IsNpc || candidate.Def.NonCombatant || candidate.IsDead || candidate.IsGhost) continue;
                // This stops at a second distinct team, so teams means none, one, or more than
                // one. It is not a true count of teams.
                if (teams == 0) { first = candidate.Team; teams = 1; }
                else if (candidate.Team != first) { teams = 2; break; }
            }
            // FFA is only the seed value. It is returned only when a real fighter set it.
            return teams == 1 ? first : (Model.Team?)null;
        }

        // Expanded once a binding change is observed (see WatchKeys), not once a frame.
        static readonly string[] WatchKeyTexts =
        {
            "{primary} next   {secondary} previous   move to fly free",
            "{primary} watch a player   {secondary} the previous one   move to fly",
            "{primary} next   {secondary} previous   move to stop watching",
            "{primary} watch a teammate while you wait"
        };
        readonly string[] watchKeys = new string[WatchKeyTexts.Length];
        int watchKeysVersion = -1;

        void RenderWatchLine(Match match)
        {
            // Only a dedicated spectator, or a ghost waiting at base, gets the instructions.
            Fighter me = Viewer;
            string name = Watching != null ? "Watching " + SafeText.Clean(Watching.Name, false) + "   " : "";
            string text = "";
            if (me != null && me.Def.NonCombatant)
                text = Watching != null ? name + WatchKeys(0) : WatchKeys(1);
            else if (me != null && me.IsGhost && match != null && match.State == MatchState.Active && match.World.GhostsWaitAtBase)
                text = Watching != null ? name + WatchKeys(2) : WatchKeys(3);
            watchLine.text = text;
        }

        // The key names come from KeyLabels; rebuilt when a binding changes rather than every frame.
        string WatchKeys(int i)
        {
            // The expanded texts are cached against the binding version. They start at -1 so the
            // first call always builds them.
            if (watchKeysVersion != KeyLabels.Version)
            {
                watchKeysVersion = KeyLabels.Version;
                for (int k = 0; k < WatchKeyTexts.Length; k++) watchKeys[k] = KeyLabels.Expand(WatchKeyTexts[k], true);
            }
            return watchKeys[i];
        }

        public void RenderMenuCursor(float deltaTicks, bool pressed) { CursorVisible = true; RenderCursor(pressed, deltaTicks); }
        public void HideCursor() { cursor.enabled = false; }

        void RenderCursor(bool pressed, float deltaTicks)
        {
            // The system cursor and the drawn pointer are kept opposite, so only one of them shows
            // at a time.
            Cursor.visible = !CursorVisible;
            cursor.enabled = CursorVisible;
            if (!CursorVisible) return;

            if (cursorGrowing)
            {
                cursorStretch += 0.01f * deltaTicks;
                // The pointer stretches slowly up to 1.6, then shrinks back to 1 at two and a half
                // times that speed. deltaTicks keeps the pace independent of frame rate.
                if (cursorStretch >= 1.6f) cursorGrowing = false;
            }
            else
            {
                cursorStretch -= 0.025f * deltaTicks;
                if (cursorStretch <= 1) cursorGrowing = true;
            }
            smoothStretch = (10 * smoothStretch + cursorStretch) / 11;

            cursor.sprite = assets.Frame("UI/cursor", 18, 18, pressed ? 1 : 0, 0);
            var cursorCanvas = cursor.canvas.transform as RectTransform;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(cursorCanvas, AimCursor ?? (Vector2)Input.mousePosition, null, out var p);
            // The local point is centred on the canvas, but the pointer is anchored at the
            // bottom-left. Adding half the canvas size moves it into that space.
            cursor.rectTransform.anchoredPosition = p + cursorCanvas.rect.size / 2;
            // The width follows the smoothed stretch while the height follows the raw one, so the
            // pointer squashes as it pulses.
            cursor.rectTransform.sizeDelta = new Vector2(22.5f * smoothStretch, 22.5f * cursorStretch);
            // Kept as the last child so it draws above anything else added to its canvas.
            cursor.transform.SetAsLastSibling();
        }
    }
}
