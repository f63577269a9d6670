using System;
using GameCommons.CustomContent;

namespace CyleMex.Net
{
    /// <summary>
    /// The client's ask to receive custom content, and only its ask: the server
    /// answers with a <see cref="ContentOffer"/> when the blob is in the registry, or a <see cref="ContentDone"/>
    /// when it is not.
    /// </summary>
    public struct ContentWanted : INetMessage
    {
        public ushort TransferId;
        public Hash32 ContentHash;

        public MsgType Type => MsgType.ContentWanted;
        /// <summary>
        /// A 16-bit transfer id plus a 256-bit hash.
        /// </summary>
        public static int MaxBits => 16 + 256;

        public void Write(BitWriter w) { w.WriteUShort(TransferId); Wire.WriteHash(w, ContentHash); }
        public void Read(BitReader r) { TransferId = r.ReadUShort(); ContentHash = Wire.ReadHash(r); }
    }

    /// <summary>
    /// The offer: the content hash, the blob hash, the blob's size, the chunk size, and the
    /// Lua API version the blob's scripts are written against. The chunk count the
    /// sizes imply is checked on write and on read.
    /// </summary>
    public struct ContentOffer : INetMessage
    {
        public ushort TransferId;
        public Hash32 ContentHash;
        public Hash32 BlobHash;
        public int BlobSize;
        public int ChunkSize;
        /// <summary>The content's declared Lua API version; 0 is the pre-versioning baseline. The check against
        /// the build's own version is the receiver's.</summary>
        public ushort LuaApi;

        public MsgType Type => MsgType.ContentOffer;

        public static int MaxBits =>
            16 + 2 * 256
            + Wire.RangeBits(1, 8388608)
            + Wire.RangeBits(256, 1024)
            + 16; // LuaApi

        /// <summary>The chunk count the offer implies - bounded: a count over 8192 is refused on read, so a
        /// transfer never has more chunks than ContentRequest's range encoding can say.</summary>
        public int ChunkCount => ChunkSize > 0 ? (BlobSize + ChunkSize - 1) / ChunkSize : 0;

        /// <summary>
        /// ChunkCount is a ceiling division: BlobSize 1000 with ChunkSize 256 gives 4 chunks. The
        /// field ranges alone allow 8388608 / 256 = 32768, so this check is what holds a transfer
        /// to 8192; at ChunkSize 1024 the largest blob gives exactly 8192. It runs before any bit
        /// is written, so a refused offer leaves the writer untouched.
        /// </summary>
        public void Write(BitWriter w)
        {
            if (ChunkCount > 8192)
                throw new InvalidOperationException($"{ChunkCount} chunks is over 8192");
            w.WriteUShort(TransferId);
            Wire.WriteHash(w, ContentHash);
            Wire.WriteHash(w, BlobHash);
            Wire.WriteRange(w, BlobSize, 1, 8388608);
            Wire.WriteRange(w, ChunkSize, 256, 1024);
            w.WriteUShort(LuaApi);
        }

        public void Read(BitReader r)
        {
            TransferId = r.ReadUShort();
            ContentHash = Wire.ReadHash(r);
            BlobHash = Wire.ReadHash(r);
            BlobSize = Wire.ReadRange(r, 1, 8388608);
            ChunkSize = Wire.ReadRange(r, 256, 1024);
            LuaApi = r.ReadUShort();
            // This is checked after every field is read. A bad offer from a peer is a protocol
            // error, while the same condition on write is the caller's error.
            if (ChunkCount > 8192)
                throw new NetProtocolException($"{ChunkCount} chunks is over 8192");
        }
    }

    /// <summary>
    /// One outstanding-request range: <see cref="Count"/> chunks starting at <see cref="First"/>.
    /// </summary>
    public struct ChunkRange
    {
        public int First, Count;
        public ChunkRange(int first, int count) { First = first; Count = count; }
    }

    /// <summary>
    /// The client's ack: the chunk ranges it wants now, and its credit. The ranges are
    /// checked sorted, non-overlapping, inside 8192 chunks, at most 16 of them; the credit is 1..64.
    /// </summary>
    public struct ContentRequest : INetMessage
    {
        public ushort TransferId;
        public ChunkRange[] Ranges;
        public int Credit;

        public MsgType Type => MsgType.ContentRequest;

        /// <summary>
        /// Every range is costed at the widest varint, for both First and Count.
        /// </summary>
        public static int MaxBits =>
            16
            + Wire.RangeBits(0, 16)
            + 16 * 2 * Wire.VarBits(8192u)
            + Wire.RangeBits(1, 64);

        public void Write(BitWriter w)
        {
            int count = Wire.ListCount(Ranges, 16);
            // An empty request is refused on write as on read, and the ranges are checked before
            // any bit is written.
            if (count == 0) throw new InvalidOperationException("a request needs at least one range");
            string error = RangesProblem(Ranges, count);
            if (error != null) throw new InvalidOperationException(error);
            w.WriteUShort(TransferId);
            Wire.WriteRange(w, count, 0, 16);
            for (int i = 0; i < count; i++)
            {
                Wire.WriteVarInt(w, Ranges[i].First);
                Wire.WriteVarInt(w, Ranges[i].Count);
            }
            Wire.WriteRange(w, Credit, 1, 64);
        }

        public void Read(BitReader r)
        {
            TransferId = r.ReadUShort();
            int count = Wire.ReadRange(r, 0, 16);
            // At least one range: an empty list is not a request for zero chunks, it is an attempt to look like one.
            Ranges = new ChunkRange[count];
            // The count is read before any range, so an empty list is refused without reading
            // further.
            if (Ranges.Length == 0) throw new NetProtocolException("no ranges");
            for (int i = 0; i < Ranges.Length; i++)
                Ranges[i] = new ChunkRange(Wire.ReadVarInt(r, 8191), Wire.ReadVarInt(r, 8192));
            string error = RangesProblem(Ranges, Ranges.Length);
            if (error != null) throw new NetProtocolException(error);
            // Credit is read only once the ranges pass.
            Credit = Wire.ReadRange(r, 1, 64);
        }

        /// <summary>
        /// Ranges may touch but not overlap: (0,4),(4,2) passes, but (0,4),(3,1) fails. Each range
        /// must be non-empty and end at or before chunk 8192.
        /// </summary>
        private static string RangesProblem(ChunkRange[] ranges, int count)
        {
            int next = 0;
            for (int i = 0; i < count; i++)
            {
                if (ranges[i].Count <= 0) return "empty range";
                if (ranges[i].First < next) return "ranges must be sorted and must not overlap";
                next = ranges[i].First + ranges[i].Count;
                if (next > 8192) return $"range ends at {next}, past 8192";
            }
            return null;
        }
    }

    /// <summary>
    /// One chunk of the blob: the transfer id, the chunk index, and the data - chunk
    /// <c>Index</c> occupies bytes <c>[Index * ChunkSize, min((Index + 1) * ChunkSize, BlobSize))</c> of the
    /// ContentOffer, where ChunkSize and BlobSize are the offer's values. The index is 0..8191 and the data
    /// 1..1024 bytes.
    /// </summary>
    public struct ContentChunk : INetMessage
    {
        public ushort TransferId;
        public int Index;
        /// <summary>
        /// With ChunkSize 1024 and BlobSize 2500, chunk 2 holds bytes 2048..2499, which is 452
        /// bytes and the only short chunk.
        /// </summary>
        public byte[] Data;

        public MsgType Type => MsgType.ContentChunk;

        public static int MaxBits => 16 + Wire.VarBits(8191u) + Wire.BlobMaxBits(1024);

        public void Write(BitWriter w)
        {
            // The index is checked against 0..8191 here; on read, the varint cap holds it to the
            // same bound.
            if (Index < 0 || Index >= 8192)
                throw new InvalidOperationException($"chunk index {Index} is outside 0..8191");
            // An empty chunk is refused here, and on read the blob's minimum of 1 byte refuses one
            // too.
            if (Wire.ListCount(Data, 1024) == 0) throw new InvalidOperationException("an empty chunk");
            w.WriteUShort(TransferId);
            Wire.WriteVarInt(w, Index);
            Wire.WriteBlob(w, Data);
        }

        public void Read(BitReader r)
        {
            TransferId = r.ReadUShort();
            Index = Wire.ReadVarInt(r, 8191);
            Data = Wire.ReadBlob(r, 1, 1024);
        }
    }

    /// <summary>
    /// A credit grant: <b>Credit</b> chunks, 1..64.
    /// </summary>
    public struct ContentCredit : INetMessage
    {
        public ushort TransferId;
        public int Credit;

        public MsgType Type => MsgType.ContentCredit;
        public static int MaxBits => 16 + Wire.RangeBits(1, 64);

        /// <summary>
        /// Credit is 1..64 in both directions, so a grant of 0 cannot be expressed.
        /// </summary>
        public void Write(BitWriter w) { w.WriteUShort(TransferId); Wire.WriteRange(w, Credit, 1, 64); }
        public void Read(BitReader r) { TransferId = r.ReadUShort(); Credit = Wire.ReadRange(r, 1, 64); }
    }

    /// <summary>
    /// The server's verdict on a transfer - the last message of every transfer: a
    /// status, a machine code and a bounded human detail.
    /// </summary>
    public struct ContentDone : INetMessage
    {
        public ushort TransferId;
        public ContentStatus Status;
        public ContentCode Code;
        public string Detail;

        public MsgType Type => MsgType.ContentDone;
        public static int MaxBits => 16 + Wire.RangeBits(0, (int)ContentStatus.Cancelled) + Wire.RangeBits(0, (int)ContentCode.ContentRejected) + Wire.StrMaxBits(128);

        /// <summary>
        /// Both ranges end at the last enum member, so sender and receiver must share the same
        /// ContentStatus and ContentCode. A member added past either end changes the range both
        /// sides encode with.
        /// </summary>
        public void Write(BitWriter w)
        {
            w.WriteUShort(TransferId);
            Wire.WriteRange(w, (byte)Status, 0, (int)ContentStatus.Cancelled);
            Wire.WriteRange(w, (byte)Code, 0, (int)ContentCode.ContentRejected);
            Wire.WriteStr(w, Detail, 128);
        }

        public void Read(BitReader r)
        {
            TransferId = r.ReadUShort();
            Status = (ContentStatus)Wire.ReadRange(r, 0, (int)ContentStatus.Cancelled);
            Code = (ContentCode)Wire.ReadRange(r, 0, (int)ContentCode.ContentRejected);
            Detail = Wire.ReadStr(r, 128);
        }
    }

    /// <summary>
    /// The server's progress word across the queue window: the validation state, the
    /// queue position (0..63) and a bounded report.
    /// </summary>
    public struct ValidationStatus : INetMessage
    {
        public ushort TransferId;
        public ValidationState State;
        public int QueuePosition;
        public string Report;

        public MsgType Type => MsgType.ValidationStatus;

        public static int MaxBits => 16 + Wire.RangeBits(0, (int)ValidationState.Failed) + Wire.RangeBits(0, 63) + Wire.StrMaxBits(2048);

        public void Write(BitWriter w)
        {
            w.WriteUShort(TransferId);
            Wire.WriteRange(w, (byte)State, 0, (int)ValidationState.Failed);
            // The queue position is capped at 63 on the wire. The report is bounded at 2048, which
            // dominates MaxBits.
            Wire.WriteRange(w, QueuePosition, 0, 63);
            Wire.WriteStr(w, Report, 2048);
        }

        public void Read(BitReader r)
        {
            TransferId = r.ReadUShort();
            State = (ValidationState)Wire.ReadRange(r, 0, (int)ValidationState.Failed);
            QueuePosition = Wire.ReadRange(r, 0, 63);
            Report = Wire.ReadStr(r, 2048);
        }
    }
}
