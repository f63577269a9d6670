using System.Collections.Generic;

namespace CyleMex.Scripting
{
    /// <summary>A sprite sheet: texture, frame size and grid, origin and draw layer.</summary>
    public sealed class SpriteJson
    {
        public string texture;
        /// <summary>
        /// Frame size is 0 when absent; columns and rows default to 1, so a sheet without a grid is
        /// a single frame.
        /// </summary>
        public int frameWidth, frameHeight;
        public float[] origin;
        public int columns = 1, rows = 1;
        public float layer = 0.5f;
    }

    /// <summary>Collision tags and which tags count as neutral, foe or friend.</summary>
    public sealed class CollisionJson
    {
        public string[] tags;
        public string[] neutral;
        public string[] foe;
        public string[] friend;
    }

    /// <summary>Fields shared by classes and actors.</summary>
    public class EntityJson : BaseJson
    {
        public string displayName;
        public float[] size;
        public string shape;
        public float? sizeMultiplier;
        public SpriteJson sprite;
        public bool shadow;
        public CollisionJson collision;
        /// <summary>
        /// Arbitrary values; Newtonsoft leaves nested objects and arrays here as JObject and
        /// JArray.
        /// </summary>
        public Dictionary<string, object> view;
        public string tuning;
    }
}
