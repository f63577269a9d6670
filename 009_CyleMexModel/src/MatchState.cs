namespace CyleMex.Model
{
    /// <summary>
    /// Which lifecycle phase the match is in.
    /// </summary>
    public enum MatchState
    {
        /// <summary>
        /// Phases of one match's lifecycle.
        /// </summary>
        Lobby,
        RoundStart,
        Fighting,
        RoundOver,
        GameOver,
        Win
    }
}
