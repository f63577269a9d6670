/*
 * Builds and refreshes a billboarded overhead display for one fighter: a team-coloured health bar,
 * an optional name on a dark box, an optional lives count and a mount-cast bar. The constructor
 * creates every child object once under one root, and each Draw call only moves, scales, recolours
 * and toggles them, so no objects are created per frame. Draw stacks the pieces upward from the
 * root in pixel units, keeping a running height that ends up in HeightPx. Hide zeroes that height
 * and deactivates the root whenever neither the bar nor the cast bar is shown.
 */
using CyleMex.Model;
using CyleMex.Presentation;
using UnityEngine;

namespace CyleMex.View3D
{
    // Nameplate, health bar and mount-cast bar, box and all, laid out in pixels; each
    // pixel has 0.01 Unity unit, so the whole set is one transform scaled to 0.01.
    public sealed class Nameplate
    {
        private const float NameHeight = 18f;
        private const float LivesHeight = 14f;
        private const float BarHeight = 10f;
        private const float Gap = 6f;

        private readonly AssetService assets;
        private readonly Transform root;
        private readonly SpriteRenderer bar;
        private readonly SpriteRenderer box;
        private readonly TextMesh name;
        private readonly TextMesh lives;
        private readonly SpriteRenderer castBack;
        private readonly SpriteRenderer castFill;
        private string measured;
        private float measuredWidth;

        public float HeightPx { get; private set; }

        public Nameplate(Transform parent, AssetService assets)
        {
            this.assets = assets;
            root = new GameObject("Nameplate") { layer = 31 }.transform;
            root.SetParent(parent, false);
            bar = NewSprite("Health");
            box = NewSprite("NameBox");
            box.sprite = assets.Frame("DEBUG/white", 1, 1, 0, 0);
            name = NewText("Name", NameHeight, TextAnchor.MiddleCenter);
            lives = NewText("Lives", LivesHeight, TextAnchor.MiddleRight);
            castBack = NewSprite("MountCast");
            castBack.sprite = box.sprite;
            castFill = NewSprite("MountCastFill");
            castFill.sprite = box.sprite;
        }

        public void Hide()
        {
            // A hidden plate reports zero height, so anything reading HeightPx gets no space for
            // it.
            HeightPx = 0;
            if (root.gameObject.activeSelf) { root.gameObject.SetActive(false); }
        }

        // headTop is world space above the fighter; the camera gives us the billboard.
        public void Draw(Fighter f, ViewFrame frame, Vector3 headTop, Camera cam, float red)
        {
            // Visibility and cast progress both come from the frame, so the plate keeps no state
            // of its own between draws apart from the cached name width.
            bool showBar = frame.ShowsNameplate(f, true);
            float castFraction;
            bool showCast = frame.ShowsMountCast(f, true, out castFraction);
            if (!showBar && !showCast) { Hide(); return; }
            if (!root.gameObject.activeSelf) { root.gameObject.SetActive(true); }
            // Using the camera's rotation turns the plate to face the camera; the 0.06 world
            // offset is 6 pixels once the 0.01 scale applies.
            root.SetPositionAndRotation(
                headTop + cam.transform.up * 0.06f,
                cam.transform.rotation);
            root.localScale = Vector3.one * 0.01f;

            SetActive(bar.gameObject, showBar);
            bar.sprite = assets.Frame("UI/actorHealth/healthBars",
                                      47, 10,
                                      0, (int)f.Team);
            bar.transform.localPosition = new Vector3(0, BarHeight / 2f, 0);
            bar.transform.localScale = new Vector3(Mathf.Clamp01(f.HealthPercent), 1, 1);
            // Alpha steps with red: above 0.8 it is 1, any positive value gives 0.95, and zero or
            // less gives 0.85; for example red 0.5 gives 0.95.
            bar.color = new Color(1, 1, 1, red > 0.8f ? 1f : red > 0 ? 0.95f : 0.85f);
            bar.sortingOrder = Space3D.FlatOrder(0.18f, f.Id);

            bool showName = showBar && f.ShowName && !string.IsNullOrEmpty(f.Name);
            // y is the height used so far: 32 with bar and name, 10 with the bar alone, 0 with no
            // bar.
            float y = showBar ? BarHeight + (showName ? 22f : 0f) : 0;
            SetActive(name.gameObject, showName);
            SetActive(box.gameObject, showName);
            if (showName)
            {
                float nameY = 22f;
                name.text = f.Name;
                name.color = TeamColors.Label(f.Team);
                name.transform.localPosition = new Vector3(0, nameY, 0);
                name.GetComponent<MeshRenderer>().sortingOrder = Space3D.FlatOrder(0.19f, f.Id);
                box.transform.localPosition = new Vector3(0, nameY, 0);
                // The box is 2 pixels wider than the text on each side and 2 pixels taller than
                // the name height, so 20 in all.
                box.transform.localScale = new Vector3(Width(f.Name) + 2 * 2f, NameHeight + 2f, 1);
                box.color = new Color(0, 0, 0, 0.35f);
                box.sortingOrder = Space3D.FlatOrder(0.195f, f.Id);
            }
            bool showLives = showBar && f.ShowLives;
            SetActive(lives.gameObject, showLives);
            if (showLives)
            {
                lives.text = f.Lives.ToString();
                lives.color = new Color(1, 1, 1, 0.75f);
                lives.transform.localPosition = new Vector3(-28f, BarHeight / 2f, 0);
                lives.GetComponent<MeshRenderer>().sortingOrder = Space3D.FlatOrder(0.19f, f.Id);
            }

            SetActive(castBack.gameObject, showCast);
            // The fill is turned off at zero progress, while the background still shows.
            SetActive(castFill.gameObject, showCast && castFraction > 0f);
            if (showCast)
            {
                // With y 32 this gives 40; with y 0 it gives 4, which is half the 8-pixel
                // background height above the root.
                float castY = y + (y > 0 ? 4 : 0) + 1 + 3;
                castBack.transform.localPosition = new Vector3(0, castY, 0);
                castBack.transform.localScale = new Vector3(44 + 2 * 1, 8f, 1);
                castBack.color = CastBarLook.Back;
                castBack.sortingOrder = Space3D.FlatOrder(0.186f, f.Id);
                // With castFraction 0.5 the fill is 22 wide and centred at -11, so its left edge
                // sits at -22, one pixel inside the 46-wide background.
                float fill = 44 * castFraction;
                // Its left edge stays put as it fills.
                castFill.transform.localPosition = new Vector3((fill - 44) / 2f, castY, 0);
                castFill.transform.localScale = new Vector3(fill, 8f - 2, 1);
                castFill.color = frame.CastFill(f);
                castFill.sortingOrder = Space3D.FlatOrder(0.184f, f.Id);
                // This moves y to the cast bar's top edge, 4 pixels above its centre.
                y = castY + 3 + 1;
            }
            // For example, bar, name and cast give 6 + 44 = 50; a cast bar alone gives 6 + 8 = 14.
            HeightPx = Gap + y;
        }

        private float Width(string text)
        {
            // Only the last string is cached, so a plate that keeps the same name measures it
            // once; a different name replaces the entry.
            if (text == measured) { return measuredWidth; }
            measured = text;
            measuredWidth = Mathf.Max(8f, WorldText.Width(assets, text, NameHeight));
            return measuredWidth;
        }

        private static void SetActive(GameObject go, bool on)
        {
            // The call is skipped when the object is already in the requested state.
            if (go.activeSelf != on) { go.SetActive(on); }
        }

        private SpriteRenderer NewSprite(string label)
        {
            GameObject go = new GameObject(label) { layer = 31 };
            go.transform.SetParent(root, false);
            return go.AddComponent<SpriteRenderer>();
        }

        private TextMesh NewText(string label, float pixelHeight, TextAnchor anchor)
        {
            GameObject go = new GameObject(label) { layer = 31 };
            go.transform.SetParent(root, false);
            TextMesh text = go.AddComponent<TextMesh>();
            text.font = assets.WorldFont;
            text.fontSize = 64;
            text.fontStyle = FontStyle.Bold;
            // BarHeight serves here only as the factor 10: characterSize × 64 ÷ 10 equals
            // pixelHeight, so an 18-pixel name gets 2.8125.
            text.characterSize = pixelHeight * BarHeight / 64f;
            text.anchor = anchor;
            go.GetComponent<MeshRenderer>().sharedMaterial = assets.WorldFont.material;
            return text;
        }
    }
}
