using System.Collections.Generic;
using CyleMex.Model;
using CyleMex.Scripting;

namespace CyleMex.Presentation
{
    /// <summary>
    /// Which spells depend on the mount, and caches what the answer is, for the moment a match
    /// mounts or its content is reloaded. After that every spell that sits on the mount sets
    /// one number and a strip is never re-asked.
    /// </summary>
    public sealed class CastTimes
    {
        /// <summary>Ticks. Resolved when the match mounts whatever the strip actually charges.</summary>
        public float Mount { get; private set; } = 60f;

        /// <summary>
        /// Per-strip lengths, cleared whenever the match or content changes, so a reload never
        /// serves a stale tuned value.
        /// </summary>
        private readonly Dictionary<StatusDef, float> lengths = new Dictionary<StatusDef, float>();

        private CyleMex.Model.Match match;
        private ContentDatabase content;

        /// <summary>
        /// Points this at a match, and only a new one asks again. A match is held for a whole
        /// match, not for a frame.
        /// </summary>
        public void Use(CyleMex.Model.Match match, ContentDatabase content)
        {
            // Reference equality on both: the same match with reloaded content still re-resolves
            // the mount and drops the cache.
            if (match == this.match && content == this.content)
                return;
            this.match = match;
            this.content = content;
            lengths.Clear();
            // Resolved once here; every null lookup in Of reads this cached value instead of
            // asking again.
            Mount = ViewFrame.MountCastLength(match, content);
        }

        /// <summary>
        /// Ticks. Null is the mount, and a strip carrying no length of its own gets that too,
        /// which is also what <see cref="ViewFrame.CastLength"/> answers for.
        /// </summary>
        public float Of(StatusDef status)
        {
            if (status == null) return Mount;
            if (lengths.TryGetValue(status, out float length))
                return length;

            // The strip's own length, or the mount when it has none, is the fallback when no tuning
            // key is set, the content is absent, or the tuning gives no value.
            length = status.CastBarTicks != 0f ? status.CastBarTicks : Mount;
            if (!string.IsNullOrEmpty(status.CastBarTuning) && content != null)
            {
                MatchRules rules = match?.Rules;
                // A custom match's id is passed only for MatchType.Custom; any other type tunes by
                // mode alone.
                double? tuned = content.EffectiveTuning(status.CastBarTuning,
                    rules != null ? rules.Mode : default,
                    rules != null && rules.Type == MatchType.Custom ? rules.Custom?.Id : null);
                if (tuned.HasValue) length = (float)tuned.Value;
            }
            // Clamps to at least one tick, so 0, a negative or NaN length all become 1 (NaN fails
            // the comparison), and a bar never divides by zero.
            length = length >= 1f ? length : 1f; // a strip's own mistake is not a zero-length bar
            lengths[status] = length;
            return length;
        }
    }
}
