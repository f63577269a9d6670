// Stand-in for UnityEngine.Renderer and the renderers the views use (MeshRenderer, SpriteRenderer,
// LineRenderer) and for TextMesh: nothing is drawn, but materials, property blocks, sorting, colours,
// positions and text are kept, and bounds are computed from what would be drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] slots = Array.Empty<Material>();
        readonly HashSet<Material> instanced = new HashSet<Material>();
        // Property blocks by material index; -1 is the block for the whole renderer.
        readonly Dictionary<int, PropertySheet> blocks = new Dictionary<int, PropertySheet>();

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => slots.Length > 0 ? slots[0] : null;
            set { if (slots.Length == 0) slots = new Material[1]; slots[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])slots.Clone();
            set => slots = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        // As in Unity, reading material gives this renderer its own copy of the shared material.
        public Material material
        {
            get => Instance(0);
            set { sharedMaterial = value; if (value != null) instanced.Add(value); }
        }

        public Material[] materials
        {
            get { for (int i = 0; i < slots.Length; i++) Instance(i); return sharedMaterials; }
            set { sharedMaterials = value; foreach (Material m in slots) if (m != null) instanced.Add(m); }
        }

        Material Instance(int i)
        {
            if (i >= slots.Length || slots[i] == null) return null;
            if (!instanced.Contains(slots[i]))
            {
                slots[i] = new Material(slots[i]) { name = slots[i].name + " (Instance)" };
                instanced.Add(slots[i]);
            }
            return slots[i];
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetBlock(-1, properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetBlock(materialIndex, properties);

        void SetBlock(int index, MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { blocks.Remove(index); return; }
            var sheet = new PropertySheet();
            sheet.CopyFrom(properties.properties);
            blocks[index] = sheet;
        }

        // The world-space box around what this renderer would draw.
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds()
        {
            if (!LocalBounds(out Bounds local)) return new Bounds(transform.position, Vector3.zero);
            Vector3 min = local.min, max = local.max;
            var world = new Bounds(transform.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                world.Encapsulate(transform.TransformPoint(new Vector3(
                    (i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return world;
        }

        internal virtual bool LocalBounds(out Bounds local) { local = default; return false; }
    }

    // Draws the mesh of its MeshFilter, or the text of its TextMesh.
    public sealed class MeshRenderer : Renderer
    {
        internal override bool LocalBounds(out Bounds local)
        {
            TextMesh text = GetComponent<TextMesh>();
            if (text != null) return text.LocalBounds(out local);
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            local = mesh != null ? mesh.bounds : default;
            return mesh != null;
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }

        // The sprite's rectangle in units around its pivot.
        internal override bool LocalBounds(out Bounds local)
        {
            local = default;
            if (sprite == null) return false;
            float ppu = sprite.pixelsPerUnit > 0 ? sprite.pixelsPerUnit : 100f;
            Vector2 size = sprite.rect.size / ppu;
            Vector2 min = -sprite.pivot / ppu;
            if (flipX) min.x = -(min.x + size.x);
            if (flipY) min.y = -(min.y + size.y);
            local = new Bounds(new Vector3(min.x + size.x / 2f, min.y + size.y / 2f, 0f), new Vector3(size.x, size.y, 0f));
            return true;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds: " + index + " of " + points.Length);
                return;
            }
            points[index] = position;
        }

        // The line's points, widened by half its widest stroke.
        internal override Bounds WorldBounds()
        {
            if (points.Length == 0) return new Bounds(transform.position, Vector3.zero);
            Vector3 World(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);
            var b = new Bounds(World(points[0]), Vector3.zero);
            foreach (Vector3 p in points) b.Encapsulate(World(p));
            float half = Mathf.Max(startWidth, endWidth) * widthMultiplier * 0.5f;
            b.extents += new Vector3(half, half, half);
            return b;
        }
    }

    public enum TextAlignment { Left, Center, Right }

    // 3D text, drawn by the MeshRenderer it brings along. One line is fontSize * characterSize / 10
    // units tall; widths come from the font's glyph advances.
    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;

        internal bool LocalBounds(out Bounds local)
        {
            local = default;
            if (string.IsNullOrEmpty(text)) return false;
            // A size of 0 means the font's own size; 16 stands for it here.
            int size = fontSize > 0 ? fontSize : 16;
            float unit = characterSize * 0.1f;
            string[] lines = text.Split('\n');
            float widest = 0f;
            if (font != null) font.RequestCharactersInTexture(text, size, fontStyle);
            foreach (string line in lines)
            {
                float width = 0f;
                // A character the font has no glyph for is counted as half a font size wide, and
                // so is every character when there is no font. Unity measures text only from the
                // font's glyphs.
                foreach (char c in line)
                    width += font != null && font.GetCharacterInfo(c, out CharacterInfo info, size, fontStyle) ? info.advance : size * 0.5f;
                widest = Mathf.Max(widest, width);
            }
            // Here each line is fontSize tall, scaled by lineSpacing. Unity takes the line height
            // from the font itself, so heights can differ from Unity's when a font's line height
            // is not its size.
            float w = widest * unit, h = lines.Length * size * unit * lineSpacing;
            float left = anchor == TextAnchor.UpperLeft || anchor == TextAnchor.MiddleLeft || anchor == TextAnchor.LowerLeft ? 0f
                : anchor == TextAnchor.UpperRight || anchor == TextAnchor.MiddleRight || anchor == TextAnchor.LowerRight ? -w : -w / 2f;
            float bottom = anchor == TextAnchor.UpperLeft || anchor == TextAnchor.UpperCenter || anchor == TextAnchor.UpperRight ? -h
                : anchor == TextAnchor.LowerLeft || anchor == TextAnchor.LowerCenter || anchor == TextAnchor.LowerRight ? 0f : -h / 2f;
            local = new Bounds(new Vector3(left + w / 2f, bottom + h / 2f, 0f), new Vector3(w, h, 0f));
            return true;
        }
    }
}
