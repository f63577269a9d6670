/*
 * VarValue is an immutable tagged value built only through its factories: Type says which payload
 * field counts, and equality checks the type first, then that field. VarEntry pairs such a value
 * with an index or a name key and orders keys. VarKeyList drops invalid and repeated names and
 * sorts the rest ordinally. It numbers each name by its sorted position and feeds the count and
 * every name into an Fnv64 hash, so equal name sets give equal digests and the same numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyleMex.Net
{
    /// <summary>One value of a script's state: a boolean, a number, a short string, an entity, hidden, or a table.</summary>
    public sealed class VarValue : IEquatable<VarValue>
    {
        /// <summary>
        /// Only the payload field matching Type is set; the other fields keep their defaults.
        /// </summary>
        public VarType Type { get; private set; }
        public int Int { get; private set; }
        public double Num { get; private set; }
        public string Str { get; private set; }
        public int EntityId { get; private set; }
        public VarTable Table { get; private set; }

        public static readonly VarValue Hidden = new VarValue { Type = VarType.Hidden };

        public static VarValue Bool(bool value) => new VarValue { Type = value ? VarType.True : VarType.False };

        /// <summary>Whole numbers that fit an int (but int.MinValue and -0) travel as Int, all others as Num.</summary>
        public static bool IsSmallInt(double v) =>
            v == Math.Floor(v) && v > int.MinValue && v <= int.MaxValue && !(v == 0 && double.IsNegative(v));

        /// <summary>
        /// 3.0 becomes Int 3, while 2.5, -0.0 and 2147483648.0 stay Num, so -0.0 keeps its sign.
        /// </summary>
        public static VarValue Number(double v) =>
            IsSmallInt(v) ? new VarValue { Type = VarType.Int, Int = (int)v } : new VarValue { Type = VarType.Num, Num = v };

        /// <summary>
        /// int.MinValue fails IsSmallInt, so it is stored as Num even though it came in as an int.
        /// </summary>
        public static VarValue Number(int v) => Number((double)v);

        public static VarValue StringFromWire(string s) => new VarValue { Type = VarType.Str, Str = s ?? "" };

        public static VarValue Entity(int id) => new VarValue { Type = VarType.Entity, EntityId = id };

        public static VarValue Nested(VarTable table) => new VarValue { Type = VarType.Table, Table = table ?? new VarTable() };

        public bool Equals(VarValue o)
        {
            if (o is null || o.Type != Type) return false;
            switch (Type)
            {
                case VarType.Int: return Int == o.Int;
                // Comparing raw bits makes a NaN equal to a NaN with the same bits, unlike ==.
                case VarType.Num: return BitConverter.DoubleToInt64Bits(Num) == BitConverter.DoubleToInt64Bits(o.Num);
                case VarType.Str: return Str == o.Str;
                case VarType.Entity: return EntityId == o.EntityId;
                case VarType.Table: return Table.SameAs(o.Table);
                default: return true;
            }
        }

        public override bool Equals(object obj) => Equals(obj as VarValue);
        /// <summary>
        /// Str and Table are left out, so equal values still hash alike, but all strings share one
        /// hash.
        /// </summary>
        public override int GetHashCode() => (int)Type ^ Int ^ EntityId ^ Num.GetHashCode();

        public override string ToString()
        {
            switch (Type)
            {
                case VarType.False: return "false";
                case VarType.True: return "true";
                case VarType.Int: return Int.ToString(CultureInfo.InvariantCulture);
                // "R" prints a form that parses back to the same double.
                case VarType.Num: return Num.ToString("R", CultureInfo.InvariantCulture);
                case VarType.Str: return "\"" + Str + "\"";
                case VarType.Entity: return "#" + EntityId;
                case VarType.Hidden: return "?";
                default: return Table.ToString();
            }
        }
    }

    /// <summary>A key (an index 1..64 or a name) and its value. Indices sort before names, names ordinally.</summary>
    public sealed class VarEntry
    {
        public readonly int Index;
        public readonly string Name;
        public readonly VarValue Value;

        public VarEntry(int index, VarValue value)
        {
            Index = index;
            Value = value;
        }

        public VarEntry(string name, VarValue value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// A null name given to the string constructor also yields an index entry, with Index 0.
        /// </summary>
        public bool IsIndex => Name == null;

        public string KeyText => IsIndex ? "[" + Index + "]" : Name;

        public static int CompareKeys(VarEntry a, VarEntry b)
        {
            // [3] sorts before "a", and "B" before "a" because the comparison is ordinal.
            if (a.IsIndex != b.IsIndex) return a.IsIndex ? -1 : 1;
            return a.IsIndex ? a.Index.CompareTo(b.Index) : string.CompareOrdinal(a.Name, b.Name);
        }
    }

    /// <summary>
    /// A variable-name dictionary: each name's 16-bit number is its place in the sorted list, and
    /// the digest covers the whole list, so two sides can compare them by one value.
    /// </summary>
    public sealed class VarKeyList : IVarKeys
    {
        public static readonly IVarKeys Empty = new VarKeyList(Array.Empty<string>());

        private readonly List<string> keys;
        private readonly Dictionary<string, ushort> hashes = new Dictionary<string, ushort>(StringComparer.Ordinal);

        public VarKeyList(IEnumerable<string> names)
        {
            keys = new List<string>();
            foreach (var name in names)
                if (IsKey(name) && !keys.Contains(name)) keys.Add(name);
            keys.Sort(StringComparer.Ordinal);
            // Numbers are ushort, so at most 65536 names (0..65535) fit.
            if (keys.Count > ushort.MaxValue + 1) throw new ArgumentException("too many var names");
            var h = new Fnv64();
            // Hashing the count first keeps lists of different lengths apart even when their names
            // run together the same.
            h.Add(keys.Count);
            for (int i = 0; i < keys.Count; i++)
            {
                // With names {"b","a"}, "a" gets 0 and "b" gets 1.
                hashes[keys[i]] = (ushort)i;
                h.Add(keys[i]);
            }
            // An empty list gets digest 0, not the hash of a zero count.
            Digest = keys.Count == 0 ? 0 : h.Value;
        }

        public ulong Digest { get; }

        /// <summary>A name can be a key: 1..32 bytes of ASCII letters, digits and '_', not starting with a digit.</summary>
        public static bool IsKey(string name)
        {
            // char.IsDigit also accepts non-ASCII digits, but the loop below rejects every
            // non-ASCII character anyway.
            if (string.IsNullOrEmpty(name) || name.Length > Limits.VarStringBytes || char.IsDigit(name[0])) return false;
            foreach (char c in name)
                if (!(c == '_' || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))) return false;
            return true;
        }

        public bool TryGetHash(string key, out ushort hash)
        {
            hash = 0;
            return key != null && hashes.TryGetValue(key, out hash);
        }

        public bool TryGetKey(ushort hash, out string key)
        {
            // Any number at or past the name count finds no key.
            key = hash < keys.Count ? keys[hash] : null;
            return key != null;
        }
    }
}
