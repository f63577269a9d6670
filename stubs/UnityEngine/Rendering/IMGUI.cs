// Stand-in for Unity's immediate-mode GUI (GUI, GUISkin, GUIStyle, GUIContent): nothing is drawn;
// CalcSize estimates a text's size from its font size.
namespace UnityEngine
{
    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; } = "";
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            alignment = other.alignment;
            pad = other.pad;
        }

        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        // Left + right and top + bottom padding, in pixels.
        internal Vector2 pad;

        // Each line is 1.2 font sizes tall and each character about half a font size wide; a size
        // of 0 means the skin's default of 13.
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13;
            string[] lines = (content?.text ?? "").Split('\n');
            int widest = 0;
            foreach (string line in lines) widest = Mathf.Max(widest, line.Length);
            return new Vector2(widest * size * 0.55f, lines.Length * size * 1.2f) + pad;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, pad = new Vector2(8, 8) };
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Box(Rect position, string text, GUIStyle style) { }
    }
}
