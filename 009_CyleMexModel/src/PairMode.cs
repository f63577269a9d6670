namespace CyleMex.Model
{
    /// <summary>
    /// How a proxy (other) relates to its owner (own) for split contact resolution and packetization.
    /// </summary>
    public enum PairMode
    {
        /// <summary>Full contact resolution.</summary>
        Full,

        /// <summary>Pushes only.</summary>
        PushOnly,

        /// <summary>Resolved as a transaction.</summary>
        Transaction,

        /// <summary>The event lane carries hits.</summary>
        RemoteOnOwn,

        /// <summary>No contact.</summary>
        None,

        /// <summary>Hits resolve in full, but the pair does not push.</summary>
        WeakFull,

        // Names the callers use.
        NoInteraction = None,
        Weak = PushOnly,
    }
}
