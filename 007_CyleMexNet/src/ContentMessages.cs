/*
 * Encodes and decodes two match messages on the bit stream, with Write and Read in each class
 * keeping the same field order. MatchStatics sends its records as an ascending delta-coded id
 * list, then each record's shared entity encoding and seven transform floats in the same order.
 * Reading checks that each record is a level-object actor and that its sizes are not negative.
 * OwnStateMessage sends the tick, the input acknowledgement, two clamped small counters, a 16-bit
 * cause and a layout stamp ahead of the player state, and the reader refuses a stamp that differs
 * from its own codec's.
 */
using System;
using CyleMex.Model;
using CyleMex.Scripting;

namespace CyleMex.Net
{
    /// <summary>
    /// The level-object records with their per-instance overrides.
    /// </summary>
    public sealed class MatchStatics : IMatchMessage
    {
        /// 7 × 32: seven transform floats past the shared record.
        public const int ExactBits = 7 * Wire.F32Bits;

        public MsgType Type { get => MsgType.MatchStatics; }

        /// <summary>
        /// Ids are written as increasing deltas in list order, so the list must be sorted by
        /// strictly ascending Record.Id or Write throws part way through.
        /// </summary>
        public readonly System.Collections.Generic.List<StaticRecord> Records =
            new System.Collections.Generic.List<StaticRecord>();

        public void Write(BitWriter w, MatchWire wire)
        {
            if (Records.Count > 256)
            {
                throw new InvalidOperationException($"{Records.Count} statics; the limit is {256}");
            }
            int[] ids = new int[Records.Count];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = Records[i].Record.Id;
            }
            // The whole id list goes before the record bodies, so the reader knows the count and
            // every id before it parses any record.
            Wire.WriteIds(w, ids, 256);
            foreach (StaticRecord rec in Records)
            {
                EntityRecord e = rec.Record;
                e.Write(w, wire);
                Wire.WriteF32(w, rec.X);
                Wire.WriteF32(w, rec.Y);
                Wire.WriteF32(w, rec.Rotation);
                Wire.WriteF32(w, rec.FinalSize);
                Wire.WriteF32(w, rec.BaseW);
                Wire.WriteF32(w, rec.BaseL);
                Wire.WriteF32(w, rec.HitBoxResize);
            }
        }

        public void Read(BitReader r, MatchWire wire)
        {
            Records.Clear();
            foreach (int id in Wire.ReadIds(r, 256))
            {
                var rec = new StaticRecord();
                rec.Record.Read(r, wire);
                // The id is assigned after Read, so the id from the delta list replaces whatever
                // the record body carried.
                rec.Record.Id = id;
                if (!rec.Record.IsActor || !rec.Record.LevelObject)
                {
                    throw new NetProtocolException($"static {id} is not a level object");
                }
                rec.X = r.ReadF32();
                rec.Y = r.ReadF32();
                rec.Rotation = r.ReadF32();
                // ReadF32 already rejects NaN and infinities; these four sizes are also refused
                // below zero, while -0f passes because it does not compare less than 0f.
                rec.FinalSize = Nonneg(r.ReadF32(), "final size");
                rec.BaseW = Nonneg(r.ReadF32(), "width");
                rec.BaseL = Nonneg(r.ReadF32(), "length");
                rec.HitBoxResize = Nonneg(r.ReadF32(), "hit box resize");
                Records.Add(rec);
            }
        }

        private static float Nonneg(float value, string what)
        {
            if (value < 0f)
            {
                throw new NetProtocolException($"a static's {what} is negative");
            }
            return value;
        }
    }

    /// <summary>A player's own structured state, with the tick, input acknowledgement and queue depth.</summary>
    public sealed class OwnStateMessage : IMatchMessage
    {
        public MsgType Type { get => MsgType.OwnState; }

        public uint Tick;
        public uint AckInputSeq;
        public OwnState State = new OwnState();
        public int QueueDepth;
        public int InputRepeat;
        public ushort ExtCause;

        public void Write(BitWriter w, MatchWire wire)
        {
            Wire.WriteVar(w, Tick);
            Wire.WriteVar(w, AckInputSeq);
            // Out-of-range values are clamped, not rejected: a QueueDepth of 9 goes out as 7 and
            // -1 goes out as 0, and InputRepeat is clamped to 0..2 the same way.
            Wire.WriteRange(w, Math.Max(0, Math.Min(7, QueueDepth)), 0, 7);
            Wire.WriteRange(w, Math.Max(0, Math.Min(2, InputRepeat)),
                0, 2);
            w.WriteUShort(ExtCause);
            // The stamp goes before the state, so the reader can compare it with its own layout
            // before it decodes any state field.
            Wire.WriteU32(w, OwnStateCodec.Layout);
            OwnStateCodec.Write(w, State);
        }

        public void Read(BitReader r, MatchWire wire)
        {
            Tick = Wire.ReadVar(r);
            AckInputSeq = Wire.ReadVar(r);
            QueueDepth = Wire.ReadRange(r, 0, 7);
            InputRepeat = Wire.ReadRange(r, 0, 2);
            ExtCause = r.ReadUShort();
            uint layout = Wire.ReadU32(r);
            if (layout != OwnStateCodec.Layout)
            {
                throw new NetProtocolException(
                    $"own state layout {layout:x8} is not this build's {OwnStateCodec.Layout:x8}");
            }
            State = OwnStateCodec.Read(r);
        }
    }
}
