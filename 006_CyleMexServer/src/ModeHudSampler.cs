using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using CyleMex.Model;
using CyleMex.Net;

namespace CyleMex.Server
{
    /// <summary>
    /// The sparse mode HUD. A script's GetHudState
    /// costs a Lua call, so it is sampled only every SampleTicks ticks,
    /// rounded up to a whole multiple of the snapshot cadence, and its
    /// result shared by every recipient of that team: one call per team and
    /// sample, not per recipient.
    ///
    /// A team's values go out to a recipient for Repeats samples after they
    /// last changed, or after the recipient first saw them, and again at
    /// every refresh sample, roughly once every RefreshTicks ticks.
    /// </summary>
    public sealed class ModeHudSampler
    {
        // The least number of ticks between two samples.
        public const int SampleTicks = 6;

        // How many samples after a change the values keep being sent.
        public const int Repeats = 2;

        // A sample at least this often sends regardless of change.
        public const int RefreshTicks = 60;
        readonly HudSchema schema;
        /// <summary>
        /// The index of the current sample, which is tick / samplePeriod; the Seen records compare
        /// against it.
        /// </summary>
        int sample;

        bool sampling;

        // This sample sends unconditionally: the scheduled refresh of a
        // value the reader may have missed. Decided once per sample, so
        // every recipient of a team sees the same decision.
        bool refresh;
        // One slot per team, the spectators' team -1 included at index 0.
        readonly Slot[] slots = new Slot[8];

        // Per recipient, the team and sample of its last request.
        readonly Dictionary<ushort, Seen> seen = new();

        sealed class Slot
        {
            public bool Has;
            public List<HudValue> Values = new();
            /// <summary>
            /// Spare is a second list that is swapped with Values, so a sample reuses memory
            /// instead of allocating a new list each time.
            /// </summary>
            public List<HudValue> Spare = new();
            public int SampledTick = -1;

            // The sample whose values last differed from the ones before.
            public int ChangedSample = int.MinValue / 2;
        }

        struct Seen
        {
            public int Team;
            public int Sample;
            /// <summary>
            /// The last sample at which this recipient is still owed the values, whether they
            /// change or not.
            /// </summary>
            public int Until;
        }

        public ModeHudSampler(HudSchema schema)
        {
            this.schema = schema ?? HudSchema.Empty;
            for (int i = 0; i < slots.Length; i++)
                slots[i] = new Slot();
        }

        public bool Active => schema.Count > 0;

        public int Calls { get; private set; }

        // The tick BeginTick last started; a slot sampled at it is current.
        int tick = -1;

        public void BeginTick(int tick, int fullEvery)
        {
            this.tick = tick;

            int interval = Math.Max(1, fullEvery);
            // Rounds SampleTicks up to a multiple of the snapshot interval. For example, fullEvery
            // 4 gives (6+3)/4*4 = 8, and fullEvery 10 gives 10; a fullEvery of 0 or less counts as
            // 1.
            int samplePeriod = (SampleTicks + interval - 1) / interval * interval;
            sampling = Active && tick % samplePeriod == 0;
            sample = tick / samplePeriod;
            // Counts samples between refreshes, rounded up and at least 1. With a period of 8 that
            // is ceil(60/8) = 8 samples, so a refresh comes every 64 ticks.
            int refreshEvery = Math.Max(1, (RefreshTicks + samplePeriod - 1) / samplePeriod);
            refresh = sampling && sample % refreshEvery == 0;
        }

        // The team's HUD values in the schema's key order for this
        // recipient, or null when there is nothing to send this tick: no
        // sample this tick, no values yet, or values that have not changed
        // for Repeats samples and that this recipient has already been sent
        // outside a refresh sample.
        public IReadOnlyList<HudValue> For(Match match, ushort recipient, int team)
        {
            // Teams outside -1..6 get nothing, since they have no slot.
            if (!sampling || team < -1 || team + 1 >= slots.Length)
                return null;

            Slot slot = slots[team + 1];
            // Only the first recipient of a team in a tick pays for the Lua call; the rest reuse
            // the slot.
            if (slot.SampledTick != tick)
                Sample(match, team, slot);

            // A recipient that is new, changed team or missed a sample is
            // sent the values for Repeats more samples.
            bool fresh = !seen.TryGetValue(recipient, out Seen mine)
                || mine.Team != team || mine.Sample < sample - 1;
            var now = new Seen
            {
                Team = team,
                Sample = sample,
                Until = fresh ? sample + Repeats : mine.Until,
            };
            // This is recorded even when nothing is sent, so the recipient still counts as having
            // seen this sample.
            seen[recipient] = now;

            if (!slot.Has)
                return null;

            // Sends while the change is recent, during a refresh sample, or while the recipient's
            // own Until window is still open.
            if (sample - slot.ChangedSample > Repeats && !refresh && sample > now.Until)
                return null;
            return slot.Values;
        }

        // One Lua call for the team; the slot's values change only when
        // the new ones differ.
        void Sample(Match match, int team, Slot slot)
        {
            slot.SampledTick = tick;
            IModeBehaviour mode = match?.Rules.ModeScript;
            // SampledTick is already set at this point, so a match with no mode script is not
            // asked again until the next tick.
            if (mode == null)
                return;

            Calls++;
            Table state = mode.GetHudState(match, team) as Table;
            // A result that is not a Table leaves the previous values in place, neither clearing
            // them nor counting as a change.
            if (state == null)
                return;

            List<HudValue> values = slot.Spare;
            values.Clear();
            foreach (string key in schema.Keys)
                values.Add(HudSampler.ValueOf(state.Get(key), 96));
            if (slot.Has && Same(values, slot.Values))
                return;

            slot.Spare = slot.Values;
            // Swaps the lists: the old values become the spare that the next sample fills.
            slot.Values = values;
            slot.Has = true;
            slot.ChangedSample = sample;
        }

        static bool Same(List<HudValue> a, List<HudValue> b)
        {
            if (a.Count != b.Count)
                return false;
            for (int i = 0; i < a.Count; i++)
            {
                HudValue x = a[i];
                HudValue y = b[i];
                if (x.Tag != y.Tag)
                    return false;
                switch (x.Tag)
                {
                    case HudTag.Bool:
                        if (x.Bool != y.Bool)
                            return false;
                        break;
                    case HudTag.Number:
                        // Equals rather than ==, so NaN compares equal to NaN and does not
                        // register as a change every sample.
                        if (!x.Number.Equals(y.Number))
                            return false;
                        break;
                    case HudTag.Text:
                        if (!string.Equals(x.Text, y.Text, StringComparison.Ordinal))
                            return false;
                        break;
                }
            }
            return true;
        }
    }
}
