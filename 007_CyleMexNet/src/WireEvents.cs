/*
 * Translates between simulation event types and wire event types with two switch statements that
 * mirror each other over the same twelve pairs. Any value without a pair throws
 * ArgumentOutOfRangeException. It also holds the string keys of the view flags a script can set,
 * together with a list of all eight.
 */
using System;
using CyleMex.Model;

namespace CyleMex.Net
{
    /// <summary>
    /// Maps simulation event types to wire event types and back.
    /// </summary>
    public static class WireEvents
    {
        public static WireEvent FromSim(SimEventType type)
        {
            switch (type)
            {
                case SimEventType.Sound: return WireEvent.Sound;
                case SimEventType.CombatNumber: return WireEvent.CombatNumber;
                case SimEventType.Blood: return WireEvent.Blood;
                case SimEventType.Smoke: return WireEvent.Smoke;
                case SimEventType.Effect: return WireEvent.Effect;
                case SimEventType.FighterDied: return WireEvent.FighterDied;
                case SimEventType.Scored: return WireEvent.Scored;
                case SimEventType.MatchState: return WireEvent.MatchState;
                case SimEventType.Hit: return WireEvent.Hit;
                case SimEventType.CleanSweep: return WireEvent.CleanSweep;
                // This pair differs in name: Cowardice goes out as MeleeHit, and ToSim maps
                // MeleeHit back to Cowardice, so the round trip still restores the original.
                case SimEventType.Cowardice: return WireEvent.MeleeHit;
                case SimEventType.Carried: return WireEvent.Carried;
            }
            // A new SimEventType needs a case here and a matching case in ToSim, or converting it
            // throws.
            throw new ArgumentOutOfRangeException(nameof(type), type, "no wire event");
        }

        public static SimEventType ToSim(WireEvent type)
        {
            switch (type)
            {
                case WireEvent.Sound: return SimEventType.Sound;
                case WireEvent.CombatNumber: return SimEventType.CombatNumber;
                case WireEvent.Blood: return SimEventType.Blood;
                case WireEvent.Smoke: return SimEventType.Smoke;
                case WireEvent.Effect: return SimEventType.Effect;
                case WireEvent.FighterDied: return SimEventType.FighterDied;
                case WireEvent.Scored: return SimEventType.Scored;
                case WireEvent.MatchState: return SimEventType.MatchState;
                case WireEvent.Hit: return SimEventType.Hit;
                case WireEvent.CleanSweep: return SimEventType.CleanSweep;
                case WireEvent.MeleeHit: return SimEventType.Cowardice;
                case WireEvent.Carried: return SimEventType.Carried;
            }
            // This must stay the exact inverse of FromSim, so that an event comes back unchanged
            // from the round trip.
            throw new ArgumentOutOfRangeException(nameof(type), type, "no sim event");
        }

        /// <summary>The wire event names, in declaration order.</summary>
        public static readonly string[] Names = Enum.GetNames(typeof(WireEvent));
    }

    /// <summary>
    /// The view flag keys a script can set.
    /// </summary>
    public static class WireViewFlags
    {
        public const string Blind = "blind";
        public const string BlindCursor = "blind_cursor";
        public const string DrunkCamera = "drunk_camera";
        public const string DumbSpinCw = "dumb_spin_cw";
        public const string DumbSpinCcw = "dumb_spin_ccw";
        public const string CursorLine = "cursor_line";
        public const string ShowCursor = "show_cursor";
        public const string HoldCamera = "hold_camera";

        /// <summary>
        /// The array is written out by hand, so a new flag constant stays out of Names until it is
        /// added here as well.
        /// </summary>
        public static readonly string[] Names = { Blind, BlindCursor, DrunkCamera, DumbSpinCw,
            DumbSpinCcw, CursorLine, ShowCursor, HoldCamera };
    }
}
