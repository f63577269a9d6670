namespace CyleMex.Model
{
    /// <summary>
    /// The exported save's numeric match-type slot plus the custom-mode host.
    /// </summary>
    public enum MatchType
    {
        /// <summary>
        /// Values are explicit because they are save slots; Custom is 9, not the next number.
        /// </summary>
        Rounds = 0,
        Stock = 1,
        Deathmatch = 2,
        Free = 3,
        Custom = 9
    }
}
