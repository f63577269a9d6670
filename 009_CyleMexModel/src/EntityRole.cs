namespace CyleMex.Model
{
    /// <summary>
    /// The entity layer's locality. A single discriminant — rather than a flags pair —
    /// because every locality difference this layer can express is mutually exclusive.
    /// </summary>
    public enum EntityRole
    {
        /// <summary>A live local-actor lane.</summary>
        Simulated,
        /// <summary>A hosted-replica lane, driven independently at its owner's tick rate.</summary>
        Replica,
        /// <summary>A modelled body with no local lane — a remote fighter or a remote's bolt.</summary>
        Proxy,

        // Names the callers use: the own, simulated lane and the remote copies.
        Authority = Simulated,
        OwnMutable = Simulated,
        Player = Simulated,
        Ghost = Proxy,
    }
}
