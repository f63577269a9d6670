/*
 * Encodes an OwnState by reflection, walking the same cached field lists when writing and reading
 * so the two sides stay in step. Fields picks the instance fields whose types Travels accepts,
 * sorts them by metadata token, and caches them under a lock. WriteValue and ReadValue recurse by
 * type. Booleans, floats, doubles, enums and integers go straight out. Strings, lists, arrays and
 * reference composites are preceded by a presence bit, and lists and arrays also by a count.
 * Layout is a 32-bit FNV-1a hash of a text description that Describe builds from the same field
 * tree. Reading refills existing objects and lists in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using CyleMex.Model;
using CyleMex.Scripting;

namespace CyleMex.Net
{
    /// <summary>
    /// A player's own structured state (<see cref="OwnState"/>) on the wire: every instance field
    /// of the state's types, in declaration order, each by its type. Entity references are not
    /// sent (the restore re-links owners); lists and nested states carry a presence bit or a
    /// count. Layout is a digest of that field layout, so two builds that would read each other's
    /// bytes differently refuse each other instead.
    /// </summary>
    public static class OwnStateCodec
    {
        /// <summary>
        /// Exceeding this depth throws InvalidOperationException when writing and
        /// NetProtocolException when reading.
        /// </summary>
        private const int MaxDepth = 24;
        /// <summary>
        /// The item limit for a list or array applies on both sides.
        /// </summary>
        private const int MaxItems = 4096;
        private const int MaxStringBytes = 4096;

        /// <summary>
        /// Guarded by the lock in Fields. Each type's list is built once and reused.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> fieldsOf = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Computed when the class initializes, from the field tree of OwnState.
        /// </summary>
        public static readonly uint Layout = ComputeLayout();

        public static void Write(BitWriter w, OwnState state)
        {
            WriteValue(w, typeof(OwnState), state, 0);
        }

        public static OwnState Read(BitReader r)
        {
            // A state sent with its presence bit clear is refused rather than returned as null.
            return (OwnState)ReadValue(r, typeof(OwnState), null, 0) ?? throw new NetProtocolException("no own state");
        }

        /// <summary>Types that travel field by field: the project's own and Unity's value types.</summary>
        private static bool IsComposite(Type t)
        {
            // Primitives, enums, strings, lists, arrays, entities, delegates and interfaces are
            // never treated field by field.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || IsList(t) || t.IsArray) return false;
            if (typeof(Entity).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t) || t.IsInterface) return false;
            string ns = t.Namespace ?? "";
            // The namespace test is an ordinal prefix match on "CyleMex". From UnityEngine, only
            // value types qualify.
            return ns.StartsWith("CyleMex", StringComparison.Ordinal) || (t.IsValueType && ns == "UnityEngine");
        }

        private static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        /// <summary>
        /// A field of any other type, such as a dictionary, an entity reference or a delegate, is
        /// left out of the wire encoding and out of Layout alike.
        /// </summary>
        private static bool Travels(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || IsComposite(t)
            || (IsList(t) && Travels(t.GetGenericArguments()[0])) || (t.IsArray && Travels(t.GetElementType()));

        private static FieldInfo[] Fields(Type t)
        {
            lock (fieldsOf)
            {
                if (fieldsOf.TryGetValue(t, out var fields)) return fields;
                var list = new List<FieldInfo>();
                // Private fields declared on base classes are not returned by GetFields with these
                // flags, so they do not travel.
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (Travels(f.FieldType)) list.Add(f);
                // GetFields gives no fixed order, while metadata tokens follow declaration order,
                // so both ends walk the fields alike.
                list.Sort((a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                fields = list.ToArray();
                fieldsOf[t] = fields;
                return fields;
            }
        }

        private static uint ComputeLayout()
        {
            var sb = new StringBuilder();
            Describe(typeof(OwnState), sb, new HashSet<Type>());
            uint h = 2166136261u;
            foreach (byte b in Encoding.UTF8.GetBytes(sb.ToString())) h = (h ^ b) * 16777619u;
            return h;
        }

        /// <summary>
        /// Writes "Name{field:...;}" recursively. The seen set stops self-referencing types from
        /// looping, so a type met a second time appears as its name with empty braces.
        /// </summary>
        private static void Describe(Type t, StringBuilder sb, HashSet<Type> seen)
        {
            sb.Append(t.FullName).Append('{');
            if (IsComposite(t) && seen.Add(t))
            {
                foreach (var f in Fields(t))
                {
                    sb.Append(f.Name).Append(':');
                    Type inner = IsList(f.FieldType) ? f.FieldType.GetGenericArguments()[0]
                        : f.FieldType.IsArray ? f.FieldType.GetElementType() : f.FieldType;
                    if (IsComposite(inner)) Describe(inner, sb, seen);
                    else sb.Append(f.FieldType.FullName).Append(inner.IsEnum ? Enum.GetUnderlyingType(inner).Name : "");
                    sb.Append(';');
                }
            }
            sb.Append('}');
        }

        private static void WriteValue(BitWriter w, Type t, object value, int depth)
        {
            if (depth > MaxDepth) throw new InvalidOperationException("own state nests too deep");
            // A bool takes a single bit.
            if (t == typeof(bool)) w.WriteBool((bool)value);
            else if (t == typeof(float)) Wire.WriteF32(w, (float)value);
            else if (t == typeof(double)) Wire.WriteF64(w, (double)value);
            else if (t == typeof(string))
            {
                w.WriteBool(value != null);
                if (value != null) Wire.WriteStr(w, (string)value, MaxStringBytes);
            }
            else if (t.IsEnum) WriteInteger(w, Enum.GetUnderlyingType(t), Convert.ChangeType(value, Enum.GetUnderlyingType(t)));
            else if (t.IsPrimitive) WriteInteger(w, t, value);
            else if (IsList(t) || t.IsArray)
            {
                // Arrays and List<T> are both read through IList. A null one writes only a clear
                // presence bit.
                var items = (IList)value;
                w.WriteBool(items != null);
                if (items == null) return;
                if (items.Count > MaxItems) throw new InvalidOperationException($"{items.Count} items in an own state list");
                // After the count, each item is encoded by its own type's rules, so reference-type
                // items get presence bits of their own.
                Wire.WriteVarInt(w, items.Count);
                Type item = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                foreach (object o in items) WriteValue(w, item, o, depth + 1);
            }
            else
            {
                // Value-type composites are always present and so have no presence bit.
                if (!t.IsValueType)
                {
                    w.WriteBool(value != null);
                    if (value == null) return;
                }
                foreach (var f in Fields(t)) WriteValue(w, f.FieldType, f.GetValue(value), depth + 1);
            }
        }

        /// <summary>
        /// long and ulong take a fixed 64 bits, and uint and char take unsigned varints. All other
        /// integer types become a zigzag varint of their Int32 value.
        /// </summary>
        private static void WriteInteger(BitWriter w, Type t, object value)
        {
            if (t == typeof(long)) Wire.WriteU64(w, (ulong)(long)value);
            else if (t == typeof(ulong)) Wire.WriteU64(w, (ulong)value);
            else if (t == typeof(uint)) Wire.WriteVar(w, (uint)value);
            else if (t == typeof(char)) Wire.WriteVar(w, (char)value);
            else Wire.WriteZVar(w, Convert.ToInt32(value));
        }

        private static object ReadInteger(BitReader r, Type t)
        {
            if (t == typeof(long)) return (long)Wire.ReadU64(r);
            if (t == typeof(ulong)) return Wire.ReadU64(r);
            if (t == typeof(uint)) return Wire.ReadVar(r);
            // A char read is bounded by char.MaxValue.
            if (t == typeof(char)) return (char)Wire.ReadVar(r, char.MaxValue);
            int v = Wire.ReadZVar(r);
            try
            {
                return Convert.ChangeType(v, t);
            }
            catch (OverflowException)
            {
                throw new NetProtocolException($"{v} does not fit a {t.Name}");
            }
        }

        /// <summary><paramref name="existing"/> is the field's current value: lists it holds are refilled in place.</summary>
        private static object ReadValue(BitReader r, Type t, object existing, int depth)
        {
            if (depth > MaxDepth) throw new NetProtocolException("own state nests too deep");
            if (t == typeof(bool)) return r.ReadBool();
            if (t == typeof(float)) return r.ReadF32();
            if (t == typeof(double)) return r.ReadF64();
            if (t == typeof(string)) return r.ReadBool() ? Wire.ReadStr(r, MaxStringBytes) : null;
            // Enum.ToObject accepts values the enum does not name, so such values come through
            // unchanged.
            if (t.IsEnum) return Enum.ToObject(t, ReadInteger(r, Enum.GetUnderlyingType(t)));
            if (t.IsPrimitive) return ReadInteger(r, t);
            if (IsList(t) || t.IsArray)
            {
                if (!r.ReadBool()) return null;
                int n = Wire.ReadVarInt(r, MaxItems);
                Type item = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                // Arrays are always built anew, whereas a list already in the field is cleared and
                // reused.
                if (t.IsArray)
                {
                    var array = Array.CreateInstance(item, n);
                    for (int i = 0; i < n; i++) array.SetValue(ReadValue(r, item, null, depth + 1), i);
                    return array;
                }
                var list = (IList)(existing ?? Activator.CreateInstance(t));
                list.Clear();
                // Items are read with no existing value, so each item is a new object.
                for (int i = 0; i < n; i++) list.Add(ReadValue(r, item, null, depth + 1));
                return list;
            }
            // The presence bit is read only for reference types, matching the writer.
            if (!t.IsValueType && !r.ReadBool()) return null;
            // For a composite value type, existing is the boxed copy from GetValue. Its fields are
            // set on that box, and the caller stores the box back with SetValue.
            object value = existing ?? Create(t);
            foreach (var f in Fields(t)) f.SetValue(value, ReadValue(r, f.FieldType, f.GetValue(value), depth + 1));
            return value;
        }

        private static object Create(Type t)
        {
            // A value type, or a class with a parameterless constructor of any visibility, is made
            // through Activator with non-public constructors allowed.
            if (t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            // Made without its constructor, it still gets its lists, as its field initialisers would.
            object o = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            // Only List fields are filled in. Other fields stay at their defaults until ReadValue
            // sets them from the stream.
            foreach (var f in Fields(t))
                if (IsList(f.FieldType)) f.SetValue(o, Activator.CreateInstance(f.FieldType));
            return o;
        }
    }
}
