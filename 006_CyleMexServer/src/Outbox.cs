using CyleMex.Net;

namespace CyleMex.Server
{
    /// <summary>
    /// The server's send paths: everything that writes to the network goes through here,
    /// and every message sent is counted.
    /// </summary>
    public sealed class Outbox
    {
        readonly NetPeer peer;

        public Outbox(NetPeer peer) => this.peer = peer;

        public long MessagesSent { get; private set; }

        public void Send<T>(Session to, in T message) where T : struct, INetMessage
        {
            // A null or ended session is skipped without error and isn't counted.
            if (to == null || to.Ended) return;
            // Delivery comes from the message type's table entry, not from the caller.
            peer.Send(to.Connection, MessageCodec.Encode(message), MessageInfo.Get(message.Type).Delivery);
            MessagesSent++;
        }

        /// <summary>Encode once, then hand the same bytes to every room mate still connected.</summary>
        public void Broadcast<T>(System.Collections.Generic.IReadOnlyList<Session> to, in T message) where T : struct, INetMessage
        {
            // An empty list skips encoding entirely; the list itself must not be null.
            if (to.Count == 0) return;
            // One encoded array is shared by every recipient, so it must not be changed
            // afterwards.
            SendToAll(to, MessageCodec.Encode(message), MessageInfo.Get(message.Type).Delivery);
        }

        /// <summary>
        /// Raw bytes, already encoded - for callers that can't know the concrete message type.
        /// </summary>
        public void SendBytes(Session to, byte[] bytes, Delivery delivery)
        {
            if (to == null || to.Ended) return;
            peer.Send(to.Connection, bytes, delivery);
            // MessagesSent counts each recipient, so one broadcast to four sessions adds four.
            MessagesSent++;
        }

        public void SendToAll(System.Collections.Generic.IReadOnlyList<Session> to, byte[] bytes, Delivery delivery)
        {
            foreach (var s in to) SendBytes(s, bytes, delivery);
        }
    }
}
