/*
 * Builds the Characters page of a Unity panel: the list rows, the welcome screen of start cards,
 * and the editor's header, tabs, reset button and page body. Each refresh compares a string key
 * with the one it last built (builtWelcomeKey, builtPageKey). The UI is torn down and rebuilt only
 * when that key changes; otherwise only the stored refreshers run. Anything that would replace an
 * open fighter goes through actions.ConfirmDiscardCharacter before Creator state changes. Page
 * bodies are chosen by Creator.Page and laid out with small helpers that place widgets by top-left
 * offsets.
 */
using System;
using System.Text;
using CyleMex.Model;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.UI;

using CyleMex.Scripting.Creator;

namespace CyleMex.Game
{
    /// <summary>
    /// The Characters page and its maker. Welcome: start from a fighter in this game or from
    /// nothing. Editor: a name, what it's based on, its moves, looks, numbers, words and its own script.
    /// </summary>
    public sealed partial class CharacterCreatorPanel : MonoBehaviour
    {
        // -- the list ---------------------------------------------------------
        private Image ListEntry(string name, Sprite portrait, string title, string sub, Color subColor, bool isOpen, Action onClick)
        {
            // The open row is drawn in CardPicked and gets no hover effect, so its picked colour
            // stays while the pointer is over it.
            var frame = LobbyStyle.ListRow(name, listContent, 54f, isOpen ? CardPicked : LobbyStyle.Row);
            if (!isOpen) Hoverable.Add(frame, LobbyStyle.Row, LobbyStyle.RowHover);

            // Make the row itself a clickable control.
            if (onClick != null)
            {
                // The row's own frame is the button's target graphic. A white highlighted tint
                // leaves the hover colouring to Hoverable.
                var btn = frame.gameObject.AddComponent<Button>();
                btn.targetGraphic = frame;
                var cb = btn.colors;
                cb.highlightedColor = Color.white;
                btn.colors = cb;
                btn.onClick.AddListener(() => onClick());
            }

            if (portrait != null)
            {
                // The portrait sits 4 px from the left edge at 46×46. With raycastTarget off,
                // clicks pass through it to the row's button.
                Image p = UIFactory.Image("Portrait", frame.transform, Color.white, portrait);
                p.preserveAspect = true;
                p.raycastTarget = false;
                UIFactory.Place(p.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(4f, 0f), new Vector2(46f, 46f));
            }
            // Title and subtitle start at x 56, just past the portrait (4 + 46 plus a gap),
            // whether or not a portrait is drawn.
            Text t = LobbyStyle.Text("Name", frame.transform, title, 18, Color.white, TextAnchor.MiddleLeft);
            t.fontStyle = FontStyle.Bold;
            UIFactory.Place(t.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(56f, -4f), new Vector2(168f, 24f));
            UIFactory.Place(LobbyStyle.Text("Sub", frame.transform, sub, 13, subColor, TextAnchor.MiddleLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(56f, -28f), new Vector2(168f, 20f));
            return frame;
        }
        private static void Header(RectTransform list, string text)
        {
            // A 30 px row with no fill. The label's bottom-left inset of 8×2 keeps it off the
            // row's edge.
            var row = LobbyStyle.ListRow("Header_" + text, list, 30f, None);
            Text t = LobbyStyle.Text("Label", row.transform, text, 14, Heading, TextAnchor.LowerLeft);
            UIFactory.Stretch(t.rectTransform, 0f);
            t.rectTransform.offsetMin = new Vector2(8f, 2f);

        }

        // Cycle the target game through the installed ones, asking first if the open fighter isn't saved.
        private void StepTarget(int delta)
        {
            var targets = Creator.Targets();
            // With no installed targets nothing happens, and no confirmation is asked.
            if (targets.Count == 0) return;
            actions.ConfirmDiscardCharacter(() =>
            {
                // Finds the current target by folder name, ignoring case. It gives -1 when there
                // is no target or it isn't in the list.
                int i = Creator.Target == null ? -1 : targets.FindIndex(t =>
                    string.Equals(t.Folder, Creator.Target.Folder, StringComparison.OrdinalIgnoreCase));
                // Wraps both ways. With 3 targets, i = 0 and delta -1 gives (-1 % 3 + 3) % 3 = 2.
                // With i = -1 and delta +1 it gives 0.
                i = ((i + delta) % targets.Count + targets.Count) % targets.Count;
                // Picking is left before the target changes, so the new target opens in the editor
                // or welcome view rather than the start picker.
                picking = false;
                Creator.SetTarget(targets[i]);
            });
        }

        private void StartPicking()
        {
            // Picking is refused while the creator reports a Problem.
            if (Creator?.Problem != null) return;
            picking = true;
            // Clearing both keys makes the next Refresh rebuild the welcome cards and the list.
            builtWelcomeKey = null;
            builtListKey = null;
            Refresh();
        }

        private void RefreshWelcome()
        {
            // The welcome screen is rebuilt only when picking flips or the number of game fighters
            // changes.
            var key = picking.ToString() + "|" + Creator.Fighters.All.Count.ToString();
            if (key == builtWelcomeKey) return;
            builtWelcomeKey = key;
            // Textures made for the previous set of cards are released before the cards are
            // cleared and made again.
            Drop(welcomeTextures);
            Clear(welcomeCards);
            int index = 0;
            foreach (GameFighter f in Creator.Fighters.All)
            {
                // The click and tip lambdas capture this per-card copy of the fighter.
                var fighter = f;
                WelcomeCard(@"Start_" + f.Id, GamePortrait(f.Id), f.Name, @"Start from the " + f.Name,
                            () => Begin(() => Creator.StartNew(fighter.Id)),
                            () => @"A new fighter with the " + fighter.Name + @"'s moves, look and numbers to start from: " + fighter.Tagline,
                            index++);
            }
            // A blank recipe is made only so the scratch card can show its portrait. That texture
            // goes into welcomeTextures and is dropped on the next rebuild.
            var blank = CharacterRecipe.New(Catalog);
            WelcomeCard(@"Start_Scratch", PortraitOf(blank, welcomeTextures), @"From scratch", @"Built-in looks, one sword slash",
                        () => Begin(() => Creator.StartNew(null)),
                        () => @"A new fighter from nothing: put its look together from the built-in parts (or your own picture) and build every move yourself", index++);

            // Cancel only appears while picking over a recipe that is already open, and returns to
            // it.
            if (picking && Recipe != null)
            {
                var back = LobbyStyle.Button("CancelNew", welcomeCards, @"Cancel", delegate { picking = false; builtListKey = null;
                                                                                              Refresh(); }, 19);
                // The button sits under the card grid. (index + 4) / 5 rounds up to whole rows of
                // 5, each 186 px tall (176 card + 10 gap). For 7 cards that is 2 rows, so y = -372
                // - 6 = -378.
                UIFactory.Place(back.transform as RectTransform,
                                new Vector2(0f, 1f), new Vector2(0f, 1f),
                                new Vector2(0f, -((index + 4) / 5 * 186f) - 6f), new Vector2(150f, 40f));
                HoverTip.Add(back,
                             () => @"Back to " + (string.IsNullOrEmpty(Recipe?.Name) ? @"the fighter you had open" : Recipe.Name));
            }
        }

        // Choosing a new one asks first on a fighter that isn't saved.
        private void Begin(System.Action start)
        {
            // Picking is cleared only once the discard is confirmed, then the chosen start runs.
            actions.ConfirmDiscardCharacter(() => { picking = false; start(); });
        }

        // A card on the welcome screen: a button with a picture and a name.
        private void WelcomeCard(string name, Sprite portrait, string title, string sub,
                                 System.Action onClick, Func<string> tip, int index, int perRow = 5,
                                 float w = 152f, float h = 176f, float gap = 10f)
        {
            var card = LobbyStyle.Panel(name, welcomeCards, Card, true);
            // Cards fill rows left to right. With perRow 5, index 6 lands in column 1 of row 1, at
            // (162, -186).
            UIFactory.Place(card.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                            new Vector2((index % perRow) * (w + gap), -(index / perRow) * (h + gap)),
                            new Vector2(w, h));
            Hoverable.Add(card, Card, CardHover);
            var btn = card.gameObject.AddComponent<Button>();
            btn.targetGraphic = card;
            btn.onClick.AddListener(() => onClick());
            HoverTip.Add(btn, tip);
            if (portrait != null)
            {
                Image p = UIFactory.Image("Portrait", card.transform, Color.white, portrait);
                p.preserveAspect = true;
                // The portrait doesn't take raycasts, so clicking it still presses the card.
                p.raycastTarget = false;
                UIFactory.Place(p.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                                new Vector2(0f, -8f), new Vector2(104f, 104f));
            }
            Text t = LobbyStyle.Text("Name", card.transform, title, 19, Color.white, TextAnchor.MiddleCenter);
            t.fontStyle = FontStyle.Bold;
            UIFactory.Place(t.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                            new Vector2(0f, -116f), new Vector2(w - 8f, 26f));
            Text d = LobbyStyle.Text("Sub", card.transform, sub, 13, Soft, TextAnchor.UpperCenter);
            d.horizontalOverflow = HorizontalWrapMode.Wrap;
            UIFactory.Place(d.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                            new Vector2(0f, -142f), new Vector2(w - 10f, 32f));
        }

        private void RefreshEditor()
        {
            var baseF = Creator.Base;
            // An empty name shows a placeholder in the error colour.
            SafeText.Set(fighterName, string.IsNullOrEmpty(Recipe.Name) ? "(no name yet)" : Recipe.Name);
            fighterName.color = string.IsNullOrEmpty(Recipe.Name) ? LobbyStyle.ErrorText : Color.white;
            var about = "";
            // There are three cases: an edit of a game fighter, a new fighter based on one, or one
            // from scratch with no base.
            if (Recipe.ReplacesBase)
                about = @"The game's " + baseF?.Name + @", as """ + Creator.TargetLabel + @""" has it. What you change here applies only in that game type.";
            else if (baseF != null)
                about = @"A new fighter built on the " + baseF.Name + @": it keeps the " + baseF.Name + @"'s moves on every button you don't change.";
            else
                about = @"A new fighter, made from scratch.";
            SafeText.Set(fighterAbout, about);
            // The warning is shown only for a hand-written script and is cleared otherwise.
            SafeText.Set(fighterWarning, Creator.HandWrittenScript
                ? @"You write this fighter's script yourself (Script page): what the Moves page sets doesn't play until you go back to the editor's script there." : "");
            // What removing it or starting over means, here.
            SafeText.Set(resetButton.GetComponentInChildren<Text>(), ResetLabel());
            // The button hides when ResetLabel has nothing to say, e.g. an unchanged edit of a
            // game fighter that has never been saved.
            resetButton.gameObject.SetActive(ResetLabel().Length > 0);
            for (int i = 0; i < PageIds.Length; i++)
                tabs.OptionButton(i).interactable = PageIds[i] != "numbers" || baseF != null;
            // An unknown page name gives index -1, clamped to the first tab.
            tabs.Select(Math.Max(0, Array.IndexOf(PageIds, Creator.Page)), false);
            if (Creator.Page == @"numbers" && baseF == null) Creator.ShowPage(@"moves");
            var key = PageKey();
            if (key != builtPageKey)
            {
                // The scroll position is kept only when the first key part, the page name, is
                // unchanged. Switching pages starts at the top.
                float keep = builtPageKey != null && builtPageKey.Split('|')[0] == key.Split('|')[0]
                    ? pageContent.anchoredPosition.y : 0f;
                builtPageKey = key;
                BuildPage();
                // Layout is forced first so the rebuilt content has its size before the scroll
                // position is set back.
                Canvas.ForceUpdateCanvases();
                pageContent.anchoredPosition = new Vector2(pageContent.anchoredPosition.x, keep);
                // A request to scroll to the chooser is served once, then cleared.
                if (scrollToChooser && chooserBlock != null) ScrollTo(chooserBlock);
                scrollToChooser = false;
            }
            // Refreshers run on every refresh, with or without a rebuild.
            foreach (var a in refreshers) a();
        }
        // What the reset button says here: removing this fighter from this game type, or taking
        // its changes out again.
        private string ResetLabel()
        {
            // An edit of a game fighter offers "Undo" only while unsaved and dirty, or "Back to
            // the game's" once saved. A new fighter offers "Throw it away" until saved, then
            // "Delete".
            if (Recipe == null) return "";
            if (Recipe.ReplacesBase)
                return Creator.Editing == null ? (Creator.Dirty ? @"Undo my changes" : "") : @"Back to the game's";
            return Creator.Editing == null ? @"Throw it away" : @"Delete this fighter";
        }
        private string ResetTip()
        {
            if (Recipe == null) return "";
            if (Recipe.ReplacesBase)
                return Creator.Editing == null
                    ? @"Forget what you changed since you opened it"
                    : @"Takes every change to the " + Creator.Base?.Name + @" out of """ + Creator.TargetLabel + @""": it plays as the game's again (it asks first)";
            return Creator.Editing == null
                ? @"Forget this new fighter (it asks first)"
                : @"Removes " + Recipe.Name + @" from """ + Creator.TargetLabel + @""" for good (it asks first)";
        }
        private void OnResetPressed()
        {
            if (Recipe == null) return;
            // A saved fighter goes to the delete confirmation instead of a discard.
            if (Creator.Editing != null) { actions.ConfirmDeleteCharacter(Creator.Editing); return; }
            // Throwing out a new fighter whose changes didn't start from a game's own fighter
            // really throws them out; one made over a game's returns to it, as unsaved.
            string baseId = Recipe.ReplacesBase ? Recipe.BaseClass : null;
            actions.ConfirmDiscardCharacter(() =>
            {
                // An unsaved edit of a game fighter reopens that fighter. A new one closes the
                // editor.
                if (baseId != null) Creator.OpenGameFighter(baseId);
                else Creator.Close();
            });
        }

        private string PageKey()
        {
            // These shared parts trigger a rebuild on a page switch, another recipe, a forced
            // rebuild count or another saved fighter. Each case adds what changes that page's
            // layout.
            var key = Creator.Page + "|" + RuntimeId(Recipe) + "|" + rebuilds + "|" + Creator.Editing?.Id;
            switch (Creator.Page)
            {
                case @"moves":
                    // A change of button, slot, chooser, move count or move shape rebuilds the
                    // moves page.
                    var ms = Recipe.MoveOn(Creator.Button);
                    return key + "|" + Creator.Button + "|" + Creator.SlotOf(Creator.Button) + "|" + chooser + "|" + Recipe.Moves.Count
                           + "|" + (ms != null ? MoveShape(ms) : "");
                case @"look":
                    return key + "|" + Recipe.Art + "|" + gallerySeen + "|" + Recipe.Model3D + "|"
                           + (Recipe.ArtImage != null ? Recipe.ArtImage.GetHashCode() : 0) + "|" + Recipe.PlaysSheetRows;
                case @"stats":
                    return key + "|" + Recipe.Bars.Count;
                case @"numbers":
                    return key;
                case @"script":
                    return key + "|" + (Recipe.CustomScript != null) + "|" + (Recipe.BaseScript != null);
            }
            return key;
        }

        private int RuntimeId(CharacterRecipe r)
        {
            // Each recipe object gets a small number on first sight. Past 64 entries the map is
            // cleared and numbering restarts from 1.
            int id; if (ids.TryGetValue(r, out id)) return id;
            if (ids.Count > 64) ids.Clear();
            return ids[r] = ids.Count + 1;
        }

        private string MoveShape(MoveRecipe m)
        {
            // Each step's own values count too, not only its kind.
            var sb = new StringBuilder(m.Preset);
            // Values held as double are left out. Changing only a number keeps the key the same,
            // so the page isn't rebuilt and its scroll and controls stay put.
            foreach (var kv in m.Values) if (!(kv.Value is double)) sb.Append(',').Append(kv.Key).Append('=').Append(kv.Value);
            sb.Append("|c").Append(m.Combo.Count).Append("|f").Append(m.Finisher != null).Append("|b").Append(Recipe.Bars.Count);
            // Each step track adds '#'. Each step adds '/' with its kind, its non-double values
            // and '+' with each hit's kind.
            foreach (var track in m.AllSteps()) { sb.Append('#'); foreach (var st in track) { sb.Append('/').Append(st.Kind);
                foreach (var kv in st.Values) if (!(kv.Value is double)) sb.Append(',').Append(kv.Value);
                foreach (var h in st.Hits) sb.Append('+').Append(h.Kind); } }
            return sb.ToString();
        }

        private void BuildPage()
        {
            // The chooser reference, content, refreshers and page textures are reset together, so
            // nothing from the old page survives into the builder that follows.
            chooserBlock = null;
            Clear(pageContent);
            refreshers.Clear();
            Drop(pageTextures);
            switch (Creator.Page)
            {
                case @"stats": BuildStats(); break;
                case @"look": BuildLook(); break;
                case @"numbers": BuildNumbers(); break;
                case @"text": BuildText(); break;
                case @"script": BuildScript(); break;
                // Any page name not listed, "moves" included, builds the moves page.
                default: BuildMoves(); break;
            }
        }

        private RectTransform Block(string name, float height, Color? fill = null)
        {
            var im = LobbyStyle.ListRow(name, pageContent, height, fill ?? None);
            // Only a filled block catches pointer events.
            im.raycastTarget = fill != null;
            return im.rectTransform;
        }
        private static Text Words(RectTransform parent, string name, string text, float x, float y, float w, float h, int size = 18) =>
            Words(parent, name, text, x, y, w, h, size, Color.white);
        private static Text Words(RectTransform parent, string name, string text, float x, float y, float w, float h,
                                  int size, Color color, TextAnchor align = TextAnchor.MiddleLeft)
        {
            var t = LobbyStyle.Text(name, parent, @"", size, color, align);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Null text becomes empty before it is passed through SafeText.Clean. y counts down
            // from the parent's top, hence -y.
            t.text = SafeText.Clean(text ?? @"", true);
            UIFactory.Place(t.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(w, h));
            return t;
        }
        private static Button Small(RectTransform parent, string name, string label, float x, float y, float w,
                                    System.Action onClick, Func<string> tip = null, float h = 34f)
        {
            var b = LobbyStyle.Button(name, parent, label, onClick, 16);
            // Placed like Words: x, y from the parent's top-left, with y counted downward. A tip
            // is added only when given.
            UIFactory.Place(b.transform as RectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(w, h));
            if (tip != null) HoverTip.Add(b, tip);
            return b;
        }
        private void Section(string title, string hint = null)
        {
            // A section is 32 px tall, or 58 px with room for a hint line under the title.
            var rt = Block(@"Section_" + title, hint == null ? 32f : 58f);
            Words(rt, "Title", title, 0f, 4f, 780f, 26f, 16, Heading);
            if (hint != null) Words(rt, "Hint", hint, 0f, 30f, 780f, 26f, 14, Soft);
        }

        private string ButtonTip(MoveButton b)
        {
            // The key is expanded to its readable label.
            var keyLabel = KeyLabels.Expand(b.Key, true);
            var move = Recipe.MoveOn(b.Id);
            var orig = Creator.Base?.MoveOn(b.Id);
            // The tip depends on the slot: the new move's name and description, the base fighter's
            // own move, turned off, or nothing assigned.
            switch (Creator.SlotOf(b.Id))
            {
                case CharacterCreator.Slot.New:
                    return b.Label + @" (" + keyLabel + @"): " + move.Name + @". " + CharacterFiles.Describe(Moves, move);
                case CharacterCreator.Slot.Original:
                    return b.Label + @" (" + keyLabel + @"): the " + Creator.Base?.Name + @"'s " + orig.Title;
                case CharacterCreator.Slot.Off:
                    return b.Label + @" (" + keyLabel + @"): turned off";
                default:
                    return b.Label + @" (" + keyLabel + @"): nothing yet";
            }
        }
    }
}
