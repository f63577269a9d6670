namespace CyleMex.Model
{
    /// <summary>
    /// How a projection resolves the body size of a peer-owned proxy: from the known owner's
    /// current scale, from the owner's content spawn size, or none.
    /// </summary>
    public enum OwnerSizeMode
    {
        /// <summary>
        /// Live follows current scale; Spawn uses content spawn size.
        /// </summary>
        Live,
        Spawn,
        None
    }
}
