namespace CyleMex.Model
{
    /// <summary>
    /// The team a fighter or actor is on.
    /// </summary>
    public enum Team
    {
        /// <summary>
        /// Black is the default value, being the enum's zero.
        /// </summary>
        Black,
        Red,
        Yellow,
        Blue,
        Orange,
        Purple,
        Green
    }
}
