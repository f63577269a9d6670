/*
 * Encodes and decodes the wire format at bit granularity. BitWriter appends fields to a growing
 * array and BitReader reads them back in the same order as varuints, fixed-width ranged integers
 * and byte runs. Input that runs out or does not decode raises NetProtocolException. Both sides
 * must use matching order and bounds, because nothing in the stream marks where a field starts or
 * ends.
 */
using System;
using System.Text;

namespace CyleMex.Net
{
    /// <summary>Bytes from the wire that do not decode.</summary>
    public sealed class NetProtocolException : Exception
    {
        public NetProtocolException(string message) : base(message) { }
    }

    /// <summary>
    /// A growing bit stream. Bits are packed from the least significant bit of each byte up, and
    /// multibyte fields go low byte first, so a byte-aligned WriteUShort is plain little-endian.
    /// </summary>
    public sealed class BitWriter
    {
        private byte[] buffer;
        private int bits;

        public BitWriter(int capacity)
        {
            buffer = new byte[Math.Max(8, capacity)];
        }

        /// <summary>The backing array; only the first ByteLength bytes are written.</summary>
        public byte[] Buffer => buffer;
        public int BitLength => bits;
        public int ByteLength => (bits + 7) >> 3;

        public void Reset()
        {
            // WriteBits ORs bits into place, so used bytes must be zero before reuse; bytes past
            // ByteLength were either never written or already cleared.
            Array.Clear(buffer, 0, ByteLength);
            bits = 0;
        }

        public void WriteBits(uint value, int count)
        {
            if (count < 0 || count > 32) throw new ArgumentOutOfRangeException(nameof(count));
            if (count == 0) return;
            // C# masks a shift count to five bits, so 1u << 32 would give 1, not 0; a full 32-bit
            // value therefore skips the mask.
            if (count < 32) value &= (1u << count) - 1;
            Ensure(bits + count);
            while (count > 0)
            {
                int at = bits >> 3, used = bits & 7;
                // Each pass fills what remains of the current byte. With 5 bits used, a 4-bit
                // write puts 3 bits in bits 5 to 7 and the last bit in bit 0 of the next byte.
                int take = Math.Min(8 - used, count);
                buffer[at] |= (byte)((value & ((1u << take) - 1)) << used);
                value >>= take;
                bits += take;
                count -= take;
            }
        }

        public void WriteBool(bool value) => WriteBits(value ? 1u : 0u, 1);
        public void WriteByte(byte value) => WriteBits(value, 8);
        public void WriteUShort(ushort value) => WriteBits(value, 16);

        public void WriteVarUInt(uint value)
        {
            // Seven bits per byte, low group first, with the high bit set when more groups follow:
            // 300 is written as 0xAC 0x02.
            while (value >= 0x80)
            {
                WriteBits((value & 0x7F) | 0x80, 8);
                value >>= 7;
            }
            WriteBits(value, 8);
        }

        public void WriteBytes(byte[] data, int offset, int count)
        {
            if (count == 0) return;
            // On a byte boundary the bytes are copied straight in; otherwise each byte goes
            // through WriteBits to be split across two buffer bytes.
            if ((bits & 7) == 0)
            {
                Ensure(bits + count * 8);
                System.Buffer.BlockCopy(data, offset, buffer, bits >> 3, count);
                bits += count * 8;
                return;
            }
            for (int i = 0; i < count; i++) WriteBits(data[offset + i], 8);
        }

        /// <summary>Writes value - min in the bits of max - min; a value outside the range is the caller's bug.</summary>
        public void WriteRanged(int value, int min, int max)
        {
            if (value < min || value > max)
                throw new ArgumentOutOfRangeException(nameof(value), $"{value} is outside {min}..{max}");
            // The width is the bit count of the span: 0..5 takes 3 bits, and min equal to max
            // takes none.
            WriteBits((uint)(value - min), BitsFor((uint)(max - min)));
        }

        /// <summary>Zero bits to the next byte boundary, then zero bytes until the stream is <paramref name="bytes"/> long.</summary>
        public void PadToBytes(int bytes)
        {
            // Rounding up to whole bytes aligns the stream. Any added bytes come from Ensure and
            // are still zero, and a target at or below the current length only aligns.
            bits = ByteLength * 8;
            if (bytes * 8 > bits)
            {
                Ensure(bytes * 8);
                bits = bytes * 8;
            }
        }

        public byte[] ToArray()
        {
            var copy = new byte[ByteLength];
            System.Buffer.BlockCopy(buffer, 0, copy, 0, copy.Length);
            return copy;
        }

        /// <summary>
        /// The number of bits needed for values up to range: 5 needs 3, 255 needs 8 and 0 needs 0.
        /// </summary>
        public static int BitsFor(uint range) => 32 - System.Numerics.BitOperations.LeadingZeroCount(range);

        public static int VarUIntSize(uint value)
        {
            int n = 1;
            while (value >= 0x80) { value >>= 7; n++; }
            return n;
        }

        private void Ensure(int totalBits)
        {
            int need = (totalBits + 7) >> 3;
            if (need <= buffer.Length) return;
            // Doubling keeps growth amortized, and Array.Resize zero-fills the new bytes, which
            // WriteBits depends on.
            Array.Resize(ref buffer, Math.Max(need, buffer.Length * 2));
        }
    }

    /// <summary>Reads what <see cref="BitWriter"/> wrote; reading past the end is a protocol error.</summary>
    public sealed class BitReader
    {
        private byte[] data;
        private int start, endBits, bits;

        public BitReader(byte[] data, int offset, int length = -1)
        {
            Reset(data, offset, length);
        }

        /// <summary>A length of -1 reads to the end of the array.</summary>
        public void Reset(byte[] data, int offset, int length)
        {
            this.data = data ?? throw new ArgumentNullException(nameof(data));
            // The range check comes after the default length is filled in, so it covers both an
            // explicit length and the rest-of-array case.
            if (length < 0) length = data.Length - offset;
            if (offset < 0 || offset + length > data.Length) throw new ArgumentOutOfRangeException(nameof(length));
            start = offset * 8;
            bits = start;
            endBits = (offset + length) * 8;
        }

        public int BitsRemaining => endBits - bits;

        public uint ReadBits(int count)
        {
            if (count < 0 || count > 32) throw new ArgumentOutOfRangeException(nameof(count));
            // Checked before any bits move, so a failed read leaves the position where it was.
            if (count > endBits - bits) throw new NetProtocolException("read past the end");
            uint value = 0;
            int shift = 0;
            while (count > 0)
            {
                int at = bits >> 3, used = bits & 7;
                int take = Math.Min(8 - used, count);
                uint part = (uint)(data[at] >> used) & ((1u << take) - 1);
                value |= part << shift;
                shift += take;
                bits += take;
                count -= take;
            }
            return value;
        }

        public bool ReadBool() => ReadBits(1) != 0;
        public byte ReadByte() => (byte)ReadBits(8);
        public ushort ReadUShort() => (ushort)ReadBits(16);

        public byte[] ReadBytes(int count)
        {
            // The product is computed as a long so that a huge count cannot overflow and slip past
            // the check.
            if (count < 0 || count * 8L > endBits - bits) throw new NetProtocolException("read past the end");
            var result = new byte[count];
            ReadBytes(result, 0, count);
            return result;
        }

        public void ReadBytes(byte[] into, int offset, int count)
        {
            if (count < 0 || count * 8L > endBits - bits) throw new NetProtocolException("read past the end");
            if ((bits & 7) == 0)
            {
                System.Buffer.BlockCopy(data, bits >> 3, into, offset, count);
                bits += count * 8;
                return;
            }
            for (int i = 0; i < count; i++) into[offset + i] = (byte)ReadBits(8);
        }

        public int ReadRanged(int min, int max)
        {
            // Uses the same width as WriteRanged, so both ends must pass the same min and max.
            return min + (int)ReadBits(BitWriter.BitsFor((uint)(max - min)));
        }

        /// <summary>A reason in the transport's format: varuint length + 1, then UTF-8; 0 reads as null.</summary>
        public string ReadString(int maxBytes)
        {
            uint len = 0;
            for (int shift = 0; ; shift += 7)
            {
                // More than five groups cannot fit a 32-bit length.
                if (shift > 28) throw new NetProtocolException("var too long");
                uint b = ReadBits(8);
                len |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
            }
            // Zero means null and 1 means the empty string, so every other length is one more than
            // its byte count.
            if (len == 0) return null;
            if (len - 1 > (uint)maxBytes) throw new NetProtocolException($"string of {len - 1} bytes is over {maxBytes}");
            byte[] bytes = ReadBytes((int)(len - 1));
            try
            {
                // The throwing encoder raises an ArgumentException subtype on malformed bytes, and
                // that is reported here as a protocol error.
                return new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (ArgumentException)
            {
                throw new NetProtocolException("invalid UTF-8");
            }
        }
    }
}
