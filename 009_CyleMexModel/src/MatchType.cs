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
        Custom = 9,
        /// <summary>The lobby a room sits in between matches: always supported, never offered.</summary>
        Lobby = 4,

        // Names the callers use.
        TeamDeathmatch = Rounds,
        TimedRounds = Rounds,
        Timed = Rounds,
        Elimination = Rounds,
        Invasion = Rounds,
        Attackers = Rounds,
        LastStand = Stock,
        LastTeamStanding = Stock,
        TeamElimination = Stock,
        Stocks = Stock,
        FreeForAll = Deathmatch,
        FirstTo = Rounds,
        Battle = Rounds,
        Melee = Deathmatch,
        Practice = Free,
        CustomType = Custom
    }
}
