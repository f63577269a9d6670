/*
 * Builds the Fighter Editor screen in code once, then keeps it in step with the CharacterCreator
 * that it reaches through actions. Create adds the component and sets its services before Build
 * lays out the header, the fighter list, the welcome and editor columns and the footer. Each
 * frame, Update compares the creator's Version with the last one seen and calls Refresh when they
 * differ. Refresh redraws the labels and the left list, shows either the welcome column or the
 * editor, and enables Save and Try. Each list remembers a key string for what it was last built
 * from and rebuilds only when that key changes; Open clears those keys to force a full rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleMex.Net;
using CyleMex.Presentation;
using CyleMex.Scripting;
using CyleMex.Scripting.Creator;
using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>The Character Creator screen.</summary>
    public sealed partial class CharacterCreatorPanel : MonoBehaviour
    {
        /// <summary>
        /// Creator, Catalog, Moves and Recipe all read through this, so it must be set before any
        /// of them is used; Create sets it before Build.
        /// </summary>
        private IGameTypesActions actions;
        private AssetService assets;
        private ContentDatabase content;

        private RectTransform listContent;
        private RectTransform welcome;
        private RectTransform welcomeCards;
        private RectTransform editor;
        private RectTransform pageContent;
        private ScrollRect pageScroll;
        private Text typeText;
        private Text problemNote;
        private Text fighterName;
        private Text fighterAbout;
        private Text fighterWarning;
        private Text saveNote;
        private Text previewCaption;
        private Button newButton;
        private Button saveButton;
        private Button tryButton;
        private Button resetButton;
        private OptionRow tabs;
        private OptionRow viewToggle;
        private Image previewImage;
        // 3D: the same model match players see.
        private RawImage preview3D;
        /// <summary>
        /// Names the editor chooser that is open, or null when none is; only OpenChooser sets it.
        /// </summary>
        private string chooser;
        /// <summary>
        /// True while a new fighter's starting point is being chosen; Refresh then shows the
        /// welcome column even if a Recipe exists, and Update skips the animation.
        /// </summary>
        private bool picking;
        /// <summary>
        /// Can be true only when ModelPreviews.Available, because Show3D combines the request with
        /// that check.
        /// </summary>
        private bool show3D;
        private IModelPreview model3D;
        // What the three lists are currently built from, so a second go doesn't rebuild them.
        private string builtListKey;
        /// <summary>
        /// Setting any of these keys to null guarantees that the matching list rebuilds on the next
        /// Refresh, because no built key equals null.
        /// </summary>
        private string builtPageKey;
        private string builtWelcomeKey;

        // How many times the editor has deliberately rebuilt.
        private int rebuilds;
        // The open chooser's block, and whether the page has to be scrolled to it.
        private RectTransform chooserBlock;
        /// <summary>
        /// Set only when OpenChooser opens a chooser; closing one with null leaves the page where
        /// it is.
        /// </summary>
        private bool scrollToChooser;

        // Gallery playback: the sheet being animated, cut into frames.
        private float galleryClock;
        /// <summary>
        /// Created in code, so OnDestroy destroys it explicitly; Unity does not free runtime
        /// textures on its own.
        /// </summary>
        private Texture2D sheet;
        private Sprite[,] frames;
        private int framesRows, framesCols, framesW, framesH;
        private byte[] uploaded;
        private string lookKey;
        private float clock;
        private int playRow, playCol, playPause, showcase, playFrames;
        private string framesOf;
        /// <summary>
        /// MainX is 24 margin plus the 238-wide list plus a 10 gap, so the welcome, editor and save
        /// note start just right of the list.
        /// </summary>
        private const float ListW = 238, MainX = 272;
        /// <summary>
        /// The 2D sprite inside it is 180 square, which leaves a 4-unit border on each side of the
        /// 188 well.
        /// </summary>
        private const float PreviewSide = 188;
        private const float FrameSeconds = 0.11f;
        private const float FieldW = 380;

        private CharacterCreator Creator { get { return actions.Creator; } }
        private CreatorCatalog Catalog { get { return Creator.Catalog; } }
        private MoveCatalog Moves { get { return Creator.Moves; } }
        private CharacterRecipe Recipe { get { return Creator.Recipe; } }
        /// <summary>
        /// When a recipe is open the Save button is the default, otherwise New Fighter; the cast
        /// gives both branches of the conditional the common type Selectable.
        /// </summary>
        public Selectable DefaultButton { get { return Recipe != null ? (Selectable)saveButton : newButton; } }

        public static CharacterCreatorPanel Create(RectTransform panel, IGameTypesActions actions,
            AssetService assets, ContentDatabase content)
        {
            // The panel's own GameObject hosts the component, so the screen and its behaviour are
            // destroyed together.
            var created = panel.gameObject.AddComponent<CharacterCreatorPanel>();
            created.actions = actions;
            created.assets = assets;
            created.content = content;
            // Build runs after the three services are set, because the buttons and tooltips it
            // creates capture actions in their callbacks.
            created.Build(panel);
            return created;
        }

        public void Open()
        {
            if (Creator == null) return;
            // Every list key is cleared so all three lists are rebuilt even if their inputs match
            // what was shown before.
            builtListKey = builtPageKey = builtWelcomeKey = null;
            seenVersion = -1;   // force a refresh even if nothing kept changed since it was opened
            // Reopening always lands in the editor or the welcome column, never part-way through
            // choosing a new fighter's starting point.
            picking = false;
            Refresh();
        }

        /// <summary>Open one of the editor's choosers, or close it with null.</summary>
        public void OpenChooser(string which)
        {
            chooser = which;
            // The page is scrolled only when a chooser is opened, so that its block comes into
            // view; closing the chooser leaves the scroll position alone.
            scrollToChooser = which != null;
            rebuilds++;
            Refresh();
        }

        /// <summary>Scroll the page to <paramref name="fromTop"/> from its top, as far as it
        /// can scroll; the page's height comes back out.</summary>
        public float ScrollPage(float fromTop)
        {
            // The layout is forced first so that the content and viewport heights reflect anything
            // built this frame.
            Canvas.ForceUpdateCanvases();
            // This is the furthest the content can move: with content 1200 tall and a viewport 500
            // tall, max is 700, so asking for 900 stops at 700 and a short page gives 0.
            float max = Mathf.Max(0f, pageContent.rect.height - pageScroll.viewport.rect.height);
            pageContent.anchoredPosition = new Vector2(pageContent.anchoredPosition.x,
                Mathf.Clamp(fromTop, 0f, max));
            // The full content height is returned, not the clamped position, so the caller learns
            // how tall the page has become.
            return pageContent.rect.height;
        }

        /// <summary>Bring a block of the page's own into view, with a little of the card above
        /// it showing.</summary>
        private void ScrollTo(RectTransform block)
        {
            Canvas.ForceUpdateCanvases();
            var corners = new Vector3[4];
            block.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners[1]
            // is the block's top edge; negating its local y gives its distance down the content.
            float fromTop = -pageContent.InverseTransformPoint(corners[1]).y;
            float max = Mathf.Max(0f, pageContent.rect.height - pageScroll.viewport.rect.height);
            // Stopping 40 units short leaves part of the card above the block visible; a block
            // near the top clamps to 0, and one near the end clamps to max.
            pageContent.anchoredPosition = new Vector2(pageContent.anchoredPosition.x,
                Mathf.Clamp(fromTop - 40f, 0f, max));
        }

        /// <summary>Flip between the 2D sprite and the 3D model; 3D only where the build has
        /// it.</summary>
        public void Show3D(bool on)
        {
            // A request for 3D on a build without model previews quietly stays in 2D, and the
            // toggle is set to match whatever was chosen.
            show3D = on && ModelPreviews.Available;
            viewToggle?.Select(show3D ? 1 : 0, false);
            // Clearing the look key and the composed version makes the next pass redraw the
            // preview in the newly chosen mode.
            lookKey = null;
            composedVersion = -1;
            Refresh();
        }

        public bool Save3D(string path)
        {
            // Returns false when no model exists, without touching the path.
            return model3D != null && model3D.SavePng(path);
        }

        /// <summary>
        /// Counts a deliberate rebuild, then redraws straight away rather than waiting for the
        /// creator's Version to change.
        /// </summary>
        public void Rebuild() { rebuilds++; Refresh(); }

        private void OnDestroy()
        {
            // The textures the three lists made are released along with the sheet; the model is
            // disposed through IDisposable and then cleared.
            Drop(listTextures);
            Drop(pageTextures);
            Drop(welcomeTextures);
            if (sheet != null) Destroy(sheet);
            ((IDisposable)model3D)?.Dispose();
            model3D = null;
        }

        // ---- Layout -------------------------------------------------------

        private void Build(RectTransform root)
        {
            // Header.
            UIFactory.Place(LobbyStyle.Text("Header", root, "Fighter Editor", 30, Color.white, TextAnchor.MiddleLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(24f, -12f), new Vector2(330f, 44f));
            // The right-anchored header items are placed by negative x offsets from the right
            // edge: the label, the ◄ button, the game-type box, the ► button and Game Types, in
            // that order.
            UIFactory.Place(LobbyStyle.Text("TypeLabel", root, "Game type:", 19, Soft, TextAnchor.MiddleRight).rectTransform,
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-626f, -16f), new Vector2(130f, 36f));
            // The ◄ and ► buttons step the edited game type back or forward by one through
            // StepTarget.
            var typePrev = LobbyStyle.Button("TypePrev", root, "◄", () => StepTarget(-1), 19);
            UIFactory.Place(typePrev.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-578f, -16f), new Vector2(40f, 36f));
            var typeBox = LobbyStyle.Panel("TypeBox", root, LobbyStyle.Hex("00000059"), true);
            UIFactory.Place(typeBox.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-322f, -16f), new Vector2(252f, 36f));
            typeText = LobbyStyle.Text("Text", typeBox.transform, "", 19, Color.white, TextAnchor.MiddleCenter);
            UIFactory.Stretch(typeText.rectTransform, 4f);
            // Tooltip texts are lambdas, so they are built when hovered and pick up the current
            // game type and state.
            HoverTip.Add(typeBox, () => "The game type you are editing. Its fighters are listed on the left: the game's "
                + "own as this type has them, and the new ones it adds. Play them by picking this game type in Create Custom.");
            var typeNext = LobbyStyle.Button("TypeNext", root, "►", () => StepTarget(1), 19);
            UIFactory.Place(typeNext.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-276f, -16f), new Vector2(40f, 36f));
            var manage = LobbyStyle.Button("GameTypes", root, "Game Types", () => actions.OpenGameTypes(), 17);
            UIFactory.Place(manage.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-24f, -16f), new Vector2(150f, 36f));
            HoverTip.Add(manage, () => "Make a new game type, practice one, publish it or export it");
            HoverTip.Add(typePrev, () => "Edit another of your game types");
            HoverTip.Add(typeNext, () => "Edit another of your game types");

            // List of fighters: the game's own ones, then the player's new ones.
            newButton = LobbyStyle.Button("NewFighter", root, "+  New Fighter", () => StartPicking(), 20);
            UIFactory.Place(newButton.transform as RectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(24f, -66f), new Vector2(ListW, 44f));
            newButton.targetGraphic.color = Picked;
            // This shows the creator's Problem when there is one, which is the same condition
            // under which Refresh disables this button, so the disabled button explains itself.
            HoverTip.Add(newButton, () => Creator?.Problem
                ?? "Make a fighter of your own, starting from one of the game's or from scratch");

            listContent = LobbyStyle.ScrollList("Fighters", root, LobbyStyle.Well, 2f, out var listScroll, true);
            var listScrollRt = listScroll.transform as RectTransform;
            listScrollRt.anchorMin = new Vector2(0f, 0f); listScrollRt.anchorMax = new Vector2(0f, 1f);
            listScrollRt.pivot = new Vector2(0f, 1f);
            // The list fills from 76 above the bottom, clear of the 42-tall footer buttons at y
            // 20, to 118 below the top, just under the New Fighter button, which spans 66 to 110.
            listScrollRt.offsetMin = new Vector2(24f, 76f); listScrollRt.offsetMax = new Vector2(24f + ListW, -118f);

            // The right-hand column: the welcome screen when no fighter is being edited, or the
            // editor itself.
            welcome = UIFactory.Rect("Welcome", root);
            // The welcome and editor columns share exactly the same rectangle; Refresh activates
            // only one of them at a time.
            welcome.anchorMin = Vector2.zero; welcome.anchorMax = Vector2.one;
            welcome.offsetMin = new Vector2(MainX, 76f); welcome.offsetMax = new Vector2(-24f, -66f);
            BuildWelcome(welcome);

            editor = UIFactory.Rect("Editor", root);
            editor.anchorMin = Vector2.zero; editor.anchorMax = Vector2.one;
            editor.offsetMin = new Vector2(MainX, 76f); editor.offsetMax = new Vector2(-24f, -66f);
            BuildEditor(editor);

            // Footer.
            var back = LobbyStyle.Button("Close", root, "Back", () => actions.CloseCreator(), 19);
            UIFactory.Place(back.transform as RectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-24f, 20f), new Vector2(120f, 42f));
            HoverTip.Add(back, () => "Out of the Fighter Editor (it asks first when there's something unsaved)");
            // Save & Try passes true and Save passes false to the same SaveCharacter action.
            tryButton = LobbyStyle.Button("SaveTry", root, "Save & Try It", () => actions.SaveCharacter(true), 20);
            UIFactory.Place(tryButton.transform as RectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-154f, 20f), new Vector2(200f, 42f));
            // The reason from WhyNotSave wins over the game-room note, following the order of the
            // checks that Refresh uses to disable this button.
            HoverTip.Add(tryButton, () => Creator?.WhyNotSave()
                ?? (actions.InRoom ? "Leave the game room to try it (Save works here)"
                    : "Saves, then puts you in practice as this fighter against a sparring dummy"));
            saveButton = LobbyStyle.Button("Save", root, "Save", () => actions.SaveCharacter(false), 20);
            UIFactory.Place(saveButton.transform as RectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-364f, 20f), new Vector2(130f, 42f));
            saveButton.targetGraphic.color = Picked;
            HoverTip.Add(saveButton, () => Creator?.WhyNotSave()
                ?? $"Saves this fighter into \"{Creator?.TargetLabel}\"");
            saveNote = LobbyStyle.Text("SaveNote", root, "", 16, LobbyStyle.Status, TextAnchor.MiddleLeft);
            // Wrapping lets a long reason from WhyNotSave run onto a second line within the 560 ×
            // 46 box.
            saveNote.horizontalOverflow = HorizontalWrapMode.Wrap;
            UIFactory.Place(saveNote.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(MainX, 18f), new Vector2(560f, 46f));
            problemNote = LobbyStyle.Text("Problem", root, "", 16, LobbyStyle.ErrorText, TextAnchor.MiddleLeft);
            // The startup problem sits under the list, with the same left edge and width, next to
            // the save note.
            UIFactory.Place(problemNote.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(24f, 18f), new Vector2(ListW, 46f));
        }

        private void BuildWelcome(RectTransform root)
        {
            var title = LobbyStyle.Text("Title", root, "Make a new fighter", 26, Color.white, TextAnchor.UpperLeft);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, -4f), new Vector2(600f, 36f));

            var hint = LobbyStyle.Text("Hint", root, "", 18, Soft, TextAnchor.UpperLeft);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The hint reaches the screen only after it has passed through SafeText.Clean.
            hint.text = SafeText.Clean(
                "Start from one of the game's fighters: your fighter keeps all of its moves, and you can "
                + "change any of them, add new ones or turn them off. Or start from scratch with the "
                + "built-in looks.\nTo change one of the game's own fighters instead, click it on the left.", true);
            UIFactory.Place(hint.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, -44f), new Vector2(800f, 76f));

            welcomeCards = UIFactory.Rect("Cards", root);
            welcomeCards.anchorMin = new Vector2(0f, 0f); welcomeCards.anchorMax = new Vector2(1f, 1f);
            // The cards area starts 128 below the top, just under the hint, which ends at 44 + 76
            // = 120, and fills the rest of the column.
            welcomeCards.offsetMin = new Vector2(0f, 0f); welcomeCards.offsetMax = new Vector2(0f, -128f);
        }

        private void BuildEditor(RectTransform root)
        {
            // The two previews, over the top-right corner, in the same drawn size and spot: the
            // picture the 2D editor edits, and the 3D model.
            var well = LobbyStyle.Panel("PreviewWell", root, LobbyStyle.Well, true);
            // The well is 188 square and anchored in the editor's top-right corner; the 2D image
            // and the 3D view both sit inside it.
            UIFactory.Place(well.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                Vector2.zero, new Vector2(PreviewSide, PreviewSide));
            previewImage = UIFactory.Image("Preview2D", well.transform, Color.white);
            UIFactory.Place(previewImage.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(180f, 180f));
            previewImage.preserveAspect = true;
            previewImage.raycastTarget = false;
            // A model is drawn to a texture, which is what RawImage shows.
            preview3D = new GameObject("Preview3D", typeof(RectTransform)).AddComponent<RawImage>();
            preview3D.transform.SetParent(well.transform, false);
            // The 3D view is inset by 2 inside the well, so it covers nearly the same area as the
            // 180 sprite.
            UIFactory.Stretch(preview3D.rectTransform, 2f);
            preview3D.raycastTarget = true;   // you turn the model by dragging it
            // DragYaw is given this panel, so dragging on the picture can reach the panel.
            preview3D.gameObject.AddComponent<DragYaw>().Panel = this;
            HoverTip.Add(preview3D, () => "Drag to turn it");
            // Choosing an option calls Show3D, which in turn selects that option again with its
            // second argument false.
            viewToggle = LobbyStyle.Options("View", root, new[] { "2D", "3D" }, 0, i => Show3D(i == 1), 58f);
            UIFactory.Place(viewToggle.transform as RectTransform, new Vector2(1f, 1f), new Vector2(0f, 0.5f),
                new Vector2(-188f, -210f), new Vector2(122f, 32f));
            // On builds without model previews the toggle stays present but cannot be used, and
            // its 3D tooltip says why.
            viewToggle.SetInteractable(ModelPreviews.Available);
            HoverTip.Add(viewToggle.OptionButton(0), () => "The sprite the 2D view draws");
            HoverTip.Add(viewToggle.OptionButton(1), () => ModelPreviews.Available
                ? "The model the 3D view draws (F2 in a match). Drag it to turn it."
                : "This build has no 3D view");
            previewCaption = LobbyStyle.Text("Caption", root, "", 14, LobbyStyle.Timestamp, TextAnchor.MiddleRight);
            // The caption shares the toggle's row at y -210, right-aligned against the editor's
            // edge.
            UIFactory.Place(previewCaption.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 0.5f),
                new Vector2(0f, -210f), new Vector2(60f, 32f));

            // Who this is, what it is on, and the problem with it if there is one.
            fighterName = LobbyStyle.Text("Name", root, "", 30, Color.white, TextAnchor.UpperLeft);
            fighterName.fontStyle = FontStyle.Bold;
            UIFactory.Place(fighterName.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, -2f), new Vector2(600f, 42f));
            fighterAbout = LobbyStyle.Text("About", root, "", 18, Soft, TextAnchor.UpperLeft);
            fighterAbout.horizontalOverflow = HorizontalWrapMode.Wrap;
            UIFactory.Place(fighterAbout.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, -46f), new Vector2(600f, 50f));
            fighterWarning = LobbyStyle.Text("Warning", root, "", 16, LobbyStyle.ErrorText, TextAnchor.UpperLeft);
            fighterWarning.horizontalOverflow = HorizontalWrapMode.Wrap;
            UIFactory.Place(fighterWarning.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, -98f), new Vector2(600f, 44f));
            // The reset button, up where a long page can't push it off the bottom.
            resetButton = LobbyStyle.Button("Reset", root, "", OnResetPressed, 17);
            UIFactory.Place(resetButton.transform as RectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, -144f), new Vector2(250f, 36f));
            HoverTip.Add(resetButton, ResetTip);

            // The pages, one tab each.
            tabs = LobbyStyle.Options("Pages", root, PageLabels, 0, i => Creator.ShowPage(PageIds[i]), 96f);
            // A tab's index is looked up in PageIds, so PageLabels and PageIds must list the pages
            // in the same order; the six tooltips below assume that order too.
            UIFactory.Place(tabs.transform as RectTransform, new Vector2(0f, 1f), new Vector2(0f, 0.5f),
                new Vector2(0f, -210f), new Vector2(610f, 34f));
            HoverTip.Add(tabs.OptionButton(0), () => "What each button does: keep, change, build or turn off its move");
            HoverTip.Add(tabs.OptionButton(1), () => "Health, speed, size and damage");
            HoverTip.Add(tabs.OptionButton(2), () => "What it looks like: its own look, built-in parts or your own picture");
            // Evaluated on hover: a recipe whose Base is null was made from scratch, so the
            // tooltip points to each move's own page instead.
            HoverTip.Add(tabs.OptionButton(3), () => Creator?.Base == null
                ? "Only a fighter built on one of the game's has numbers of its own here. From scratch, every number is on its move's page."
                : "Every number the game's fighter has: cooldowns, timings, damage of its attacks...");
            HoverTip.Add(tabs.OptionButton(4), () => "Its name and what the class list says about it");
            HoverTip.Add(tabs.OptionButton(5), () => "The Lua the game runs for it: see it, or write it yourself");

            pageContent = LobbyStyle.ScrollList("Page", root, LobbyStyle.Hex("00000030"), 6f, out pageScroll, true);
            var pageRt = pageScroll.transform as RectTransform;
            pageRt.anchorMin = Vector2.zero; pageRt.anchorMax = Vector2.one;
            // The page fills the editor below its top 234 units, which hold the name, about and
            // warning texts, the reset button, the tabs and the preview.
            pageRt.offsetMin = Vector2.zero; pageRt.offsetMax = new Vector2(0f, -234f);
            (pageContent.GetComponent<VerticalLayoutGroup>()).padding = new RectOffset(12, 12, 10, 16);
        }

        // ---- Behaviour ----------------------------------------------------

        private void Update()
        {
            // Without a creator there is nothing to poll or draw, so the frame ends here.
            if (Creator == null) return;
            _ = TextFocus.Recently;
            FilePicker.Poll();
            WatchArtFolder();
            // Refresh runs only when the creator's Version has moved since the last one drawn, so
            // an idle screen does no rebuilding.
            if (Creator.Version != seenVersion) Refresh();
            // Unscaled time keeps the animation running even while Time.timeScale is 0.
            if (Recipe != null && !picking) Animate(Time.unscaledDeltaTime);
        }

        private void Refresh()
        {
            if (Creator == null) return;
            // The version is recorded first, so the next Update does not treat this same change as
            // new.
            seenVersion = Creator.Version;
            SafeText.Set(typeText, Creator.TargetLabel);
            SafeText.Set(problemNote, Creator.Problem == null
                ? "" : $"The Fighter Editor can't start: {Creator.Problem}");
            newButton.interactable = Creator.Problem == null;

            RefreshList();

            // The editor shows only when a recipe exists and no new fighter is being chosen;
            // otherwise the welcome column shows.
            bool inEditor = Recipe != null && !picking;
            welcome.gameObject.SetActive(!inEditor);
            editor.gameObject.SetActive(inEditor);
            if (inEditor) RefreshEditor(); else RefreshWelcome();

            string why = Creator.WhyNotSave();
            // Save requires the editor to be showing and no reason against saving; Try also
            // requires being outside a game room.
            saveButton.interactable = inEditor && why == null;
            tryButton.interactable = inEditor && why == null && !actions.InRoom;
            if (!inEditor) SafeText.Set(saveNote, "");
            else
            {
                // A reason against saving is shown first; otherwise unsaved changes read "Not
                // saved yet" for something never saved and "Changed since you saved it" otherwise;
                // with no changes the note says either "nothing changed yet" or where it is saved.
                SafeText.Set(saveNote, why ?? (Creator.Dirty
                    ? (Creator.Editing == null ? "Not saved yet" : "Changed since you saved it")
                    : (Creator.Editing == null ? "The game's own: nothing changed yet"
                        : $"Saved in \"{Creator.TargetLabel}\"")));
                // Red when saving is blocked, the status colour while there are unsaved changes,
                // and the plain value colour when everything is saved.
                saveNote.color = why != null ? LobbyStyle.ErrorText : Creator.Dirty ? LobbyStyle.Status : LobbyStyle.Value;
            }
        }

        /// <summary>The left-hand list: the game's own fighters, whichever of them this target
        /// changes, the new fighters this target has, and a new fighter that is not saved
        /// yet.</summary>
        private void RefreshList()
        {
            if (mineVersion != Creator.ListVersion)
            {
                // The target's fighters are fetched again only when ListVersion changes, not on
                // every Refresh.
                mineVersion = Creator.ListVersion;
                mine = Creator.InTarget();
            }
            // For example, this is "" with no recipe or while choosing, the game fighter's id when
            // the recipe replaces it, the saved id when editing a saved new fighter, and "(new)"
            // before one has been saved.
            string picked = Recipe == null || picking ? ""
                : Recipe.ReplacesBase ? Recipe.BaseClass : Creator.Editing?.Id ?? "(new)";
            // The unsaved fighter's name is part of the key, so renaming it redraws its "Unsaved"
            // row; other recipes add nothing.
            string key = Creator.ListVersion + "|" + picked + "|" +
                (Recipe != null && Creator.Editing == null && !Recipe.ReplacesBase ? Recipe.Name : "");
            if (key == builtListKey) return;
            builtListKey = key;

            // The old rows' textures are released before the rows themselves are cleared.
            Drop(listTextures);
            Clear(listContent);

            Header(listContent, "THE GAME'S FIGHTERS");
            foreach (var game in Creator.Fighters.All)
            {
                // Looks for a saved change that this game type makes to this game fighter; if one
                // exists, its name and the "changed" colour are shown instead of the game's.
                var changed = System.Linq.Enumerable.FirstOrDefault(mine, c => c.IsGameFighter && c.Id == game.Id);
                bool on = picked == game.Id;
                var entry = ListEntry("Game_" + game.Id, GamePortrait(game.Id),
                    changed?.Recipe.Name ?? game.Name,
                    changed == null ? "the game's own" : "changed in this game type",
                    changed == null ? Soft : Changed, on,
                    () => actions.ConfirmDiscardCharacter(() => { picking = false; Creator.OpenGameFighter(game.Id); }));
                HoverTip.Add(entry, () => changed == null
                    ? $"Change the game's {game.Name} in \"{Creator.TargetLabel}\": your changes apply only there"
                    : $"Open the {game.Name} as \"{Creator.TargetLabel}\" has it");
            }

            Header(listContent, "NEW FIGHTERS IN THIS GAME TYPE");
            var created = mine.Where(c => !c.IsGameFighter).ToList();
            // The Unsaved row appears only for a new fighter that is open in the editor, has never
            // been saved and replaces no game fighter; clicking it does nothing.
            if (Recipe != null && !picking && Creator.Editing == null && !Recipe.ReplacesBase)
            {
                // A fighter you are making right now, shown before it is saved.
                ListEntry("Unsaved", PortraitOf(Recipe), string.IsNullOrEmpty(Recipe.Name) ? "(no name yet)" : Recipe.Name,
                    "new, not saved yet", LobbyStyle.Status, true, null);
            }
            // "None yet" appears when there are no saved new fighters and the open recipe is not a
            // new, unsaved one.
            if (created.Count == 0 && (Recipe == null || Recipe.ReplacesBase
                || Creator.Editing != null))
            {
                var empty = LobbyStyle.ListRow("None", listContent, 54f, None);
                var label = LobbyStyle.Text("Label", empty.transform,
                    "None yet: press + New Fighter.", 16, Soft, TextAnchor.MiddleLeft);
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                UIFactory.Stretch(label.rectTransform);
                label.rectTransform.offsetMin = new Vector2(10f, 0f);
            }
            foreach (var mineCharacter in created)
            {
                // The click lambda captures this local.
                var character = mineCharacter;
                // A null template means the fighter's BaseClass names none of the game's fighters,
                // so it is listed as made from scratch.
                var template = Creator.Fighters.Get(mineCharacter.Recipe.BaseClass);
                ListEntry("Mine_" + mineCharacter.Id, PortraitOf(mineCharacter.Recipe), mineCharacter.Recipe.Name,
                    template == null ? "made from scratch" : $"built on the {template.Name}",
                    Soft, picked == mineCharacter.Id,
                    () => actions.ConfirmDiscardCharacter(() => { picking = false; Creator.Edit(character); }));
            }
        }
    }
}
