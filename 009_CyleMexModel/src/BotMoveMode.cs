namespace CyleMex.Model
{
    /// <summary>How a bot moves: hold a stance, a heading or a point, or stop.</summary>
    public enum BotMoveMode
    {
        /// <summary>
        /// Stance holds the current stance; Stop ends movement.
        /// </summary>
        Stance,
        Direction,
        Point,
        Stop,
        Pursue = Point
    }
}
