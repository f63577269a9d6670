/*
 * Defines the datagram transport contracts and the event shape the networking layer passes around.
 * IDatagramLink sends and receives raw datagrams. IRelayForwarder picks where a relayed datagram
 * goes. NetEvent carries one event with a type plus an optional connection, endpoint, payload,
 * delivery mode, reason and tag.
 */
namespace CyleMex.Net
{
    public interface IDatagramLink
    {
        void Send(System.Net.IPEndPoint to, byte[] data, int length);
        bool Receive(byte[] buffer, out int length, out System.Net.IPEndPoint from);
    }

    public interface IRelayForwarder
    {
        /// <summary>
        /// Returns the endpoint a relayed datagram goes to, given the sender, the relay id, the
        /// datagram size and the current time as a double.
        /// </summary>
        System.Net.IPEndPoint Forward(System.Net.IPEndPoint from, uint relayId, int length, double now);
    }

    /// <summary>
    /// Aliases share the value of the name they point at, so ReliableOrdered and Request are
    /// exactly Reliable (1) and Input is exactly Sequenced (2).
    /// </summary>
    public enum Delivery : byte
    {
        Unreliable = 0,
        Reliable = 1,
        Sequenced = 2,
        ReliableOrdered = Reliable,
        Request = Reliable,
        Input = Sequenced,
    }

    public enum ConnectionState
    {
        Connecting = 0,
        Connected = 1,
        Disconnected = 2,
    }

    public enum PunchState
    {
        Punching = 0,
        Found = 1,
        TimedOut = 2,
        Trying = Punching,
        Direct = Found,
        Failed = TimedOut,
    }

    /// <summary>
    /// Only five distinct values exist. ApprovalTimeout equals Punched (4) and Datagram equals
    /// DiscoveryResponse (3), so a receiver cannot tell these names apart.
    /// </summary>
    public enum NetEventType
    {
        Connected = 0,
        Disconnected = 1,
        Data = 2,
        DiscoveryResponse = 3,
        Punched = 4,
        ClientConnected = Connected,
        MessageReceived = Data,
        Received = Data,
        Datagram = DiscoveryResponse,
        Punch = Punched,
        ApprovalTimeout = Punched,
    }

    public struct NetEvent
    {
        public NetEventType Type;
        public NetConnection Connection;
        public System.Net.IPEndPoint EndPoint;
        public byte[] Data;
        public Delivery Delivery;
        public string Reason;
        public uint Tag;
    }
}
