namespace CyleMex.Model
{
    /// <summary>
    /// What fighter movement reported back to its mode: whether the tick killed the fighter.
    /// </summary>
    public enum FighterTickResult
    {
        /// <summary>
        /// None means the fighter survived the tick.
        /// </summary>
        None,
        Died
    }
}
