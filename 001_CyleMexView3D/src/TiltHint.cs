using UnityEngine;

namespace CyleMex.View3D
{
    /// <summary>A short on-screen hint: a box near the top of the screen
    /// showing its message until its time runs out.</summary>
    public sealed class TiltHint : MonoBehaviour
    {
        string text;
        float until;
        GUIStyle style;

        public void Show(string message, float seconds)
        {
            text = message;
            until = Time.unscaledTime + seconds;
        }

        void OnGUI()
        {
            if (text == null || Time.unscaledTime > until) return;
            // Built on the first OnGUI call because GUI.skin is only usable there; the font size
            // stays fixed if the screen is resized later.
            style ??= new GUIStyle(GUI.skin.box) { fontSize = Mathf.Max(14, Screen.height / 45), alignment = TextAnchor.MiddleCenter };
            var size = style.CalcSize(new GUIContent(text));
            GUI.Box(new Rect((Screen.width - size.x - 24) / 2, Screen.height * 0.08f, size.x + 24, size.y + 10), text, style);
        }
    }
}
