/*
 * Static extension helpers that put values onto a BitWriter and take them off a BitReader, with
 * each writer paired to a reader of the same format. Writers replace or clamp some values:
 * non-finite floats become 0, negative var ints become 0, and strings are cleaned and cut. Readers
 * throw NetProtocolException on non-canonical input, such as non-finite floats, overlong vars or
 * vars over 32 bits, null or oversized strings, zero id deltas and undersized blobs. The size
 * helpers give worst-case bit counts for budgeting a message before it is written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameCommons.CustomContent;

namespace CyleMex.Net
{
    /// <summary>
    /// The wire's multibyte primitives: raw little-endian integers and floats, unsigned and zig-zag
    /// variable-length ints, angles, ranged integers, delta-coded ID lists, bounded byte strings with
    /// a checked text encoding, hashes, player keys and byte blobs.
    /// </summary>
    public static class Wire
    {
        public const int HashBits = 256;
        public const int KeyBits = 128;  // a player key
        /// <summary>
        /// Five bytes, the longest var that ReadVar accepts.
        /// </summary>
        public const int VarMaxBits = 40;
        public const int F32Bits = 32;
        public const int F64Bits = 64;
        public const int U64Bits = 64;

        /// <summary>The encoded size in bits of a variable-length uint up to <paramref name="max"/>.</summary>
        public static int VarBits(uint max)
        {
            // VarUIntSize counts bytes, hence the factor of 8.
            return 8 * BitWriter.VarUIntSize(max);
        }

        public static int IdsMaxBits(int maxCount)
        {
            // A count in 0..maxCount plus a full-length var for every id, because a delta can be
            // as large as the id range.
            return RangeBits(0, maxCount) + maxCount * VarMaxBits;
        }

        // ---- Fixed-size writers over the bit buffer, little-endian ----

        public static void WriteU32(this BitWriter w, uint value)
        {
            w.WriteBits(value, F32Bits);
        }

        public static uint ReadU32(this BitReader r)
        {
            return r.ReadBits(F32Bits);
        }

        public static void WriteU64(this BitWriter w, ulong value)
        {
            // The low 32 bits go first, then the high 32 bits, and ReadU64 reassembles them in
            // that order.
            w.WriteBits((uint)value, F32Bits);
            w.WriteBits((uint)(value >> 32), F32Bits);
        }

        public static ulong ReadU64(this BitReader r)
        {
            ulong low = r.ReadBits(F32Bits);
            ulong high = r.ReadBits(F32Bits);
            return low | (high << 32);
        }

        public static void WriteF32(this BitWriter w, float value)
        {
            // The reader rejects NaN and infinities, so sending them as 0 keeps every written
            // float readable.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                value = 0f; // only finite values travel
            }
            w.WriteBits((uint)BitConverter.SingleToInt32Bits(value), F32Bits);
        }

        public static float ReadF32(this BitReader r)
        {
            float value = BitConverter.Int32BitsToSingle((int)r.ReadBits(F32Bits));
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new NetProtocolException("non-finite float");
            }
            return value;
        }

        public static void WriteF64(this BitWriter w, double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                value = 0d; // only finite values travel
            }
            w.WriteU64((ulong)BitConverter.DoubleToInt64Bits(value));
        }

        public static double ReadF64(this BitReader r)
        {
            double value = BitConverter.Int64BitsToDouble((long)ReadU64(r));
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new NetProtocolException("non-finite double");
            }
            return value;
        }

        /// <summary>Bit-exact float equality.</summary>
        public static bool SameBits(float a, float b)
        {
            // Unlike ==, this treats 0f and -0f as different and treats a NaN as equal to a NaN
            // with the same bit pattern.
            return BitConverter.SingleToInt32Bits(a) == BitConverter.SingleToInt32Bits(b);
        }

        // ---- Variable-length integers ----

        public static void WriteVar(this BitWriter w, uint value)
        {
            w.WriteVarUInt(value);
        }

        public static uint ReadVar(this BitReader r, uint max = uint.MaxValue)
        {
            uint value = 0;
            int shift = 0;
            while (true)
            {
                // At most five bytes are read, at shifts 0, 7, 14, 21 and 28.
                if (shift > 28)
                {
                    throw new NetProtocolException("var too long");
                }
                uint b = r.ReadBits(8);
                // Only the low 4 bits of the fifth byte fit in 32 bits, so a set continuation bit
                // or any of bits 4..6 means the value is too large.
                if (shift == 28 && (b & 0xF0) != 0)
                {
                    throw new NetProtocolException("var over 32 bits");
                }
                // Example: bytes 0x81 0x01 give 1, then 1 shifted left by 7, which is 129.
                value |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    // A final byte of 0 after earlier bytes, as in 0x80 0x00, adds nothing, so
                    // that padded form is rejected and each value has one encoding.
                    if (b == 0 && shift > 0)
                    {
                        throw new NetProtocolException("overlong var");
                    }
                    break;
                }
                shift += 7;
            }
            if (value > max)
            {
                throw new NetProtocolException($"value {value} is above {max}");
            }
            return value;
        }

        public static void WriteVarInt(this BitWriter w, int value)
        {
            // Negative ints go out as 0; signed values need WriteZVar.
            w.WriteVarUInt((uint)Math.Max(0, value));
        }

        public static int ReadVarInt(this BitReader r, int max = int.MaxValue)
        {
            // When max is non-negative it fits in uint, and the value cannot exceed it, so the
            // cast back to int cannot turn negative.
            return (int)ReadVar(r, (uint)max);
        }

        public static void WriteZVar(this BitWriter w, int value)
        {
            // Zig-zag maps 0, -1, 1, -2 to 0, 1, 2, 3, so small negatives stay short; value >> 31
            // is all ones for negatives and 0 otherwise.
            w.WriteVarUInt((uint)((value << 1) ^ (value >> 31)));
        }

        public static int ReadZVar(this BitReader r)
        {
            uint u = ReadVar(r);
            // The inverse: u = 3 gives 1 xor -1 = -2, and u = 2 gives 1 xor 0 = 1.
            return (int)(u >> 1) ^ -(int)(u & 1);
        }

        // ---- Angles ----

        public static void WriteAngle(this BitWriter w, float radians, int bits)
        {
            w.WriteBits(AngleCode(radians, bits), bits);
        }

        public static float ReadAngle(this BitReader r, int bits)
        {
            return AngleOf(r.ReadBits(bits), bits);
        }

        /// <summary>The angle as a fraction of a full turn in <paramref name="bits"/> bits; non-finite angles are 0.</summary>
        public static uint AngleCode(float radians, int bits)
        {
            if (float.IsNaN(radians) || float.IsInfinity(radians))
            {
                return 0;
            }
            // Example with 8 bits: -π/2 is -0.25 turns, its fraction after flooring is 0.75, and
            // 0.75 × 256 gives code 192.
            double turns = radians / (2 * Math.PI);
            double fraction = turns - Math.Floor(turns);
            ulong steps = 1UL << bits;
            // The modulo wraps a fraction that rounds up to a full turn back to 0: 0.999 × 256
            // rounds to 256, which becomes 0.
            return (uint)((ulong)Math.Round(fraction * steps, MidpointRounding.AwayFromZero) % steps);
        }

        /// <summary>The angle of a code, in radians within (-π, π].</summary>
        public static float AngleOf(uint code, int bits)
        {
            double turns = (double)code / (1UL << bits);
            // Codes past half a turn become negative: code 192 of 256 is 0.75 turns, which becomes
            // -0.25 turns or -π/2, while exactly half, 128, stays +π.
            if (turns > 0.5)
            {
                turns--;
            }
            return (float)(turns * 2d * Math.PI);
        }

        public static float RoundAngle(float radians, int bits)
        {
            // Snaps an angle to the value a receiver reading the given bit width gets back.
            return AngleOf(AngleCode(radians, bits), bits);
        }

        // ---- Ranged integers ----

        public static void WriteRange(this BitWriter w, int value, int min, int max)
        {
            w.WriteRanged(value, min, max);
        }

        public static int ReadRange(this BitReader r, int min, int max)
        {
            int value = r.ReadRanged(min, max);
            if (value > max)
            {
                throw new NetProtocolException($"value {value} is above {max}");
            }
            return value;
        }

        /// <summary>The bits WriteRange takes, for budget checks.</summary>
        public static int RangeBits(int min, int max)
        {
            return BitWriter.BitsFor((uint)(max - min));
        }

        // ---- Byte strings ----

        /// <summary>
        /// A worst-case-size estimate for one string's encoding (length prefix + UTF-8 bytes).
        /// </summary>
        public static int StrMaxBits(int maxBytes)
        {
            // The prefix is sized for maxBytes + 1 because WriteStr sends the length plus one.
            return 8 * (BitWriter.VarUIntSize((uint)(maxBytes + 1)) + maxBytes);
        }

        public static void WriteStr(this BitWriter w, string value, int maxBytes, int maxChars = int.MaxValue)
        {
            // Clean drops disallowed characters and cuts the text at maxBytes of UTF-8 or
            // maxChars, so an over-long string is shortened, not rejected.
            byte[] bytes = WireText.Encode(WireText.Clean(value, maxBytes, maxChars));
            // +1 so empty and null are different; null cannot arrive this way.
            w.WriteVarUInt((uint)(bytes.Length + 1));
            w.WriteBytes(bytes, 0, bytes.Length);
        }

        public static string ReadStr(this BitReader r, int maxBytes, int maxChars = int.MaxValue)
        {
            uint len = ReadVar(r);
            if (len == 0)
            {
                throw new NetProtocolException("null string");
            }
            // len is at least 1 here, so the size cannot go negative, and it is checked against
            // maxBytes before any bytes are read.
            long size = (long)len - 1;
            if (size > maxBytes)
            {
                throw new NetProtocolException($"string of {size} bytes is over {maxBytes}");
            }
            // Decode enforces strict UTF-8, the allowed character set and maxChars.
            return WireText.Decode(r.ReadBytes((int)size), maxChars);
        }

        // ---- Hashes and player keys ----

        public static void WriteHash(this BitWriter w, Hash32 hash)
        {
            // 32 bytes, the 256 bits of HashBits.
            byte[] bytes = new byte[32];
            hash.CopyTo(bytes, 0);
            w.WriteBytes(bytes, 0, bytes.Length);
        }

        public static Hash32 ReadHash(this BitReader r)
        {
            return new Hash32(r.ReadBytes(32));
        }

        public static void WriteKey(this BitWriter w, PlayerKey key)
        {
            // 16 bytes, the 128 bits of KeyBits.
            byte[] bytes = new byte[16];
            key.CopyTo(bytes, 0);
            w.WriteBytes(bytes, 0, bytes.Length);
        }

        public static PlayerKey ReadKey(this BitReader r)
        {
            return new PlayerKey(r.ReadBytes(16), 0);
        }

        // ---- List counts, delta-coded ascending unique ID lists and an index ----

        public static int ListCount(ICollection items, int limit)
        {
            // A null collection counts as empty.
            int n = items?.Count ?? 0;
            if (n > limit)
            {
                throw new InvalidOperationException($"{n} items in one list; the limit is {limit}");
            }
            return n;
        }

        /// <summary>
        /// Write one ID as its increment over the previous (which starts at 0). A gap is written as
        /// one delta, so a forged frame cannot force a long decode loop. Ids must increase;
        /// <paramref name="previous"/> is the last id written.
        /// </summary>
        public static void WriteIdDelta(this BitWriter w, int id, ref int previous)
        {
            // Example: ids 3, 5 and 9 go out as deltas 3, 2 and 4; a repeated or smaller id throws
            // here.
            if (id <= previous)
            {
                throw new InvalidOperationException($"ids must increase: {id} after {previous}");
            }
            w.WriteVarUInt((uint)(id - previous));
            previous = id;
        }

        /// <summary>
        /// Read one delta, checking it is at least 1 and that the sum with <paramref name="previous"/>,
        /// added in 64 bits, stays within the positive 32-bit range.
        /// <paramref name="previous"/> is left at the id returned.
        /// </summary>
        public static int ReadIdDelta(this BitReader r, ref int previous)
        {
            uint delta = ReadVar(r);
            if (delta == 0)
            {
                throw new NetProtocolException("id delta 0");
            }
            // Adding in 64 bits cannot wrap, so a huge delta is caught as out of range and cannot
            // yield a negative id.
            long value = previous + (long)delta;
            if (value > int.MaxValue)
            {
                throw new NetProtocolException("id out of range");
            }
            previous = (int)value;
            return previous;
        }

        public static void WriteIds(this BitWriter w, int[] ids, int maxCount)
        {
            // A null array is sent as a count of 0.
            int n = ids?.Length ?? 0;
            if (n > maxCount)
            {
                throw new InvalidOperationException($"{n} ids; the limit is {maxCount}");
            }
            WriteRange(w, n, 0, maxCount);
            int previous = 0;
            for (int i = 0; i < n; i++)
            {
                WriteIdDelta(w, ids[i], ref previous);
            }
        }

        public static int[] ReadIds(this BitReader r, int maxCount)
        {
            int n = ReadRange(r, 0, maxCount);
            var ids = new int[n];
            int previous = 0;
            for (int i = 0; i < n; i++)
            {
                ids[i] = ReadIdDelta(r, ref previous);
            }
            return ids;
        }

        public static void WriteIndex(this BitWriter w, int index, int count, string what)
        {
            if (index < 0 || index >= count)
            {
                throw new InvalidOperationException($"{what} index {index} is outside 0..{count - 1}");
            }
            // The index is checked against 0..count-1 before anything is written.
            WriteRange(w, index, 0, count - 1);
        }

        // ---- Byte blobs ----

        /// <summary>Worst-case encoded size: a length prefix and the bytes.</summary>
        public static int BlobMaxBits(int maxBytes)
        {
            return VarBits((uint)maxBytes) + 8 * maxBytes;
        }

        public static void WriteBlob(this BitWriter w, byte[] data)
        {
            // A null array goes out as an empty blob, and no upper limit is applied when writing;
            // the limit is applied when reading.
            int n = data?.Length ?? 0;
            w.WriteVarUInt((uint)n);
            if (n > 0)
            {
                w.WriteBytes(data, 0, n);
            }
        }

        public static byte[] ReadBlob(this BitReader r, int minBytes, int maxBytes)
        {
            // Passing maxBytes to ReadVar rejects an oversized length before any bytes are read,
            // and the minimum length is checked next.
            uint n = ReadVar(r, (uint)maxBytes);
            if (n < minBytes)
            {
                throw new NetProtocolException($"blob of {n} bytes is under {minBytes}");
            }
            return r.ReadBytes((int)n);
        }
    }
}
