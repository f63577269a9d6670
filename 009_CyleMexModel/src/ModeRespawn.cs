namespace CyleMex.Model
{
    /// <summary>
    /// How a respawning match paces its dead.
    /// </summary>
    public enum ModeRespawn
    {
        /// <summary>
        /// Timer is per fighter; Waves pace the dead together.
        /// </summary>
        Timer,
        Waves
    }
}
