/*
 * Carries the server's per-tick state of a player's own fighter between the two sides.
 * PredictionState holds the fields. Write lays them out as bits in a fixed order, and Read takes
 * them back in that same order after Clear, so any change to one must be made to the other at the
 * same position. Bounded integers are clamped to their wire limits before writing, and floats
 * travel at full width. The box is optional behind a flag, and the two force lists are counted.
 * PredictionCodec wraps encoding and decoding and turns away packets of any other message type.
 */
using System;
using System.Collections.Generic;

namespace CyleMex.Net
{
    /// <summary>One force on the predicted body, exactly as the server holds it.</summary>
    public readonly struct ForceWire
    {
        public readonly float DirX, DirY, Speed, Decay;

        public ForceWire(float dirX, float dirY, float speed, float decay)
        {
            DirX = dirX;
            DirY = dirY;
            Speed = speed;
            Decay = decay;
        }
    }

    /// <summary>
    /// The server's state of a player's own fighter at a tick, for the client's movement
    /// prediction to reconcile against: the last input it applied, the body's position and
    /// forces, and what limits its moving. Positions are exact (32-bit floats).
    /// </summary>
    public sealed class PredictionState : IMatchMessage
    {
        public PredKind Kind;
        public long Tick;
        public uint AckInputSeq;
        public int OwnFighterId;
        public uint InputOrdinal;
        public int InputRepeat;
        public int InputDropped;
        public int QueueDepth;
        public ushort ExtCause;

        public bool CanMove, CanAct, CanRotate;
        public float TickSpeed;
        public int Updates;
        /// <summary>
        /// Defaults to 1, the same value Clear restores; ExtTimeScale follows the same rule, unlike
        /// every other numeric field, which resets to 0.
        /// </summary>
        public float PendingTimeScale = 1f;
        public float UpdateBudget;
        public int HitPause;

        public float X, Y, Rotation;
        /// <summary>
        /// When false, BoxX and BoxY are not sent, and after Read they hold the 0 that Clear left.
        /// </summary>
        public bool HasBox;
        public float BoxX, BoxY;

        public bool ForcesOverflow;
        public readonly List<ForceWire> Forces = new List<ForceWire>();
        public readonly List<ForceWire> ExtForces = new List<ForceWire>();
        public float ExtTimeScale = 1f;

        public MsgType Type => MsgType.PredictionState;

        /// <summary>
        /// Returns every field to the value a new instance starts with, including 1 for both time
        /// scales. The readonly force lists are emptied rather than replaced.
        /// </summary>
        public void Clear()
        {
            Kind = PredKind.Full;
            Tick = 0;
            AckInputSeq = 0;
            OwnFighterId = 0;
            InputOrdinal = 0;
            InputRepeat = InputDropped = QueueDepth = 0;
            ExtCause = 0;
            CanMove = CanAct = CanRotate = false;
            TickSpeed = 0;
            Updates = 0;
            PendingTimeScale = 1f;
            UpdateBudget = 0;
            HitPause = 0;
            X = Y = Rotation = 0;
            HasBox = false;
            BoxX = BoxY = 0;
            ForcesOverflow = false;
            Forces.Clear();
            ExtForces.Clear();
            ExtTimeScale = 1f;
        }

        public void Write(BitWriter w, MatchWire wire)
        {
            // The bound is the last kind, Lite, and Read uses the same bound, so both sides must
            // agree on it.
            Wire.WriteRange(w, (int)Kind, 0, (int)PredKind.Lite);
            // Tick is a long but travels as a 32-bit varint. A negative tick goes out as 0, and
            // anything above uint.MaxValue goes out as uint.MaxValue.
            Wire.WriteVar(w, (uint)Math.Clamp(Tick, 0, uint.MaxValue));
            Wire.WriteVar(w, AckInputSeq);
            Wire.WriteVarInt(w, OwnFighterId);
            Wire.WriteVar(w, InputOrdinal);
            // Out-of-range counts are clamped, not rejected: an InputRepeat of 5 is sent as 2, and
            // a negative one as 0. The next two fields follow the same pattern against their
            // Limits.
            Wire.WriteRange(w, Math.Clamp(InputRepeat, 0, 2), 0, 2);
            Wire.WriteRange(w, Math.Clamp(InputDropped, 0, Limits.MaxInputDropped), 0, Limits.MaxInputDropped);
            Wire.WriteRange(w, Math.Clamp(QueueDepth, 0, Limits.MaxQueueDepth), 0, Limits.MaxQueueDepth);
            w.WriteUShort(ExtCause);
            w.WriteBool(CanMove);
            w.WriteBool(CanAct);
            w.WriteBool(CanRotate);
            Wire.WriteF32(w, TickSpeed);
            Wire.WriteRange(w, Math.Clamp(Updates, 0, Limits.MaxPredUpdates), 0, Limits.MaxPredUpdates);
            Wire.WriteF32(w, PendingTimeScale);
            Wire.WriteF32(w, UpdateBudget);
            Wire.WriteRange(w, Math.Clamp(HitPause, 0, Limits.MaxPredHitPause), 0, Limits.MaxPredHitPause);
            Wire.WriteF32(w, X);
            Wire.WriteF32(w, Y);
            Wire.WriteF32(w, Rotation);
            w.WriteBool(HasBox);
            // The box coordinates are present only behind this flag, and Read tests the same flag
            // at the same point in the stream.
            if (HasBox)
            {
                Wire.WriteF32(w, BoxX);
                Wire.WriteF32(w, BoxY);
            }
            w.WriteBool(ForcesOverflow);
            // Own forces come before external ones, and each list has its own cap.
            WriteForces(w, Forces, Limits.MaxPredForces);
            WriteForces(w, ExtForces, Limits.MaxPredExtForces);
            Wire.WriteF32(w, ExtTimeScale);
        }

        public void Read(BitReader r, MatchWire wire)
        {
            // Clear first, so that fields skipped on the wire read as defaults and the force lists
            // start empty instead of growing across reused instances.
            Clear();
            // Each read mirrors a write in Write, with the same order and bounds. A mismatch would
            // shift every later field.
            Kind = (PredKind)Wire.ReadRange(r, 0, (int)PredKind.Lite);
            Tick = Wire.ReadVar(r);
            AckInputSeq = Wire.ReadVar(r);
            OwnFighterId = Wire.ReadVarInt(r);
            InputOrdinal = Wire.ReadVar(r);
            InputRepeat = Wire.ReadRange(r, 0, 2);
            InputDropped = Wire.ReadRange(r, 0, Limits.MaxInputDropped);
            QueueDepth = Wire.ReadRange(r, 0, Limits.MaxQueueDepth);
            ExtCause = r.ReadUShort();
            CanMove = r.ReadBool();
            CanAct = r.ReadBool();
            CanRotate = r.ReadBool();
            TickSpeed = r.ReadF32();
            Updates = Wire.ReadRange(r, 0, Limits.MaxPredUpdates);
            PendingTimeScale = r.ReadF32();
            UpdateBudget = r.ReadF32();
            HitPause = Wire.ReadRange(r, 0, Limits.MaxPredHitPause);
            X = r.ReadF32();
            Y = r.ReadF32();
            Rotation = r.ReadF32();
            HasBox = r.ReadBool();
            if (HasBox)
            {
                BoxX = r.ReadF32();
                BoxY = r.ReadF32();
            }
            ForcesOverflow = r.ReadBool();
            ReadForces(r, Forces, Limits.MaxPredForces);
            ReadForces(r, ExtForces, Limits.MaxPredExtForces);
            ExtTimeScale = r.ReadF32();
        }

        /// <summary>
        /// Writes a count limited by max, then each force as four full floats in field order.
        /// ReadForces consumes the same layout.
        /// </summary>
        private static void WriteForces(BitWriter w, List<ForceWire> forces, int max)
        {
            Wire.WriteRange(w, Wire.ListCount(forces, max), 0, max);
            foreach (var f in forces)
            {
                Wire.WriteF32(w, f.DirX);
                Wire.WriteF32(w, f.DirY);
                Wire.WriteF32(w, f.Speed);
                Wire.WriteF32(w, f.Decay);
            }
        }

        private static void ReadForces(BitReader r, List<ForceWire> into, int max)
        {
            // The count is bounded by max, so at most max forces are appended to the list that
            // Read has already cleared.
            int n = Wire.ReadRange(r, 0, max);
            // C# evaluates arguments left to right, so the four floats land in DirX, DirY, Speed,
            // Decay order, matching WriteForces.
            for (int i = 0; i < n; i++) into.Add(new ForceWire(r.ReadF32(), r.ReadF32(), r.ReadF32(), r.ReadF32()));
        }
    }

    /// <summary>Prediction states to and from their datagrams.</summary>
    public static class PredictionCodec
    {
        public static byte[] Encode(PredictionState state, MatchWire wire) => MessageCodec.Encode(in state, wire);

        /// <summary>
        /// Checks the packet's type before handing it to the generic decoder. A packet of another
        /// type yields Invalid, with a message naming that type.
        /// </summary>
        public static MatchDecode TryDecode(in MatchPacket packet, MatchWire wire, PredictionState into, out string error)
        {
            if (packet.Type != MsgType.PredictionState)
            {
                error = $"{packet.Type} is not a prediction state";
                return MatchDecode.Invalid;
            }
            return MessageCodec.TryDecodeMatch(in packet, wire, ref into, out error);
        }
    }
}
