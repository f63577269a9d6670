/*
 * Builds the controls card from the entries in bindings.Settings: each entry gets a label and two
 * clickable cells keyed by its id, followed by a fixed Aim row and Reset and Back buttons.
 * Clicking a cell calls Listen, which starts one rebinding operation through bindings.Rebind and
 * keeps it in listening. When that operation ends, its callback clears listening, stamps the frame
 * and relabels the cells. While an operation is pending, Reset, Back and Cancel do nothing, and
 * Update lets the gamepad menu button cancel it. Refresh records KeyLabels.Version so Update can
 * redraw when the key names change, and OnDestroy cancels any operation still running.
 */
using System;
using System.Collections.Generic;
using CyleMex.Net;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>
    /// The keyboard and gamepad bindings: one row per command, with its keyboard key
    /// on the left and its gamepad button on the right.
    ///
    /// Clicking a cell listens for a new binding: the next key pressed, or the next
    /// gamepad button on the right side.
    ///
    /// Aim is shown for both, but it is fixed rather than a button: the mouse aims
    /// on the keyboard, the right stick aims on the gamepad.
    /// </summary>
    public sealed class ControlsScreen : MenuScreen
    {
        /// <summary>
        /// Width is the card width; the right-hand column ends at PadX + CellWidth = 1030, which
        /// leaves room inside it.
        /// </summary>
        const float Width = 1080f;
        const float RowHeight = 46f;
        const float LabelX = 48f;

        /// <summary>
        /// Left edges of the two cell columns: the keyboard column spans 430–720 and the gamepad
        /// column spans 740–1030.
        /// </summary>
        const float KeyX = 430f;
        const float PadX = 740f;
        const float CellWidth = 290f;
        /// <summary>
        /// Vertical offset of the first binding row from the card top; row i sits at -Header - i *
        /// RowHeight.
        /// </summary>
        const float Header = 206f;

        ControlBindings bindings;
        Action onBack;

        /// <summary>
        /// Both maps are keyed by binding id, and Refresh walks them to relabel every cell; an
        /// entry repeating an id replaces the earlier cell here.
        /// </summary>
        readonly Dictionary<string, MenuButton> keyCells = new Dictionary<string, MenuButton>();
        readonly Dictionary<string, MenuButton> padCells = new Dictionary<string, MenuButton>();
        Text help;
        /// <summary>
        /// The KeyLabels.Version in effect at the last Refresh; Update compares the two to notice
        /// renamed keys.
        /// </summary>
        int shownVersion;
        /// <summary>
        /// Set in OnDestroy so that a rebind callback arriving afterwards skips Refresh on the
        /// torn-down UI.
        /// </summary>
        bool closed;

        /// <summary>
        /// A rebinding is listening for a key or button, so the press on its way is
        /// its to take, not a menu's to act on. This stays true for one frame after
        /// the rebinding ends.
        /// </summary>
        public bool CapturingInput => listening != null || Time.frameCount <= listenEndedFrame + 1;

        /// <summary>
        /// Non-null only while a rebinding is pending; Listen refuses to start a second one.
        /// </summary>
        InputActionRebindingExtensions.RebindingOperation listening;
        /// <summary>
        /// Starts well below any frame number, so CapturingInput is false from the first frame (0
        /// &lt;= -9 fails).
        /// </summary>
        int listenEndedFrame = -10;

        public static ControlsScreen For(ControlBindings bindings, Action onBack)
        {
            // The screen's Id matches the name passed to MenuHost.Create.
            ControlsScreen screen = MenuHost.Create<ControlsScreen>("controls");
            screen.Id = "controls";
            screen.bindings = bindings;
            screen.onBack = onBack;
            return screen;
        }

        public override void Build()
        {
            List<BindingJson> entries = bindings.Settings.bindings;
            // The height covers the header, one row per entry plus the Aim row, and 120 for the
            // bottom buttons; for 8 entries that is 206 + 9 × 46 + 120 = 740.
            float height = Header + (entries.Count + 1) * RowHeight + 120f;

            Transform fill = Card(new Vector2(Width, height)).Fill.transform;

            UIFactory.Place(UITheme.Label("Title", fill, "CONTROLS", 44, UITheme.Bright, TextAnchor.UpperCenter, true).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -26f), new Vector2(1040f, 56f));

            Image underline = UIFactory.Image("Underline", fill, UITheme.Accent, null);
            underline.raycastTarget = false;
            UIFactory.Place(underline.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -86f), new Vector2(72f, 5f));

            help = UITheme.Label("Help", fill, "", 18, UITheme.Muted, TextAnchor.UpperCenter, false);
            UIFactory.Place(help.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -102f), new Vector2(1020f, 30f));

            Heading(fill, "KEYBOARD / MOUSE", KeyX, "");
            Heading(fill, "GAMEPAD", PadX, "Left stick moves · right stick aims");

            for (int i = 0; i < entries.Count; i++)
            {
                BindingJson entry = entries[i];
                // The rows step down by RowHeight: the third entry (i = 2) sits at -206 - 92 =
                // -298.
                float y = -Header - i * RowHeight;

                UIFactory.Place(UITheme.Label("Label_" + entry.id, fill, entry.label ?? entry.id,
                        22, UITheme.Bright, TextAnchor.MiddleLeft, false).rectTransform,
                    new Vector2(0f, 1f), new Vector2(0f, 0.5f),
                    new Vector2(LabelX, y), new Vector2(362f, RowHeight));

                // Each entry gets a keyboard cell and a gamepad cell, so the two maps always hold
                // the same ids.
                keyCells[entry.id] = Cell(fill, entry.id, false, y);
                padCells[entry.id] = Cell(fill, entry.id, true, y);
            }

            // The Aim row takes the slot just after the last entry, which the +1 in the height
            // above reserves.
            float aimY = -Header - entries.Count * RowHeight;
            UIFactory.Place(UITheme.Label("Label_aim", fill, "Aim", 22, UITheme.Bright,
                    TextAnchor.MiddleLeft, false).rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 0.5f),
                new Vector2(LabelX, aimY), new Vector2(362f, RowHeight));

            Fixed(fill, "MOUSE", KeyX, aimY);
            Fixed(fill, "RIGHT STICK", PadX, aimY);

            MenuButton reset = MenuButton.Create("Reset", fill, "Reset to defaults", Reset,
                ButtonStyle.Normal, 22, null);
            UIFactory.Place(reset.Rect, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(LabelX, 32f), new Vector2(300f, 60f));

            MenuButton back = MenuButton.Create("Back", fill, "Back", Back, ButtonStyle.Primary,
                24, KeyLabels.Expand("{back}"));
            UIFactory.Place(back.Rect, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-48f, 32f), new Vector2(300f, 60f));

            // Default focus goes to the first gamepad cell that has a binding when a pad is
            // active, otherwise to the first keyboard cell, and to Back when there are no entries.
            string firstKey = entries.Count > 0 ? entries[0].id : null;
            BindingJson firstPadded = entries.Find(entry => !string.IsNullOrEmpty(entry.gamepad));
            DefaultSelection = KeyLabels.PadActive && firstPadded != null ? padCells[firstPadded.id]
                             : firstKey != null ? keyCells[firstKey]
                             : back;

            // The cells were created with empty text, so this fills in their labels and the help
            // line.
            Refresh();
        }

        void Heading(Transform fill, string text, float x, string note)
        {
            // Headings sit at a fixed height above the first row (-150), and an optional note
            // appears under them at -174.
            UIFactory.Place(UITheme.Label("Heading_" + text, fill, text, 17, UITheme.Accent,
                    TextAnchor.MiddleCenter, false).rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 0.5f),
                new Vector2(x, -150f), new Vector2(CellWidth, 28f));

            if (string.IsNullOrEmpty(note))
            {
                return;
            }

            UIFactory.Place(UITheme.Label("Note_" + text, fill, note, 14, UITheme.Muted,
                    TextAnchor.MiddleCenter, false).rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 0.5f),
                new Vector2(x, -174f), new Vector2(330f, 22f));
        }

        MenuButton Cell(Transform fill, string id, bool pad, float y)
        {
            // The lambda captures id and pad, so each cell rebinds its own entry and side.
            MenuButton cell = MenuButton.Create((pad ? "Pad_" : "Key_") + id, fill, "",
                () => Listen(id, pad), ButtonStyle.Normal, 20, null);

            UIFactory.Place(cell.Rect, new Vector2(0f, 1f), new Vector2(0f, 0.5f),
                new Vector2(pad ? PadX : KeyX, y), new Vector2(CellWidth, 38f));

            return cell;
        }

        /// <summary>A binding that cannot change: show it, do not let anyone near it.</summary>
        static void Fixed(Transform fill, string text, float x, float y)
        {
            // A sunken box with muted text looks unlike the clickable cells and has no click
            // handler.
            Box box = UITheme.Box("Fixed_" + text, fill, UITheme.Sunken, UITheme.Line, 2f, 6f, false);
            UIFactory.Place(box.Root, new Vector2(0f, 1f), new Vector2(0f, 0.5f),
                new Vector2(x, y), new Vector2(CellWidth, 38f));

            Text label = UITheme.Label("Label", box.Fill.transform, text,
                18, UITheme.Muted, TextAnchor.MiddleCenter, false);
            UIFactory.Stretch(label.rectTransform);
        }

        void Refresh()
        {
            // The version is recorded first, so Update stops requesting a Refresh until the labels
            // change again.
            shownVersion = KeyLabels.Version;

            foreach (KeyValuePair<string, MenuButton> cell in keyCells)
            {
                cell.Value.SetText(Name(cell.Key, false));
            }

            foreach (KeyValuePair<string, MenuButton> cell in padCells)
            {
                cell.Value.SetText(Name(cell.Key, true));
            }

            help.text = KeyLabels.Expand("Pick a key or button, then press the new one. Esc or Start cancels.  {back} goes back.");
        }

        string Name(string id, bool pad)
        {
            string label = bindings.Label(id, pad);
            // An unbound side shows a dash rather than an empty cell.
            return string.IsNullOrEmpty(label) ? "—" : label;
        }

        void Listen(string id, bool pad)
        {
            // Only one rebinding runs at a time; clicks on other cells are ignored until it ends.
            if (listening != null)
            {
                return;
            }

            (pad ? padCells[id] : keyCells[id]).SetText(pad ? "Press a button…" : "Press a key…");
            help.text = pad
                ? "Press the new button for this control. Start cancels."
                : "Press the new key or mouse button. Esc cancels.";

            // The callback runs when the operation finishes. Clearing listening and stamping
            // listenEndedFrame keeps CapturingInput true through the next frame, so the press that
            // ended the rebind is not also read as a menu action.
            listening = bindings.Rebind(
                id,
                pad,
                bound =>
                {
                    listening = null;
                    listenEndedFrame = Time.frameCount;

                    if (!closed)
                    {
                        Refresh();
                    }
                });
        }

        protected override void Update()
        {
            // Screens stacked beneath the current one do nothing, including their cancel checks.
            if (Host == null || Host.Current != this)
            {
                return;
            }

            base.Update();

            // The gamepad's menu button cancels a rebinding in progress.
            if (listening != null && GamepadInput.MenuPressed)
            {
                listening.Cancel();
            }

            // The key labels changed since they were last shown: show the new names.
            if (listening == null && shownVersion != KeyLabels.Version)
            {
                Refresh();
            }
        }

        void Reset()
        {
            // A reset during a rebind is refused, so the pending operation never races the
            // defaults.
            if (listening != null)
            {
                return;
            }

            bindings.ResetToDefaults();
            Refresh();
        }

        /// <summary>
        /// Leaves the screen, unless a rebinding is capturing input.
        /// </summary>
        public override void Cancel()
        {
            if (CapturingInput)
            {
                return;
            }

            Back();
        }

        void Back()
        {
            // Back is refused for one frame after a rebind ends, so an Esc that cancelled the
            // rebind does not also close the screen.
            if (CapturingInput)
            {
                return;
            }

            Host.Close(this);
            // The screen is closed before onBack runs, so whatever onBack opens is not stacked
            // under this screen.
            onBack?.Invoke();
        }

        void OnDestroy()
        {
            // A rebind still listening when the menu goes away must not hold the
            // game's actions hostage.
            closed = true;
            listening?.Cancel();
        }
    }
}
