using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>The boot-time progress screen: the title, a popup with the stage line, a progress bar and its percentage, and the version at the bottom left.</summary>
    public sealed class LoadingScreen : MonoBehaviour
    {
        private const int SortingOrder = 100;
        private const float FadeSeconds = 0.25f;
        private const float TrackWidth = 660; const float Inset = 3;
        private const float CatchUpPerSecond = 1.6f;     // how fast the shown bar closes on its target
        private const float FinishPerSecond = 4f;        // and the fast catch-up once everything has actually loaded

        private CanvasGroup group;
        private Text stageText, percentText;
        private RectTransform fill;

        private float stageFrom, stageTo, expectedSeconds, stageStarted;
        private float? fraction;
        private float shown;
        private bool finishing;
        private float fadeStarted = -1;

        /// <summary>What the bar is showing right now, 0..1.</summary>
        public float Shown => shown;
        /// <summary>The current stage's line.</summary>
        public string StageText => stageText.text;
        /// <summary>Whether the screen is up.</summary>
        public bool Visible => gameObject.activeSelf;

        public static LoadingScreen Create(Transform parent, string version)
        {
            var canvas = UIFactory.CreateCanvas("Loading", SortingOrder);
            canvas.transform.SetParent(parent, false);
            var screen = canvas.gameObject.AddComponent<LoadingScreen>();
            screen.Build((RectTransform)canvas.transform, version);
            return screen;
        }

        private void Build(RectTransform root, string version)
        {
            // Nothing behind it but the backdrop, and nothing that can be clicked underneath it either.
            group = gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = true;
            UIFactory.Stretch(LobbyStyle.Panel("Backdrop", root, LobbyStyle.Backdrop, true).rectTransform);

            var panel = LobbyStyle.Panel("MainPanel", root, LobbyStyle.MainPanel).rectTransform;
            UIFactory.Stretch(panel);
            panel.localScale = new Vector3(0.975f, 0.975f, 1);

            var title = LobbyStyle.Text("Title", panel, "CYLEMEX", 96);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 190), new Vector2(1200, 130));
            title.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.35f);

            // The popup: stage text, the track, percent.
            var popup = LobbyStyle.Panel("Popup", panel, LobbyStyle.PopupFill).rectTransform;
            UIFactory.Place(popup, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, -30), new Vector2(760, 190));

            stageText = LobbyStyle.Text("Stage", popup, "Loading...", 26, Color.black);
            UIFactory.Place(stageText.rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -26), new Vector2(700, 40));

            var track = LobbyStyle.Panel("Track", popup, LobbyStyle.DarkButton).rectTransform;
            UIFactory.Place(track, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, -8), new Vector2(TrackWidth, 28));
            fill = LobbyStyle.Panel("Fill", track, LobbyStyle.Value).rectTransform;
            fill.anchorMin = new Vector2(0, 0);
            fill.anchorMax = new Vector2(0, 1);     // width set by Draw
            fill.pivot = new Vector2(0, 0.5f);
            fill.anchoredPosition = new Vector2(Inset, 0);
            fill.sizeDelta = new Vector2(0, -2 * Inset);

            percentText = LobbyStyle.Text("Percent", popup, "0%", 19, LobbyStyle.ButtonText);
            UIFactory.Place(percentText.rectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 18), new Vector2(300, 30));

            // The version, bottom-left.
            var build = LobbyStyle.Text("Version", panel, "Version: " + version, 19, LobbyStyle.ShellText, TextAnchor.LowerLeft);
            UIFactory.Place(build.rectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(18, 12), new Vector2(600, 30));

            Draw();
        }

        /// <summary>Begin the next stage. from/to are 0..1; while the screen is already up the bar never goes back below where it is.</summary>
        public void Stage(string text, float from, float to, float expectSeconds)
        {
            SafeText.Set(stageText, text);
            // After a finish, or while hidden, the bar restarts at this stage's own start;
            // otherwise a new stage never drops below what is already shown.
            if (finishing || !gameObject.activeSelf) shown = from;   // a fresh run starts from its own start, never from a stale finish
            stageFrom = Mathf.Max(from, shown);
            // Keep to at least from, so the stage range is never reversed.
            stageTo = Mathf.Max(to, stageFrom);
            // At least 0.05 seconds, so Target never divides by zero or a negative time.
            expectedSeconds = Mathf.Max(0.05f, expectSeconds);
            stageStarted = Time.realtimeSinceStartup;
            fraction = null;
            finishing = false;
            fadeStarted = -1;
            group.alpha = 1;
            gameObject.SetActive(true);
        }

        /// <summary>How far this stage's own work has gone, 0..1. Leave it unset and the bar estimates from the elapsed time instead.</summary>
        public float? Fraction
        {
            // Values are clamped to 0..1; null switches the bar back to the time estimate.
            set => fraction = value.HasValue ? Mathf.Clamp01(value.Value) : (float?)null;
        }

        /// <summary>Everything is loaded: run the bar the rest of the way and fade out.</summary>
        public void Finish(string text = null)
        {
            if (text != null) SafeText.Set(stageText, text);
            // Run from wherever the bar is now up to 1, so finishing never makes it jump
            // backwards.
            stageFrom = shown;
            stageTo = 1;
            fraction = 1;
            finishing = true;
        }

        private float Target()
        {
            // The estimate approaches but never reaches 0.95 of the stage; with elapsed equal to
            // expected it gives 0.95 × (1 − e⁻¹) ≈ 0.60. Only a real fraction or Finish fills the
            // stage.
            float how = fraction ??
                        0.95f * (1 - Mathf.Exp(-(Time.realtimeSinceStartup - stageStarted) / expectedSeconds));
            return Mathf.Lerp(stageFrom, stageTo, how);
        }

        private void Update()
        {
            // Delta is capped at 0.1 s, so a long frame hitch cannot leap the bar forward.
            float delta = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // Taking the Max with shown means the bar only ever moves forward, even if the target
            // falls.
            shown = Mathf.MoveTowards(shown, Mathf.Max(shown, Target()), (finishing ? FinishPerSecond : CatchUpPerSecond) * delta);

            // 0.999 rather than 1 avoids waiting on float rounding before the fade starts.
            if (finishing && shown >= 0.999f)
            {
                if (fadeStarted < 0) fadeStarted = Time.realtimeSinceStartup;
                // The fade is linear and lasts FadeSeconds, measured from when the bar first
                // reached the end.
                group.alpha = 1 - Mathf.Clamp01((Time.realtimeSinceStartup - fadeStarted) / FadeSeconds);
                if (group.alpha <= 0)
                {
                    finishing = false;
                    // Reset so the next run, drawn on its first frame back, does not start full.
                    shown = 0;
                    gameObject.SetActive(false);
                    return;
                }
            }
            Draw();
        }

        private void Draw()
        {
            // The fill spans the track minus its inset on both sides; at shown 0.5 it is (660 − 6)
            // × 0.5 = 327 wide.
            fill.sizeDelta = new Vector2((TrackWidth - 2 * Inset) * shown, -2 * Inset);
            // The percentage is floored, so 100% appears only when the bar is actually full.
            SafeText.Set(percentText, Mathf.FloorToInt(shown * 100) + "%");
        }
    }
}
