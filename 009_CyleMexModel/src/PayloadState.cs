namespace CyleMex.Model
{
    /// <summary>What a payload match plays by, kept once a simulation (<see cref="Simulation.Cache{T}"/>).</summary>
    public sealed class PayloadState
    {
        public PayloadRule Rule;
    }

    public struct PayloadRule
    {
        /// <summary>Mobility also does what the mount key does (mounts), as the payload mode says.</summary>
        public bool InteractOnMobility;
    }
}
