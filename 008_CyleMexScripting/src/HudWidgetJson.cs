using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting
{
    /// <summary>One drawn element. Absent fields are zero/null.</summary>
    public sealed class HudWidgetJson
    {
        /// <summary>
        /// Referenced checks the types "text", "toast", "bar" and "pointer"; any other type reports
        /// only the shared keys.
        /// </summary>
        public string type = "sprite";
        public float x, y;
        public float scale = 1f;

        // Manifest keys nudging the widget's position.
        public string offsetX, offsetY;

        // colour, "#rrggbb" literal or a tint key
        public JToken tint;
        /// <summary>
        /// Raw JToken; its shape is not fixed here.
        /// </summary>
        public JToken ifStatus;

        public string anchor;

        public string name;

        // Manifest flag key driving a pulse.
        public string pulse;

        public string texture;
        public int width, height;
        /// <summary>
        /// Number literal or manifest key; only a string counts as a key in HudKeys.Referenced.
        /// </summary>
        public JToken col, row;
        public int strideX, strideY;
        // Manifest key cropping the sprite to its 0..1 fraction.
        public string crop;

        // Number, or a manifest key; 1 without one.
        public JToken alpha;

        public float? croppedAlpha;
        public string blinkWhen;
        public int[] blinkFrames;
        public int blinkAt = 20;

        // Manifest flag key; the widget is not drawn while it is falsy.
        public string visible;
        public string tooltip;

        // text widgets
        public string text;
        public string label;
        public int fontSize = 14;
        public float[] color;
        public string align, valign;
        public bool bold;
        /// <summary>
        /// Nullable, so an absent outline differs from an explicit false.
        /// </summary>
        public bool? outline;
        public bool rich;

        // bar widgets
        public string value;
        public float[] back;
        public float origin;

        // pointer and toast widgets
        public string entity;
        public string atX, atY;
        public string serial;

        // buttons
        public string command;
        public string arg;
        public float[] hover;
        public string hint;

        public float margin = 48f;
        public float iconOffset = 52f;
        public float spacing = 64f;
    }
}
