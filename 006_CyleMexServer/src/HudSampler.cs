using System.Collections.Generic;

using MoonSharp.Interpreter;

using CyleMex.Model;
using CyleMex.Net;

namespace CyleMex.Server
{
    /// <summary>
    /// Reads each fighter's own HUD table through its class's behaviour at most once between clears,
    /// caching the sample so every recipient of a fan-out gets the same values.
    /// </summary>
    public sealed class HudSampler
    {
        private readonly ContentIndex index;
        private readonly Dictionary<int, List<HudValue>> cache = new Dictionary<int, List<HudValue>>();
        private readonly Stack<List<HudValue>> pool = new Stack<List<HudValue>>();

        public HudSampler(ContentIndex index)
        {
            this.index = index;
        }

        /// <summary>How many behaviour calls were made.</summary>
        public int Calls { get; private set; }

        /// <summary>Drops every cached sample, keeping their lists for reuse.</summary>
        public void Clear()
        {
            foreach (List<HudValue> sample in cache.Values)
            {
                // Null samples are cached too, so a fighter with no HUD is not asked again until
                // Clear; only real lists are pooled.
                if (sample != null) pool.Push(sample);
            }

            cache.Clear();
        }

        /// <summary>
        /// The fighter's read values, or null when the class is not in the content, has no behaviour,
        /// or the behaviour returns no table.
        /// </summary>
        public IReadOnlyList<HudValue> Of(Fighter f)
        {
            // A cached null is returned as a hit, without calling the behaviour again.
            if (cache.TryGetValue(f.Id, out List<HudValue> hit)) return hit;
            List<HudValue> sample = Sample(f);
            cache[f.Id] = sample;
            return sample;
        }

        private List<HudValue> Sample(Fighter f)
        {
            int at = index.Classes.IndexOf(f.Def.Id);
            if (at < 0 || f.Def.Behaviour == null) return null;

            // Counts every call made, including those that return no table.
            Calls++;
            if (!(f.Def.Behaviour.GetHudState(f) is Table read)) return null;

            HudSchema shape = index.HudOf(at);
            // A pooled list may hold an old sample, hence the Clear.
            List<HudValue> values = pool.Count > 0 ? pool.Pop() : new List<HudValue>(shape.Count);
            values.Clear();
            // Values follow the schema's key order, one per key; a key the table lacks gives
            // Absent.
            foreach (string key in shape.Keys) values.Add(ValueOf(read.Get(key), 32));
            return values;
        }

        /// <summary>An arbitrary script value reduced to what the wire can carry.</summary>
        public static HudValue ValueOf(DynValue v, int maxBytes = 32)
        {
            switch (v.Type)
            {
                case DataType.Boolean: return HudValue.Of(v.Boolean);
                // Script numbers are doubles and lose precision as floats.
                case DataType.Number: return HudValue.Of((float)v.Number);
                case DataType.String: return HudValue.Of(v.String, maxBytes);
                // Tables, functions and nil all become Absent.
                default: return HudValue.Absent;
            }
        }
    }
}
