using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyleMex.Game
{
    // Base for a menu screen: attached to a host and a root, built on demand, and keeping keyboard and pad navigation
    // anchored to a default control.
    public abstract class MenuScreen : MonoBehaviour
    {
        public string Id { get; protected set; }
        protected RectTransform Root;
        protected MenuHost Host;
        protected Selectable DefaultSelection;

        public virtual bool BlocksGameInput => true;

        internal void Attach(MenuHost host, RectTransform root)
        {
            Host = host;
            Root = root;
        }

        public abstract void Build();

        public virtual void Cancel()
        {
            Host.Close(this);
        }

        protected virtual void Update()
        {
            var eventSystem = EventSystem.current;
            // Skipped while the default control is hidden or disabled, so a covered screen never
            // pulls focus.
            if (eventSystem == null || DefaultSelection == null || !DefaultSelection.isActiveAndEnabled)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow)
                || Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.RightArrow)
                || Input.GetKeyDown(KeyCode.Tab) || GamepadInput.NavigatePressed)
            {
                // Only restore focus when it is lost; otherwise the event system moves it itself.
                if (eventSystem.currentSelectedGameObject == null || !eventSystem.currentSelectedGameObject.activeInHierarchy)
                {
                    eventSystem.SetSelectedGameObject(DefaultSelection.gameObject);
                }
            }
        }

        // A card in the middle of the screen that pops in when shown.
        protected Box Card(Vector2 size, Vector2 offset = default)
        {
            var card = UITheme.Box("Card", Root, UITheme.Panel, null, 3f, 8f, true);
            UIFactory.Place(card.Root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), offset, size);
            // Makes the card catch clicks so they don't pass to whatever lies behind it.
            card.Border.raycastTarget = true;
            card.Root.gameObject.AddComponent<CardEntrance>();
            return card;
        }

        // A line of muted text along the bottom of the screen.
        protected Text Footer(string text)
        {
            var label = UITheme.Label("Footer", Root, text, 17, UITheme.Muted, TextAnchor.MiddleCenter, true);
            UIFactory.Place(label.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 28), new Vector2(1600, 30));
            return label;
        }

        // The same line, placed just beneath the given card.
        protected Text Footer(string text, Box card)
        {
            var label = Footer(text);
            // Bottom edge of a centre-pivoted card: anchoredPosition.y minus half its height, e.g.
            // 0 - 400/2 = -200.
            float bottom = card.Root.anchoredPosition.y - card.Root.sizeDelta.y * 0.5f;
            // Pivot at the label's top, placed 24 below the card's bottom edge.
            UIFactory.Place(label.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1f), new Vector2(0, bottom - 24), new Vector2(1600, 30));
            return label;
        }
    }

    // A short fade and scale-in for a card. It changes only scale and alpha, never the layout.
    public sealed class CardEntrance : MonoBehaviour
    {
        private const float Seconds = 0.12f;
        private const float From = 0.92f;

        private CanvasGroup group;
        private float age;

        private void Awake()
        {
            group = GetComponent<CanvasGroup>();
            if (group == null)
            {
                group = gameObject.AddComponent<CanvasGroup>();
            }
            // Set the starting look in Awake so the card is never drawn at full size for one
            // frame.
            Apply(Pop.SkipAnimation ? 1f : 0f);
        }

        private void Update()
        {
            age += Time.unscaledDeltaTime;
            // Unscaled time keeps the animation running while the game is paused.
            float t = Pop.SkipAnimation ? 1f : Mathf.Clamp01(age / Seconds);
            Apply(t);
            if (t >= 1f)
            {
                // Turned off once finished so Update stops costing anything.
                enabled = false;
            }
        }

        private void Apply(float t)
        {
            // Ease-out: t = 0.5 gives 0.75, so most of the change happens early.
            float eased = 1f - (1f - t) * (1f - t);
            float scale = Mathf.Lerp(From, 1f, eased);
            transform.localScale = new Vector3(scale, scale, 1f);
            group.alpha = eased;
        }
    }
}
