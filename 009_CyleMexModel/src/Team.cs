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
        Green,
        /// <summary>Nobody's team.</summary>
        None,

        // Names the callers use.
        NoTeam = None,
        Neutral = None,
        FFA = None,
        P0 = Black,
        P1 = Red,
        P2 = Yellow,
        P3 = Blue,
        P4 = Orange,
        P5 = Purple,
        P6 = Green,
        A = Red,
        Brown = Black,
        Pink = Yellow,
        Violet = Purple
    }
}
