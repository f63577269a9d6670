using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting
{
    /// <summary>A status effect: how it stacks, its overlay and its optional cast bar.</summary>
    public sealed class StatusJson : BaseJson
    {
        public string stacking;
        public bool buff;
        public SpriteJson overlay;
        public string overlayAt;
        public float? overlayScale;
        public float? overlayAlpha;
        public string overlayTurn;
        public bool mountKey;
        public bool replicate;
        /// <summary>
        /// Stays null when the JSON has no castBar.
        /// </summary>
        public CastBarJson castBar;
    }

    public sealed class CastBarJson
    {
        /// <summary>
        /// Kept as a raw JToken, so any JSON shape loads here without a fixed schema.
        /// </summary>
        public JToken ticks;
        public float[] color;
    }
}
