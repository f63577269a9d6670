using System.Net;

namespace CyleMex.Server
{
    public sealed partial class RendezvousService
    {
        /// <summary>
        /// Passes a relayed datagram from one end of a relay to the other, within the relay's own budget
        /// each way, its game's and the server's; null drops it.
        /// </summary>
        public IPEndPoint Forward(IPEndPoint from, uint relayId, int length, double now)
        {
            if (!relays.TryGetValue(relayId, out RelayEntry relay)) return null;
            bool fromHost = from.Equals(relay.Host);
            if (!fromHost && !from.Equals(relay.Joiner)) return null;
            ref ByteBudget pair = ref fromHost ? ref relay.ToJoiner : ref relay.ToHost;
            if (!pair.Has(length, now) || !relay.Link.RelayBudget.Has(length, now) || !serverBudget.Has(length, now))
            {
                stats.RelayOverBudget++;
                return null;
            }
            pair.Take(length);
            relay.Link.RelayBudget.Take(length);
            serverBudget.Take(length);
            relay.Used = true;
            relay.LastUsed = now;
            return fromHost ? relay.Joiner : relay.Host;
        }
    }
}
