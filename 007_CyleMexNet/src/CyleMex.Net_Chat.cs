using System;
using CyleMex.Model;

namespace CyleMex.Net
{
    /// <summary>An outgoing chat line. Channel 1 is team chat, which the server sends only to the sender's
    /// team members; the server renames the line to the sender's roster member on every line it sends.</summary>
    public struct ChatSend : INetMessage
    {
        public ChatChannel Channel;
        public string Text;

        public MsgType Type => MsgType.ChatSend;

        /// <summary>
        /// This is the worst case: the channel range plus a 480-long text.
        /// </summary>
        public static int MaxBits => Wire.RangeBits(0, (int)ChatChannel.Team) + Wire.StrMaxBits(480);

        public void Write(BitWriter w)
        {
            Wire.WriteRange(w, (byte)Channel, 0, (int)ChatChannel.Team);
            Wire.WriteStr(w, Text, 480, 160);
        }

        public void Read(BitReader r)
        {
            Channel = (ChatChannel)Wire.ReadRange(r, 0, (int)ChatChannel.Team);
            Text = Wire.ReadStr(r, 480, 160);
            // An empty line is refused on read, after its bits have been consumed.
            if (Text.Length == 0) throw new NetProtocolException("empty chat text");
        }
    }

    /// <summary>
    /// One chat line. A player's line carries the sender's name, which the server stamps from the sender's
    /// roster member on every line - the claimed name in ChatSend is never what is relayed - plus the sender's
    /// player id; the other kinds are server-authored and carry neither (FromPlayerId is 0). UnixTime is rendered
    /// local-time HH:MM on the client; the wire carries no zone.
    /// </summary>
    public struct ChatLine : IEquatable<ChatLine>
    {
        public uint UnixTime;
        public ChatLineKind Kind;
        public ushort FromPlayerId;
        public string Name;
        public string Text;

        /// <summary>
        /// 32 bits of time, the kind, 16 bits of player id, then the two bounded strings, matching
        /// Write field for field.
        /// </summary>
        public static int MaxBits =>
            32 + Wire.RangeBits(0, (int)ChatLineKind.Event)
            + 16                                      // sender player id
            + Wire.StrMaxBits(48)                     // sender name
            + Wire.StrMaxBits(480);                   // text

        /// <summary>
        /// Field order here must match Read exactly, because the stream carries no tags.
        /// </summary>
        public void Write(BitWriter w)
        {
            w.WriteBits(UnixTime, 32);
            Wire.WriteRange(w, (byte)Kind, 0, (int)ChatLineKind.Event);
            w.WriteUShort(FromPlayerId);
            Wire.WriteStr(w, Name, 48);
            Wire.WriteStr(w, Text, 480);
        }

        public void Read(BitReader r)
        {
            UnixTime = r.ReadBits(32);
            Kind = (ChatLineKind)Wire.ReadRange(r, 0, (int)ChatLineKind.Event);
            FromPlayerId = r.ReadUShort();
            Name = Wire.ReadStr(r, 48);
            Text = Wire.ReadStr(r, 480);
        }

        public bool Equals(ChatLine o) => UnixTime == o.UnixTime && Kind == o.Kind && FromPlayerId == o.FromPlayerId && Name == o.Name && Text == o.Text;
        public override bool Equals(object obj) => obj is ChatLine o && Equals(o);
        /// <summary>
        /// This hashes a subset of the fields Equals compares, so equal lines always hash alike.
        /// </summary>
        public override int GetHashCode() => (int)(UnixTime ^ FromPlayerId) ^ (Text?.GetHashCode() ?? 0);
        public override string ToString() => Kind == ChatLineKind.Player ? $"{Name}: {Text}" : $"[{Kind}] {Text}";
    }

    /// <summary>
    /// The chat log the server has retained for one channel - up to 20 lines in one message.
    /// </summary>
    public struct ChatLines : INetMessage
    {
        public ChatChannel Channel;
        public ChatLine[] Lines;

        public MsgType Type => MsgType.ChatLines;

        /// <summary>
        /// The worst case is 20 lines, each at ChatLine.MaxBits.
        /// </summary>
        public static int MaxBits => Wire.RangeBits(0, (int)ChatChannel.Team) + Wire.RangeBits(0, 20) + 20 * ChatLine.MaxBits;

        public void Write(BitWriter w)
        {
            int n = Lines?.Length ?? 0;
            // A null Lines array is sent as zero lines. On read, the 0..20 range makes a larger
            // count impossible to express.
            if (n > 20) throw new InvalidOperationException($"{n} chat lines in one message; the limit is 20");
            Wire.WriteRange(w, (byte)Channel, 0, (int)ChatChannel.Team);
            Wire.WriteRange(w, n, 0, 20);
            for (int i = 0; i < n; i++) Lines[i].Write(w);
        }

        public void Read(BitReader r)
        {
            Channel = (ChatChannel)Wire.ReadRange(r, 0, (int)ChatChannel.Team);
            int n = Wire.ReadRange(r, 0, 20);
            Lines = new ChatLine[n];
            for (int i = 0; i < n; i++) Lines[i].Read(r);
        }
    }
}
