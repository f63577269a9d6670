/*
 * Shows the lobby's topmost popup request from the model as one panel over a full-screen dimmer,
 * and turns each button, field, toggle and slider on it into a call on the lobby actions. Create
 * builds the holder and the hidden dimmer once; Refresh is then called whenever the model may have
 * changed, and it rebuilds the panel only when a different request is on top, otherwise patching
 * text in place so typing and selection survive. Rebuild destroys the old panel, records what it
 * was built from, and hands off by kind to one builder, which also sets the control to select
 * first. The builders share the Heading, Label, Place and Switch helpers, all laid out against the
 * fixed Width.
 */
using System;
using System.Linq;
using CyleMex.Client;
using CyleMex.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyleMex.Game
{
    // A dimmed overlay with one popup panel near the top of the screen.
    public sealed class PopupLayer : MonoBehaviour
    {
        /// <summary>
        /// Panel width in canvas units; headings and texts are inset from it, for example Width -
        /// 60 = 640 and Width - 80 = 620.
        /// </summary>
        private const float Width = 700f;
        /// <summary>
        /// Indexed by the integer value of PredictionLevel, both for the option labels and for the
        /// matching entry in PredictionHints, so both arrays must follow that enum's order and have
        /// the same length.
        /// </summary>
        private static readonly string[] PredictionLabels = new[] {"Off", "Walking", "Abilities", "Everything"};
        private static readonly string[] PredictionHints = new[]
        {
            "Off: everything you do shows when the server says so, a round trip after you press.",
            "Walking: you move the moment you press; your abilities wait for the server.",
            "Abilities (recommended): walking and abilities happen the moment you press.",
            "Everything: your shots too fly and hit at once (the server can still say they missed).",
        };

        private LobbyModel model;
        private ILobbyActions actions;
        private Image dimmer;
        private RectTransform panel;
        private Pop pop;
        /// <summary>
        /// The request the panel was last built for; null while nothing is shown and the dimmer is
        /// hidden.
        /// </summary>
        private PopupRequest shown;
        private InputField nameField;
        private Text validation;
        private Text waitingHeading;
        /// <summary>
        /// Title the waiting heading was last set from, so Refresh replaces the heading only when
        /// the title really changes.
        /// </summary>
        private string builtTitle;
        /// <summary>
        /// Control to select after each rebuild, exposed as DefaultControl; it stays null for kinds
        /// whose builder sets none, such as Waiting.
        /// </summary>
        private Selectable first;

        // The panel last built, by exactly what it shows. A pump that confirms something does not change the popup
        // underneath it; rebuilding then would throw away whatever was being typed in there.
        private string builtName;
        private string builtServer;
        private string builtMessage;

        public PopupRequest Shown => shown;
        public Selectable DefaultControl => first;

        /// <summary>
        /// The dimmer is created as the holder's first child, so every panel Rebuild adds later
        /// under the same holder draws above it.
        /// </summary>
        public static PopupLayer Create(RectTransform root, LobbyModel model, ILobbyActions actions)
        {
            var holder = UIFactory.Stretch(UIFactory.Rect("PopupHolder", root), 0);
            var layer = holder.gameObject.AddComponent<PopupLayer>();
            layer.model = model;
            layer.actions = actions;

            layer.dimmer = LobbyStyle.Panel("ScreenPanel", holder, LobbyStyle.Dimmer, true);
            UIFactory.Stretch(layer.dimmer.rectTransform, 0);
            layer.dimmer.gameObject.SetActive(false);
            return layer;
        }

        /// <summary>
        /// Call after any model change; when the top request is the same one already shown, only
        /// the cheap in-place updates below run.
        /// </summary>
        public void Refresh()
        {
            var next = model.TopPopup;
            // The same request, or still none; a null-to-null call returns at once.
            if (next == shown)
            {
                if (shown == null)
                {
                    return;
                }

                // Options has to be redrawn when something it shows changes from somewhere else (a name saved elsewhere),
                // but not when this panel's own questions come and go above it.
                if (shown.Kind == PopupKind.Options && (actions.Profile.name != builtName || actions.ServerAddress != builtServer))
                {
                    Rebuild();
                    return;
                }

                // For the name popup only the validation text is replaced, so the name already
                // typed and the field's focus are kept.
                if (shown.Kind == PopupKind.Name && shown.Message != builtMessage && validation != null)
                {
                    builtMessage = shown.Message;
                    SafeText.Set(validation, shown.Message);
                    return;
                }

                // A waiting popup may change its title while open; a null title falls back to the
                // default heading.
                if (shown.Kind == PopupKind.Waiting && waitingHeading != null && shown.Title != builtTitle)
                {
                    builtTitle = shown.Title;
                    SafeText.Set(waitingHeading, shown.Title ?? "Please wait…");
                }
                return;
            }

            // A different request, or none, is now on top, so the panel is built again from
            // scratch.
            shown = next;
            Rebuild();
        }

        /// <summary>
        /// Rebuilds the whole panel for `shown`, or just hides the dimmer when `shown` is null.
        /// </summary>
        private void Rebuild()
        {
            if (panel != null)
            {
                Destroy(panel.gameObject);
            }
            panel = null;
            nameField = null;
            waitingHeading = null;
            first = null;
            // The snapshot is taken before the early return, so Refresh always compares against
            // what the last rebuild saw, even when nothing was shown.
            builtName = actions.Profile.name;
            builtServer = actions.ServerAddress;
            builtMessage = shown?.Message;

            // The dimmer is visible exactly while a request is shown, which also covers the screen
            // behind the panel.
            dimmer.gameObject.SetActive(shown != null);
            if (shown == null)
            {
                return;
            }

            // Fixed panel height per kind; every other kind, Error and Info included, gets the
            // default 300.
            float height;
            switch (shown.Kind)
            {
                case PopupKind.Name: height = 330; break;
                case PopupKind.Options: height = 796; break;
                case PopupKind.Waiting: height = 200; break;
                case PopupKind.Report: height = 370; break;
                default: height = 300; break;
            }

            var backing = LobbyStyle.Panel("PopupPanel", transform, LobbyStyle.PopupFill, true);
            panel = backing.rectTransform;
            // Anchored and pivoted at the top centre, so the panel hangs 74 units below the top
            // edge and grows downward by its height.
            UIFactory.Place(panel, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -74), new Vector2(Width, height));

            switch (shown.Kind)
            {
                case PopupKind.Name: BuildName(); break;
                case PopupKind.Options: BuildOptions(); break;
                case PopupKind.Waiting: BuildWaiting(); break;
                case PopupKind.Report: BuildReport(); break;
                default: BuildMessage(); break;
            }

            // The panel is deactivated right after Pop is attached and then shown through
            // pop.Show, so it appears through Pop rather than already visible.
            pop = Pop.Add(panel.gameObject, 1f);
            panel.gameObject.SetActive(false);
            pop.Show();

            // Puts keyboard and pad navigation on the builder's chosen control; without an
            // EventSystem nothing is selected.
            if (first != null && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(first.gameObject);
            }
        }

        // Enter confirms the name while that popup is open.
        public void Submit()
        {
            // Submitting has no effect for any kind other than the name popup.
            if (shown != null && shown.Kind == PopupKind.Name)
            {
                SubmitName();
            }
        }

        /// <summary>
        /// A wrapping title 40 units tall, top-anchored at y below the panel's top edge.
        /// </summary>
        private Text Heading(string text, float y)
        {
            var title = LobbyStyle.Text("Heading", panel, text, 26, LobbyStyle.ButtonText, TextAnchor.UpperCenter);
            title.horizontalOverflow = HorizontalWrapMode.Wrap;
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, y), new Vector2(Width - 60, 40));
            return title;
        }

        private void CornerClose()
        {
            // The corner close answers the shown request with false, like a No; the lambda reads
            // `shown` when clicked, not when built.
            var close = LobbyStyle.CloseX("CloseButton", panel, () => actions.Answer(shown, false), LobbyStyle.DarkButton, 30);
            UIFactory.Place(close.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-8, -8), new Vector2(44, 44));
        }

        // ----- The name -----

        private void BuildName()
        {
            Heading("Hey there! What's your fighter name?", -60);

            nameField = LobbyStyle.Input("NameInputField", panel, model.PlayerName, 16, 19, "...");
            nameField.lineType = InputField.LineType.SingleLine;
            first = nameField;
            UIFactory.Place(nameField.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-50, -150), new Vector2(400, 44));

            var save = LobbyStyle.DarkButtonOf("SendButton", panel, "Save", SubmitName, 19);
            UIFactory.Place(save.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(210, -150), new Vector2(100, 44));

            // Starts with the request's own message, or empty when it has none; later complaints
            // replace it.
            validation = LobbyStyle.Text("ValidationText", panel, shown.Message ?? "", 19, LobbyStyle.Hex("D00000"), TextAnchor.UpperCenter);
            UIFactory.Place(validation.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -212), new Vector2(Width - 60, 30));

            var hint = LobbyStyle.Text("Hint", panel, "3 to 16 letters, digits, spaces or _ - . '", 18, LobbyStyle.Hex("5A5A5A"), TextAnchor.UpperCenter);
            UIFactory.Place(hint.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -250), new Vector2(Width - 60, 26));

            // A required name popup gets no close button, so Save or Enter is the only way on from
            // it.
            if (!shown.Required)
            {
                CornerClose();
            }

            // Focuses the field so the player can type at once.
            nameField.ActivateInputField();
        }

        private void SubmitName()
        {
            // Guards against Submit arriving after a rebuild cleared the field.
            if (nameField == null)
            {
                return;
            }

            // A non-null result is a complaint shown under the field, with focus put back for
            // another try; on null nothing changes here, and closing the popup is left to the
            // model through Refresh.
            var complaint = actions.SubmitName(nameField.text);
            if (complaint != null && validation != null)
            {
                SafeText.Set(validation, complaint);
                nameField.ActivateInputField();
            }
        }

        // ----- A message / Yes-No -----

        private void BuildMessage()
        {
            // Error kind uses red message text and defaults its title to "Error"; other kinds
            // default to an empty title.
            bool error = shown.Kind == PopupKind.Error;
            Heading(shown.Title ?? (error ? "Error" : ""), -40);

            var text = LobbyStyle.Text("Message", panel, "", 20, error ? LobbyStyle.Hex("D00000") : LobbyStyle.ButtonText, TextAnchor.MiddleCenter);
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            SafeText.Set(text, shown.Message);
            UIFactory.Place(text.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -100), new Vector2(Width - 80, 110));

            // Error and Info get a single button answering true, labelled by Yes or "Close"; every
            // other kind gets No on the left and Yes on the right.
            if (error || shown.Kind == PopupKind.Info)
            {
                var ok = LobbyStyle.DarkButtonOf("CloseButton", panel, shown.Yes ?? "Close", () => actions.Answer(shown, true), 19);
                UIFactory.Place(ok.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 30), new Vector2(160, 42));
                first = ok;
            }
            else
            {
                var no = LobbyStyle.DarkButtonOf("NoButton", panel, shown.No ?? "Cancel", () => actions.Answer(shown, false), 19);
                UIFactory.Place(no.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-95, 30), new Vector2(160, 42));
                // No is selected first, so pressing submit straight away does not confirm.
                first = no;
                var yes = LobbyStyle.DarkButtonOf("YesButton", panel, shown.Yes ?? "OK", () => actions.Answer(shown, true), 19);
                UIFactory.Place(yes.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(95, 30), new Vector2(160, 42));
            }
        }

        private void BuildReport()
        {
            // Captured locally so the reason, note and answer lambdas keep pointing at this
            // request even after `shown` moves on.
            var request = shown;
            Heading(request.Title ?? "Report", -30);
            CornerClose();

            var blurb = LobbyStyle.Text("Message", panel, "", 19, LobbyStyle.ButtonText, TextAnchor.UpperCenter);
            blurb.horizontalOverflow = HorizontalWrapMode.Wrap;
            SafeText.Set(blurb, request.Message);
            UIFactory.Place(blurb.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -80), new Vector2(Width - 80, 64));

            var reasons = new (ReportReason Value, string Text, string Tooltip)[]
            {
                (ReportReason.ExplicitImages, "Explicit images", "Sexual or explicit images, or anything involving children"),
                (ReportReason.Offensive, "Offensive", "Hateful, violent or otherwise offensive"),
                (ReportReason.BreaksTheGame, "Breaks the game", "It crashes, breaks the game or cheats"),
                (ReportReason.Other, "Other", "Something else (say what in the note)"),
            };

            var buttons = new Button[reasons.Length];
            float width = 150, gap = 10;
            // Centres the row: with 4 buttons the total is 4*150 + 3*10 = 630, so startX = -315 +
            // 75 = -240, giving centres at -240, -80, 80 and 240.
            float startX = -(reasons.Length * width + (reasons.Length - 1) * gap) / 2 + width / 2;
            for (int i = 0; i < reasons.Length; i++)
            {
                // Copied per iteration so each button's lambda and tooltip keep their own reason.
                var reason = reasons[i].Value;
                var tip = reasons[i].Tooltip;
                buttons[i] = LobbyStyle.Button("Reason_" + reason, panel, reasons[i].Text, () =>
                {
                    // The choice is stored on the request itself; the loop below then recolours
                    // every button against it.
                    request.Reason = reason;
                    // Highlight the chosen one, dim the rest.
                    for (int j = 0; j < buttons.Length; j++)
                    {
                        bool on = reasons[j].Value == request.Reason;
                        buttons[j].targetGraphic.color = on ? LobbyStyle.DarkButton : LobbyStyle.ButtonFill;
                        buttons[j].GetComponentInChildren<Text>().color = on ? LobbyStyle.DarkButtonText : LobbyStyle.ButtonText;
                    }
                }, 16);
                UIFactory.Place(buttons[i].transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f), new Vector2(startX + i * (width + gap), -178), new Vector2(width, 36));
                HoverTip.Add(buttons[i], () => tip);
            }

            // Show the reason already held by the request.
            for (int i = 0; i < reasons.Length; i++)
            {
                // Highlights the request's existing reason when the panel is built; if it matches
                // none of the four, every button stays dim.
                bool on = reasons[i].Value == request.Reason;
                buttons[i].targetGraphic.color = on ? LobbyStyle.DarkButton : LobbyStyle.ButtonFill;
                buttons[i].GetComponentInChildren<Text>().color = on ? LobbyStyle.DarkButtonText : LobbyStyle.ButtonText;
            }
            var note = LobbyStyle.Input("NoteField", panel, request.Note ?? "", 120, 19, "anything to add (optional)");
            note.lineType = InputField.LineType.SingleLine;
            // The note is written back on every keystroke, with null stored as an empty string.
            note.onValueChanged.AddListener(value => request.Note = value ?? "");
            UIFactory.Place(note.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f), new Vector2(0, -236), new Vector2(Width - 100, 38));

            var no = LobbyStyle.DarkButtonOf("NoButton", panel, request.No ?? "Cancel", () => actions.Answer(request, false), 19);
            UIFactory.Place(no.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-95, 26), new Vector2(160, 42));
            // The first reason button, not Cancel, takes the initial selection.
            first = buttons[0];

            var yes = LobbyStyle.DarkButtonOf("YesButton", panel, request.Yes ?? "Report", () => actions.Answer(request, true), 19);
            UIFactory.Place(yes.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(95, 26), new Vector2(160, 42));
        }

        private void BuildWaiting()
        {
            waitingHeading = Heading(shown.Title ?? "Please wait…", -50);
            // Recorded so Refresh can tell when the waiting title changes.
            builtTitle = shown.Title;
            var spinner = LobbyStyle.Panel("Spinner", panel, LobbyStyle.DarkButton, false);
            UIFactory.Place(spinner.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f), new Vector2(0, -130), new Vector2(26, 26));
            // The spinner turns on unscaled time, so it keeps moving while the game is paused.
            spinner.gameObject.AddComponent<Spinner>();
        }

        // ----- Options -----

        private void BuildOptions()
        {
            // Rows run downward from y = -90 by fixed steps, each with a label in the left column
            // and controls from x = 230.
            var profile = actions.Profile;
            Heading("Options", -24);
            CornerClose();

            float y = -90;
            Label("Fighter name", y);
            // The name is only displayed here; changing it goes through actions.ChangeName, and
            // once the profile name differs from builtName, Refresh rebuilds this panel.
            var name = LobbyStyle.Text("Name", panel, profile.name ?? "", 19, LobbyStyle.ButtonText, TextAnchor.MiddleLeft);
            UIFactory.Place(name.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(230, y), new Vector2(260, 34));
            var change = LobbyStyle.Button("ChangeName", panel, "Change…", () => actions.ChangeName(), 19);
            Place(change, 540, y, 120);
            first = change;

            y -= 56;
            Label("Server", y);
            var server = LobbyStyle.Input("ServerField", panel, actions.ServerAddress, 64, 19, "...");
            server.lineType = InputField.LineType.SingleLine;
            Place(server, 230, y, 300);
            // The server field's text is read only when Connect is pressed, so typing alone
            // changes nothing.
            Place(LobbyStyle.Button("ApplyServer", panel, "Connect", () => actions.SetServer(server.text), 19), 540, y, 120);
            y -= 38;
            Place(LobbyStyle.Button("ResetServer", panel, "Default server", () => actions.ResetServer(), 16), 230, y, 160, 28);

            // Local copies shared by the three slider lambdas; each lambda updates its own copy
            // and passes all three, so every call carries the latest of each. Moving master to 7
            // and then music to 4 calls SetVolume(7, 4, effects).
            int master = profile.masterVolume;
            int music = profile.musicVolume;
            int effects = profile.effectsVolume;

            y -= 60;
            Label("Master volume", y);
            // Each slider runs from 0 to 10 steps, shown through Percent.
            Place(OnLight(LobbyStyle.Slider("Master", panel, 0, 10, master,
                v => actions.SetVolume(master = v, music, effects), Percent)), 230, y, 300, 30);
            y -= 48;
            Label("Music volume", y);
            Place(OnLight(LobbyStyle.Slider("Music", panel, 0, 10, music,
                v => actions.SetVolume(master, music = v, effects), Percent)), 230, y, 300, 30);
            y -= 48;
            Label("Effects volume", y);
            Place(OnLight(LobbyStyle.Slider("Effects", panel, 0, 10, effects,
                v => actions.SetVolume(master, music, effects = v), Percent)), 230, y, 300, 30);

            y -= 52;
            var fullscreen = LobbyStyle.Toggle("Fullscreen", panel, "Fullscreen", profile.fullscreen, actions.SetFullscreen, 196);
            fullscreen.GetComponentInChildren<Text>().color = LobbyStyle.ButtonText;
            Place(fullscreen, 30, y, 240, 34);
            Place(LobbyStyle.Button("Controls", panel, "Controls…", () => actions.OpenControls(), 19), 300, y, 150);

            y -= 44;
            Switch("ScreenShake", "Screen shake", profile.screenShake, actions.SetScreenShake, 30, y);
            Switch("Rumble", "Pad rumble", profile.rumble, actions.SetRumble, 370, y);
            y -= 44;
            Switch("Vsync", "VSync", profile.vsync, actions.SetVsync, 30, y);
            Switch("ShowFps", "Show FPS", profile.showFps, actions.SetShowFps, 370, y);

            // Online options start one row below the last pair of switches.
            BuildOnlineOptions(profile.Policy, y - 52);

            var exit = LobbyStyle.DarkButtonOf("ExitButton", panel, "Exit", () => actions.Exit(), 19);
            UIFactory.Place(exit.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-24, 22), new Vector2(110, 40));
        }

        private void Switch(string name, string label, bool on, Action<bool> set, float x, float y)
        {
            var toggle = LobbyStyle.Toggle(name, panel, label, on, set, 196);
            toggle.GetComponentInChildren<Text>().color = LobbyStyle.ButtonText;
            Place(toggle, x, y, 240, 34);
        }

        /// <summary>
        /// Allowed extra test ping values in milliseconds; the option index maps straight into this
        /// array.
        /// </summary>
        private static readonly int[] TestPings = {0, 50, 100, 150, 200, 300};

        // Prediction, custom content and the test ping, with an explanation under the prediction choice.
        private void BuildOnlineOptions(ContentPolicy policy, float y)
        {
            Label("Prediction", y);
            // The hint shows the explanation for the current prediction level and is later placed
            // on its own row below the choice.
            var hint = LobbyStyle.Text("PredictionHint", panel, PredictionHints[(int)policy.Prediction], 16, LobbyStyle.ButtonText, TextAnchor.MiddleLeft);
            var prediction = LobbyStyle.Options("Prediction", panel, PredictionLabels, (int)policy.Prediction,
                i =>
                {
                    actions.SetPrediction((PredictionLevel)i);
                    // Rebuilding the card here would lose the current selection (see Refresh), so only the explanation changes.
                    SafeText.Set(hint, PredictionHints[i]);
                }, 96);
            Place(prediction, 230, y, 420, 34);
            // Each option button gets its own explanation as a tooltip.
            for (int i = 0; i < PredictionHints.Length; i++)
            {
                string tip = PredictionHints[i];
                // On the choice itself too: lingering on "Walking" should answer, not repeat the label.
                HoverTip.Add(prediction.OptionButton(i), () => tip);
            }

            y -= 32;
            UIFactory.Place(hint.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(30, y), new Vector2(Width - 60, 26));

            y -= 40;
            var block = LobbyStyle.Toggle("BlockCustomScripts", panel, "Block custom scripts", policy.BlockCustomScripts, actions.SetBlockCustomScripts, 196);
            block.GetComponentInChildren<Text>().color = LobbyStyle.ButtonText;
            Place(block, 30, y, 280, 34);

            y -= 48;
            Label("Custom art", y);
            Place(LobbyStyle.Options("CustomArt", panel, new[] {"Show", "Ask", "Hide"}, (int)policy.CustomArt,
                i => actions.SetCustomArt((CustomArtMode)i), 90), 230, y, 290, 34);

            y -= 48;
            Label("Test: extra ping", y);
            // IndexOf gives -1 when the current ping is not in the list, say 75, and the choice
            // then shows "Off" without calling SetTestPing.
            int ping = Array.IndexOf(TestPings, actions.TestPingMs);
            // Labels read "Off", "50", "100", "150", "200", "300".
            Place(LobbyStyle.Options("TestPing", panel, TestPings.Select(ms => ms == 0 ? "Off" : ms.ToString()).ToArray(),
                ping < 0 ? 0 : ping, i => actions.SetTestPing(TestPings[i]), 56), 230, y, 380, 34);
        }

        /// <summary>
        /// Maps slider steps to a percentage, for example 7 gives "70%".
        /// </summary>
        private static string Percent(int tenths)
        {
            return (tenths * 10) + "%";
        }

        // Recolours the slider's value text to the lobby's text colour.
        private static Slider OnLight(Slider slider)
        {
            // Recolours the slider's child named "Value"; the slider is returned so the call can
            // wrap Place.
            slider.transform.Find("Value").GetComponent<Text>().color = LobbyStyle.ButtonText;
            return slider;
        }

        /// <summary>
        /// Left-column label at x = 30, 190 wide, leaving room before the controls start at x =
        /// 230.
        /// </summary>
        private void Label(string text, float y)
        {
            var label = LobbyStyle.Text("Label_" + text, panel, text, 19, LobbyStyle.ButtonText, TextAnchor.MiddleLeft);
            UIFactory.Place(label.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(30, y), new Vector2(190, 34));
        }

        private static void Place(Component c, float x, float y, float width, float height = 36)
        {
            // Anchored to the panel's top-left with a left-middle pivot, so x is the left edge and
            // y the vertical centre below the top; height defaults to 36.
            UIFactory.Place((RectTransform)c.transform, new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(x, y), new Vector2(width, height));
        }
    }
}
