using System;
using System.Collections.Generic;
using CyleMex.Net;

namespace CyleMex.Client
{
    /// <summary>
    /// Client-side table of the mode UI state, keyed by content-declared keys. Setting an Absent
    /// value removes the key; the table never holds an Absent entry. Version bumps on every
    /// effective change so the wrapper knows when to re-read.
    /// </summary>
    public sealed class ModeUiState
    {
        private readonly Dictionary<string, HudValue> values = new(StringComparer.Ordinal);

        public int Version { get; private set; }
        public int Count => values.Count;

        /// <summary>Current value for an exact content-declared key.</summary>
        public bool TryGet(string key, out HudValue value)
        {
            if (key != null && values.TryGetValue(key, out value)) return true;
            value = HudValue.Absent;
            return false;
        }

        public void Set(string key, HudValue value)
        {
            if (string.IsNullOrEmpty(key)) return;
            if (value.Tag == HudTag.Absent)
            {
                // Removing a key that is not present does not change the version.
                if (values.Remove(key)) Version++;
            }
            else
            {
                // Any set with a value bumps the version, even when the value is the same as
                // before.
                values[key] = value;
                Version++;
            }
        }

        /// <summary>Drop everything, bumping the version only when something was there.</summary>
        public void Clear()
        {
            if (values.Count == 0) return;
            values.Clear();
            Version++;
        }
    }
}
