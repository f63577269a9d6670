/*
 * Holds a script's entries sorted by key, each keyed by an index 1..64 or by a name, and encodes
 * them in one canonical form. Set goes through a binary-search insert that keeps the order, and
 * Write sends the count, the entries, then an overflow flag and digest. Read rejects any other
 * form, such as out-of-order keys, inline names the dictionary knows, or numbers sent under the
 * other number type. FitTo first trims a table to the wire's count limits, then drops entries
 * until it fits a byte budget. Each dropped entry's encoding is folded into the overflow digest,
 * so SameAs still tells apart tables that lost different entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace CyleMex.Net
{
    /// <summary>A host script's state, kept in canonical key order.</summary>
    public sealed class VarTable
    {
        /// <summary>
        /// Depth is 1 for the top table, so a limit of 2 allows table values only in top-level
        /// entries.
        /// </summary>
        public const int MaxDepth = 2;

        /// <summary>
        /// Kept in ascending CompareKeys order with no duplicate keys; Put and Read both keep this
        /// order, and Write sends entries in it, which is the order Read checks.
        /// </summary>
        private readonly List<VarEntry> entries = new List<VarEntry>();

        /// True if anything was dropped for size.
        public bool Overflow;

        /// Running FNV-1a over the dropped entries' encodings.
        public uint OverflowDigest;

        public IReadOnlyList<VarEntry> Entries { get => entries; }

        public int Count { get => entries.Count; }

        /// <summary>
        /// The flag and the digest are reset together, because Drop starts a fresh FNV-1a basis
        /// only when Overflow is false.
        /// </summary>
        public void Clear() { entries.Clear(); Overflow = false; OverflowDigest = 0; }

        public void Set(int index, VarValue value)
        {
            if (index < 1 || index > 64)
            {
                throw new ArgumentOutOfRangeException(nameof(index),
                    $"var index {index} is outside 1..{64}");
            }
            Put(new VarEntry(index, value));
        }

        public void Set(string name, VarValue value)
        {
            if (!VarKeyList.IsKey(name))
            {
                throw new ArgumentException($"'{name}' cannot be a var name on the wire", nameof(name));
            }
            Put(new VarEntry(name, value));
        }

        /// <summary>
        /// Drop the entry at position (with everything under it, for a table) into the overflow digest.
        /// <para>
        /// The digest is a running FNV-1a over each dropped entry's encoded bytes, in drop order.
        /// </para>
        /// </summary>
        public void Drop(int position, IVarKeys keys)
        {
            // The entry is encoded at depth 1, the way WriteEntry sends a top-level entry, and
            // those bytes are what gets hashed.
            var d = new BitWriter(64);
            WriteEntry(d, entries[position], keys, 1);
            // 2166136261 and 16777619 are the 32-bit FNV-1a offset basis and prime. The first drop
            // starts from the basis and later drops continue the same hash, so the digest depends
            // on which entries were dropped and in what order.
            uint h = Overflow ? OverflowDigest : 2166136261u;
            foreach (byte b in d.ToArray()) { h = (h ^ b) * 16777619u; }
            OverflowDigest = h;
            Overflow = true;
            entries.RemoveAt(position);
        }

        /// Trims nested tables, the nested-table count and the entry count to the wire's limits;
        /// returns how many entries were dropped.
        private int FitShape(IVarKeys keys)
        {
            int cut = 0;
            foreach (VarEntry entry in entries)
            {
                if (entry.Value.Type != VarType.Table)
                {
                    continue;
                }
                VarTable inner = entry.Value.Table;
                // Each nested table keeps its first 16 entries and drops from its end into its own
                // digest, because Write rejects more than 16 entries at depth 2.
                while (inner.Count > 16)
                {
                    inner.Drop(inner.Count - 1, keys);
                    cut++;
                }
            }
            // Above 16 nested tables, NextToDrop picks the largest table by encoded size, which
            // removes the most bits per drop.
            while (NestedCount > 16)
            {
                Drop(NextToDrop(keys), keys);
                cut++;
            }
            // Entries past 64 are dropped from the end, so the highest keys go first.
            while (entries.Count > 64)
            {
                Drop(entries.Count - 1, keys);
                cut++;
            }
            return cut;
        }

        public int NestedCount
        {
            get => entries.Count(e => e.Value.Type == VarType.Table);
        }

        public int FitTo(int maxBytes, IVarKeys keys)
        {
            // Shape is fixed first because EncodedBits calls Write, which throws on a table over
            // the count limits; only after that can the loop below measure it.
            int cut = FitShape(keys);
            // Each pass re-encodes the whole table to measure it, and the loop also stops once the
            // table is empty. Example: maxBytes 100 allows 800 bits, so a 900-bit table keeps
            // dropping entries until it measures 800 bits or fewer. The result counts the drops
            // from both phases.
            while (EncodedBits(keys) > maxBytes * 8 && entries.Count > 0)
            {
                Drop(NextToDrop(keys), keys);
                cut++;
            }
            return cut;
        }

        /// <summary>The bit length of this table, for the budget.</summary>
        public int EncodedBits(IVarKeys keys)
        {
            var w = new BitWriter(64);
            Write(w, keys);
            return w.BitLength;
        }

        public void Write(BitWriter w, IVarKeys keys)
        {
            Write(w, keys, 1);
        }

        private void Write(BitWriter w, IVarKeys keys, int depth)
        {
            // Top-level tables allow 64 entries and nested ones 16, the same limits Read enforces.
            int limit = depth == 1 ? 64 : 16;
            if (entries.Count > limit)
            {
                throw new InvalidOperationException(
                    $"a var table at depth {depth} holds {entries.Count} entries; the limit is {limit}");
            }
            if (depth == 1 && NestedCount > 16)
            {
                throw new InvalidOperationException(
                    $"a var table holds {NestedCount} nested tables; the limit is {16}");
            }
            // The count always uses the 0..64 range, so the reader can read it before it applies
            // the stricter nested limit.
            Wire.WriteRange(w, entries.Count, 0, 64);
            foreach (VarEntry entry in entries)
            {
                WriteEntry(w, entry, keys, depth);
            }
            w.WriteBool(Overflow);
            if (Overflow)
            {
                Wire.WriteU32(w, OverflowDigest);
            }
        }

        private static void WriteEntry(BitWriter w, VarEntry e, IVarKeys keys, int depth)
        {
            w.WriteBool(e.IsIndex);
            if (e.IsIndex)
            {
                Wire.WriteRange(w, e.Index, 1, 64);
            }
            else
            {
                // A name the dictionary knows always travels as its 16-bit hash and any other name
                // travels inline, so each name has one encoding; ReadEntry rejects the other form.
                if (keys.TryGetHash(e.Name, out ushort hash))
                {
                    w.WriteBool(false);
                    w.WriteUShort(hash);
                }
                else
                {
                    w.WriteBool(true);
                    Wire.WriteStr(w, e.Name, 32);
                }
            }
            WriteValue(w, e.Value, keys, depth);
        }

        private static void WriteValue(BitWriter w, VarValue v, IVarKeys keys, int depth)
        {
            // The type code uses the range 0..7. Types with no case below, such as False, True and
            // Hidden, send no payload, so the code alone carries them.
            Wire.WriteRange(w, (byte)v.Type, 0, 7);
            switch (v.Type)
            {
                case VarType.Int: Wire.WriteZVar(w, v.Int); break;
                case VarType.Num: Wire.WriteF64(w, v.Num); break;
                case VarType.Str: Wire.WriteStr(w, v.Str, 32); break;
                case VarType.Entity: Wire.WriteVarInt(w, v.EntityId); break;
                case VarType.Table:
                    // A table value at depth 2 throws, so only one level of nesting is ever
                    // written.
                    if (depth >= MaxDepth)
                    {
                        throw new InvalidOperationException($"var tables nest at most {MaxDepth} deep");
                    }
                    v.Table.Write(w, keys, depth + 1);
                    break;
            }
        }

        public static VarTable Read(BitReader r, IVarKeys keys, int maxBytes)
        {
            // Bits used are measured as the drop in BitsRemaining over the whole parse, and the
            // budget is checked only after the table is fully read.
            int start = r.BitsRemaining;
            // One counter is passed by reference through every recursive call, so the 16-table
            // limit covers the whole tree, not each table on its own.
            int nested = 0;
            VarTable table = Read(r, keys, 1, ref nested);
            if (start - r.BitsRemaining > maxBytes * 8)
            {
                throw new NetProtocolException(
                    $"var table of {(start - r.BitsRemaining + 7) / 8} bytes is over its budget of {maxBytes}");
            }
            return table;
        }

        private static VarTable Read(BitReader r, IVarKeys keys, int depth, ref int nested)
        {
            var t = new VarTable();
            int n = Wire.ReadRange(r, 0, 64);
            if (depth > 1 && n > 16)
            {
                throw new NetProtocolException(
                    $"a nested var table holds {n} entries; the limit is {16}");
            }
            for (int i = 0; i < n; i++)
            {
                VarEntry e = ReadEntry(r, keys, depth, ref nested);
                // Each key must compare strictly greater than the one before it, which rejects
                // both out-of-order and duplicate keys, so a table that is read in already keeps
                // the order Put maintains.
                if (i > 0 && VarEntry.CompareKeys(t.entries[i - 1], e) >= 0)
                {
                    throw new NetProtocolException($"var key {e.KeyText} is out of order");
                }
                t.entries.Add(e);
            }
            t.Overflow = r.ReadBool();
            t.OverflowDigest = t.Overflow ? Wire.ReadU32(r) : 0;
            return t;
        }

        private static VarEntry ReadEntry(BitReader r, IVarKeys keys, int depth, ref int nested)
        {
            if (r.ReadBool())
            {
                int index = Wire.ReadRange(r, 1, 64);
                return new VarEntry(index, ReadValue(r, keys, depth, ref nested));
            }
            string name;
            if (r.ReadBool())
            {
                name = Wire.ReadStr(r, 32);
                // Inline names must be non-empty and unknown to the dictionary, mirroring the
                // choice WriteEntry makes.
                if (name.Length == 0)
                {
                    throw new NetProtocolException("empty var name");
                }
                if (keys.TryGetHash(name, out _))
                {
                    throw new NetProtocolException($"var name '{name}' is in the dictionary but was sent inline");
                }
            }
            else
            {
                ushort hash = r.ReadUShort();
                if (!keys.TryGetKey(hash, out name))
                {
                    throw new NetProtocolException($"var key hash {hash:X4} is not in the dictionary");
                }
            }
            return new VarEntry(name, ReadValue(r, keys, depth, ref nested));
        }

        private static VarValue ReadValue(BitReader r, IVarKeys keys, int depth, ref int nested)
        {
            var type = (VarType)Wire.ReadRange(r, 0, 7);
            switch (type)
            {
                case VarType.False: return VarValue.Bool(false);
                case VarType.True: return VarValue.Bool(true);
                case VarType.Int:
                {
                    int v = Wire.ReadZVar(r);
                    // Int travels as a zig-zag var, and int.MinValue is refused in that form and
                    // must arrive as a Num.
                    if (v == -2147483648)
                    {
                        throw new NetProtocolException("number -2147483648 must travel as a Num");
                    }
                    return VarValue.Number(v);
                }
                case VarType.Num:
                {
                    double v = Wire.ReadF64(r);
                    // In turn, any double that IsSmallInt accepts must arrive as an Int, so each
                    // number has only one accepted encoding.
                    if (VarValue.IsSmallInt(v))
                    {
                        throw new NetProtocolException($"number {v} must travel as an Int");
                    }
                    return VarValue.Number(v);
                }
                case VarType.Str: return VarValue.StringFromWire(Wire.ReadStr(r, 32));
                case VarType.Entity:
                {
                    int id = Wire.ReadVarInt(r);
                    // Entity ids are read as non-negative vars and 0 is refused, so accepted ids
                    // start at 1.
                    if (id < 1)
                    {
                        throw new NetProtocolException("entity id 0 in a var");
                    }
                    return VarValue.Entity(id);
                }
                case VarType.Hidden: return VarValue.Hidden;
            }
            // Any type code not matched above is read as a nested table, and at depth 2 that
            // throws.
            if (depth >= MaxDepth)
            {
                throw new NetProtocolException($"var table deeper than {MaxDepth}");
            }
            // The shared count goes up before the nested read, so a seventeenth table anywhere in
            // the tree is refused.
            if (++nested > 16)
            {
                throw new NetProtocolException(
                    $"more than {16} nested var tables");
            }
            return VarValue.Nested(Read(r, keys, depth + 1, ref nested));
        }

        /// <summary>The next entry to drop: the largest table's own index, else the last.</summary>
        public int NextToDrop(IVarKeys keys)
        {
            int position = -1, largest = -1;
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Value.Type == VarType.Table)
                {
                    int bits = entries[i].Value.Table.EncodedBits(keys);
                    // Strict greater-than keeps the earliest table on a tie. With no tables the
                    // result is the last entry, the highest key, and on an empty table it is -1.
                    if (bits > largest)
                    {
                        position = i;
                        largest = bits;
                    }
                }
            }
            return position >= 0 ? position : entries.Count - 1;
        }

        private void Put(VarEntry entry)
        {
            // Binary search for the first position whose key is not less than the new one.
            // Example: with keys 2, 5 and 9, a new key 5 gives lo 1 and replaces the entry there,
            // while a new key 6 gives lo 2 and is inserted before 9.
            int lo = 0, hi = entries.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (VarEntry.CompareKeys(entries[mid], entry) < 0)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            if (lo < entries.Count && VarEntry.CompareKeys(entries[lo], entry) == 0)
            {
                entries[lo] = entry;
            }
            else
            {
                entries.Insert(lo, entry);
            }
        }

        public bool SameAs(VarTable o)
        {
            // The overflow flag and digest count as content, so two tables with the same kept
            // entries but different drops are not the same.
            if (o is null || o.entries.Count != entries.Count || o.Overflow != Overflow)
            {
                return false;
            }
            if (o.OverflowDigest != OverflowDigest)
            {
                return false;
            }
            for (int i = 0; i < entries.Count; i++)
            {
                VarEntry a = entries[i], b = o.entries[i];
                // Entries are compared position by position, which works because both lists are
                // kept sorted.
                if (a.IsIndex != b.IsIndex || a.Index != b.Index || a.Name != b.Name ||
                    !a.Value.Equals(b.Value))
                {
                    return false;
                }
            }
            return true;
        }

        public override string ToString()
        {
            return "{" + string.Join(", ", entries.Select(
                e => e.KeyText + "=" + e.Value)) + (Overflow ? ", …" : "") + "}";
        }
    }
}
