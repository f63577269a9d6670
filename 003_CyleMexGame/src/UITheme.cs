using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>The game's own menu language: cream text on dark panels, orange for the things you can point at,
    /// rounded bordered boxes. Every screen draws from here so the frontend reads as one game rather than as
    /// stock UI.</summary>
    public static class UITheme
    {
        public static readonly Color Ink = Hex("0b0d11");
        public static readonly Color Panel = Hex("1a1f27");
        public static readonly Color Raised = Hex("262d38");
        public static readonly Color RaisedHover = Hex("323b49");
        public static readonly Color Sunken = Hex("11151b");
        public static readonly Color Line = Hex("3a4453");
        public static readonly Color Bright = Hex("f3efe4");
        public static readonly Color Muted = Hex("9ba4b3");
        public static readonly Color Faint = Hex("646d7c");
        public static readonly Color Accent = Hex("f98c29");
        public static readonly Color AccentHover = Hex("ffa650");
        public static readonly Color Danger = Hex("c9433b");
        public static readonly Color DangerHover = Hex("e0564d");

        public static readonly Color Cyan = Hex("5fd3e6");

        public static readonly Color Dim = new Color(0.02f, 0.03f, 0.05f, 0.7f);

        public const int TitleSize = 54;
        public const int HeadingSize = 32;
        public const int BodySize = 22;
        public const int SmallSize = 17;

        public const float Border = 3f;
        public const float Radius = 8f;

        public static Color Hex(string hex)
        {
            // Accepts colour text with or without a leading '#'; unparsable input yields magenta
            // so it shows up on screen.
            return ColorUtility.TryParseHtmlString("#" + hex.TrimStart('#'), out var color) ? color : Color.magenta;
        }

        public static Color WithAlpha(this Color c, float a)
        {
            return new Color(c.r, c.g, c.b, a);
        }

        // Rounded corners come from a small generated sprite, sliced so its corners keep their size at any
        // panel size; one is built and cached per radius.
        private static readonly Dictionary<int, Sprite> rounded = new Dictionary<int, Sprite>();

        public static Sprite Rounded(float radius)
        {
            // Radii are rounded to whole texels and cached by that integer, so 7.6 and 8.4 share
            // the 8 sprite; below one gives 1.
            int r = Mathf.Max(1, Mathf.RoundToInt(radius));
            if (rounded.TryGetValue(r, out var cached)) return cached;
            // Example: radius 8 gives an 18×18 texture whose two middle rows and columns are the
            // part that stretches.
            int size = r * 2 + 2;                      // the drawn part plus one straight, interior texel
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // The nearest point on the straight interior; inside it the distance is zero
                    // and the texel is fully opaque.
                    float dx = Mathf.Clamp(x + 0.5f, r, size - r);
                    float dy = Mathf.Clamp(y + 0.5f, r, size - r);
                    float dist = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(dx, dy));
                    // Alpha ramps from 255 to 0 across one texel around distance r.
                    byte a = (byte)(Mathf.Clamp01(r - dist + .5f) * 255f);   // one texel of antialiasing
                    pixels[y * size + x] = new Color32(255, 255, 255, a);
                }
            tex.SetPixels32(pixels);
            tex.Apply();
            var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(r, r, r, r));
            rounded[r] = sprite;
            return sprite;
        }

        /// A soft round dot that fades toward its edge; built once and cached.
        public static Sprite Circle()
        {
            if (circle != null) return circle;
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var pixels = new Color32[128 * 128];
            float c = 64f;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(c, c)) / c;
                    // Opaque up to two-thirds of the radius, then fading linearly to zero at the
                    // edge.
                    byte a = (byte)(Mathf.Clamp01((1f - d) * 3f) * 255f);
                    pixels[y * 128 + x] = new Color32(255, 255, 255, a);
                }
            tex.SetPixels32(pixels);
            tex.Apply();
            circle = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f), 100f);
            return circle;
        }
        private static Sprite circle;

        /// A filled panel with rounded corners, tinted with the given colour.
        public static Image RoundedImage(string name, Transform parent, Color color,
            float radius = Radius)
        {
            var image = UIFactory.Image(name, parent, color, Rounded(radius));
            image.type = Image.Type.Sliced;
            return image;
        }

        /// A panel with a border and a fill inset by it — the game's universal container.
        public static Box Box(string name, Transform parent, Color fill,
            Color? border = null, float borderWidth = Border, float radius = Radius, bool shadow = false)
        {
            var root = UIFactory.Rect(name, parent);
            if (shadow)
            {
                // Two units more rounded than the panel, since it extends past it.
                var shade = RoundedImage("Shadow", root, new Color(0f, 0f, 0f, 0.45f), radius + 2f);
                UIFactory.Stretch(shade.rectTransform);
                shade.rectTransform.offsetMin = new Vector2(-2f, -10f);   // The key light comes from above.
                shade.rectTransform.offsetMax = new Vector2(2f, -2f);
                shade.raycastTarget = false;
            }
            var outline = RoundedImage("Border", root, border ?? Ink, radius);
            UIFactory.Stretch(outline.rectTransform);
            // The inner radius is reduced by the border width so the border keeps an even
            // thickness around the corners; it never goes below one.
            var fillImage = RoundedImage("Fill", outline.transform, fill, Mathf.Max(1f, radius - borderWidth));
            UIFactory.Stretch(fillImage.rectTransform, borderWidth);
            // Clicks land on the border image, which covers the whole box.
            fillImage.raycastTarget = false;
            return new Box { Root = root, Border = outline, Fill = fillImage };
        }

        public static Text Label(string name, Transform parent, string text, int size,
            Color color, TextAnchor align = TextAnchor.MiddleLeft, bool outline = true)
        {
            var t = UIFactory.Label(name, parent, text, size, color, align);
            if (outline)
            {
                var shadow = t.gameObject.AddComponent<Outline>();
                // Shadow offset two right and two down, in near-opaque ink.
                shadow.effectColor = WithAlpha(Ink, 0.9f);
                shadow.effectDistance = new Vector2(2f, -2f);
            }
            return t;
        }

        /// Wrapped body text — <see cref="Label"/>'s twin without the forced heading weight.
        public static Text Paragraph(string name, Transform parent, string text, int size,
            Color color, TextAnchor align = TextAnchor.UpperLeft)
        {
            var t = UIFactory.Label(name, parent, text, size, color, align);
            t.fontStyle = FontStyle.Normal;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Wrapped text that overflows its rect is cut off rather than spilling below.
            t.verticalOverflow = VerticalWrapMode.Truncate;
            t.lineSpacing = 1.1f;
            return t;
        }

        /// The header every screen carries: cream caps with an accent rule beneath, anchored to the top edge.
        public static Text Title(Transform parent, string text, float top, Color? accent = null)
        {
            var t = Label("Title", parent, text, TitleSize, Bright, TextAnchor.MiddleCenter);
            UIFactory.Place(t.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -top), new Vector2(1400f, 70f));
            var rule = UIFactory.Image("Underline", parent, accent ?? Accent);
            rule.raycastTarget = false;
            UIFactory.Place(rule.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -top - 74f), new Vector2(96f, 5f));
            return t;
        }

        public static string Plural(int n, string one, string many)
        {
            return $"{n} {(n == 1 ? one : many)}";
        }
    }
}
