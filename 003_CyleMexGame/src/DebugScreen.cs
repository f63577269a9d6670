/*
 * Builds a panel anchored top-right whose buttons call into an IDebugMenu: they flip debug layers,
 * run debug commands, and, in practice, drive the clock and the practice commands. Build lays the
 * rows out top to bottom with a running y cursor, which Heading, Legend and NextRow move down, and
 * finally sizes the card from where the cursor ended. Buttons that reflect a state are recorded as
 * Toggle entries that carry a probe. Refresh runs on every Update while this is the top screen; it
 * restyles only the toggles whose state changed and keeps the view and pause buttons' text
 * current. The first button Build creates becomes the default selection.
 */
using System.Collections.Generic;
using CyleMex.Net;
using CyleMex.Presentation;
using UnityEngine;
using UnityEngine.EventSystems;
using Input = UnityEngine.Input;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>
    /// The debug menu: toggles for the debug layers and views and, in practice, the
    /// clock and the practice commands. The game keeps running underneath.
    /// </summary>
    public sealed class DebugScreen : MenuScreen
    {
        const float Width = 520f;
        /// <summary>
        /// Pad is the margin on both sides, so the usable inner width is 520 - 2 × 22 = 476, the
        /// figure used by Cells and the full-width labels.
        /// </summary>
        const float Pad = 22f;
        const float RowHeight = 42f;
        const float Gap = 8f;
        const int ButtonFont = 16;

        /// <summary>
        /// Speeds and SpeedNames are parallel: the segment index chosen in the speed picker selects
        /// the value in Speeds.
        /// </summary>
        static readonly float[] Speeds = { 1f, 0.5f, 0.25f, 0.1f };
        static readonly string[] SpeedNames = { "100%", "50%", "25%", "10%" };

        IDebugMenu menu;

        readonly List<Toggle> toggles = new List<Toggle>();
        RectTransform content;
        /// <summary>
        /// The layout cursor is a negative offset from the top of content, and each row or heading
        /// moves it further down.
        /// </summary>
        float y;
        MenuButton pauseButton;
        /// <summary>
        /// The last pause state and view name drawn, so Refresh only rewrites a button when the
        /// state differs.
        /// </summary>
        bool pauseShown;
        MenuButton viewButton;
        string viewShown;

        /// <summary>
        /// The game keeps taking input while this menu is open.
        /// </summary>
        public override bool BlocksGameInput => false;

        public static DebugScreen For(IDebugMenu menu)
        {
            DebugScreen screen = MenuHost.Create<DebugScreen>("debug");
            screen.Id = "debug";
            screen.menu = menu;
            return screen;
        }

        public override void Build()
        {
            // The height of 100 is a placeholder; it is replaced once every row is placed and the
            // final y is known.
            Box card = UITheme.Box("Card", Root, UITheme.Panel, null, 3f, 8f, true);
            card.Border.raycastTarget = true;
            UIFactory.Place(card.Root, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-20f, -92f), new Vector2(Width, 100f));

            content = (RectTransform)card.Fill.transform;
            y = -16f;

            UIFactory.Place(UITheme.Label("Title", content, "DEBUG", 30, UITheme.Bright, TextAnchor.MiddleLeft, true).rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Pad, y), new Vector2(200f, 40f));

            Image underline = UIFactory.Image("Underline", content, UITheme.Accent);
            underline.raycastTarget = false;
            UIFactory.Place(underline.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(Pad, y - RowHeight), new Vector2(56f, 4f));

            // KeyHint can return null, in which case the close line names only the back key.
            string closeKey = menu.KeyHint(DebugCommand.OpenMenu);
            string close =
                (closeKey != null ? closeKey + " or " : "") +
                KeyLabels.Expand("{back}") + " closes  ·  the game keeps running";
            UIFactory.Place(UITheme.Label("Close", content, close, 14, UITheme.Muted, TextAnchor.LowerRight, false).rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Pad, y - 4f), new Vector2(476f, 30f));

            // This skips past the title row and its underline before the first heading.
            y -= 58f;

            string viewKeyHint = menu.KeyHint(DebugCommand.HitboxView);
            Heading("HITBOX VIEW",
                viewKeyHint != null ? viewKeyHint + " shows and hides the first three" : null);
            LayerRow(("Hitboxes", DebugLayers.Hitboxes), ("Collision grid", DebugLayers.CollisionGrid));
            LayerRow(("Hit checks", DebugLayers.HitChecks), ("Entity info", DebugLayers.EntityInfo));

            System.ValueTuple<float, float>[] pair = Cells(2);
            AddToggle(Button("Stats", null, () => menu.Options.Toggle(DebugLayers.Stats), pair[0]),
                () => menu.Options.Has(DebugLayers.Stats));
            AddToggle(Button("Center camera", menu.KeyHint(DebugCommand.CenterCamera), () => menu.Run(DebugCommand.CenterCamera), pair[1]),
                () => menu.CenteredCamera);

            NextRow();
            System.ValueTuple<float, float>[] lower = Cells(2);
            AddToggle(Button("Network", menu.KeyHint(DebugCommand.NetworkView), () => menu.Run(DebugCommand.NetworkView), lower[0]),
                () => menu.Options.Has(DebugLayers.ConnectionInfo));

            // The view button is not a toggle; Refresh keeps its text in step with menu.ViewName.
            if (menu.ViewsToSwitch)
            {
                viewShown = menu.ViewName;
                viewButton = Button("View: " + viewShown, menu.KeyHint(DebugCommand.NextView), () => menu.Run(DebugCommand.NextView), lower[1]);
            }

            NextRow();
            Legend(
                "Hitboxes: fighters green, attacks red, arena cyan; an outline when it can't be hit.",
                "Collision grid: bluer the more hitboxes a cell holds.",
                "Hit checks: every pair tested this tick; faint when ignored, orange on contact.",
                menu.Practice ? "Practice also shows what you can't see (stealth, ghosts)." : null);

            if (menu.Practice)
            {
                Heading("CLOCK", "practice only");
                System.ValueTuple<float, float>[] clock = Cells(2);
                pauseButton = Button("Pause", menu.KeyHint(DebugCommand.Pause), () => menu.Run(DebugCommand.Pause), clock[0]);
                Button("Step one tick", menu.KeyHint(DebugCommand.Step), () => menu.Run(DebugCommand.Step), clock[1]);
                NextRow();

                // The speed picker starts on the segment nearest the current speed, and picking a
                // segment writes the matching entry of Speeds.
                UIFactory.Place((RectTransform)Segmented.Create(content, SpeedNames, SpeedIndex(menu.Speed),
                          index => menu.Speed = Speeds[index], ButtonFont).transform,
                    new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(Pad, y), new Vector2(476f, RowHeight));
                NextRow();

                Heading("PRACTICE", "the original test client's keys");
                CommandRow(("Next class", DebugCommand.NextClass), ("Next team", DebugCommand.NextTeam));
                CommandRow(("+50 energy", DebugCommand.AddEnergy), ("Take over next", DebugCommand.TakeOverNext));
                CommandRow(("Add dummy", DebugCommand.AddDummy), ("Remove bot", DebugCommand.RemoveBot));
                CommandRow(("Easy bot", DebugCommand.AddEasyBot), ("Medium bot", DebugCommand.AddMediumBot), ("Hard bot", DebugCommand.AddHardBot));
            }

            // The card height follows from the cursor: if y ends at -400, the height is 400 + 22 -
            // 8 = 414.
            card.Root.sizeDelta = new Vector2(Width, -y + Pad - 8f);
            Refresh();
        }

        protected override void Update()
        {
            if (Host == null || Host.Current != this)
            {
                return;
            }

            base.Update();

            // A mouse click leaves no keyboard selection behind on this menu.
            EventSystem es = EventSystem.current;
            // This runs on the release of a left click, and only when the selected object belongs
            // to this menu; other screens keep their selection.
            if (Input.GetMouseButtonUp(0) && es != null && es.currentSelectedGameObject != null &&
                es.currentSelectedGameObject.transform.IsChildOf(transform))
            {
                es.SetSelectedGameObject(null);
            }

            // State can change from hotkeys while the menu is open, so the buttons are polled
            // every frame.
            Refresh();
        }

        void Refresh()
        {
            foreach (Toggle tracked in toggles)
            {
                bool on = tracked.IsOn();

                // Shown starts as null, so the first Refresh always applies a style to every
                // toggle.
                if (tracked.Shown != on)
                {
                    tracked.Shown = on;
                    tracked.Button.SetStyle(on ? ButtonStyle.Primary : ButtonStyle.Normal);
                }
            }

            if (viewButton != null && viewShown != menu.ViewName)
            {
                viewShown = menu.ViewName;
                viewButton.SetText("View: " + viewShown);
            }

            if (pauseButton != null && pauseShown != menu.Paused)
            {
                pauseShown = menu.Paused;
                pauseButton.SetText(pauseShown ? "Resume" : "Pause");
                pauseButton.SetStyle(pauseShown ? ButtonStyle.Primary : ButtonStyle.Normal);
            }
        }

        static int SpeedIndex(float value)
        {
            // SpeedIndex picks the entry closest to value, and a tie keeps the earlier index. For
            // 0.3 the distances are 0.7, 0.2, 0.05 and 0.2, so it returns 2 (25%).
            int best = 0;
            for (int i = 1; i < Speeds.Length; i++)
            {
                if (Mathf.Abs(Speeds[i] - value) < Mathf.Abs(Speeds[best] - value))
                {
                    best = i;
                }
            }

            return best;
        }

        void Heading(string text, string note)
        {
            // A heading uses 36 units of height in total: 6 above it and 30 for its line.
            y -= 6f;
            UIFactory.Place(UITheme.Label("Heading_" + text, content, text, 17, UITheme.Accent, TextAnchor.MiddleLeft, false).rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Pad, y), new Vector2(476f, 24f));

            if (!string.IsNullOrEmpty(note))
            {
                // The note shares the heading's rectangle but is right-aligned, so both appear on
                // one line.
                UIFactory.Place(UITheme.Label("Note_" + text, content, note, 14, UITheme.Muted, TextAnchor.LowerRight, false).rectTransform,
                    new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Pad, y), new Vector2(476f, 24f));
            }

            y -= 30f;
        }

        void Legend(params string[] lines)
        {
            foreach (string line in lines)
            {
                // Null lines are skipped, which lets callers pass a line only under a condition,
                // as Build does for the practice note.
                if (line == null)
                {
                    continue;
                }

                Text board = UITheme.Label("Legend", content, line, 13, UITheme.Muted, TextAnchor.MiddleLeft, false);
                board.fontStyle = FontStyle.Normal;
                UIFactory.Place(board.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(Pad, y), new Vector2(476f, 18f));
                y -= 18f;
            }

            y -= 8f;
        }

        /// <summary>Cell left edge and width for a row of buttons spanning the menu's inner width.</summary>
        static System.ValueTuple<float, float>[] Cells(int count)
        {
            const float Inner = 476f;
            // Buttons split the inner width with 8 between them. For 2 buttons each is (476 - 8) /
            // 2 = 234 wide, with left edges at 22 and 264; for 3 buttons each is about 153.3 wide.
            float width = (Inner - (count - 1) * 8f) / count;
            System.ValueTuple<float, float>[] cells = new System.ValueTuple<float, float>[count];

            for (int i = 0; i < count; i++)
            {
                cells[i] = new System.ValueTuple<float, float>(Pad + i * (width + 8f), width);
            }

            return cells;
        }

        /// <summary>
        /// Each row moves the cursor down by 42 + 8 = 50.
        /// </summary>
        void NextRow() => y -= RowHeight + Gap;

        void LayerRow(params System.ValueTuple<string, DebugLayers>[] items)
        {
            System.ValueTuple<float, float>[] cells = Cells(items.Length);
            for (int i = 0; i < items.Length; i++)
            {
                // The layer is copied into a local inside the loop so each lambda captures its own
                // value.
                DebugLayers layer = items[i].Item2;
                AddToggle(Button(items[i].Item1, null, () => menu.Options.Toggle(layer), cells[i]),
                    () => menu.Options.Has(layer));
            }

            NextRow();
        }

        void CommandRow(params System.ValueTuple<string, DebugCommand>[] items)
        {
            System.ValueTuple<float, float>[] cells = Cells(items.Length);
            for (int i = 0; i < items.Length; i++)
            {
                // The command is copied into a local for the same reason, so each button runs its
                // own command.
                DebugCommand command = items[i].Item2;
                Button(items[i].Item1, menu.KeyHint(command), () => menu.Run(command), cells[i]);
            }

            NextRow();
        }

        MenuButton Button(string label, string key, System.Action onClick, System.ValueTuple<float, float> cell)
        {
            MenuButton button = MenuButton.Create(label, content, label, onClick, ButtonStyle.Normal, ButtonFont, key);
            UIFactory.Place(button.Rect, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(cell.Item1, y), new Vector2(cell.Item2, RowHeight));

            // The label sits left of its key.
            button.LabelText.alignment = TextAnchor.MiddleLeft;
            // The label is inset 14 from the left, and the key hint below is inset 14 from the
            // right.
            button.LabelText.rectTransform.offsetMin = new Vector2(14f, 10f);

            // Only buttons that have a Hint child get the smaller hint font.
            Text keyLabel = button.Content.Find("Hint")?.GetComponent<Text>();
            if (keyLabel != null)
            {
                keyLabel.fontSize = 14;
                keyLabel.rectTransform.offsetMax = new Vector2(-14f, 0f);
            }

            // Only the first button created takes default focus; with the fixed order in Build
            // that is the Hitboxes toggle.
            if (DefaultSelection == null)
            {
                DefaultSelection = button;
            }

            return button;
        }

        void AddToggle(MenuButton button, System.Func<bool> isOn)
        {
            toggles.Add(new Toggle { Button = button, IsOn = isOn });
        }

        sealed class Toggle
        {
            public MenuButton Button;
            public System.Func<bool> IsOn;
            /// <summary>
            /// Null until the first Refresh, which marks the toggle as never drawn.
            /// </summary>
            public bool? Shown;
        }
    }
}
