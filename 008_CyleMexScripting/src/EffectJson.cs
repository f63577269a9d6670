namespace CyleMex.Scripting
{
    public sealed class SoundJson
    {
        public string file;
        /// <summary>
        /// Absent pitch is 0 while absent volume is 1; neither is range-checked here.
        /// </summary>
        public float pitch;
        public float volume = 1f;
    }

    /// <summary>
    /// A spawned burst: a spell splash, a hit pop, a floating number.
    /// </summary>
    public sealed class EffectJson
    {
        public string type = "sprite";      // "sprite" | "text"

        public string texture;
        public int columns = 1, rows = 1;
        public int frameWidth, frameHeight;
        public int lifetime = 60;           // ticks
        /// <summary>
        /// frameCol and frameRow default to 0, the first cell of the grid.
        /// </summary>
        public int frameCol, frameRow;

        // The grid row the caller's colour (the team) picks.
        public bool frameRowFromTeam;

        // The grid column the caller's colour (the team) picks.
        public bool frameColFromTeam;
        public float frameMs;
        public float rise;
        public bool moveAlongRotation;
        public int riseUntil;
        public bool fade;                   // opacity follows life remaining
        public bool ghostOnly;
        public bool gravestone;
        public float ghostScale;
        public float spin;

        // text effects
        public string text;
        public int fontSize = 16;

        // tints
        public bool teamColor;
        /// <summary>
        /// color is null when absent; teamColor is a separate switch that defaults to false.
        /// </summary>
        public float[] color;

        public float scale = 1f;
        public float alpha = 1f;
        public float layer = 0.3f;

        public float riseDecay = 1f;

        public string[] sounds;
    }
}
