/*
 * Builds and drives the master room's canvas: a chat column on the left with Options, Exit and
 * connection status below it, and a right column that holds one sub-panel per content screen above
 * a band of action buttons. Create gives the view its controller, model and content, builds the
 * whole hierarchy, subscribes to model and room-content events, then forces one full refresh.
 * OnChanged sends each change flag only to the refresh methods that depend on it. RefreshScreen
 * keeps at most one screen panel visible, and Update switches input between the frame and the
 * popups and hands keyboard or pad focus to a default control.
 */
using System.Linq;
using CyleMex.Game;
using CyleMex.Scripting;
using CyleMex.Presentation;
using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    public sealed class MasterRoomView : MonoBehaviour
    {
        /// <summary>
        /// Fractions of the main panel: the left column spans x from 0 to LeftShare and the right
        /// column starts there, while each column's bottom BandShare of height holds its button
        /// band.
        /// </summary>
        const float LeftShare = 0.40964884f;
        const float BandShare = 0.15f;
        /// <summary>
        /// Size in canvas units of every button placed by BandButton.
        /// </summary>
        const float BandButtonW = 170f;
        const float BandButtonH = 32f;

        /// <summary>
        /// Set by Create before Build runs, because Build hands these to the sub-panels; actions is
        /// the controller itself seen through ILobbyActions.
        /// </summary>
        LobbyModel model;
        ILobbyActions actions;
        MasterRoomController controller;
        ContentDatabase content;
        AssetService assets;

        Canvas canvas;
        ChatPanel chat;

        CanvasGroup frameGroup;
        CanvasGroup popupGroup;
        FocusHighlight focus;
        RectTransform contentArea;

        Text nameText;
        Text versionText;
        Text serverText;
        Button retryButton;
        Button practiceButton;
        Button quickButton;
        Button createButton;
        Button joinButton;

        PopupLayer popups;
        /// <summary>
        /// One Pop per content screen, each created hidden by SubPanel and shown only by
        /// RefreshScreen.
        /// </summary>
        Pop homePanel;
        Pop createPanel;
        Pop joinPanel;
        Pop roomPanel;
        Pop typesPanel;
        Pop tuningPanel;
        Pop creatorPanel;
        GameTypesPanel typesForm;
        TuningEditorPanel tuningForm;
        CharacterCreatorPanel creatorForm;
        Button typesButton;
        Button creatorButton;
        CreateGamePanel createForm;
        JoinGamePanel joinForm;
        RoomPanel room;

        public Canvas Canvas => canvas;
        public RoomPanel Room => room;
        public ChatPanel Chat => chat;
        public CreateGamePanel CreateForm => createForm;
        public JoinGamePanel JoinForm => joinForm;
        public GameTypesPanel TypesForm => typesForm;
        public TuningEditorPanel TuningForm => tuningForm;
        public CharacterCreatorPanel CreatorForm => creatorForm;
        public FocusHighlight Focus => focus;
        public Button PracticeButton => practiceButton;
        public bool FrameInteractable => frameGroup.interactable;
        public bool PopupsInteractable => popupGroup.interactable;

        /// <summary>
        /// Picks the control that keyboard or pad navigation should start from. While a popup is
        /// shown it returns the popup's default or null, never a control behind it. Otherwise
        /// CreateCustom and EditSettings share the create form's submit button, the editor screens
        /// use their own defaults, and any other screen uses Practice. If that control can't be
        /// used, it takes the last usable Selectable under the canvas that isn't an InputField, so
        /// focus doesn't land in a text box.
        /// </summary>
        public Selectable DefaultSelectable()
        {
            if (popups.Shown != null) return Usable(popups.DefaultControl) ? popups.DefaultControl : null;
            Selectable preferred = model.Screen == ContentScreen.CreateCustom || model.Screen == ContentScreen.EditSettings ? createForm.SubmitButton
                : model.Screen == ContentScreen.JoinCustom ? joinForm.DefaultButton
                : model.Screen == ContentScreen.Room ? room.DefaultButton
                : model.Screen == ContentScreen.GameTypes ? typesForm.DefaultButton
                : model.Screen == ContentScreen.TuningEditor ? tuningForm.DefaultButton
                : model.Screen == ContentScreen.CharacterCreator ? creatorForm.DefaultButton
                : practiceButton;
            if (Usable(preferred)) return preferred;
            return GetComponentsInChildren<Selectable>().LastOrDefault(s => Usable(s) && !(s is InputField));
        }

        /// <summary>
        /// IsInteractable also honours parent CanvasGroups, so controls inside frameGroup fail this
        /// test while Update has made the frame non-interactable.
        /// </summary>
        static bool Usable(Selectable s) { return s != null && s.isActiveAndEnabled && s.IsInteractable(); }

        /// <summary>
        /// The order matters: fields are assigned before Build, events are subscribed only after
        /// Build has made the panels the handlers touch, and OnChanged(All) fills every part once.
        /// </summary>
        public static MasterRoomView Create(Transform parent, MasterRoomController controller, ContentDatabase content, AssetService assets)
        {
            var canvas = UIFactory.CreateCanvas("MasterRoom", 15);
            canvas.transform.SetParent(parent, false);
            var view = canvas.gameObject.AddComponent<MasterRoomView>();
            view.canvas = canvas;
            view.controller = controller;
            view.model = controller.Model;
            view.actions = controller;
            view.content = content;
            view.assets = assets;
            view.Build();
            view.model.Changed += view.OnChanged;
            controller.RoomContentChanged += view.OnRoomContentChanged;
            view.OnChanged(LobbyChange.All);
            return view;
        }

        /// <summary>
        /// The null checks cover a view destroyed before Create assigned these fields.
        /// </summary>
        void OnDestroy()
        {
            if (model != null) model.Changed -= OnChanged;
            if (controller != null) controller.RoomContentChanged -= OnRoomContentChanged;
        }

        /// <summary>
        /// The room shows the controller's room content, which is kept apart from the player's own
        /// content.
        /// </summary>
        void OnRoomContentChanged(ContentDatabase db) { room.SetContent(db); }

        // The player's own content changed; the room keeps showing the room's content.
        public void SetContent(ContentDatabase db)
        {
            content = db;
            room.SetContent(controller.RoomContent);
            // The create form works from the player's own content.
            createForm.SetContent(db);
        }

        void Build()
        {
            var root = canvas.transform as RectTransform;

            // The backdrop fills the whole canvas and is created first, so everything after it
            // draws on top.
            UIFactory.Stretch(LobbyStyle.Panel("Backdrop", root, LobbyStyle.Backdrop, true).rectTransform);

            var main = LobbyStyle.Panel("MainPanel", root, LobbyStyle.MainPanel, false).rectTransform;
            UIFactory.Stretch(main);
            // Shrinks the main panel by 2.5% on both axes around its pivot.
            main.localScale = new Vector3(0.975f, 0.975f, 1f);
            // Update toggles this group to block every control in both columns while a popup or
            // menu is open.
            frameGroup = main.gameObject.AddComponent<CanvasGroup>();

            // Left column: the chat, with the options/exit band at its bottom.
            var left = UIFactory.Rect("LeftPanel", main);
            Anchor(left, 0f, 0f, LeftShare, 1f);
            chat = ChatPanel.Create(left, model, actions);
            var leftBand = UIFactory.Rect("LeftButtons", left);
            // The band is created after the chat under the same parent, so it draws over the
            // chat's bottom strip.
            Anchor(leftBand, 0f, 0f, 1f, BandShare);
            BuildLeftBand(leftBand);

            // Right column: the current screen, with its button band below.
            var right = UIFactory.Rect("RightPanel", main);
            Anchor(right, LeftShare, 0f, 1f, 1f);
            contentArea = LobbyStyle.Panel("GameLobbyPanel", right, LobbyStyle.Strip, false).rectTransform;
            // The screen area starts at BandShare, so screen panels never cover the right button
            // band.
            Anchor(contentArea, 0f, BandShare, 1f, 1f);
            var rightBand = UIFactory.Rect("RightButtons", right);
            Anchor(rightBand, 0f, 0f, 1f, BandShare);
            BuildRightBand(rightBand);

            // Every sub-panel is parented to contentArea and starts inactive.
            homePanel = SubPanel("HomePanel", LobbyStyle.Hex("00000000"));
            HomePanel.Build((RectTransform)homePanel.transform, model);

            createPanel = SubPanel("CreateCustomPanel", LobbyStyle.Hex("404040FA"));
            createForm = CreateGamePanel.Create((RectTransform)createPanel.transform, controller, content);

            joinPanel = SubPanel("JoinCustomGamePanel", LobbyStyle.Hex("404040FA"));
            joinForm = JoinGamePanel.Create((RectTransform)joinPanel.transform, actions);

            roomPanel = SubPanel("LobbyPanel", LobbyStyle.Hex("00000032"));
            room = RoomPanel.Create((RectTransform)roomPanel.transform, model, actions, content, assets);

            // The editor screens: Game Types, Tuning and Character Creator
            typesPanel = SubPanel("GameTypesPanel", LobbyStyle.Hex("404040FA"));
            typesForm = GameTypesPanel.Create((RectTransform)typesPanel.transform, controller);
            tuningPanel = SubPanel("TuningEditorPanel", LobbyStyle.Hex("404040FA"));
            tuningForm = TuningEditorPanel.Create((RectTransform)tuningPanel.transform, controller);
            creatorPanel = SubPanel("CharacterCreatorPanel", LobbyStyle.Hex("404040FA"));
            creatorForm = CharacterCreatorPanel.Create((RectTransform)creatorPanel.transform, controller, assets, content);

            // Created last under the root, so popups draw above the main panel; popupGroup lets
            // Update disable them while a menu is open.
            popups = PopupLayer.Create(root, model, actions);
            popupGroup = popups.gameObject.AddComponent<CanvasGroup>();
            focus = FocusHighlight.Add(canvas);
        }

        Pop SubPanel(string name, Color color)
        {
            // The last argument is true only when the color's alpha is above zero.
            var image = LobbyStyle.Panel(name, contentArea, color, color.a > 0f);
            UIFactory.Stretch(image.rectTransform);
            // The Pop is added while the object is still active, then the object is deactivated so
            // the screen stays hidden until its Show.
            var pop = Pop.Add(image.gameObject, 0.925f);
            image.gameObject.SetActive(false);
            return pop;
        }

        static void Anchor(RectTransform rt, float x0, float y0, float x1, float y1)
        {
            rt.anchorMin = new Vector2(x0, y0);
            rt.anchorMax = new Vector2(x1, y1);
            // Zero offsets make the rect fill exactly the box its anchors span.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        // The button bands: wide buttons in columns and rows, counted from the band's
        // left or right edge.
        static Button BandButton(RectTransform band, string label, System.Action onClick, bool fromRight, int column, int row)
        {
            var b = LobbyStyle.Button(label.Replace(" ", ""), band, label, onClick, 19);
            // Columns are 182 apart (170 wide plus a 12 gap): centres sit 105, 287 and 469 in from
            // the edge. Rows are 38 apart (32 high plus 6), at 28 and 66 below the top. With
            // fromRight the x offset is negated, so columns count leftward from the right edge.
            float inset = 105f + column * 182f;
            UIFactory.Place(b.transform as RectTransform, new Vector2(fromRight ? 1f : 0f, 1f), new Vector2(0.5f, 0.5f),
                new Vector2(fromRight ? -inset : inset, -28f - row * 38f), new Vector2(BandButtonW, BandButtonH));
            return b;
        }

        void BuildLeftBand(RectTransform band)
        {
            // Options and Exit are stacked in the first column from the left edge.
            BandButton(band, "Options", actions.ToggleOptions, false, 0, 0);
            BandButton(band, "Exit", actions.Exit, false, 0, 1);

            // Each status line is on its own row.
            nameText = LobbyStyle.Text("PlayerName", band, "", 22, LobbyStyle.ShellText, TextAnchor.UpperRight);
            UIFactory.Place(nameText.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-10f, -12f), new Vector2(420f, 30f));
            versionText = LobbyStyle.Text("Version", band, "", 22, LobbyStyle.ShellText, TextAnchor.UpperRight);
            UIFactory.Place(versionText.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-10f, -42f), new Vector2(420f, 30f));
            // The server line shows a tip: why you are offline, or which server you are on.
            serverText = LobbyStyle.Text("Server", band, "", 17, LobbyStyle.ShellText, TextAnchor.UpperRight);
            UIFactory.Place(serverText.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-10f, -78f), new Vector2(520f, 26f));
            // Turns on raycasts so pointer hover reaches this Text and HoverTip can react.
            serverText.raycastTarget = true;
            // The tip is built when shown: the offline reason when Offline, address and ping when
            // Online, and otherwise only the address.
            HoverTip.Add(serverText, () => model.Connection == ServerStatus.Offline ? model.OfflineReason
                : model.Online ? $"{model.ServerAddress} · ping {model.PingMs} ms" : model.ServerAddress);

            // RefreshIdentity decides whether this button is visible.
            retryButton = LobbyStyle.Button("Retry", band, "Retry now", actions.RetryConnect, 16);
            UIFactory.Place(retryButton.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-10f, -110f), new Vector2(120f, 28f));
        }

        void BuildRightBand(RectTransform band)
        {
            // From the right edge: column 0 holds Quick Match and Join Custom, column 1 Practice
            // and Create Custom, column 2 Game Types and Fighter Editor.
            practiceButton = BandButton(band, "Practice", actions.Practice, true, 1, 0);
            quickButton = BandButton(band, "Quick Match", actions.QuickMatch, true, 0, 0);
            createButton = BandButton(band, "Create Custom", actions.OpenCreate, true, 1, 1);
            joinButton = BandButton(band, "Join Custom", actions.OpenJoin, true, 0, 1);
            typesButton = BandButton(band, "Game Types", actions.OpenGameTypes, true, 2, 0);
            // Goes to the controller directly, since OpenCreator is not called through
            // ILobbyActions.
            creatorButton = BandButton(band, "Fighter Editor", controller.OpenCreator, true, 2, 1);
            // Every tip below reads the model or controller when it appears, so it follows state
            // changes without a refresh.
            HoverTip.Add(creatorButton, () => controller.Workspace == null
                ? "Custom content isn't available in this game"
                : "Change the game's fighters or make your own: build their moves step by step, set their stats, look and every number. No coding needed");
            HoverTip.Add(typesButton, () => model.InRoom
                ? "Your game types, without leaving the room: the host can switch the room to one, and saving the room's type's numbers updates the room"
                : "Make your own game types: change numbers, scripts and art");
            HoverTip.Add(practiceButton, () => model.InRoom ? "Leave the game room first." : "Try any fighter against sparring bots");
            // WhyNot methods return null when the action is allowed and a reason otherwise; the
            // reason replaces the default text.
            HoverTip.Add(quickButton, () => actions.WhyNotQuickMatch() ?? "Jump into the first open game on the server");
            // Outside a room the tip depends on WhyNotCreateOnline: null means hosting on the
            // server is also possible.
            HoverTip.Add(createButton, () => model.InRoom ? "Leave the game room first."
                : actions.WhyNotCreateOnline() == null ? "Host a game on the server or on this PC" : "Host a game on this PC, for your network or with bots");
            HoverTip.Add(joinButton, () => actions.WhyNotOpenJoin() ?? "Browse the server's games and the games on your network");
        }

        void OnChanged(LobbyChange change)
        {
            // LobbyChange is a set of flags, and a branch runs when any of its flags is present;
            // the All sent by Create runs every branch.
            if ((change & (LobbyChange.Connection | LobbyChange.Identity)) != 0) RefreshIdentity();
            if ((change & (LobbyChange.Connection | LobbyChange.Screen | LobbyChange.Room | LobbyChange.Pending)) != 0) RefreshButtons();
            if ((change & (LobbyChange.Screen | LobbyChange.Room)) != 0) RefreshScreen();
            // The room panel updates in place.
            if ((change & (LobbyChange.Screen | LobbyChange.Room)) != 0 && model.Screen == ContentScreen.Room) room.Refresh();
            if ((change & (LobbyChange.Connection | LobbyChange.Directory | LobbyChange.Pending)) != 0 && model.Screen == ContentScreen.JoinCustom) joinForm.Refresh();
            if ((change & (LobbyChange.Connection | LobbyChange.Room | LobbyChange.Directory | LobbyChange.Pending)) != 0 && model.Screen == ContentScreen.GameTypes) typesForm.Refresh();
            if ((change & (LobbyChange.Connection | LobbyChange.Chat | LobbyChange.Room)) != 0) chat.Refresh();
            if ((change & (LobbyChange.Connection | LobbyChange.Screen)) != 0 && model.Screen == ContentScreen.Home)
                HomePanel.Refresh((RectTransform)homePanel.transform, model);
            // Popups refresh on Popups and Identity changes.
            if ((change & (LobbyChange.Popups | LobbyChange.Identity)) != 0) popups.Refresh();
        }

        void RefreshIdentity()
        {
            // An empty or null name shows nothing rather than a bare greeting.
            SafeText.Set(nameText, string.IsNullOrEmpty(model.PlayerName) ? "" : "Hi, " + model.PlayerName);
            SafeText.Set(versionText, "Version: " + model.Version);
            switch (model.Connection)
            {
                // The server address and name pass through SafeText.Clean before display. Every
                // status other than Connecting and Online falls to the offline text, and a
                // RetrySeconds of 0 shows plain "Offline".
                case ServerStatus.Connecting: serverText.text = $"○ Connecting to {SafeText.Clean(model.ServerAddress, false)}…"; serverText.color = LobbyStyle.ShellText; break;
                case ServerStatus.Online: serverText.text = $"● {model.ConnectionKind} · {SafeText.Clean(model.ServerName, false)} · {model.OnlineCount} online"; serverText.color = LobbyStyle.Hex("1F5E23"); break;
                default: serverText.text = model.RetrySeconds > 0 ? $"○ Offline · retrying in {model.RetrySeconds}s" : "○ Offline"; serverText.color = LobbyStyle.Hex("7A1E14"); break;
            }
            // Retry appears only when offline and a player name is set.
            retryButton.gameObject.SetActive(model.Connection == ServerStatus.Offline && !string.IsNullOrEmpty(model.PlayerName));
        }

        void RefreshButtons()
        {
            // Practice and Create need the player outside a room; the editors need a Workspace;
            // Quick Match and Join need their WhyNot check to return null.
            bool free = !model.InRoom;
            practiceButton.interactable = free;
            createButton.interactable = free;
            typesButton.interactable = controller.Workspace != null;
            creatorButton.interactable = controller.Workspace != null;
            quickButton.interactable = actions.WhyNotQuickMatch() == null;
            joinButton.interactable = actions.WhyNotOpenJoin() == null;
        }

        /// <summary>
        /// Remembers the screen last laid out, so RefreshScreen acts only on a real screen change;
        /// it starts as the enum cast from -1 for the first comparison.
        /// </summary>
        ContentScreen shownScreen = (ContentScreen)(-1);
        void RefreshScreen()
        {
            if (model.Screen == shownScreen) return;
            var old = shownScreen;
            shownScreen = model.Screen;

            // All panels are hidden first, so at most one is visible after the switch.
            homePanel.Hide(); createPanel.Hide(); joinPanel.Hide(); roomPanel.Hide();
            typesPanel.Hide(); tuningPanel.Hide(); creatorPanel.Hide();
            // Each panel is shown before it is filled: a label under an inactive object isn't found.
            switch (model.Screen)
            {
                case ContentScreen.CharacterCreator:
                    creatorPanel.Show();
                    creatorForm.Open();
                    break;
                case ContentScreen.GameTypes:
                    typesPanel.Show();
                    typesForm.Open();
                    break;
                case ContentScreen.TuningEditor:
                    tuningPanel.Show();
                    tuningForm.Open();
                    break;
                case ContentScreen.CreateCustom:
                case ContentScreen.EditSettings:
                    bool edit = model.Screen == ContentScreen.EditSettings;
                    createPanel.Show();
                    // EditSettings opens the room's settings, which are null without a room, and
                    // is read-only when the controller says so; CreateCustom opens the
                    // controller's form settings and is always editable.
                    createForm.Open(edit ? model.Room?.Settings : controller.FormSettings(), edit, edit && controller.SettingsReadOnly);
                    break;
                case ContentScreen.JoinCustom:
                    joinPanel.Show();
                    joinForm.Open();
                    break;
                case ContentScreen.Room:
                    roomPanel.Show();
                    room.Refresh();
                    // Back from the room's settings: show the room at full size at once.
                    if (old == ContentScreen.EditSettings) roomPanel.transform.localScale = Vector3.one * roomPanel.Target;
                    break;
                // Home and any screen not listed show the home panel.
                default:
                    homePanel.Show();
                    HomePanel.Refresh((RectTransform)homePanel.transform, model);
                    break;
            }
        }

        void Update()
        {
            // The frame is usable only with no top popup and no menu; popups are usable unless a
            // menu is open. Each property is written only when it must change.
            bool menuOpen = controller.MenuOpen;
            bool wantFrame = model.TopPopup == null && !menuOpen;
            if (frameGroup.interactable != wantFrame) frameGroup.interactable = wantFrame;
            if (popupGroup.interactable == menuOpen) popupGroup.interactable = !menuOpen;

            // Enter submits the popups.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) popups.Submit();

            // An arrow, Tab or the pad's stick with nothing focused gives the focus to the screen's default
            // control; once something is focused the event system moves it itself. An open menu keeps its own.
            var events = UnityEngine.EventSystems.EventSystem.current;
            // Runs when nothing is selected or the selected object has gone inactive, so focus
            // lost to a hidden panel is recovered too.
            if (events != null && !menuOpen
                && (events.currentSelectedGameObject == null || !events.currentSelectedGameObject.activeInHierarchy)
                && (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow)
                    || Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.RightArrow)
                    || Input.GetKeyDown(KeyCode.Tab) || GamepadInput.NavigatePressed))
            {
                // DefaultSelectable can return null, for example when a shown popup's default is
                // unusable; then the selection stays empty.
                Selectable first = DefaultSelectable();
                if (first != null) events.SetSelectedGameObject(first.gameObject);
            }
        }
    }
}
