using CyleMex.Model;
using CyleMex.Net;
using UnityEngine;

namespace CyleMex.Server
{
    /// <summary>
    /// The owner's prediction settings for its seat: the mode,
    /// the facing, the view lag and how many ticks the client leads.
    ///
    /// Pos is kept only when it is finite; otherwise HasPos is false and
    /// Pos is the default.
    /// </summary>
    public readonly struct PredictedInput
    {
        /// <summary>No prediction: the default value.</summary>
        public static readonly PredictedInput None;

        public readonly PredMode Mode;
        public readonly float Facing;
        public readonly int ViewLag;
        public readonly int LeadTicks;
        public readonly bool HasPos;
        public readonly Vector2 Pos;

        /// <summary>
        /// A prediction built here never carries a position.
        /// </summary>
        public PredictedInput(PredMode mode, float facing, int viewLag, int leadTicks)
            : this(mode, facing, viewLag, leadTicks, false, default)
        {
        }

        public PredictedInput(
            PredMode mode, float facing, int viewLag, int leadTicks, bool hasPos, Vector2 pos)
        {
            Mode = mode;
            Facing = facing;
            ViewLag = viewLag;
            LeadTicks = leadTicks;
            // A non-finite position drops HasPos and resets Pos to the default, so no NaN position
            // is ever stored.
            HasPos = hasPos && SimLimits.IsFinite(pos.x) && SimLimits.IsFinite(pos.y);
            Pos = HasPos ? pos : default;
        }

        /// <summary>
        /// A non-finite facing is kept but never sent.
        /// </summary>
        public bool SendsFacing => Mode != PredMode.Off && SimLimits.IsFinite(Facing);

        public bool WantsRewind => Mode == PredMode.Rewind;

        /// <summary>
        /// Copies the other fields through the full constructor, which checks the position again.
        /// </summary>
        public PredictedInput WithLead(int leadTicks) =>
            new(Mode, Facing, ViewLag, leadTicks, HasPos, Pos);

        public PredictedInput WithoutPos() => new(Mode, Facing, ViewLag, LeadTicks);
    }
}
