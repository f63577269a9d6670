namespace CyleMex.Model
{
    /// <summary>
    /// Which archetype a projection instantiates — Fighter (facing, respawn, stock, staged pointers) or
    /// Actor (bolts, pickups).
    /// </summary>
    public enum EntityKind
    {
        /// <summary>
        /// Members are the two archetypes.
        /// </summary>
        Fighter,
        Actor
    }
}
