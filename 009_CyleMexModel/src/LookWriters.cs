namespace CyleMex.Model
{
    /// <summary>
    /// The installed look-writer ids, one per look property: tint, tint-red,
    /// visual scale and alpha, and the sprite spin rate.
    /// </summary>
    public struct LookWriters
    {
        /// <summary>
        /// Each field holds the id of the writer currently installed for that look property.
        /// </summary>
        public int Tint;
        public int TintRed;
        public int VisualScale;
        public int VisualAlpha;
        public int SpriteSpin;
    }
}
