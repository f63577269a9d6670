namespace CyleMex.Model
{
    /// <summary>
    /// How a spawned actor moves: not at all, or as a projectile.
    /// </summary>
    public enum MovementMode
    {
        /// <summary>
        /// None means the actor stays put.
        /// </summary>
        None,
        Projectile,

        // Names the callers use.
        Scripted = None,
        StartTile = Projectile,
        Moving = Projectile
    }
}
