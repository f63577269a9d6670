/*
 * Builds the creator panel's moves page. It lays out a grid of button cards and then, for the
 * picked button, either the move editor or a row of actions chosen by that button's slot. One
 * ButtonScope is shared by every card and every action, so all of them act on the same picked
 * button, its original move and the base fighter's name. Each card's Refresh runs once as it is
 * built and is then kept in refreshers. SetSlider and Stretch are layout helpers for the rest of
 * the panel.
 */
using CyleMex.Scripting.Creator;
using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    public sealed partial class CharacterCreatorPanel
    {
        /// <summary>
        /// Cards are ButtonW by ButtonH, with a 6 px gap both across and down.
        /// </summary>
        private const int ButtonsPerRow = 6;
        private const float ButtonW = 124f, ButtonH = 68f;

        /// <summary>The moves page: a card per button showing what it does, then the picked button's
        /// move to edit, or what it can be given: a ready-made move, one of your own, or the base
        /// fighter's own move back.</summary>
        private void BuildMoves()
        {
            // With no button picked this is null, and the page stops after the grid.
            var selectedButton = Moves.Button(Creator.Button);
            // orig is the base fighter's move on the picked button. It is null when nothing is
            // picked or there is no base fighter.
            var scope = new ButtonScope
            {
                panel = this, selectedButton = selectedButton,
                orig = selectedButton == null ? null : Creator.Base?.MoveOn(selectedButton.Id),
                baseName = Creator.Base?.Name,
            };
            Section("BUTTONS", "Pick a button to give it a move or change the one it has. " + Recipe.Moves.Count + " of " + Moves.MaxMoves + " moves of your own.");
            int count = Moves.Buttons.Count;
            // The row count is rounded up, and each row takes a card plus its gap. For 8 buttons,
            // (8+5)/6 gives 2 rows, so the block is 2*74+4 = 152 tall.
            var grid = Block("Buttons", ((count + ButtonsPerRow - 1) / ButtonsPerRow) * (ButtonH + 6f) + 4f);
            for (int i = 0; i < count; i++)
            {
                var b = Moves.Buttons[i];
                var cell = new ButtonCell { scope = scope, button = b };
                cell.card = LobbyStyle.Panel("Button_" + b.Id, grid, ButtonCard, true);
                // Cards are placed from the grid's top-left corner. Card 7 sits in column 1 and
                // row 1, at (130, -74).
                UIFactory.Place(cell.card.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2((i % ButtonsPerRow) * (ButtonW + 6f), -(i / ButtonsPerRow) * (ButtonH + 6f)), new Vector2(ButtonW, ButtonH));
                var pick = cell.card.gameObject.AddComponent<Button>();
                pick.targetGraphic = cell.card;
                pick.onClick.AddListener(cell.Select);
                HoverTip.Add(cell.card, cell.Tip);
                // An outline in the Picked colour marks the selected card.
                if (selectedButton != null && b.Id == selectedButton.Id) cell.card.gameObject.AddComponent<Outline>().effectColor = Picked;
                cell.icon = UIFactory.Image("Icon", cell.card.transform, None);
                // The icon ignores raycasts so that clicks on it reach the card's Button.
                cell.icon.raycastTarget = false;
                UIFactory.Place(cell.icon.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(4, -4), new Vector2(40, 40));
                cell.glyph = LobbyStyle.Text("Glyph", cell.icon.transform, "", 22, Soft, TextAnchor.MiddleCenter);
                UIFactory.Stretch(cell.glyph.rectTransform);
                cell.label = Words(cell.card.rectTransform, "Label", "", 48, 4, ButtonW - 52, 40, 14, Color.white, TextAnchor.UpperLeft);
                Words(cell.card.rectTransform, "Key", b.Label + " " + KeyLabels.Expand(b.Key, true), 4, 46, ButtonW - 8, 20, 12, LobbyStyle.Timestamp);
                // Fills the card once now, and is kept in refreshers so it can be run again
                // without rebuilding the grid.
                cell.Refresh();
                refreshers.Add(cell.Refresh);
            }
            if (selectedButton == null) return;

            var slot = Creator.SlotOf(selectedButton.Id);
            // A New slot already holds a move of the player's own, so the full editor is shown
            // instead of the slot actions.
            if (slot == CharacterCreator.Slot.New)
            {
                // The editor carries the button's own actions: start over, remove (bringing the original back).
                BuildMoveEditor(Recipe.MoveOn(selectedButton.Id), selectedButton, scope.orig);
                return;
            }

            RectTransform actionsRow;
            switch (slot)
            {
                case CharacterCreator.Slot.Original:
                    // The Original case is the base fighter's move, and the header names that
                    // fighter and the move's title.
                    Section(selectedButton.Label.ToUpperInvariant() + ": THE " + (scope.baseName ?? "").ToUpperInvariant() + "'S " + scope.orig.Title.ToUpperInvariant(), scope.orig.Description);
                    actionsRow = Block("SlotActions", 46);
                    // Action buttons are 160 wide and spaced 170 apart, at 0, 170, 340 and 510.
                    Small(actionsRow, "Replace", "Replace it", 0, 4, 160, scope.ReplaceWithPreset, scope.ReplaceTip);
                    Small(actionsRow, "MakeOwn", "Make my own", 170, 4, 160, scope.AddMove, () => "A blank move on " + selectedButton.Label + " to build step by step");
                    Small(actionsRow, "TurnOff", "Turn it off", 340, 4, 160, scope.TurnOff, scope.OffTip);
                    Small(actionsRow, "Numbers", "Its numbers", 510, 4, 160, scope.ShowNumbers, scope.NumbersTip);
                    break;
                case CharacterCreator.Slot.Off:
                    Section(selectedButton.Label.ToUpperInvariant() + ": TURNED OFF", "It does nothing in a match.");
                    actionsRow = Block("SlotActions", 46);
                    Small(actionsRow, "TurnOn", "Turn it on", 0, 4, 160, scope.TurnOn, () => "The " + scope.baseName + "'s move comes back");
                    Small(actionsRow, "Preset", "Ready-made move", 170, 4, 200, scope.PickPreset, () => "Put a ready-made move on " + selectedButton.Label);
                    Small(actionsRow, "MakeOwn", "Make my own", 380, 4, 160, scope.AddMove, () => "A blank move on " + selectedButton.Label + " to build step by step");
                    break;
                default:
                    Section(selectedButton.Label.ToUpperInvariant() + ": NOTHING YET", "Give it a ready-made move, or build one of your own.");
                    actionsRow = Block("SlotActions", 46);
                    Small(actionsRow, "Preset", "Ready-made move", 0, 4, 200, scope.ChoosePreset, () => "Put a ready-made move on " + selectedButton.Label);
                    Small(actionsRow, "MakeOwn", "Make my own", 210, 4, 160, scope.AddMove,
                        () => Recipe.Moves.Count >= Moves.MaxMoves ? "At most " + Moves.MaxMoves + " moves of your own" : "A blank move on " + selectedButton.Label + " to build step by step");
                    break;
            }
            // While the chooser field is "preset", the preset list is drawn under the actions.
            if (chooser == "preset") PresetChooser(selectedButton);
        }

        /// <summary>Moves a slider to a step without calling its listener; left alone while dragged.</summary>
        private static void SetSlider(Slider slider, int index)
        {
            // The comparison is made on the whole step. SetValueWithoutNotify keeps the slider's
            // listener from running, and a slider being dragged is left alone so a refresh can't
            // pull it away from the user.
            if ((int)slider.value != index && !Dragging(slider)) slider.SetValueWithoutNotify(index);
        }

        /// <summary>Spans the parent's width inset by x, hanging y below its top, height tall.</summary>
        private static void Stretch(RectTransform rt, int x, int y, float height)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // With x=10, y=20 and height 30, the offsets are (10,-50) and (-10,-20): 10 px in from
            // each side, starting 20 px below the parent's top and 30 tall.
            rt.offsetMin = new Vector2(x, -y - height);
            rt.offsetMax = new Vector2(-x, -y);
        }
    }
}
