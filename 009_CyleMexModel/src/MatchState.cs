/*
 * Six distinct lifecycle phases, numbered 0 to 5, with every alias below sharing one of those six
 * values.
 */
namespace CyleMex.Model
{
    /// <summary>
    /// Which lifecycle phase the match is in.
    /// </summary>
    public enum MatchState
    {
        /// <summary>
        /// Lobby is 0, so a default MatchState reads as Lobby, and equally as Countdown.
        /// </summary>
        Lobby,
        RoundStart,
        Fighting,
        RoundOver,
        GameOver,
        Win,

        // Names the callers use.
        Countdown = Lobby,
        Starting = RoundStart,
        Freeze = RoundStart,
        Playing = Fighting,
        Active = Fighting,
        Running = Fighting,
        InProgress = Fighting,
        Started = Fighting,
        Battle = Fighting,
        Over = RoundOver,
        Intermission = RoundOver,
        HoldSteps = RoundOver,
        MatchOver = GameOver,
        Ending = GameOver,
        /// <summary>
        /// Draw shares GameOver's value, so comparing against either matches both, and a switch
        /// cannot hold separate cases for them.
        /// </summary>
        Draw = GameOver,
        Victory = Win,
        Won = Win,
        MatchWon = Win,
        Celebration = Win,
        Results = Win,
        Complete = Win,
        Finished = Win,
        Ended = Win
    }
}
