namespace CyleMex.Model
{
    /// <summary>
    /// The ownership mode of a running world. A single discriminant — rather than a
    /// flags pair — because the modes are mutually exclusive.
    /// </summary>
    public enum WorldMode
    {
        /// <summary>One process owns every party's timeline.</summary>
        Authoritative,

        /// <summary>Only local-origin facts may mutate persistent Model state.</summary>
        Replica,

        /// <summary>A hidden derived lane.</summary>
        Prediction,

        // Names the callers use: the game's and the server's world both own every timeline.
        Game = Authoritative,
        Server = Authoritative,
        Predict = Prediction
    }
}
