using System;
using System.Collections.Generic;
using System.Linq;
using GameCommons.CustomContent;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>The room's own screen: which game type, which arena, which match type and what the match plays by, split
    /// over tabs. Opened from Create Custom Game (a new room) or for a room you're in (its settings to edit, or only to
    /// view when it isn't yours)</summary>
    public sealed partial class CreateGamePanel : MonoBehaviour
    {
        public RoomSettings Form => form;
        public UnityEngine.UI.Button SubmitButton { get; private set; }

        /// <summary>The tabs' own names, in the order they're shown: the screen splits its settings between them</summary>
        static readonly string[] TabNames = { "Rules", "Players", "Combat", "Vision" };

        /// <summary>The hover tips of the tabs, in TabNames' order</summary>
        static readonly string[] TabTips =
        {
            "How the match is won: the score, lives, respawns, the mode's own numbers and the death ring",
            "Who plays: seats, teams, spectators and readying up",
            "How fights play: mounts, friendly fire and hit pause",
            "What players see: how far they can zoom out, and the Fog of War"
        };

        const int RulesTab = 0, PlayersTab = 1, CombatTab = 2, VisionTab = 3;

        public int ShownTab => shownTab;
        public static int TabCount => TabNames.Length;

        /// <summary>The parts one tab is showing, taken from tabObjects, which names every settings object the tab laid out</summary>
        public IEnumerable<RectTransform> TabParts(int tab) =>
            tabObjects[tab].Select(o => (RectTransform)o.transform);

        /// <summary>Moves the panel to the tab one of its settings is on. Changes nothing else, and a name that isn't in
        /// the settings is left</summary>
        public bool ShowTabOf(string control)
        {
            var found = body != null ? body.Find(control) : null;
            // A name that isn't found anywhere in the body, or that isn't in any tab, gives -1 and
            // no switch.
            int tab = found == null
                ? -1
                : Array.FindIndex(tabObjects, objects => objects.Contains(found.gameObject));
            if (tab >= 0) ShowTab(tab);
            return tab >= 0;
        }

        /// <summary>One settings label or control in a tab. The first part of a row is the label; the second is the
        /// control, ControlDx to its right. A control on its own starts where a label would</summary>
        sealed class SettingRow
        {
            public readonly List<(RectTransform part, float dx)> Parts = new List<(RectTransform, float)>();
        }

        /// <summary>A few rows kept together in one column of their tab</summary>
        sealed class RowBlock
        {
            public readonly List<SettingRow> Rows = new List<SettingRow>();
            public bool OwnColumn;
        }

        /// <summary>Rows per column</summary>
        const int ColumnRows = 5;

        /// <summary>How many rows a column shows at the fixed row step: a taller one spreads its rows over the card</summary>
        const int MaxRows = 7;

        readonly List<RowBlock>[] tabBlocks =
            { new List<RowBlock>(), new List<RowBlock>(), new List<RowBlock>(), new List<RowBlock>() };

        /// <summary>The block the next rows are added to</summary>
        RowBlock block;

        const float LabelX = 48f, ControlDx = 210f, ControlX = 258f, RightColumnDx = 16f, SliderWidth = 170f;

        /// <summary>Left and right inset of the settings card behind the tabs and the rows</summary>
        const float CardInset = 24f;

        /// <summary>Where the settings card ends, above the buttons at the panel's foot</summary>
        const float CardBottom = -792f;

        const float TabWidth = 140f, TabHeight = 36f;
        const float RowStep = 50f;

        /// <summary>The zoom limits the zoom slider steps through, in tenths. The last stop, 0, is no limit, and a saved
        /// value that isn't a stop shows as it</summary>
        static readonly int[] ZoomStops = { 10, 9, 8, 7, 6, 5, 4, 0 };

        MasterRoomController controller;
        ContentDatabase content;

        /// <summary>The body of the panel, laid out tab by tab. Rebuilt whenever a choice changes what it shows (the game
        /// type, the host, the arena, the mode, and on open)</summary>
        RectTransform body;
        RoomSettings form;
        bool editing;

        /// <summary>Someone else's room: the same screen, shown only: nothing changes and there's nothing to Apply</summary>
        bool readOnly;

        /// <summary>Which tab of the settings card is showing: only one is at a time, the shoulder buttons step through them</summary>
        int shownTab;

        /// <summary>The tab buttons and the settings objects each tab keeps: switching between them doesn't rebuild, so
        /// what's typed stays</summary>
        TabRow tabRow;
        readonly List<GameObject>[] tabObjects =
            { new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>() };

        UnityEngine.UI.Slider scoreSlider, livesSlider;
        UnityEngine.UI.Text scoreLabel, modeHelp;
        InputField nameField;

        /// <summary>The arena shown in the arena cycler</summary>
        ArenaChoice arenaChoice;

        /// <summary>Every match type the mode cycler steps through: the modes the shown arena offers. The list is never
        /// left empty</summary>
        List<RoomMode> modeChoices = new List<RoomMode>();
        RoomMode mode;
        ModeJson modeJson;

        public static CreateGamePanel Create(RectTransform panel, MasterRoomController controller, ContentDatabase content)
        {
            var created = panel.gameObject.AddComponent<CreateGamePanel>();
            created.controller = controller;
            created.content = content;
            return created;
        }

        public void SetContent(ContentDatabase db) => content = db;

        /// <summary>A new room, or an edit of one: refresh the custom content first, so the choices reflect the folders as
        /// they are now, unless the room is only viewed</summary>
        public void Open(RoomSettings settings, bool edit, bool viewOnly = false)
        {
            // A view-only room skips the refresh, since nothing can be picked from the choices.
            if (!viewOnly) controller.RefreshCustomContent();
            // The form is a clone, so editing never touches the settings passed in; Submit hands
            // over a clone again.
            form = (settings ?? controller.DefaultSettings()).Clone();
            editing = edit;
            // View-only counts only for an edit; a new room is always editable.
            readOnly = edit && viewOnly;
            shownTab = 0;
            if (edit)
                // An edited room keeps whether it is online
                Form.HostOnline = controller.Model.Room?.IsOnline ?? false;
            else if (Form.HostOnline && controller.WhyNotCreateOnline() != null)
                // An online default that can't be created online now
                Form.HostOnline = false;
            else if (Form.Host == HostMode.ThisPc && controller.WhyNotHostHere() != null)
                // A default can ask This PC when this PC can't host now: fall back to offline
                Form.Host = HostMode.Offline;
            Build();
        }

        void Build()
        {
            // Deactivated before Destroy, which only takes effect at the end of the frame: the old
            // body would otherwise still show and be found by name alongside the new one.
            if (body != null) { body.gameObject.SetActive(false); Destroy(body.gameObject); }
            body = UIFactory.Stretch(UIFactory.Rect("Body", transform), 0f);

            // Each build adds its rows and objects again, so the lists start empty or the old,
            // destroyed parts would be laid out and toggled.
            foreach (var tab in tabBlocks) tab.Clear();
            foreach (var objects in tabObjects) objects.Clear();

            UIFactory.Place(LobbyStyle.Text("Header", body, readOnly ? "Game Settings" : (editing ? "Edit Settings" : "Create Custom Game"),
                30, Color.white, TextAnchor.UpperLeft).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(LabelX, -28), new Vector2(700, 40));

            // The room's name at the top
            float y = -100f;
            Label("Game Name", LabelX, y);
            nameField = LobbyStyle.Input("GameNameInputField", body, Form.Name, 32, 19, placeholder: "...");
            nameField.lineType = InputField.LineType.SingleLine;
            nameField.onValueChanged.AddListener(v => Form.Name = v);
            Place(nameField, ControlX, y, 260, 38);

            if (!editing)
            {
                // Beside the name while there's somewhere to host it: picking Offline never needs one
                if (Form.Host != HostMode.Offline)
                {
                    Label("Password", RightColumnDx, y, 0.5f);
                    var pass = LobbyStyle.Input("GamePasswordInputField", body, Form.Password, 32, 19, placeholder: "optional");
                    pass.lineType = InputField.LineType.SingleLine;
                    pass.contentType = InputField.ContentType.Password;
                    pass.onValueChanged.AddListener(v => Form.Password = v);
                    Place(pass, 226, y, 170, 38, 0.5f);
                }

                y -= LabelX;
                Label("Host On", LabelX, y);
                var modes = new[] { HostMode.Server, HostMode.ThisPc, HostMode.Offline };
                var hostOn = LobbyStyle.Options("HostOn", body, new[] { "Online server", "This PC", "Offline" },
                    Math.Max(0, Array.IndexOf(modes, Form.Host)), i =>
                    {
                        // Build recreates the name field from Form.Name, so the typed name is
                        // saved before the rebuild or it would be lost.
                        Form.Name = nameField.text;
                        Form.Host = modes[i];
                        Build();
                    }, 150);
                Place(hostOn, ControlX, y, 462, 34);
                // The unavailable ways stay in the picker, greyed, with the reason in their tip
                var onlineOption = hostOn.OptionButton(0);
                onlineOption.interactable = controller.WhyNotCreateOnline() == null;
                HoverTip.Add(onlineOption, () => controller.WhyNotCreateOnline() ?? "Runs on the CyleMex server: players join it from Quick Match or Join Custom");
                var computerOption = hostOn.OptionButton(1);
                computerOption.interactable = controller.WhyNotHostHere() == null;
                HoverTip.Add(computerOption, () => controller.WhyNotHostHere() ??
                    "Runs on this PC: players on your network find it in Join Custom, and while you're online it's listed on the server too, so anyone can join without port forwarding");
                HoverTip.Add(hostOn.OptionButton(2), () => "Just you and bots, on this PC, no network");

                // Beside the Host On row when hosting on this PC while the online server can be used
                if (Form.Host == HostMode.ThisPc && controller.WhyNotCreateOnline() == null)
                {
                    var listOnline = LobbyStyle.Toggle("ListOnline", body, "List Online", Form.ListOnline,
                        value => Form.ListOnline = value, 130);
                    Place(listOnline, 736, y, 154, 30);
                    HoverTip.Add(listOnline, () => "List the game on the online server: anyone can join it there, and the server " +
                                                   "connects them to this PC (no port forwarding). Off: only your network and people you give your address.");
                }
            }

            y -= LabelX;

            // The chosen game type decides which modes play and which arenas are offered
            BuildGameType(y);

            // The game type's locks fix the mode and the arena before they're built
            lockingType = TypeManifest();
            // The mode and arena locks go in before the arena and the mode cycler are built, so
            // they show what the game type plays. A read-only view leaves the room's form as it
            // is.
            if (!readOnly && lockingType != null) LockModeAndArena(lockingType.Locks);

            // A clearer gap beneath the game type's status line before the arena row below it
            y -= 74;

            BuildArena(y);

            // The arena offers the modes it plays
            y -= LabelX;
            var available = FormModes();
            // With no arena shown, the three built-in modes are offered.
            modeChoices = arenaChoice?.RoomModes(available) ?? new List<RoomMode>
            {
                new RoomMode(MatchType.FreeForAll, null), new RoomMode(MatchType.TeamDeathmatch, null), new RoomMode(MatchType.LastStand, null)
            };
            // The rest of Build indexes modeChoices, so it always gets at least one entry.
            if (modeChoices.Count == 0) modeChoices.Add(new RoomMode(MatchType.FreeForAll, null)); // nothing valid offered
            int shown = modeChoices.FindIndex(m => m.Type == Form.Type &&
                (!m.IsCustom || string.Equals(m.CustomId, Form.CustomMode, StringComparison.OrdinalIgnoreCase)));
            // Team Deathmatch is picked if it's offered, else the first mode; PickMode resets the
            // score and settings as for a real pick.
            if (shown < 0) // a picker edit, or an arena that doesn't offer the saved mode
            {
                int fallback = modeChoices.FindIndex(m => m.Type == MatchType.TeamDeathmatch);
                PickMode(modeChoices[fallback >= 0 ? fallback : 0]);
                shown = modeChoices.FindIndex(m => m.Equals(mode));
            }
            // Math.Max keeps the index valid if the picked mode still isn't found in the list.
            mode = modeChoices[Math.Max(0, shown)];
            Form.SetMode(mode);
            // A custom mode's own definition
            modeJson = mode.IsCustom && available != null && available.TryGetValue(mode.CustomId, out var picked) ? picked : null;
            // Locks are worked out after the mode is final, because a custom mode's definition can
            // add its own.
            locks = SettingLocks.For(lockingType, modeJson);
            // Applied after SetMode and before the rows are built, so the sliders start at the
            // locked values.
            if (!readOnly) ApplyLocks(); // the locks are forced on the form
            Label("Match Type", LabelX, y);
            // A custom mode's name can be longer than the cycler's box: widen it then
            float optionWidth = modeChoices.Any(m => m.IsCustom) ? 200 : 150;
            var type = LobbyStyle.Options("MatchType", body, modeChoices.Select(m => m.DisplayName).ToArray(), Math.Max(0, shown), i =>
            {
                if (modeChoices[i].Equals(mode)) return;
                Form.Name = nameField.text;
                PickMode(modeChoices[i]);
                Build();
            }, optionWidth);
            Place(type, ControlX, y, Math.Min(760, modeChoices.Count * (optionWidth + 10f)), 34);
            y -= 32;

            modeHelp = LobbyStyle.Text("ModeHelp", body, "", 16, LobbyStyle.Status, TextAnchor.MiddleLeft);
            Place(modeHelp, ControlX, y, 760, 26);

            BuildSettingsCard(y - 30 - TabHeight);

            // What the choices above mean for the room
            var note = LobbyStyle.Text("HostNote", body, "", 16, LobbyStyle.Status, TextAnchor.LowerLeft);
            note.horizontalOverflow = HorizontalWrapMode.Wrap;
            SafeText.Set(note,
                readOnly ? "Only the host can change the settings."
                : editing ? "Changes apply to the next match."
                : (Form.Host == HostMode.Server
                    ? "The game runs on the server: players join it from Quick Match or Join Custom. Fill empty seats with bots."
                    : Form.Host == HostMode.ThisPc
                        ? (Form.ListOnline && controller.WhyNotCreateOnline() == null
                            ? "Runs on this PC: your network sees it in Join Custom, and it's listed online so anyone can join, " +
                              "no port forwarding. Windows may ask about its firewall once."
                            : "Runs on this PC: your network sees it in Join Custom, or players connect to your address. " +
                              "Windows may ask about its firewall once.")
                        : "The game runs on this PC, offline: fill the teams with bots. Any of your game types and maps play here."));
            UIFactory.Place(note.rectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(48, 36), new Vector2(560, 80));

            var cancel = LobbyStyle.Button("Cancel", body, "Cancel", () => controller.Back());
            UIFactory.Place(cancel.transform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-30, 30), new Vector2(150, 40));
            var apply = LobbyStyle.Button(editing ? "Apply" : "CreateGame", body, editing ? "Apply" : "Create Game", () => Submit());
            SubmitButton = apply;
            UIFactory.Place(apply.transform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-192, 30), new Vector2(170, 40));
            var defaultButton = LobbyStyle.Button("Default", body, "Default", () =>
            {
                var defaults = controller.DefaultSettings();
                // The defaults don't replace the host flag or the password, nor the name of an
                // edited room.
                defaults.HostOnline = form.HostOnline; // keeps the view's own host flag
                defaults.Password = form.Password; // and the password typed for this room
                if (editing) defaults.Name = form.Name; // and, in an edit, the name
                form = defaults;
                Build();
            }, 19);
            UIFactory.Place(defaultButton.transform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-374, 30), new Vector2(150, 40));

            RefreshMode();
            // LockControls runs last, after every row and its hover tip exist, so it can find the
            // lines by name and chain their tips.
            if (readOnly) ViewOnly(cancel, apply, defaultButton); else LockControls();
        }

        /// <summary>The settings card: one bordered panel carrying the tab bar at its top and the active tab's rows beneath,
        /// so the controls read as one place and the tabs as what they are: the rest of the screen is one view at a time</summary>
        void BuildSettingsCard(float top)
        {
            var card = LobbyStyle.Panel("SettingsCard", body, LobbyStyle.Well);
            card.rectTransform.anchorMin = new Vector2(0, 1);
            card.rectTransform.anchorMax = new Vector2(1, 1);
            card.rectTransform.offsetMin = new Vector2(CardInset, CardBottom);
            card.rectTransform.offsetMax = new Vector2(-24, top);

            tabRow = LobbyStyle.Tabs("SettingsTabs", body, TabNames, shownTab, ShowTab, TabWidth, TabHeight);
            UIFactory.Place(tabRow.transform, new Vector2(0, 1), Vector2.zero,
                new Vector2(CardInset, top), new Vector2(TabRow.Width(TabNames.Length, TabWidth), TabHeight));
            for (int i = 0; i < TabNames.Length; i++)
            {
                int tab = i;
                HoverTip.Add(tabRow.TabButton(i), () => TabTips[tab]);
            }

            BuildRulesRows();
            BuildPlayersRows();
            BuildCombatRows();
            BuildVisionRows();

            for (int tab = 0; tab < TabNames.Length; tab++) LayOut(tab, top - 38, CardBottom + TabHeight);
            ShowTab(shownTab);
        }

        void BuildRulesRows()
        {
            Begin(RulesTab);

            scoreLabel = Label("Score to Win");
            // The slider steps in the mode's score step; the value shown and kept is the score itself
            int scoreStep = Math.Max(1, modeJson?.scoreStep ?? 1);
            int usual = MatchModes.UsualScore(mode.Type, mode.Custom);
            // The slider's cap follows the mode's usual score: 1000 or more allows up to 3000, 100
            // or more up to 1000, anything less up to 100.
            int scoreMax = usual >= 1000 ? 3000 : usual >= 100 ? 1000 : 100;
            // The slider's ticks are score steps: with a step of 5 and a cap of 100 it runs 1 to
            // 20, and a saved score of 42 rounds to tick 8 and is kept as 40 once moved. The
            // lowest tick is 1, so the score never drops below one step.
            scoreSlider = NewSlider("ScoreToWin", 1, scoreMax / scoreStep,
                Math.Max(1, (int)Math.Round(Form.ScoreToWin / (double)scoreStep)),
                v => Form.ScoreToWin = v * scoreStep, v => (v * scoreStep).ToString());
            // A one-team mode hides its score row: the slider still exists, because RefreshMode
            // sets it.
            if (MatchModes.FixedTeams(mode.Type, mode.Custom) == 1)
            {
                scoreLabel.gameObject.SetActive(false);
                scoreSlider.gameObject.SetActive(false);
            }
            else AddRow(scoreSlider, scoreLabel);

            if (Form.Type == MatchType.TeamDeathmatch)
            {
                ToggleRow("RoundWins", "Round Wins", Form.Mode.RoundWins > 0, v => { Form.Mode.RoundWins = v ? 1 : 0; RefreshMode(); },
                    () => "On: kills don't score; the last team standing wins the round and scores its point. Off: every kill scores");
                ToggleRow("CleanSweep", "Clean Sweep", Form.Mode.CleanSweep > 0, v => Form.Mode.CleanSweep = v ? 1 : 0,
                    () => "A team that gets every kill of a round, losing nobody, scores double for it: CLEAN SWEEP. Only with 3 or more teams");
            }

            Begin(RulesTab);
            var lives = Label("Lives");
            livesSlider = NewSlider("Lives", 1, 10, Form.Lives, v => Form.Lives = v);
            // The lives slider is kept hidden rather than skipped, for RefreshMode.
            if (!UsesRoomLives)
            {
                lives.gameObject.SetActive(false);
                livesSlider.gameObject.SetActive(false);
            }
            else AddRow(livesSlider, lives);

            // A custom mode with a single life each round has no respawns, so the respawn row is
            // left out.
            if (mode.Custom == null || !mode.Custom.UsesLives || mode.Custom.RoundLives != 1)
            {
                bool waves = MatchModes.RespawnsInWaves(mode.Type, mode.Custom);
                // Wave respawns allow up to 30 seconds; single respawns up to 20.
                SliderRow("Respawn", waves ? "Respawn Wave" : "Respawn Time", 1, waves ? 30 : 20, Form.RespawnSeconds, v => Form.RespawnSeconds = v,
                    v => v + " s", waves ? () => "The dead wait at their graveyard's spirit guide and rise together, every this many seconds" : (Func<string>)null);
            }

            BuildModeSettingRows();
            BuildRingRows();
        }

        void BuildPlayersRows()
        {
            Begin(PlayersTab);

            var room = editing ? controller.Model.Room : null;
            // The player seat slider can't go below the humans already in the room, and never
            // below 2; a new room assumes 2.
            int humans = room == null ? 2 : Math.Max(2, room.IsOnline ? RoomViews.PlayerCount(room) : room.Members.Count);
            // A saved maximum below the current players is raised to it.
            SliderRow("Players", "Players", humans, 16, Math.Max(humans, Form.MaxPlayers), v => Form.MaxPlayers = v);

            if (!editing)
            {
                // A mode with fixed teams says what plays instead of offering a slider that changes nothing
                int fixedTeams = MatchModes.FixedTeams(mode.Type, mode.Custom);
                if (fixedTeams > 0)
                {
                    var teams = LobbyStyle.Text("FixedTeams", body, fixedTeams == 1 ? "Co-op: one team" : "Red vs Blue",
                        19, LobbyStyle.Value, TextAnchor.MiddleLeft);
                    teams.rectTransform.sizeDelta = new Vector2(200, 28);
                    AddRow(teams, Label("Teams"));
                }
                else SliderRow("Teams", "Teams", 2, 7, Form.Teams, v => Form.Teams = v);
            }

            Begin(PlayersTab, ownColumn: true);
            ToggleRow("AllowSpectators", "Allow Spectators", Form.AllowSpectators, v => Form.AllowSpectators = v, null);

            // Hosted rooms only: on holds the start until every player on a team is ready
            if (Form.Host != HostMode.Offline)
                ToggleRow("RequireAllReady", "Require All Ready", Form.RequireAllReady, v => Form.RequireAllReady = v,
                    () => "The host can start only when every player on a team is ready");
        }

        void BuildCombatRows()
        {
            // The mount toggle, then the options that only matter when mounts are on
            Begin(CombatTab);
            bool allow = MatchModes.AllowsMount(mode.Type, ref Form.Mode, mode.Custom);
            ToggleRow("AllowMounts", "Allow Mounts", allow, v =>
            {
                // Every handler that calls Build copies the typed name into the form first, since
                // the rebuild recreates the name field from Form.Name.
                Form.Name = nameField.text; // the rebuild carries the typed name onward
                // 1 is on and 2 is off, so 0 can stay "the mode's default"; the rebuild adds or
                // removes the mount rows.
                Form.Mode.Mounts = v ? 1 : 2;
                Build();
            }, () => KeyLabels.Expand("{mount} summons a mount: a short cast standing still, then a faster run until a hit or an ability. On by default in every mode", false));

            if (allow)
            {
                ModeRow("MountSpeed", "Mount Speed", 50, 300, 5,
                    Form.Mode.MountSpeedPercent > 0
                        ? Form.Mode.MountSpeedPercent
                        : Percent(Tuned("mount", "speed_multiplier"), 200),
                    v => Form.Mode.MountSpeedPercent = v, v => v + "%",
                    "How fast a rider runs, in percent of their own speed");
                int castTicks = Form.Mode.MountCastTicks > 0
                    ? Form.Mode.MountCastTicks
                    : Whole(Tuned("mount", "cast_time"), 60);
                // The cast is kept in ticks and shown in tenths of a second, 6 ticks a tenth at 60
                // per second: 60 ticks is tick 10, "1.0 s". Setting 0 ("instant") stores 1 tick,
                // because 0 would mean "take the tuning".
                ModeRow("MountCast", "Mount Cast", 0, 50, 1, (int)Math.Round(castTicks / 6.0),
                    tenths => Form.Mode.MountCastTicks = Math.Max(1, tenths * 6),
                    tenths => tenths == 0 ? "instant" : (tenths / 10f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s",
                    KeyLabels.Expand("How long {mount} takes to mount, standing still: moving, an ability or a hit breaks it", false));
            }

            BuildFriendlyFireRows();
            BuildHitPauseRows();
        }

        /// <summary>The zoom-out cap and the Fog of War: how much of the arena players see</summary>
        void BuildVisionRows()
        {
            Begin(VisionTab);
            BuildZoomRow();
            BuildFogRows();
        }

        /// <summary>Switches which tab of the settings card shows: the choice is kept while the card rebuilds, so a game-type
        /// or mode change (which changes what the tabs hold) lands back where the host was looking</summary>
        public void ShowTab(int index)
        {
            // Out-of-range indexes are clamped, not rejected.
            shownTab = Mathf.Clamp(index, 0, TabNames.Length - 1);
            for (int tab = 0; tab < tabObjects.Length; tab++)
                foreach (var obj in tabObjects[tab])
                    obj.SetActive(tab == shownTab);
            // tabRow can be null when a tab is shown before the card is built.
            tabRow?.Select(shownTab, false);
        }

        /// <summary>Bumpers step between the tabs too, like the tab rows across the other screens</summary>
        void Update()
        {
            var pad = UnityEngine.InputSystem.Gamepad.current;
            if (pad == null || tabRow == null || body == null) return;
            int step = pad.rightShoulder.wasPressedThisFrame ? 1 : pad.leftShoulder.wasPressedThisFrame ? -1 : 0;
            if (step == 0) return;
            // Adding TabNames.Length before the modulo keeps a step back from tab 0 at the last
            // tab, not -1.
            ShowTab((shownTab + step + TabNames.Length) % TabNames.Length);
            // Gamepad focus follows the tab so the next press lands on the card that's showing.
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(tabRow.TabButton(shownTab).gameObject);
        }

        /// <summary>The next rows belong together: they keep one column between them</summary>
        void Begin(int tab, bool ownColumn = false)
        {
            block = new RowBlock { OwnColumn = ownColumn };
            tabBlocks[tab].Add(block);
        }

        void AddRow(Component control, Text label = null)
        {
            var row = new SettingRow();
            if (label != null) row.Parts.Add((label.rectTransform, 0f));
            row.Parts.Add((control.transform as RectTransform, label != null ? ControlDx : 0f));
            block.Rows.Add(row);
        }

        UnityEngine.UI.Slider NewSlider(string name, int min, int max, int value, Action<int> set, Func<int, string> format = null)
        {
            var slider = LobbyStyle.Slider(name, body, min, max, value, set, format);
            (slider.transform as RectTransform).sizeDelta = new Vector2(SliderWidth, 28);
            return slider;
        }

        UnityEngine.UI.Slider SliderRow(string name, string label, int min, int max, int value, Action<int> set, Func<int, string> format = null, Func<string> tip = null)
        {
            var text = Label(label);
            var slider = NewSlider(name, min, max, value, set, format);
            if (tip != null) HoverTip.Add(slider, tip);
            AddRow(slider, text);
            return slider;
        }

        UnityEngine.UI.Toggle ToggleRow(string name, string label, bool value, Action<bool> set, Func<string> tip)
        {
            var toggle = LobbyStyle.Toggle(name, body, label, value, set, ControlDx);
            (toggle.transform as RectTransform).sizeDelta = new Vector2(234, 30);
            if (tip != null) HoverTip.Add(toggle, tip);
            AddRow(toggle);
            return toggle;
        }

        /// <summary>Places one tab's rows in two columns of ColumnRows each. A block's rows stay together: they go in the
        /// column the block before went to when they fit, else in the other, else in the shorter one. A column taller than
        /// MaxRows spreads its rows from top to bottom instead of the fixed row step</summary>
        void LayOut(int tab, float top, float bottom)
        {
            var columns = new List<SettingRow>[] { new List<SettingRow>(), new List<SettingRow>() };
            int prefer = 0;
            foreach (var block in tabBlocks[tab])
            {
                if (block.Rows.Count == 0) continue;
                bool Fits(int column) => columns[column].Count + block.Rows.Count <= ColumnRows;
                // A block that asked for its own column starts in the right one while the left one already has rows
                int first = block.OwnColumn && columns[0].Count > 0 ? 1 : prefer;
                // First choice, then the other column, then the shorter one; a block is never
                // split, so a column can pass ColumnRows.
                int c = Fits(first) ? first : Fits(1 - first) ? 1 - first
                    : columns[0].Count <= columns[1].Count ? 0 : 1;
                columns[c].AddRange(block.Rows);
                // The next block tries this block's column first, so blocks added one after
                // another stay together.
                prefer = c;
            }
            int tallest = Math.Max(columns[0].Count, columns[1].Count);
            // Past MaxRows the rows spread evenly from top to bottom: 9 rows between -300 and -756
            // step 57 apart. At MaxRows or fewer they use RowStep, so with tallest at 1 the
            // division is never reached.
            float step = tallest > MaxRows ? (top - bottom) / (tallest - 1) : RowStep;
            for (int c = 0; c < columns.Length; c++)
                for (int r = 0; r < columns[c].Count; r++)
                    foreach (var part in columns[c][r].Parts)
                    {
                        var rt = part.part;
                        rt.anchorMin = rt.anchorMax = new Vector2(c == 0 ? 0 : 0.5f, 1);
                        rt.pivot = new Vector2(0, 0.5f);
                        rt.anchoredPosition = new Vector2((c == 0 ? LabelX : RightColumnDx) + part.dx, top - r * step);
                        tabObjects[tab].Add(rt.gameObject);
                    }
        }

        SettingLocks locks = new SettingLocks();
        GameTypeManifest lockingType;

        /// <summary>The manifest of the picked game type: from the library, or from the room's own package</summary>
        GameTypeManifest TypeManifest()
        {
            // A zero game type is the standard one: it has no manifest and no locks.
            if (form.GameType.IsZero) return null;
            var entry = controller.Library?.Find(form.GameType);
            var manifest = entry != null ? controller.Workspace?.ManifestOf(entry) : null;
            if (manifest != null) return manifest;
            var package = controller.Session.Content.RoomPackage;
            // A type the library doesn't list can still be the room's own package, matched by
            // hash.
            return package != null && package.Hash == form.GameType ? package.Manifest : null;
        }

        /// <summary>The game type's word: the mode it plays, and the arena it names</summary>
        void LockModeAndArena(SettingLocks typeLocks)
        {
            if (typeLocks.Mode != null)
            {
                // A lock naming a built-in mode sets that type with no custom id; any other name
                // is a custom mode's id.
                var builtIn = SettingLocks.BuiltInMode(typeLocks.Mode);
                Form.Type = builtIn ?? MatchType.Custom;
                Form.CustomMode = builtIn == null ? typeLocks.Mode : "";
            }
            if (typeLocks.Arena != null)
            {
                Form.ArenaId = typeLocks.Arena;
                // A locked arena drops any custom map choice.
                Form.Map = default;
            }
        }

        /// <summary>Forces the locked rules into the form: score, lives, respawn and seats straight, and the mode's own
        /// settings over the saved ones</summary>
        void ApplyLocks()
        {
            if (locks.IsEmpty) return;
            if (locks.ScoreToWin.HasValue) Form.ScoreToWin = locks.ScoreToWin.Value;
            if (locks.Lives.HasValue) Form.Lives = locks.Lives.Value;
            if (locks.RespawnSeconds.HasValue) Form.RespawnSeconds = locks.RespawnSeconds.Value;
            if (locks.MaxPlayers.HasValue) Form.MaxPlayers = locks.MaxPlayers.Value;
            if (locks.Teams.HasValue) Form.Teams = locks.Teams.Value;
            if (locks.Spectators.HasValue) Form.AllowSpectators = locks.Spectators.Value;
            if (locks.RequireAllReady.HasValue) Form.RequireAllReady = locks.RequireAllReady.Value;
            // The mode's own settings are applied last, over the values the form had.
            locks.ApplyTo(ref Form.Mode, modeJson);
        }

        /// <summary>Greys out what the game type decides: the lines stay (the rules show), the controls don't, and
        /// hovering says who decides. Whatever hover tip the line already had is chained and still shows</summary>
        void LockControls()
        {
            if (locks.IsEmpty) return;
            // A blank game type name reads as "The game type".
            string who = string.IsNullOrWhiteSpace(lockingType?.Name) ? "The game type" : lockingType.Name.Trim();
            foreach (var name in locks.LockedControls())
            {
                var line = body.Find(name);
                if (line == null) continue;
                // Every Selectable under the line is disabled, including inactive ones on other
                // tabs.
                foreach (var selectable in line.GetComponentsInChildren<Selectable>(true)) selectable.interactable = false;
                var own = line.GetComponent<HoverTip>();
                // The existing tip is read before the new one replaces it, so it still shows after
                // the lock message.
                var before = own?.Text;
                HoverTip.Add(line, () =>
                {
                    string extra = before?.Invoke();
                    return "Locked: " + who + " always plays with this setting." + (string.IsNullOrEmpty(extra) ? "" : "\n" + extra);
                });
            }
        }

        /// <summary>A room that isn't yours: every control stays readable and greyed, the tab row stays clickable, and
        /// Apply and Default are hidden: Back is the whole of the buttons</summary>
        void ViewOnly(UnityEngine.UI.Button back, UnityEngine.UI.Button apply, UnityEngine.UI.Button reset)
        {
            foreach (var c in body.GetComponentsInChildren<Selectable>(true))
                if (c != back && !c.transform.IsChildOf(tabRow.transform)) c.interactable = false;
            apply.gameObject.SetActive(false);
            reset.gameObject.SetActive(false);
            LobbyStyle.SetLabel(back, "Back");
        }

        /// <summary>The game types the cycler steps through: the standard one and every one without problems. An edited
        /// room's own type is added after the standard one when the library doesn't list it</summary>
        GameTypeEntry[] TypeChoices()
        {
            var library = controller.Library;
            // With no library, only the standard type is offered.
            if (library == null) return new[] { new GameTypeEntry() };
            // Standard entries always stay; others need no problems and a non-zero hash.
            var choices = library.All.Where(e => e.IsStandard || e.Problems.Count == 0 && !e.Hash.IsZero).ToList();
            if (editing && !form.GameType.IsZero && choices.All(e => e.Hash != form.GameType))
            {
                var roomPackage = controller.Session.Content.RoomPackage;
                var snapshot = library.Snapshot(form.GameType) ??
                               (roomPackage != null && roomPackage.Hash == form.GameType ? roomPackage : null);
                if (snapshot != null)
                {
                    library.Remember(snapshot);
                    // Inserted right after the first entry, so the room's own type sits beside the
                    // standard one.
                    choices.Insert(1, new GameTypeEntry
                    {
                        Origin = GameTypeOrigin.Local,
                        Id = snapshot.Manifest.Id,
                        Name = snapshot.Manifest.Name,
                        Author = snapshot.Manifest.Author,
                        Version = snapshot.Manifest.Version,
                        Hash = snapshot.Hash,
                        HasScripts = snapshot.HasScripts,
                        HasArt = snapshot.HasArt,
                        Manifest = snapshot.Manifest
                    });
                }
            }
            return choices.ToArray();
        }

        string WhyNotPickType() => controller.Library != null ? null : "This game has no game types.";

        void BuildGameType(float y)
        {
            Label("Game Type", LabelX, y);
            var choices = TypeChoices();
            int index = Array.FindIndex(choices, e => e.Hash == form.GameType);
            // Viewing a room whose type isn't listed here shows only its name, with no cycler.
            if (index < 0 && readOnly && !form.GameType.IsZero)
            {
                // A type this PC doesn't list: only its name shows
                var package = controller.Session.Content.RoomPackage;
                Place(LobbyStyle.Text("TypeName", body, package != null && package.Hash == form.GameType ? package.Manifest.Name : "Another game type",
                    19, LobbyStyle.Value, TextAnchor.MiddleLeft), ControlX, y, 470, 34);
                return;
            }
            // An unlisted type in an editable form falls back to the first choice and clears the
            // type.
            if (index < 0)
            {
                index = 0;
                form.GameType = default(Hash32);
            }

            string why = readOnly ? "Only the host picks the game type." : WhyNotPickType();
            bool canPick = why == null;
            var shown = choices[index];

            var prev = LobbyStyle.Button("TypePrev", body, "<", () => Step(-1), 19);
            Place(prev, ControlX, y, 40, 34);
            var namePanel = LobbyStyle.Panel("TypeName", body, LobbyStyle.Well, true);
            Place(namePanel, 304, y, 300, 34);
            var nameText = LobbyStyle.Text("Text", namePanel.transform, "", 19, canPick ? LobbyStyle.Value : LobbyStyle.Timestamp, TextAnchor.MiddleCenter);
            UIFactory.Stretch(nameText.rectTransform, 0f);
            LobbyStyle.TypeName(nameText, shown.IsStandard ? "Standard" : shown.Name, shown.HasScripts, shown.HasArt, null, null);
            var next = LobbyStyle.Button("TypeNext", body, ">", () => Step(1), 19);
            Place(next, 610, y, 40, 34);
            // The arrows are off when there's only one type to step to.
            prev.interactable = next.interactable = canPick && choices.Length > 1;
            HoverTip.Add(prev, () => why ?? "The previous game type");
            HoverTip.Add(next, () => why ?? "The next game type");
            HoverTip.Add(namePanel, () => why ?? (shown.IsStandard
                ? "The game as it ships"
                : shown.Label + ": " + (shown.Origin == GameTypeOrigin.Local ? "yours" : "downloaded")));

            if (!readOnly && controller.Library != null)
            {
                var manage = LobbyStyle.Button("ManageTypes", body, "Game Types…", controller.OpenGameTypes, 16);
                Place(manage, 660, y, 140, 34);
                HoverTip.Add(manage, () => "Make or change your own game types");
                var folder = LobbyStyle.Button("OpenTypesFolder", body, "Open folder", controller.OpenCustomFolder, 16);
                Place(folder, 806, y, 130, 34);
                HoverTip.Add(folder, () => "Opens your Custom folder: drop .nqgt files or game type folders there and they're listed here the next time this opens (downloads are in Custom/Download)");
            }

            var line = LobbyStyle.Text("TypeLine", body, "", 16, LobbyStyle.Status, TextAnchor.MiddleLeft);
            line.horizontalOverflow = HorizontalWrapMode.Wrap;
            Place(line, ControlX, y - 30, 760, 24);
            SafeText.Set(line, canPick ? TypeLine(shown) : why);
        }

        /// <summary>The status line under the game type: why the room can't take it, or what it changes and how it reaches
        /// the players</summary>
        string TypeLine(GameTypeEntry entry)
        {
            // Only an edit asks whether the room can take the type; the standard type is passed as
            // a zero hash.
            string why = editing ? controller.WhyNotRoomType(entry.IsStandard ? default(Hash32) : entry.Hash) : null;
            if (why != null) return why;
            if (entry.IsStandard)
                return editing ? "The game as it ships. The room's chat tells everyone what changes." : "The game as it ships.";

            var summary = controller.Workspace?.SummaryOf(entry);
            string changes = summary != null ? summary.ChangesLine() + " · " + PackageArchive.Kb(summary.ArchiveBytes) : "";
            bool downloadedScripts = entry.Origin == GameTypeOrigin.Downloaded && entry.HasScripts;
            string where;
            if (form.Host == HostMode.ThisPc)
                where = downloadedScripts
                    ? "A downloaded type's scripts can't run on this PC: host it on the server."
                    : "Joiners download it from this PC.";
            else if (form.Host == HostMode.Offline)
                where = downloadedScripts
                    ? "A downloaded type's scripts can't run on this PC: host it on the server, or duplicate it in Game Types."
                    : "Plays on this PC against bots, scripts included.";
            else
                where = editing
                    ? "Everyone in the room gets it before the next match, and the chat tells them what changes."
                    : "The server checks it (uploading it first if it doesn't have it); joiners download it.";
            return (changes.Length > 0 ? "Changes: " + changes + ". " : "") + where;
        }

        /// <summary>Steps the game type, taking the defaults its manifest names</summary>
        void Step(int delta)
        {
            var choices = TypeChoices();
            if (choices.Length == 0) return;
            // A type no longer listed steps from the first choice.
            int index = Math.Max(0, Array.FindIndex(choices, e => e.Hash == form.GameType));
            // The double modulo wraps in both directions: from index 0 with delta -1 over 5
            // choices gives 4.
            var picked = choices[((index + delta) % choices.Length + choices.Length) % choices.Length];
            form.Name = nameField.text;
            form.GameType = picked.Hash;
            var defaults = controller.Workspace?.ManifestOf(picked)?.Defaults;
            if (defaults != null)
            {
                string modeId = defaults.ModeId;
                // A manifest mode id always makes the type Custom; otherwise a built-in type from
                // the manifest is used, and Custom from it is ignored.
                if (modeId != null)
                {
                    form.Type = MatchType.Custom;
                    form.CustomMode = modeId;
                }
                else
                {
                    var type = defaults.TypeOf();
                    if (type.HasValue && type.Value != MatchType.Custom)
                    {
                        form.Type = type.Value;
                        form.CustomMode = "";
                    }
                }
                if (defaults.ScoreToWin.HasValue) form.ScoreToWin = defaults.ScoreToWin.Value;
                if (defaults.Lives.HasValue) form.Lives = defaults.Lives.Value;
                if (defaults.RespawnSeconds.HasValue) form.RespawnSeconds = defaults.RespawnSeconds.Value;
                if (!string.IsNullOrEmpty(defaults.Arena))
                {
                    form.ArenaId = defaults.Arena;
                    form.Map = default(Hash32);
                }
            }
            Build();
        }

        /// <summary>The arenas of the picked game type: the workspace's choices, or the selectable arenas of the content
        /// in menu order</summary>
        List<ArenaChoice> ArenaChoices()
        {
            var entry = controller.Library?.Find(form.GameType);
            var workspace = controller.Workspace;
            if (workspace != null && entry != null) return workspace.ArenaChoices(entry, !editing);
            var source = entry == null && !form.GameType.IsZero ? controller.RoomContent : content;
            return source.Arenas.All
                .Where(a => a.selectable)
                .OrderBy(a => a.menuOrder)
                .ThenBy(a => a.id, StringComparer.Ordinal)
                .Select(a => new ArenaChoice { Id = a.id, Name = a.displayName ?? a.id, MenuOrder = a.menuOrder, Modes = a.modes })
                .ToList();
        }

        void BuildArena(float y)
        {
            Label("Arena", LabelX, y);
            var choices = ArenaChoices();
            // An exact arena and map match first, then the arena without a map, then the first
            // choice.
            int index = choices.FindIndex(c => c.Id == form.ArenaId && c.MapHash == form.Map);
            if (index < 0) index = choices.FindIndex(c => c.Id == form.ArenaId && c.Map == null);
            if (index < 0) index = 0;
            var shown = choices.Count > 0 ? choices[index] : null;
            arenaChoice = shown;
            // The form is set to the arena shown, so Submit sends what the screen shows.
            if (shown != null)
            {
                form.ArenaId = shown.Id;
                form.Map = shown.MapHash;
            }

            var prev = LobbyStyle.Button("ArenaPrev", body, "<", () => StepArena(-1), 19);
            Place(prev, ControlX, y, 40, 34);
            var namePanel = LobbyStyle.Panel("ArenaName", body, LobbyStyle.Well, true);
            Place(namePanel, 304, y, 300, 34);
            var nameText = LobbyStyle.Text("Text", namePanel.transform, "", 19, LobbyStyle.Value, TextAnchor.MiddleCenter);
            UIFactory.Stretch(nameText.rectTransform, 0f);
            SafeText.Set(nameText, shown?.Label ?? form.ArenaId ?? "");
            var next = LobbyStyle.Button("ArenaNext", body, ">", () => StepArena(1), 19);
            Place(next, 610, y, 40, 34);
            prev.interactable = next.interactable = !readOnly && choices.Count > 1;
            HoverTip.Add(prev, () => "The previous arena");
            HoverTip.Add(next, () => "The next arena");
            HoverTip.Add(namePanel, () => shown?.Map != null
                ? "A custom map: " + shown.Map.Label + ". Everyone who joins gets it with the game (and keeps it in Custom/Maps/Download)."
                : "One of the game type's arenas");

            if (!editing && controller.Workspace != null)
            {
                var folder = LobbyStyle.Button("OpenMapsFolder", body, "Open folder", controller.OpenMapsFolder, 16);
                Place(folder, 660, y, 130, 34);
                HoverTip.Add(folder, () => "Opens Custom/Maps: drop .nqmap files or map folders there and they're listed here the next time this opens");
            }
        }

        void StepArena(int delta)
        {
            var choices = ArenaChoices();
            if (choices.Count == 0) return;
            // The lookup needs the exact map; a saved arena with another map steps from the first
            // choice.
            int index = Math.Max(0, choices.FindIndex(c => c.Id == form.ArenaId && c.MapHash == form.Map));
            var picked = choices[((index + delta) % choices.Count + choices.Count) % choices.Count];
            form.Name = nameField.text;
            form.ArenaId = picked.Id;
            form.Map = picked.MapHash;
            Build();
        }

        public void Submit()
        {
            if (readOnly) return;
            // The name is cleaned on Submit only; while typing the raw text is kept.
            form.Name = SafeText.Clean(nameField.text, false);
            if (editing) controller.ApplySettings(form.Clone());
            else controller.CreateGame(form.Clone());
        }

        /// <summary>A custom mode's own settings, up to eight, in a column of their own</summary>
        void BuildModeSettingRows()
        {
            var settings = modeJson?.settings;
            if (settings == null) return;
            Begin(RulesTab, ownColumn: true);
            // At most eight settings are offered, however many the mode defines.
            for (int i = 0; i < settings.Length && i < 8; i++)
            {
                var setting = settings[i];
                int index = i;
                int step = Math.Max(1, setting.step);
                // A setting of 0 or less in the form is unset and takes the default; the shown
                // value is clamped into min..max.
                int value = form.Mode.Setting(i) > 0 ? form.Mode.Setting(i) : TunedSetting(setting);
                ModeRow("Setting_" + setting.id, setting.label ?? setting.id, setting.min, setting.max, step,
                    Math.Max(setting.min, Math.Min(setting.max, value)),
                    v => form.Mode.SetSetting(index, v), v => SettingText(setting, v),
                    KeyLabels.Expand(setting.tooltip ?? "", false));
            }
        }

        /// <summary>The death ring's rows, for the modes that have one</summary>
        void BuildRingRows()
        {
            bool ring = form.Type == MatchType.TeamDeathmatch || form.Type == MatchType.LastStand ||
                        mode.Custom != null && mode.Custom.UsesLives && mode.Custom.DeathRing;
            if (!ring) return;
            Begin(RulesTab, ownColumn: true);

            // A saved value past 600 seconds is off; none at all takes the tuning's start time
            var start = Tuned("death_ring", "start_time");
            // The form keeps "off" as any value past 600 (the slider writes 601), so 0 can still
            // mean "unset, take the tuning". A start time of 1800 in the tuning shows as 30 s.
            int after = form.Mode.RingAfterSeconds > 600 ? 0
                : form.Mode.RingAfterSeconds > 0 ? form.Mode.RingAfterSeconds
                : start.HasValue && start.Value >= 0f ? Whole(start / 60f, 60) : 0;
            ModeRow("RingAfter", "Sudden Death", 0, 300, 15, after,
                v => form.Mode.RingAfterSeconds = v == 0 ? 601 : v, v => v == 0 ? "off" : v + " s",
                "How long a fight goes on before the ring of death starts closing in (off: never)");

            int close = form.Mode.RingCloseSeconds > 0
                ? form.Mode.RingCloseSeconds
                : Whole(Tuned("death_ring", "close_time") / 60f, 60);
            ModeRow("RingClose", "Ring Closes In", 10, 300, 10, close,
                v => form.Mode.RingCloseSeconds = v, v => v + " s",
                "How long the ring takes to close from the arena's corners down to nothing");

            ModeRow("RingDamage", "Ring Damage", 5, 200, 5,
                form.Mode.RingDamagePerSecond > 0 ? form.Mode.RingDamagePerSecond : Whole(Tuned("death_ring", "damage_per_second"), 30),
                v => form.Mode.RingDamagePerSecond = v, v => v + "/s",
                "Health lost per second outside the ring");
        }

        static string SettingText(ModeSettingJson setting, int value) => setting.Shown(value);

        /// <summary>A mode setting's default: from the room's content in an edit, else from the picked game type, else
        /// from the game's own content</summary>
        int TunedSetting(ModeSettingJson setting)
        {
            // An edit takes defaults from the room's content, so they match what the room plays.
            if (editing && controller.RoomContent != null) return controller.RoomContent.SettingDefault(setting);
            var entry = form.GameType.IsZero ? null : controller.Library?.Find(form.GameType);
            if (entry != null && controller.Workspace != null) return controller.Workspace.SettingDefaultOf(entry, setting);
            return content?.SettingDefault(setting) ?? setting.min;
        }

        /// <summary>The custom modes of the picked game type, by id</summary>
        IReadOnlyDictionary<string, ModeJson> FormModes()
        {
            var entry = controller.Library?.Find(form.GameType);
            var workspace = controller.Workspace;
            // The workspace answers for the standard type too (a null entry); otherwise an
            // unlisted type reads the room's content, and modes are matched by id without case.
            if (workspace != null && (entry != null || form.GameType.IsZero)) return workspace.ModesOf(entry);
            var source = !form.GameType.IsZero && controller.RoomContent != null ? controller.RoomContent : content;
            var modes = new Dictionary<string, ModeJson>(StringComparer.OrdinalIgnoreCase);
            // A later mode with the same id replaces the earlier one.
            foreach (var json in source?.Modes.AllJson ?? Enumerable.Empty<ModeJson>()) modes[json.id] = json;
            return modes;
        }

        bool UsesRoomLives =>
            form.Type == MatchType.TeamDeathmatch || form.Type == MatchType.LastStand ||
            mode.Custom != null && mode.Custom.UsesLives && mode.Custom.RoundLives == 0;

        void BuildZoomRow()
        {
            int stop = Array.IndexOf(ZoomStops, form.Mode.ZoomLimitTenths);
            // A saved zoom that isn't a stop shows as the last stop, 0 (no limit), until the
            // slider moves.
            if (stop < 0) stop = ZoomStops.Length - 1;
            SliderRow("ZoomOut", "Max Zoom Out", 0, ZoomStops.Length - 1, stop,
                v => form.Mode.ZoomLimitTenths = ZoomStops[v], v => ZoomShown(ZoomStops[v]),
                () => "How far players can zoom out with the mouse wheel, in how much of the arena they see: none keeps the usual view, any is the game's own limit (3.3x)");
        }

        void BuildFogRows()
        {
            Begin(VisionTab, ownColumn: true);
            ToggleRow("FogOfWar", "Fog of War", form.Mode.FogOfWar, v =>
            {
                form.Name = nameField.text;
                form.Mode.Fog = v ? 1 : 0;
                Build();
            }, () => "Each player sees only what their team looks at: a cone in front of every fighter, which walls block, and a little all round them. The rest of the arena is darker and hides the enemy");
            if (!form.Mode.FogOfWar) return;

            ModeRow("FogConeAngle", "Cone Angle", 20, 360, 10, form.Mode.FogDegrees,
                v => form.Mode.FogConeDegrees = v, v => v + "°",
                "How wide each fighter's look is, in degrees (360: all round)");
            ModeRow("FogConeLength", "Cone Length", 100, 3000, 50, form.Mode.FogLength,
                v => form.Mode.FogConeLength = v, v => v + " px",
                "How far each fighter's look reaches, in pixels (the usual view is about 1280 across)");
        }

        void BuildFriendlyFireRows()
        {
            Begin(CombatTab);
            ToggleRow("FriendlyFire", "Friendly Fire", form.Mode.FriendlyFireOn, v =>
            {
                form.Name = nameField.text;
                form.Mode.FriendlyFire = v ? 1 : 0;
                Build();
            }, () => "Players' attacks hit their teammates too, for part of their damage. Hitting a teammate fills no ultimate, and a teamkill costs your team a point");
            if (!form.Mode.FriendlyFireOn) return;

            ModeRow("FriendlyFireDamage", "Friendly Damage", 5, 100, 5, form.Mode.FriendlyFireDamage,
                v => form.Mode.FriendlyFirePercent = v, v => v + "%",
                "How hard a teammate's hit lands, in percent of its damage on an enemy");
        }

        void BuildHitPauseRows()
        {
            Begin(CombatTab, ownColumn: true);
            ToggleRow("HitPause", "Hit Pause", form.Mode.HitPauseOn, v =>
            {
                form.Name = nameField.text;
                form.Mode.HitPause = v ? 1 : 0;
                Build();
            }, () => "A hit freezes the fighter it lands on for a moment, and a melee hit freezes the attacker too, so every blow lands with weight");
            if (!form.Mode.HitPauseOn) return;

            PauseRow("RangedPause", "Ranged Pause", form.Mode.RangedPause, v => form.Mode.RangedPauseTicks = v,
                "How long a ranged hit (a shot, a spell, a blast) freezes the fighter it hurts");
            PauseRow("MeleePause", "Melee Pause", form.Mode.MeleePause, v => form.Mode.MeleePauseTicks = v,
                "How long a melee hit (a bat, a whip, a jab, a shovel) freezes the fighter it hurts");
            PauseRow("AttackerPause", "Attacker Pause", form.Mode.AttackerPause, v => form.Mode.AttackerPauseTicks = v,
                "How long landing a melee hit freezes the attacker, weapon and all");
        }

        /// <summary>A pause in frames, 0 to 15: 0 is off, kept as 16</summary>
        void PauseRow(string name, string label, int shown, Action<int> set, string tip)
        {
            // 0 means "take the default" in the form, so off is kept as 16, one past the slider's
            // top; the getters passed in as shown are read from the form, not from this row.
            ModeRow(name, label, 0, 15, 1, shown, v => set(v == 0 ? 16 : v),
                v => v == 1 ? "1 frame" : v == 0 ? "off" : v + " frames",
                tip + " (60 frames make a second)");
        }

        static string ZoomShown(int tenths) => ModeTuning.ZoomText(tenths);

        /// <summary>A slider row over min to max in steps of step: the slider's ticks are the steps, the values set and
        /// shown are the real ones</summary>
        void ModeRow(string name, string label, int min, int max, int step, int shown, Action<int> set, Func<int, string> format, string tip)
        {
            // The slider runs over the step count, not the values: min 50, max 300, step 5 gives
            // ticks 10 to 60, and tick 40 sets and shows 200. A min or max that isn't a multiple
            // of step is cut down by the integer division.
            SliderRow(name, label, min / step, max / step, (int)Math.Round(shown / (double)step),
                v => set(v * step), v => format(v * step), () => tip);
        }

        /// <summary>A tuning value: from the room's content in an edit, else from the game's own</summary>
        float? Tuned(string section, string key)
        {
            var source = editing && controller.RoomContent != null ? controller.RoomContent : content;
            return source?.GetTuning(section, key);
        }

        static int Percent(float? multiplier, int fallback) =>
            multiplier.HasValue ? (int)Math.Round(multiplier.Value * 100f) : fallback;

        static int Whole(float? value, int fallback) =>
            value.HasValue ? (int)Math.Round(value.Value) : fallback;

        Text Label(string text, float x = 0f, float y = 0f, float anchorX = 0f)
        {
            var label = LobbyStyle.Text("Label_" + text.Replace(" ", ""), body, text, 19, Color.white, TextAnchor.MiddleLeft);
            UIFactory.Place(label.rectTransform, new Vector2(anchorX, 1), new Vector2(0, 0.5f), new Vector2(x, y), new Vector2(202, 34));
            return label;
        }

        static void Place(Component c, float x, float y, float width, float height, float anchorX = 0f)
        {
            UIFactory.Place((RectTransform)c.transform, new Vector2(anchorX, 1), new Vector2(0, 0.5f), new Vector2(x, y), new Vector2(width, height));
        }

        /// <summary>Takes a new mode into the form. A custom mode starts from its own usual score and clears the old mode's
        /// settings; leaving a custom mode for a built-in one brings back the default score and respawn</summary>
        void PickMode(RoomMode picked)
        {
            var previous = mode;
            bool wasCustom = previous.IsCustom;
            mode = picked;
            form.SetMode(picked);
            if (picked.IsCustom)
            {
                // Picking the same custom mode again keeps its settings and score.
                if (previous.Equals(picked)) return;
                form.Mode.ClearSettings();
                form.ScoreToWin = MatchModes.UsualScore(picked.Type, picked.Custom);
                // Wave modes start at a 30-second wave; leaving a wave mode takes back the default
                // respawn time.
                if (MatchModes.RespawnsInWaves(picked.Type, picked.Custom))
                    form.RespawnSeconds = 30;
                else if (MatchModes.RespawnsInWaves(previous.Type, previous.Custom))
                    form.RespawnSeconds = controller.DefaultSettings().RespawnSeconds;
                return;
            }
            form.Mode.ClearSettings();
            // Between two built-in modes the score and respawn stay as they are.
            if (!wasCustom) return;
            var defaults = controller.DefaultSettings();
            form.ScoreToWin = defaults.ScoreToWin;
            form.RespawnSeconds = defaults.RespawnSeconds;
        }

        /// <summary>The mode's help line and score label, and which of the score and lives sliders can be moved</summary>
        void RefreshMode()
        {
            string help, scoreName;
            switch (form.Type)
            {
                case MatchType.TeamDeathmatch:
                    bool rounds = MatchModes.ScoresRoundWins(form.Type, ref form.Mode);
                    help = rounds
                        ? "The last team standing wins the round and scores; kills don't. First to the target wins."
                        : "Kills score. A round ends when one team is left; first to the target wins.";
                    scoreName = rounds ? "Rounds to Win" : "Score to Win";
                    break;
                case MatchType.LastStand:
                    help = "Limited lives. The last team standing wins.";
                    scoreName = "Score to Win";
                    break;
                case MatchType.Custom:
                    help = KeyLabels.Expand(modeJson?.help ?? mode.Custom?.Description ?? "", false);
                    scoreName = modeJson?.scoreLabel ?? "Score to Win";
                    break;
                default:
                    help = "Endless respawns. First team to the kill target wins.";
                    scoreName = "Kills to Win";
                    break;
            }
            SafeText.Set(modeHelp, MatchModes.AllowsMount(mode.Type, ref form.Mode, mode.Custom)
                ? help + KeyLabels.Expand(" {mount} mounts.", false)
                : help);
            SafeText.Set(scoreLabel, scoreName);
            // Last Stand's score slider is shown but can't be moved; lives can be moved only where
            // the room's lives apply.
            scoreSlider.interactable = form.Type != MatchType.LastStand;
            livesSlider.interactable = UsesRoomLives;
        }
    }
}
