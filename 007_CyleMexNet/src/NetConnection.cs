/*
 * Keeps everything about one remote end: handshake fields that NetPeer fills in, an inbound budget
 * of two token buckets, and the send and receive sides of three channels carried in datagrams. On
 * the send side, Enqueue cuts a message into parts on the fresh queue. Per flush, BeginFlush,
 * HasSomethingToSend and WriteDataPacket move parts into inFlight and record in the sent ring
 * which parts each packet carried. On the receive side, AdmitInbound gates a datagram.
 * ReadDataPacket then applies the peer's acks, which mark carried parts acked and sample the round
 * trip. It reassembles parts per channel, appends finished messages to the caller's list, and
 * updates the ack state written into the next outgoing header. ExpireUnreliableAssemblies and
 * ReliableAssemblyStalled, called over time, keep the reassembly maps bounded.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace CyleMex.Net
{
    /// <summary>
    /// One remote peer: the handshake state NetPeer keeps, and the data channels.
    /// <para>
    /// A data packet (after NetPeer's magic, kind and token) is: u16 packet sequence, a bit saying
    /// whether any packet was heard, and if so the u16 latest packet sequence heard and u64 bits
    /// for the 64 before it, then parts until fewer than 8 bits
    /// remain. A part is: 2-bit channel, u16 message sequence, 1 bit "split" (then varuint part
    /// index and varuint part count), varuint length, bytes. Reliable parts are resent until a
    /// packet carrying them is acknowledged; sequenced parts likewise, for a short while, and the
    /// receiver never delivers a sequenced message older than the last one it delivered;
    /// unreliable parts go once.
    /// </para>
    /// </summary>
    public sealed class NetConnection
    {
        /// <summary>
        /// Bounds both sides. Enqueue throws above it, and on receipt it caps each varuint and the
        /// total size of a split message.
        /// </summary>
        public const int MaxMessageBytes = Limits.SnapshotBytes + 64;
        private const int ChannelUnreliable = 0, ChannelReliable = 1, ChannelSequenced = 2;
        /// <summary>
        /// Enqueue refuses new messages while fresh and inFlight together hold this many parts.
        /// </summary>
        private const int MaxQueuedParts = 16384;
        /// <summary>
        /// While this many parts await acks, new parts stay in fresh and are not sent.
        /// </summary>
        private const int MaxInFlightParts = 1024;
        /// <summary>
        /// A reliable part is dropped unread if its ushort distance from expectReliable is 4096 or
        /// more. A late duplicate of a message already delivered lands near 65535 by that measure,
        /// so it is dropped too.
        /// </summary>
        private const int ReliableWindow = 4096;
        /// <summary>
        /// Seconds after its first send that a sequenced part stops being resent and leaves
        /// inFlight.
        /// </summary>
        private const double SequencedLifetime = 1.0;
        private const double StallSeconds = 20;
        /// <summary>
        /// Incomplete sequenced or unreliable assemblies older than this many seconds are discarded
        /// by Expire.
        /// </summary>
        private const double UnreliableAssemblySeconds = 2;
        private const int AckBits = 64;

        public readonly IPEndPoint EndPoint;
        public ConnectionState State;
        public uint Nonce;
        public uint Token;
        public byte[] Cookie;
        public byte[] Hail;
        public byte[] AcceptPayload;
        public int ChallengesAnswered;
        public SourceTable.Source Source;

        public readonly double CreatedTime;
        public double AcceptedTime;
        public double LastReceiveTime;
        public double LastHandshakeSend;
        public double LastAcceptSent;

        /// <summary>Whether the other end has sent a data packet, so it holds our token and is listening.</summary>
        public bool AnyAcked;
        public string PendingDropReason;
        public string DisconnectReason;

        /// <summary>Smoothed round trip in seconds, 0 until measured.</summary>
        public double RoundTrip;

        /// <summary>
        /// A packet is admitted only when both the byte bucket and the packet bucket have room.
        /// </summary>
        private readonly TokenBucket inboundBytes, inboundPackets;

        /// <summary>
        /// One slice of a message. Every part of a message points into the same Data array, using
        /// its own Offset and Length. FirstSent stays NaN until the part is first written to a
        /// packet.
        /// </summary>
        private sealed class Part
        {
            public int Channel;
            public ushort Seq;
            public int Index, Count;
            public byte[] Data;
            public int Offset, Length;
            public double FirstSent = double.NaN, LastSent;
            public bool Acked;
        }

        /// <summary>
        /// Parts queued but never sent, in the order they were queued.
        /// </summary>
        private readonly LinkedList<Part> fresh = new LinkedList<Part>();
        /// <summary>
        /// Reliable and sequenced parts that have been sent and await an ack or expiry. Unreliable
        /// parts never enter this list.
        /// </summary>
        private readonly List<Part> inFlight = new List<Part>();
        /// <summary>
        /// Each channel numbers its own messages. All four counters wrap at 65535, and the receiver
        /// compares them with ushort and short differences, so the wrap is harmless.
        /// </summary>
        private ushort nextReliable, nextSequenced, nextUnreliable, nextPacket;

        private struct SentPacket
        {
            public ushort Seq;
            public bool Used, Acked;
            public double Time;
            public List<Part> Parts;
        }

        /// <summary>
        /// A ring indexed by packet sequence modulo 1024. Since 65536 is a multiple of 1024,
        /// wrapping the sequence keeps the same slot mapping. The stored Seq tells a slot's current
        /// packet apart from one 1024 earlier.
        /// </summary>
        private readonly SentPacket[] sent = new SentPacket[1024];

        /// <summary>
        /// remoteLatest and remoteBits describe which of the peer's packets have been heard. They
        /// go back in the header of every packet we send.
        /// </summary>
        private ushort remoteLatest;
        private ulong remoteBits;
        private bool heardAny;
        private bool ackOwed;
        /// <summary>
        /// Negative infinity makes the keep-alive due on the very first check.
        /// </summary>
        private double lastSendTime = double.NegativeInfinity;

        /// <summary>
        /// One split message being rebuilt. Parts are stored by index, Have counts the parts
        /// received, Bytes sums their lengths, and Started is when the first part came.
        /// </summary>
        private sealed class Assembly
        {
            public byte[][] Parts;
            public int Have, Bytes;
            public double Started;
        }

        private ushort expectReliable;
        private readonly Dictionary<ushort, Assembly> reliableParts = new Dictionary<ushort, Assembly>();
        private readonly Dictionary<ushort, byte[]> reliableReady = new Dictionary<ushort, byte[]>();
        private bool anySequenced;
        private ushort lastSequenced;
        private readonly Dictionary<ushort, Assembly> sequencedParts = new Dictionary<ushort, Assembly>();
        private readonly Dictionary<ushort, Assembly> unreliableParts = new Dictionary<ushort, Assembly>();
        private readonly List<ushort> expiredKeys = new List<ushort>();

        public NetConnection(IPEndPoint endPoint, double now, InboundLimits limits)
        {
            EndPoint = endPoint;
            CreatedTime = now;
            LastReceiveTime = now;
            // A connection made without limits gets the client budget.
            limits ??= InboundLimits.Client();
            inboundBytes = new TokenBucket(limits.BytesPerSecond, limits.BurstBytes, now);
            inboundPackets = new TokenBucket(limits.PacketsPerSecond, limits.BurstPackets, now);
        }

        /// <summary>
        /// Twice the round trip plus 50 ms, clamped to between 0.1 and 1 second. For example, a
        /// RoundTrip of 0.2 gives 0.45. An unmeasured 0 gives 0.05, which the clamp raises to 0.1.
        /// </summary>
        private double Rto => Math.Min(1.0, Math.Max(0.1, RoundTrip * 2 + 0.05));

        // -------- Sending --------

        public bool Enqueue(byte[] message, Delivery delivery, int maxPartBytes)
        {
            if (message.Length > MaxMessageBytes)
                throw new ArgumentException($"a message of {message.Length} bytes is over {MaxMessageBytes}");
            // A full queue is not an error: the call returns false and queues nothing. The
            // sequence counters are left untouched in that case.
            if (fresh.Count + inFlight.Count >= MaxQueuedParts)
                return false;
            int channel = ChannelOf(delivery);
            // The sequence is taken once, before splitting, so every part of the message carries
            // the same one.
            ushort seq = channel == ChannelReliable ? nextReliable++
                : channel == ChannelSequenced ? nextSequenced++ : nextUnreliable++;
            int partBytes = Math.Max(1, maxPartBytes);
            // Rounds up. A 2500-byte message with 1000-byte parts becomes 3 parts of 1000, 1000
            // and 500 bytes.
            int count = (message.Length + partBytes - 1) / partBytes;
            // Unreliable messages are copied, so the caller may reuse its array at once.
            byte[] data = channel == ChannelUnreliable ? (byte[])message.Clone() : message;
            for (int i = 0; i < count; i++)
            {
                int offset = i * partBytes;
                fresh.AddLast(new Part
                {
                    Channel = channel, Seq = seq, Index = i, Count = count, Data = data,
                    Offset = offset, Length = Math.Min(partBytes, message.Length - offset),
                });
            }
            return true;
        }

        private static int ChannelOf(Delivery delivery)
        {
            switch (delivery)
            {
                case Delivery.Reliable: return ChannelReliable;
                case Delivery.Sequenced: return ChannelSequenced;
                default: return ChannelUnreliable;
            }
        }

        private static Delivery DeliveryOf(int channel)
        {
            return channel == ChannelReliable ? Delivery.Reliable
                : channel == ChannelSequenced ? Delivery.Sequenced : Delivery.Unreliable;
        }

        /// <summary>
        /// Called at the start of each flush. It removes the parts that Acknowledge has marked.
        /// </summary>
        public void BeginFlush()
        {
            // Acknowledged parts leave the resend list once per flush.
            inFlight.RemoveAll(p => p.Acked);
        }

        /// <summary>
        /// True when an ack is owed, the keep-alive interval has passed, a fresh part can enter the
        /// window, or some in-flight part is due for resend.
        /// </summary>
        public bool HasSomethingToSend(double now, double keepAliveSeconds)
        {
            // Sequenced parts past their lifetime give up their place in the window.
            if (inFlight.Count >= MaxInFlightParts) inFlight.RemoveAll(p => p.Acked || Expired(p, now));
            if (ackOwed || now - lastSendTime >= keepAliveSeconds) return true;
            if (fresh.Count > 0 && inFlight.Count < MaxInFlightParts) return true;
            return NextResend(now) >= 0;
        }

        /// <summary>
        /// Returns the index of the first in-flight part whose retransmit timeout has passed, or -1
        /// if none is due.
        /// </summary>
        private int NextResend(double now)
        {
            double rto = Rto;
            for (int i = 0; i < inFlight.Count; i++)
            {
                var p = inFlight[i];
                if (!p.Acked && !Expired(p, now) && now - p.LastSent >= rto) return i;
            }
            return -1;
        }

        private static bool Expired(Part p, double now)
        {
            // Only sequenced parts expire. Reliable ones stay until acknowledged.
            return p.Channel == ChannelSequenced && now - p.FirstSent > SequencedLifetime;
        }

        /// <summary>
        /// Writes the header (packet sequence, whether anything was heard, and the latest heard
        /// plus 64 bits), then resends, then fresh parts. It records which resendable parts went
        /// out under this packet sequence.
        /// </summary>
        public void WriteDataPacket(BitWriter w, double now, int mtu)
        {
            inFlight.RemoveAll(p => p.Acked || Expired(p, now));
            ushort seq = nextPacket++;
            w.WriteUShort(seq);
            // Nothing heard yet means nothing to acknowledge, not packet 0.
            w.WriteBool(heardAny);
            if (heardAny)
            {
                w.WriteUShort(remoteLatest);
                // The 64 bits go out as two 32-bit writes, low half first. ReadDataPacket joins
                // them in the same order.
                w.WriteBits((uint)remoteBits, 32);
                w.WriteBits((uint)(remoteBits >> 32), 32);
            }
            // Every data packet carries the acks, so writing one settles the debt and restarts the
            // keep-alive timer.
            ackOwed = false;
            lastSendTime = now;

            List<Part> carried = null;
            double rto = Rto;
            // Resends first, oldest first, then new parts in the order they were queued.
            for (int i = 0; i < inFlight.Count; i++)
            {
                var p = inFlight[i];
                if (p.Acked || Expired(p, now) || now - p.LastSent < rto) continue;
                // The loop stops at the first due part that does not fit, rather than skipping it,
                // so resends leave in order.
                if (!Fits(w, p, mtu)) break;
                WritePart(w, p);
                p.LastSent = now;
                (carried ??= new List<Part>()).Add(p);
            }
            while (fresh.Count > 0 && inFlight.Count < MaxInFlightParts)
            {
                var p = fresh.First.Value;
                if (!Fits(w, p, mtu)) break;
                fresh.RemoveFirst();
                WritePart(w, p);
                // Unreliable parts are gone once written. They are neither resent nor recorded as
                // carried by the packet.
                if (p.Channel == ChannelUnreliable) continue;
                p.FirstSent = p.LastSent = now;
                inFlight.Add(p);
                (carried ??= new List<Part>()).Add(p);
            }

            // Overwrites the record of the packet sent 1024 sequences earlier. An ack arriving for
            // that old packet then fails the Seq check in Acknowledge, and its unacked parts are
            // resent on timeout instead.
            ref var record = ref sent[seq % sent.Length];
            record = new SentPacket { Seq = seq, Used = true, Time = now, Parts = carried };
        }

        /// <summary>
        /// An estimate in whole bytes: 2 for the message sequence, 1 covering the 2-bit channel and
        /// the split bit, then the varuint sizes.
        /// </summary>
        private static int HeaderBytes(Part p) =>
            2 + 1 + (p.Count > 1 ? BitWriter.VarUIntSize((uint)p.Index) + BitWriter.VarUIntSize((uint)p.Count) : 0)
            + BitWriter.VarUIntSize((uint)p.Length);

        /// <summary>
        /// As an example, a packet at 1100 bytes takes a 90-byte unsplit part with a 4-byte header,
        /// because 1194 is within an MTU of 1200.
        /// </summary>
        private static bool Fits(BitWriter w, Part p, int mtu) => w.ByteLength + HeaderBytes(p) + p.Length <= mtu;

        private static void WritePart(BitWriter w, Part p)
        {
            w.WriteBits((uint)p.Channel, 2);
            w.WriteUShort(p.Seq);
            w.WriteBool(p.Count > 1);
            if (p.Count > 1)
            {
                w.WriteVarUInt((uint)p.Index);
                w.WriteVarUInt((uint)p.Count);
            }
            w.WriteVarUInt((uint)p.Length);
            w.WriteBytes(p.Data, p.Offset, p.Length);
        }

        // -------- Receiving --------

        /// <summary>Inbound budget: false means the packet is dropped as if lost.</summary>
        public bool AdmitInbound(int length, double now)
        {
            // Both budgets are checked before either is charged, so a refused packet costs
            // nothing.
            if (!inboundBytes.Has(length, now) || !inboundPackets.Has(1, now)) return false;
            inboundBytes.Take(length);
            inboundPackets.Take(1);
            return true;
        }

        public void ReadDataPacket(BitReader r, double now, List<(byte[], Delivery)> delivered)
        {
            ushort seq = r.ReadUShort();
            if (r.ReadBool())
            {
                ushort ack = r.ReadUShort();
                ulong bits = r.ReadBits(32) | ((ulong)r.ReadBits(32) << 32);
                TakeAcks(ack, bits, now);
            }
            LastReceiveTime = now;
            // Receiving any data packet proves the peer already holds our token.
            AnyAcked = true;

            bool elicits = false;
            // Parts are read while a whole byte's worth of bits remains. Whatever is left after
            // the last part must be zero padding.
            while (r.BitsRemaining >= 8)
            {
                int channel = (int)r.ReadBits(2);
                // Two bits can encode 3, but no channel uses it.
                if (channel > ChannelSequenced) throw new NetProtocolException($"channel {channel}");
                ushort msg = r.ReadUShort();
                int index = 0, count = 1;
                if (r.ReadBool())
                {
                    index = (int)Wire.ReadVar(r, MaxMessageBytes);
                    count = (int)Wire.ReadVar(r, MaxMessageBytes);
                    // A split header must name at least 2 parts and an index below the count.
                    if (count < 2 || index >= count) throw new NetProtocolException($"part {index} of {count}");
                }
                int length = (int)Wire.ReadVar(r, MaxMessageBytes);
                if (length == 0) throw new NetProtocolException("empty part");
                byte[] data = r.ReadBytes(length);
                // Only reliable and sequenced parts make an ack owed. Packets holding just acks or
                // unreliable data are still recorded but do not prompt a reply of their own.
                if (channel != ChannelUnreliable) elicits = true;
                Accept(channel, msg, index, count, data, now, delivered);
            }
            if (r.BitsRemaining > 0 && r.ReadBits(r.BitsRemaining) != 0) throw new NetProtocolException("non-zero padding");

            // This runs only after the whole packet parsed. If a part throws, the packet is never
            // marked heard, so it is never acknowledged.
            MarkHeard(seq, elicits);
        }

        /// <summary>
        /// Shifts the window when a newer sequence arrives. For example, with latest 10 and 13
        /// arriving, ahead is 3: the bits shift left by 3 and bit 2 is set, which stands for 10
        /// (13-1-2). A later arrival of 8 sets bit 4. Duplicates, and packets more than 64 behind,
        /// change nothing.
        /// </summary>
        private void MarkHeard(ushort seq, bool elicits)
        {
            if (!heardAny)
            {
                heardAny = true;
                remoteLatest = seq;
                remoteBits = 0;
            }
            else
            {
                // The short cast gives a signed distance across the wrap. With latest 65535, an
                // arriving 2 counts as 3 ahead.
                int ahead = (short)(seq - remoteLatest);
                if (ahead > 0)
                {
                    remoteBits = ahead >= AckBits ? 0 : (remoteBits << ahead) | (1UL << (ahead - 1));
                    // At exactly 64 ahead, the old latest falls on bit 63, so it stays
                    // acknowledged. Beyond 64 it falls out of the window.
                    if (ahead == AckBits) remoteBits = 1UL << (AckBits - 1);
                    remoteLatest = seq;
                }
                else if (ahead < 0 && -ahead <= AckBits)
                {
                    remoteBits |= 1UL << (-ahead - 1);
                }
            }
            if (elicits) ackOwed = true;
        }

        private void TakeAcks(ushort ack, ulong bits, double now)
        {
            Acknowledge(ack, now);
            // Bit i acknowledges packet ack-1-i, mirroring how MarkHeard fills the bits.
            for (int i = 0; i < AckBits; i++)
                if ((bits & (1UL << i)) != 0) Acknowledge((ushort)(ack - 1 - i), now);
        }

        private void Acknowledge(ushort seq, double now)
        {
            ref var record = ref sent[seq % sent.Length];
            // Guards against stale slots and repeat acks. A packet yields at most one round-trip
            // sample.
            if (!record.Used || record.Seq != seq || record.Acked) return;
            record.Acked = true;
            double sample = now - record.Time;
            // Takes the first sample as it is, then averages with weight 1/8. For example, 0.1
            // with a sample of 0.18 becomes 0.11.
            RoundTrip = RoundTrip <= 0 ? sample : RoundTrip * 0.875 + sample * 0.125;
            // A packet that carried no resendable parts still gives a round-trip sample.
            if (record.Parts == null) return;
            foreach (var p in record.Parts) p.Acked = true;
            record.Parts = null;
        }

        private void Accept(int channel, ushort msg, int index, int count, byte[] data, double now,
            List<(byte[], Delivery)> delivered)
        {
            // Holds completed messages until every earlier one has arrived, then delivers the run
            // in order. With expectReliable at 5, message 7 waits in reliableReady; 5 is delivered
            // when it comes, and 6 then delivers both 6 and 7.
            if (channel == ChannelReliable)
            {
                int ahead = (ushort)(msg - expectReliable);
                // Repeats of a message already buffered are dropped here. Repeats of a part still
                // being rebuilt are dropped in Assemble.
                if (ahead >= ReliableWindow || reliableReady.ContainsKey(msg)) return;
                byte[] whole = Assemble(reliableParts, msg, index, count, data, now);
                if (whole == null) return;
                reliableReady[msg] = whole;
                while (reliableReady.TryGetValue(expectReliable, out var next))
                {
                    reliableReady.Remove(expectReliable);
                    expectReliable++;
                    delivered.Add((next, Delivery.Reliable));
                }
            }
            else if (channel == ChannelSequenced)
            {
                // Drops any message that is not newer, by signed 16-bit distance, than the last
                // one delivered, before its parts are stored.
                if (anySequenced && (short)(msg - lastSequenced) <= 0) return;
                byte[] whole = Assemble(sequencedParts, msg, index, count, data, now);
                if (whole == null) return;
                anySequenced = true;
                lastSequenced = msg;
                // Once this message is delivered, no pending assembly of it or of an older one can
                // be delivered any more.
                DropOlder(sequencedParts, msg);
                delivered.Add((whole, Delivery.Sequenced));
            }
            else
            {
                byte[] whole = Assemble(unreliableParts, msg, index, count, data, now);
                if (whole != null) delivered.Add((whole, Delivery.Unreliable));
            }
        }

        /// <summary>
        /// Returns the whole message, or null while parts are missing or the part is a repeat. An
        /// unsplit part returns its own data and clears any stale assembly under the same sequence.
        /// The call throws on a 257th concurrent split, on a count that disagrees with the first
        /// one seen, or on a total over MaxMessageBytes. Parts are joined in index order.
        /// </summary>
        private static byte[] Assemble(Dictionary<ushort, Assembly> pending, ushort msg, int index, int count,
            byte[] data, double now)
        {
            if (count == 1)
            {
                pending.Remove(msg);
                return data;
            }
            if (!pending.TryGetValue(msg, out var a))
            {
                if (pending.Count >= 256) throw new NetProtocolException("too many split messages at once");
                a = new Assembly { Parts = new byte[count][], Started = now };
                pending.Add(msg, a);
            }
            else if (a.Parts.Length != count)
            {
                throw new NetProtocolException($"message {msg} split two ways");
            }
            if (a.Parts[index] != null) return null;
            if (a.Bytes + data.Length > MaxMessageBytes) throw new NetProtocolException("split message too large");
            a.Parts[index] = data;
            a.Have++;
            a.Bytes += data.Length;
            if (a.Have < count) return null;
            pending.Remove(msg);
            var whole = new byte[a.Bytes];
            int at = 0;
            foreach (var part in a.Parts)
            {
                Buffer.BlockCopy(part, 0, whole, at, part.Length);
                at += part.Length;
            }
            return whole;
        }

        private void DropOlder(Dictionary<ushort, Assembly> pending, ushort newest)
        {
            expiredKeys.Clear();
            foreach (var key in pending.Keys)
                if ((short)(key - newest) <= 0) expiredKeys.Add(key);
            foreach (var key in expiredKeys) pending.Remove(key);
        }

        /// <summary>A reliable message begun long ago and still incomplete: the other end is not resending it.</summary>
        public bool ReliableAssemblyStalled(double now)
        {
            foreach (var a in reliableParts.Values)
                if (now - a.Started > StallSeconds) return true;
            return false;
        }

        /// <summary>
        /// Sequenced assemblies are expired here too, as neither channel guarantees completion.
        /// </summary>
        public void ExpireUnreliableAssemblies(double now)
        {
            Expire(unreliableParts, now);
            Expire(sequencedParts, now);
        }

        private void Expire(Dictionary<ushort, Assembly> pending, double now)
        {
            if (pending.Count == 0) return;
            expiredKeys.Clear();
            // Keys are collected first and removed afterwards, because a Dictionary cannot be
            // changed while it is being enumerated.
            foreach (var kv in pending)
                if (now - kv.Value.Started > UnreliableAssemblySeconds) expiredKeys.Add(kv.Key);
            foreach (var key in expiredKeys) pending.Remove(key);
        }
    }
}
