/*
 * Three pieces of match and menu UI live here. ScoreStamp keeps a snapshot of a match's team
 * scores, and optionally its stats version, state, winner and players, so a caller can ask whether
 * anything changed since the last check. ScoreboardView must get Init before Render. Render
 * rebuilds the whole card when the match, content or local player changes, refreshes the table on
 * every call, and resizes the card when the table's height moves. AudioScreen shows three 0–10
 * steppers, pushes all three levels to the settings controller on every step, and saves the
 * profile when the screen is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>What the match screen last drew, so unchanged numbers are left alone.</summary>
    public sealed class ScoreStamp
    {
        Match match;
        int statsVersion;
        MatchState state;
        Team winTeam;
        /// <summary>
        /// Both lists hold entries in the order the match enumerates them, so the same contents in
        /// a new order count as a change.
        /// </summary>
        readonly List<TeamScore> scores = new List<TeamScore>();
        readonly List<Seat> seats = new List<Seat>();

        /// <summary>
        /// True when what we drew last changed: the match and its team scores are
        /// always compared, the stats, state, winner and players only when
        /// <paramref name="table"/> is set.
        /// </summary>
        public bool Moved(Match m, bool table)
        {
            // Matches are compared by reference. On a null match the cached lists and values are
            // kept, so the next non-null match is compared against them.
            bool moved = m != match;
            match = m;
            if (m == null)
            {
                return moved;
            }
            moved |= ScoresMoved(m);
            if (!table)
            {
                return moved;
            }
            // These three cached values are only updated when table is true, so a later table call
            // compares against the last table call, not the last call.
            if (m.Stats.Version != statsVersion || m.State != state || m.WinTeam != winTeam)
            {
                moved = true;
            }
            statsVersion = m.Stats.Version;
            state = m.State;
            winTeam = m.WinTeam;
            moved |= SeatsMoved(m);
            return moved;
        }

        bool ScoresMoved(Match m)
        {
            bool moved = false;
            int used = 0;
            // The cached list is walked in place. A slot past the end is appended, a differing
            // slot is overwritten, and an equal slot is skipped. Cached [A:3, B:2] against [A:3,
            // B:4] overwrites slot 1 and reports a change; against only [A:3] it trims slot 1
            // instead.
            foreach (KeyValuePair<Team, int> pair in m.Scores)
            {
                // The stored score comes from ScoreOf rather than the dictionary's value, and it
                // is compared exactly as a float.
                TeamScore now = new TeamScore { Team = pair.Key, Score = m.ScoreOf(pair.Key) };
                if (used == scores.Count)
                {
                    scores.Add(now);
                }
                else if (scores[used].Team != now.Team || scores[used].Score != now.Score)
                {
                    scores[used] = now;
                }
                else
                {
                    ++used;
                    continue;
                }
                moved = true;
                ++used;
            }
            if (used < scores.Count)
            {
                scores.RemoveRange(used, scores.Count - used);
                moved = true;
            }
            return moved;
        }

        bool SeatsMoved(Match m)
        {
            bool moved = false;
            int used = 0;
            foreach (MatchPlayer player in m.Players)
            {
                // The id, name, class and team are copied when the snapshot is taken. Edits to
                // these fields on the same player object are therefore caught, as well as a
                // swapped object.
                Seat now = new Seat { Player = player, PlayerId = player.PlayerId, Name = player.Name, ClassId = player.ClassId, Team = player.Team };
                if (used == seats.Count)
                {
                    seats.Add(now);
                }
                else
                {
                    Seat old = seats[used];
                    if (old.Player != player || old.PlayerId != now.PlayerId || old.Name != now.Name || old.ClassId != now.ClassId || old.Team != now.Team)
                    {
                        seats[used] = now;
                    }
                    else
                    {
                        ++used;
                        continue;
                    }
                }
                moved = true;
                ++used;
            }
            if (used < seats.Count)
            {
                seats.RemoveRange(used, seats.Count - used);
                moved = true;
            }
            return moved;
        }

        /// <summary>
        /// A team score as it stood when the snapshot was taken.
        /// </summary>
        struct TeamScore
        {
            public Team Team;
            public float Score;
        }

        /// <summary>
        /// A player as seen at the snapshot: the object reference plus copies of the fields that
        /// are compared.
        /// </summary>
        struct Seat
        {
            public MatchPlayer Player;
            public int PlayerId;
            public string Name;
            public string ClassId;
            public Team Team;
        }
    }

    /// <summary>
    /// The sheet showing all the players of the current match. It is fully
    /// rebuilt by <see cref="Build"/> when the match, the content or the local
    /// player changes; otherwise the table is only refreshed on every render.
    /// </summary>
    public sealed class ScoreboardView : MonoBehaviour
    {
        const float TableWidth = 1160f;
        const float Margin = 40f;
        const float TitleHeight = 112f;
        const float FooterHeight = 46f;

        AssetService assets;
        RectTransform root;
        RectTransform popups;
        Box card;
        ScoreboardTable table;
        Match match;
        ContentDatabase content;
        int localPlayerId;
        /// <summary>
        /// The table height the card was last sized for. Render compares against it to decide
        /// whether Size must run again.
        /// </summary>
        float height;

        public bool Visible => root != null && root.gameObject.activeSelf;

        public void Init(AssetService assets, Transform parent)
        {
            this.assets = assets;
            Canvas canvas = UIFactory.CreateCanvas("Scoreboard", 15);
            canvas.transform.SetParent(parent, false);
            root = UIFactory.Stretch(UIFactory.Rect("Root", canvas.transform));
            // The root stays hidden until the first Render that asks for the sheet to be shown.
            root.gameObject.SetActive(false);
        }

        public void Render(bool show, Match match, ContentDatabase content, int localPlayerId)
        {
            if (!show || match == null || content == null)
            {
                // Hiding keeps the built table, so showing the same match again skips Build.
                Hide();
                return;
            }
            // A null table means Build has never run.
            if (match != this.match || content != this.content || localPlayerId != this.localPlayerId || table == null)
            {
                Build(match, content, localPlayerId);
            }
            root.gameObject.SetActive(true);
            table.Refresh();
            // The check runs after Refresh so the card follows the table's current height.
            if (!Mathf.Approximately(table.Height, height))
            {
                Size();
            }
        }

        public void Hide()
        {
            if (root != null && root.gameObject.activeSelf)
            {
                root.gameObject.SetActive(false);
            }
        }

        void Build(Match match, ContentDatabase content, int localPlayerId)
        {
            this.match = match;
            this.content = content;
            this.localPlayerId = localPlayerId;
            // Every child of root is removed, including the old card and popup layer. Unity
            // destroys them at the end of the frame, so they briefly coexist with the new ones.
            for (int i = root.childCount - 1; i >= 0; --i)
            {
                Destroy(root.GetChild(i).gameObject);
            }
            card = UITheme.Box("Card", root, UITheme.WithAlpha(UITheme.Panel, 0.94f), null, 3, 8, true);
            card.Border.raycastTarget = false;
            // The title, underline, mode text, table and hint all go into the card's fill rather
            // than onto root.
            Transform content_ = card.Fill.transform;
            Text title = UITheme.Label("Title", content_, "SCOREBOARD", 36, UITheme.Bright, TextAnchor.MiddleLeft, true);
            UIFactory.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Margin, -22f), new Vector2(600f, 48f));
            Image underline = UIFactory.Image("Underline", content_, UITheme.Accent);
            underline.raycastTarget = false;
            UIFactory.Place(underline.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Margin, -74f), new Vector2(72f, 5f));
            Text mode = UITheme.Label("Mode", content_, Summary(match, content), 18, UITheme.Muted, TextAnchor.MiddleRight, false);
            UIFactory.Place(mode.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-Margin, -30f), new Vector2(700f, 32f));
            // The popup layer stretches over the whole root and is handed to the table.
            popups = UIFactory.Stretch(UIFactory.Rect("Popups", root));
            float maxHeight = 842f;
            table = ScoreboardTable.Create(content_, TableWidth, maxHeight, match, content, assets, localPlayerId, popups);
            // The table is anchored at the top centre, just under a title band TitleHeight tall.
            UIFactory.Place(table.Root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -TitleHeight), new Vector2(TableWidth, table.Height));
            Text hint = UITheme.Label("Hint", content_, "Point at a damage number to see where it came from", 15, UITheme.Faint, TextAnchor.MiddleCenter, false);
            UIFactory.Place(hint.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 12f), new Vector2(TableWidth, 26f));
            // Moving the popups to the last sibling makes them draw above the card, which was
            // created earlier.
            popups.SetAsLastSibling();
            Size();
        }

        void Size()
        {
            height = table.Height;
            table.Root.sizeDelta = new Vector2(TableWidth, table.Height);
            // The card is 1160 + 2·40 = 1240 wide. With a 500-high table it is 112 + 500 + 46 + 10
            // = 668 high, centred and raised by 20.
            UIFactory.Place(card.Root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 20f), new Vector2(TableWidth + Margin * 2f, TitleHeight + table.Height + FooterHeight + 10f));
        }

        /// <summary>What the match the sheet is about is being played as.</summary>
        public static string Summary(Match match, ContentDatabase content = null)
        {
            // Practice matches short-circuit to a fixed label. Everything else, including a null
            // match, goes to ModeTexts.Summary.
            return match != null && match.Rules.Type == MatchType.Practice ? "PRACTICE" : ModeTexts.Summary(match, content, true);
        }
    }

    /// <summary>
    /// Sound settings: three steppers for the levels of everything, the music
    /// and the effects.
    /// </summary>
    public sealed class AudioScreen : MenuScreen
    {
        const float Width = 760f;
        const float RowHeight = 72f;
        const float Header = 172f;

        MasterRoomController settings;
        Action onBack;
        /// <summary>
        /// These are local copies of the three levels, so each stepper callback can send all three
        /// at once.
        /// </summary>
        int master;
        int music;
        int effects;

        public static AudioScreen For(MasterRoomController settings, Action onBack)
        {
            AudioScreen screen = MenuHost.Create<AudioScreen>("audio");
            screen.Id = "audio";
            screen.settings = settings;
            screen.onBack = onBack;
            return screen;
        }

        public override void Build()
        {
            // The levels are read from the profile each time Build runs.
            ClientProfile profile = settings.Profile;
            master = profile.masterVolume;
            music = profile.musicVolume;
            effects = profile.effectsVolume;
            // The card is 172 + 3·72 + 110 = 498 high.
            Box card = Card(new Vector2(Width, Header + RowHeight * 3 + 110f));
            Transform parent = card.Fill.transform;
            Text title = UITheme.Label("Title", parent, "AUDIO", 44, UITheme.Bright, TextAnchor.MiddleCenter, true);
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -26f), new Vector2(Width - 40f, 56f));
            Image underline = UIFactory.Image("Underline", parent, UITheme.Accent);
            underline.raycastTarget = false;
            UIFactory.Place(underline.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -86f), new Vector2(RowHeight, 5f));
            Text help = UITheme.Label("Help", parent, "The match keeps running behind this screen", 18, UITheme.Muted, TextAnchor.MiddleCenter, false);
            UIFactory.Place(help.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -102f), new Vector2(Width - 60f, 30f));
            // Each callback assigns its own field inside the call and passes the other two from
            // the fields. SetVolume is called on every step.
            Stepper last = Row(parent, "Master volume", 0, master, value =>
            {
                Apply(master = value, music, effects);
            });
            Row(parent, "Music volume", 1, music, value =>
            {
                Apply(master, music = value, effects);
            });
            Row(parent, "Effects volume", 2, effects, value =>
            {
                Apply(master, music, effects = value);
            });
            MenuButton back = MenuButton.Create("Back", parent, "Back", Back, ButtonStyle.Primary, 24, KeyLabels.Expand("{back}"));
            UIFactory.Place(back.Rect, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-48f, 32f), new Vector2(260f, 60f));
            // Focus starts on the last button inside the master-volume stepper, or on Back if that
            // stepper has none.
            DefaultSelection = last.GetComponentsInChildren<MenuButton>().LastOrDefault() ?? back;
        }

        /// <summary>One line: what it is and how much it is turned up right now.</summary>
        Stepper Row(Transform parent, string label, int index, int value, Action<int> onChange)
        {
            // Rows step down from the header: index 0 sits at −172, 1 at −244 and 2 at −316.
            float y = -Header - index * RowHeight;
            Text text = UITheme.Label("Label_" + index, parent, label, 22, UITheme.Bright, TextAnchor.MiddleLeft, false);
            UIFactory.Place(text.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(48f, y), new Vector2(300f, RowHeight));
            // The steps run from 0 to 10 by 1, shown as tenths of a hundred percent, so 7 reads
            // "70%".
            Stepper stepper = Stepper.Create(parent, 0, 10, 1, value, onChange, step => (step * 10) + "%");
            UIFactory.Place((RectTransform)stepper.transform, new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(380f, y), new Vector2(320f, 52f));
            return stepper;
        }

        void Apply(int master, int music, int effects)
        {
            settings.SetVolume(master, music, effects);
        }

        public override void Cancel()
        {
            Back();
        }

        void Back()
        {
            // The screen is closed before onBack runs. Cancel takes the same path.
            Host.Close(this);
            onBack?.Invoke();
        }

        void OnDestroy()
        {
            // Volume changes are only written to storage here, when the component is destroyed,
            // not on each step.
            settings?.Profile.Save();
        }
    }
}
