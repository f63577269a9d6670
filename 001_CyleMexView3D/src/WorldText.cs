using CyleMex.Presentation;
using UnityEngine;

namespace CyleMex.View3D
{
    /// <summary>Screen text at a fixed point of the lens: one TextMesh
    /// child of the overlay camera in the game's world font, optionally
    /// over a translucent box fitted to the measured run.</summary>
    internal sealed class WorldText
    {
        public readonly GameObject Root;
        readonly TextMesh text;
        readonly MeshRenderer renderer;
        readonly SpriteRenderer box;
        readonly AssetService assets;
        readonly float pixelHeight;
        string measured;
        float measuredWidth;

        public WorldText(Transform parent, AssetService assets, string label, float pixelHeight, TextAnchor anchor, bool withBox)
        {
            this.assets = assets;
            this.pixelHeight = pixelHeight;
            Root = new GameObject(label) { layer = Space3D.OverlayLayer };
            Root.transform.SetParent(parent, false);
            text = Root.AddComponent<TextMesh>();
            text.font = assets.WorldFont;
            text.fontSize = 64;                       // the font's request size -- pixelHeight is in it
            text.fontStyle = FontStyle.Bold;
            // TextMesh size is fontSize times characterSize over 10; with 64 that makes one line
            // pixelHeight units tall.
            text.characterSize = pixelHeight * 10f / 64;
            text.anchor = anchor;
            renderer = Root.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = assets.WorldFont.material;
            if (!withBox) return;
            var backing = new GameObject("Box") { layer = Space3D.OverlayLayer };
            backing.transform.SetParent(Root.transform, false);
            box = backing.AddComponent<SpriteRenderer>();
            box.sprite = assets.Frame("DEBUG/white", 1, 1, 0, 0);
            box.color = new Color(0, 0, 0, 0.35f);
        }

        public void Show(bool on)
        {
            // Only toggles when the state changes, to avoid redundant SetActive calls every frame.
            if (Root.activeSelf != on) Root.SetActive(on);
        }

        public void Set(string value, Color color, int order)
        {
            // The box is refit only when the text changes; a color or order change alone leaves it
            // as is.
            if (text.text != value)
            {
                text.text = value;
                if (box != null) FitBox(value);
            }
            text.color = color;
            renderer.sortingOrder = order;
            // The box sorts one order behind the text so it stays underneath.
            if (box != null) box.sortingOrder = order - 1;
        }

        /// <summary>Recolor without refitting or reordering.</summary>
        public void SetColor(Color color) => text.color = color;

        /// <summary>Anchor at a world point plus screen pixels from it.</summary>
        public void Place(Vector3 world, Vector2 screenPx, Camera cam)
        {
            var t = cam.transform;
            Root.transform.SetPositionAndRotation(world + (t.right * screenPx.x + t.up * screenPx.y) * Space3D.UnitsPerPixel, t.rotation);
            // Text units become pixels, matching pixelHeight, which is in pixels.
            Root.transform.localScale = Vector3.one * Space3D.UnitsPerPixel;
        }

        void FitBox(string value)
        {
            // Scale is in pixels because the sprite is one unit per pixel under the Root's scale.
            float width = Width(value) + 2;        // padding
            box.transform.localScale = new Vector3(width, pixelHeight + 2, 1);
            // The anchor knows where the quad sits: its left, middle or
            // right over the run, its top, middle or bottom.
            float px = text.anchor == TextAnchor.LowerLeft || text.anchor == TextAnchor.MiddleLeft || text.anchor == TextAnchor.UpperLeft ? width / 2
                     : text.anchor == TextAnchor.LowerRight || text.anchor == TextAnchor.MiddleRight || text.anchor == TextAnchor.UpperRight ? -width / 2
                     : 0;
            float py = text.anchor == TextAnchor.UpperLeft || text.anchor == TextAnchor.UpperCenter || text.anchor == TextAnchor.UpperRight ? -pixelHeight / 2
                     : text.anchor == TextAnchor.LowerLeft || text.anchor == TextAnchor.LowerCenter || text.anchor == TextAnchor.LowerRight ? pixelHeight / 2
                     : 0;
            box.transform.localPosition = new Vector3(px, py, 0);
        }

        /// <summary>The run's advance width in pixels, cached for the
        /// last string measured.</summary>
        float Width(string value)
        {
            if (value == measured) return measuredWidth;
            measured = value;
            return measuredWidth = Width(assets, value, pixelHeight);
        }

        /// <summary>Any string's advance in this renderer's pixels: each
        /// glyph's advance in the world font, scaled to the pixel height.</summary>
        public static float Width(AssetService assets, string value, float pixelHeight)
        {
            if (string.IsNullOrEmpty(value)) return 0;
            var font = assets.WorldFont;
            // Glyph info is valid only after requesting the characters at the same size and style.
            font.RequestCharactersInTexture(value, 64, FontStyle.Bold);
            float width = 0;
            foreach (char c in value)
                if (font.GetCharacterInfo(c, out var info, 64, FontStyle.Bold))
                    width += info.advance;
            // Advances are measured at size 64 and scaled down to pixelHeight.
            return width * pixelHeight / 64;
        }
    }
}
