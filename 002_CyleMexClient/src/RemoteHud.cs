using System;
using System.Collections.Generic;
using CyleMex.Net;

namespace CyleMex.Client
{
    /// <summary>
    /// Remote instance's HUD state, keyed by the schema the snapshot carries, with the keys kept
    /// in schema order. Each <see cref="Set"/> replaces the whole state; the last applied state
    /// stays readable until the next one.
    /// </summary>
    public sealed class RemoteHud
    {
        public string ClassId { get; private set; }

        /// <summary>Key for a game mode's client id.</summary>
        public static string ModeKey(string modeId) => "mode:" + modeId;

        /// <summary>
        /// A Set with a null classId leaves HasValues false even when keys were stored.
        /// </summary>
        public bool HasValues => ClassId != null;

        public IReadOnlyList<string> Keys => keys;

        public bool TryGet(string key, out HudValue value)
        {
            // A stored Absent value is reported as not found.
            if (key != null && byKey.TryGetValue(key, out value) && value.Tag != HudTag.Absent) return true;
            value = HudValue.Absent;
            return false;
        }

        /// <summary>Drop everything, returning to empty.</summary>
        public void Clear()
        {
            ClassId = null;
            keys.Clear();
            byKey.Clear();
        }

        /// <summary>Replace the whole state: one record per slot, <paramref name="values"/> aligned with the schema's keys.</summary>
        public void Set(string classId, HudSchema schema, IReadOnlyList<HudValue> values)
        {
            // Set clears first, so keys from the previous schema never remain.
            Clear();
            ClassId = classId;
            // Keys or values beyond the shorter of the two lists are ignored.
            int count = Math.Min(schema.Count, values.Count);
            for (int i = 0; i < count; i++)
            {
                keys.Add(schema.Keys[i]);
                byKey[schema.Keys[i]] = values[i];
            }
        }

        private readonly Dictionary<string, HudValue> byKey = new(StringComparer.Ordinal);
        private readonly List<string> keys = new();
    }
}
