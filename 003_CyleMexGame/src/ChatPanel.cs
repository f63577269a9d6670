/*
 * Builds the lobby's chat area (a channel tab strip, a scrolling list of rows, and a single-line
 * input with a Send button) and keeps it in step with LobbyModel. Refresh reads the model's
 * current tab and that tab's ChatLog. It compares the log's Resets and Added counters with the
 * values it last drew, and either appends only the new rows or clears and rebuilds the list.
 * Scrolling to the end is deferred: Refresh only sets stickToBottom, and LateUpdate applies it
 * once after forcing a canvas layout pass. Tab clicks and sent messages go out through
 * ILobbyActions; this panel never changes the model itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyleMex.Net;
using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>The lobby's left-hand chat. The log itself lives on LobbyModel.</summary>
    public sealed class ChatPanel : MonoBehaviour
    {
        /// <summary>
        /// TabWidth sizes each channel button. InputHeight is both the height of the input row and
        /// how far the scroll viewport is raised from the bottom, so the list never sits under the
        /// field.
        /// </summary>
        private const float TabWidth = 120, InputHeight = 40;

        private LobbyModel model;
        private ILobbyActions actions;
        /// <summary>
        /// Both dictionaries are keyed by channel and filled together by Tab. Refresh loops over
        /// tabs and looks up unreadDots with the same key, so every tab needs a matching dot.
        /// </summary>
        private readonly Dictionary<ChatTab, Button> tabs = new Dictionary<ChatTab, Button>();
        private readonly Dictionary<ChatTab, Image> unreadDots = new Dictionary<ChatTab, Image>();
        private RectTransform tabStrip, lines;
        private ScrollRect scroll;
        private InputField input;
        private Button send;
        private Text placeholder;
        /// <summary>
        /// These three record which channel, which reset count and how many added lines the rows on
        /// screen reflect; Refresh compares them with the live log to decide between appending and
        /// rebuilding.
        /// </summary>
        private ChatTab shownChannel = (ChatTab)255;
        private int shownResets = -1, shownAdded;
        /// <summary>
        /// Set by Refresh and consumed once by LateUpdate.
        /// </summary>
        private bool stickToBottom;

        public InputField Input => input;

        /// <summary>
        /// Fills the top 85% of leftPanel (anchorMin y 0.15, zero offsets) and stores model and
        /// actions before Build runs.
        /// </summary>
        public static ChatPanel Create(RectTransform leftPanel, LobbyModel model, ILobbyActions actions)
        {
            var area = UIFactory.Rect("Chat", leftPanel);
            area.anchorMin = new Vector2(0, 0.15f);
            area.anchorMax = Vector2.one;
            area.offsetMin = area.offsetMax = Vector2.zero;
            var panel = area.gameObject.AddComponent<ChatPanel>();
            panel.model = model;
            panel.actions = actions;
            panel.Build(area);
            return panel;
        }

        private void Build(RectTransform root)
        {
            // The strip is pinned to the top edge and is 36 high; the chat well below is cut short
            // by the same 36 (offsetMax) so the two don't overlap.
            var channelStrip = LobbyStyle.Panel("ChannelPanel", root, LobbyStyle.Strip).rectTransform;
            channelStrip.anchorMin = new Vector2(0, 1);
            channelStrip.anchorMax = Vector2.one;
            channelStrip.pivot = new Vector2(0.5f, 1);
            channelStrip.sizeDelta = new Vector2(0, 36);
            channelStrip.anchoredPosition = Vector2.zero;
            var strip = channelStrip.gameObject.AddComponent<HorizontalLayoutGroup>();
            strip.spacing = 4;
            strip.padding = new RectOffset(0, 0, 2, 2);
            strip.childAlignment = TextAnchor.MiddleLeft;
            strip.childControlWidth = strip.childControlHeight = false;   // the buttons set their own size
            strip.childForceExpandWidth = strip.childForceExpandHeight = false;
            tabStrip = channelStrip;
            // Tabs appear in the horizontal strip in the order they are created here.
            Tab(ChatTab.General, "General");
            Tab(ChatTab.Game, "Game");    // shown only while there is a game to chat to

            var holder = LobbyStyle.Panel("ChatPanel", root, LobbyStyle.Well).rectTransform;
            UIFactory.Stretch(holder);
            holder.offsetMax = new Vector2(0, -36);

            lines = LobbyStyle.ScrollList("ChatScrollView", holder, LobbyStyle.ChatContent, 2f, out scroll, true);
            var viewport = (RectTransform)scroll.transform;
            UIFactory.Stretch(viewport);
            viewport.offsetMin = new Vector2(0, InputHeight);
            lines.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(4, 4, 4, 4);

            input = LobbyStyle.Input("ChatInput", holder, "", 160, 19, "...");
            var field = (RectTransform)input.transform;
            field.anchorMin = Vector2.zero;
            // The input takes the left 86% of the bottom row and Send takes the rest, from anchor
            // x 0.86 to 1.
            field.anchorMax = new Vector2(0.86f, 0);
            field.pivot = new Vector2(0.5f, 0);
            field.offsetMin = Vector2.zero;
            field.offsetMax = new Vector2(0, InputHeight);
            input.lineType = InputField.LineType.SingleLine;
            input.onEndEdit.AddListener(OnEndEdit);
            // Refresh rewrites this placeholder to show why chat is unavailable.
            placeholder = (Text)input.placeholder;

            send = LobbyStyle.Button("SendButton", holder, "Send", Send, 19);
            var sendRt = (RectTransform)send.transform;
            sendRt.anchorMin = new Vector2(0.86f, 0);
            sendRt.anchorMax = new Vector2(1, 0);
            sendRt.pivot = new Vector2(0.5f, 0);
            sendRt.offsetMin = Vector2.zero;
            sendRt.offsetMax = new Vector2(0, InputHeight);
        }

        /// <summary>
        /// Each tab is an image button with a centred label and an 8×8 unread dot inset 6 from its
        /// top-right corner. Clicking it only asks actions to switch, so the change shows up on the
        /// next Refresh.
        /// </summary>
        private void Tab(ChatTab channel, string label)
        {
            var holder = UIFactory.Image(label, tabStrip, Color.white);
            holder.rectTransform.sizeDelta = new Vector2(TabWidth, 32);
            var button = holder.gameObject.AddComponent<Button>();
            button.targetGraphic = holder;
            var colors = button.colors;
            colors.normalColor = LobbyStyle.Hex("7C7C7C64");
            colors.highlightedColor = LobbyStyle.Hex("49494964");
            colors.pressedColor = LobbyStyle.Hex("3E3E3E64");
            colors.selectedColor = LobbyStyle.Hex("7C7C7C64");
            colors.disabledColor = LobbyStyle.Hex("000000A0");
            colors.colorMultiplier = 1;
            colors.fadeDuration = 0.1f;
            button.colors = colors;
            UIFactory.Stretch(LobbyStyle.Text("Text", holder.transform, label, 19, Color.white, TextAnchor.MiddleCenter).rectTransform);
            button.onClick.AddListener(() => actions.ShowChatTab(channel));

            var dot = LobbyStyle.Panel("Unread", holder.transform, LobbyStyle.ChatName);
            UIFactory.Place(dot.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-6, -6), new Vector2(8, 8));

            tabs[channel] = button;
            unreadDots[channel] = dot;
        }

        /// <summary>Add rows only for the lines that are new since the last call; a switched or reset log is rebuilt from scratch.</summary>
        public void Refresh()
        {
            // The Game tab is hidden whenever the model is not in a room.
            tabs[ChatTab.Game].gameObject.SetActive(model.InRoom);
            foreach (var pair in tabs)
            {
                // The tab being viewed is disabled, and its unread dot is never shown even if its
                // log is flagged unread.
                pair.Value.interactable = pair.Key != model.Tab;
                unreadDots[pair.Key].gameObject.SetActive(pair.Key != model.Tab && model.Log(pair.Key).Unread);
            }

            // Game chat needs a room and General chat needs an online connection. When chat is
            // unusable, the placeholder says offline if the connection is Offline and shows the
            // connecting line for any other state.
            bool usable = model.Tab == ChatTab.Game ? model.InRoom : model.Online;
            input.interactable = usable;
            send.interactable = usable;
            placeholder.text = usable ? "..." : model.Connection == ServerStatus.Offline ? "Offline: no chat"
                : "Connecting…";

            ChatLog log = model.Log(model.Tab);
            // A rebuild happens when the tab switched, the log was reset, or Added dropped below
            // what is drawn. DestroyImmediate is used so childCount falls at once, which the
            // 200-row trim further down relies on.
            if (model.Tab != shownChannel || log.Resets != shownResets || log.Added < shownAdded)
            {
                shownChannel = model.Tab;
                shownResets = log.Resets;
                shownAdded = 0;
                for (int i = lines.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(lines.GetChild(i).gameObject);
                stickToBottom = true;
            }

            // Added is a running count, while Lines may hold fewer entries. For example, with
            // shownAdded 40 and Added 43, fresh is 3 and the last three lines are drawn. After a
            // rebuild, shownAdded is 0 and fresh may exceed Lines.Count, so the Max(0, …) below
            // starts at the first stored line.
            int fresh = log.Added - shownAdded;
            if (fresh <= 0) return;

            // Only keep following the end while already at (or near) it, so someone who scrolled up
            // to read isn't pulled back down whenever anything new is said.
            bool followBottom = scroll.verticalNormalizedPosition <= 0.1f
                || lines.rect.height <= ((RectTransform)scroll.transform).rect.height;   // not overflowing at all
            // followBottom was measured before these rows were added, because new rows grow the
            // content and move the normalized position.
            for (int i = Mathf.Max(0, log.Lines.Count - fresh); i < log.Lines.Count; i++)
                Row(log.Lines[i]);
            shownAdded = log.Added;

            // Keeps at most 200 rows on screen, dropping the oldest first (child 0).
            while (lines.childCount > 200)
                UnityEngine.Object.DestroyImmediate(lines.GetChild(0).gameObject);

            // A large burst jumps to the end as well.
            if (followBottom || fresh > 10) stickToBottom = true;
        }

        /// <summary>
        /// Each row is a padded panel whose vertical layout sizes a wrapping rich-text label, so
        /// long messages grow the row downward.
        /// </summary>
        private void Row(ChatEntry entry)
        {
            var box = LobbyStyle.Panel("Line", lines, LobbyStyle.Row);
            var layout = box.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(6, 6, 3, 4);
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            var text = UIFactory.Label("Text", box.transform, "", 19, LobbyStyle.Timestamp, TextAnchor.UpperLeft);
            text.fontStyle = FontStyle.Normal;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.supportRichText = true;

            // The 12-hour clock uses the invariant culture, so 14:05:09 always reads "02:05:09 PM"
            // whatever the system locale.
            string stamp = entry.Time.ToString("hh:mm:ss tt", CultureInfo.InvariantCulture);
            // The message and the sender name both pass through SafeText.ForRichText before being
            // placed inside the color tags.
            string msg = SafeText.ForRichText(entry.Text);
            // Notices get a bullet in the system color, errors the error color, and any other kind
            // shows the name in the name color followed by white text.
            switch (entry.Kind)
            {
                case ChatLineKind.Notice:
                    text.text = $"[{stamp}]  <color=#{ColorUtility.ToHtmlStringRGB(LobbyStyle.SystemText)}>• {msg}</color>";
                    break;
                case ChatLineKind.Error:
                    text.text = $"[{stamp}]  <color=#{ColorUtility.ToHtmlStringRGB(LobbyStyle.ErrorText)}>{msg}</color>";
                    break;
                default:
                    text.text = $"[{stamp}]  <color=#{ColorUtility.ToHtmlStringRGB(LobbyStyle.ChatName)}>{SafeText.ForRichText(entry.Name)}</color>  <color=#FFFFFF>{msg}</color>";
                    break;
            }
        }

        /// <summary>
        /// This runs after the frame's updates, so rows added this frame exist. ForceUpdateCanvases
        /// recomputes layout so the new content height counts before the scroll is set to 0, which
        /// is the bottom.
        /// </summary>
        private void LateUpdate()
        {
            if (!stickToBottom) return;
            stickToBottom = false;
            Canvas.ForceUpdateCanvases();
            scroll.verticalNormalizedPosition = 0;
        }

        /// <summary>onEndEdit also fires when the field just loses focus, so only Enter sends; Send re-grabs the field so typing can go on.</summary>
        private void OnEndEdit(string _)
        {
            // Sends only if Return or keypad Enter went down this frame.
            if (UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter)) Send();
        }
        private void Send()
        {
            string typed = input.text;
            input.text = "";
            // The field is cleared even when the text is blank or whitespace, but only non-blank
            // text is passed to actions.
            if (!string.IsNullOrWhiteSpace(typed)) actions.SendChat(typed);
            input.ActivateInputField();
        }
    }
}
