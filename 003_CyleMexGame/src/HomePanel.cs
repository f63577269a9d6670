/*
 * Draws the home view under root (a shadowed title, an initially empty message line, and a fixed
 * five-line help text) and later repaints the message line from LobbyModel's connection state.
 * Refresh locates that line by the child name "Motd", so Build must have run on the same root
 * first; otherwise Refresh returns without doing anything.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>The main panel before anything has been chosen — the game's title, the server's message line, and how to play.</summary>
    public static class HomePanel
    {
        /// <summary>
        /// Everything is anchored to the centre: the title sits 150 above it, and the message line
        /// and help text hang downward from 90 and −20. The model parameter is not read here.
        /// </summary>
        public static void Build(RectTransform root, LobbyModel model)
        {
            var title = LobbyStyle.Text("Title", root, "CYLEMEX", 72);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 150), new Vector2(1000, 90));
            title.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.35f);

            var motd = LobbyStyle.Text("Motd", root, "", 21, LobbyStyle.Status, TextAnchor.UpperCenter);
            motd.horizontalOverflow = HorizontalWrapMode.Wrap;
            UIFactory.Place(motd.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1), new Vector2(0, 90), new Vector2(820, 90));

            var help = LobbyStyle.Text("Help", root, "", 19, Color.white, TextAnchor.UpperCenter);
            help.text = "Practice: try any fighter against sparring bots.\n"
                      + "Quick Match: jump into the first open game on the server.\n"
                      + "Create Custom: host a game online or on this PC, then add players and bots.\n"
                      + "Join Custom: pick one of the server's games.\n"
                      + "Chat with everyone on the server on the left.";
            help.lineSpacing = 1.3f;
            UIFactory.Place(help.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1), new Vector2(0, -20), new Vector2(820, 170));
        }

        /// <summary>Repaint the MOTD line from the connection state: the server's greeting when online, the reason when offline, a connecting line otherwise.</summary>
        public static void Refresh(RectTransform root, LobbyModel model)
        {
            // Only a direct child named "Motd" is found; if it is absent, nothing is painted.
            var motd = root.Find("Motd")?.GetComponent<Text>();
            if (motd == null) return;
            string text;
            switch (model.Connection)
            {
                case ServerStatus.Online:
                    // When online with a blank greeting, the line falls back to "Connected to "
                    // plus ServerName.
                    text = string.IsNullOrWhiteSpace(model.Motd) ? "Connected to " + model.ServerName + "." : model.Motd;
                    break;
                case ServerStatus.Offline:
                    // A null or empty reason falls back to a generic not-connected line.
                    text = string.IsNullOrEmpty(model.OfflineReason) ? "Not connected to the server." : model.OfflineReason;
                    break;
                // Any state other than Online or Offline shows the connecting line with the server
                // address.
                default: text = "Connecting to " + model.ServerAddress + "…"; break;
            }
            SafeText.Set(motd, text);
        }
    }
}
