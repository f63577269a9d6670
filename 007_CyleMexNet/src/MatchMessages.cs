/*
 * Defines the match-level network messages and the quantisers that pack floats into a fixed number
 * of bits. QuantTable.Build sizes one Quant per QuantField from an arena's bounds, and MatchStart
 * sends the whole table. InputSample and Input then encode aim and position through a MatchWire
 * against those same quantisers, so both ends need the same table before inputs are exchanged.
 * Each message's Read consumes fields in exactly the order its Write produced them, with integers
 * sent in declared ranges and strings capped in bytes. Quant, QuantTable and ModeCommand throw
 * NetProtocolException on a bad received value.
 */
using System;
using System.Collections.Generic;
using GameCommons.CustomContent;
using CyleMex.Model;
using CyleMex.Scripting;

namespace CyleMex.Net
{
    /// <summary>RoomSettings.MatchType and MatchStart.MatchType are MatchType numbers.</summary>
    public static class MatchTypeCode
    {
        /// <summary>
        /// The int form of MatchType.Custom, for comparing against the int MatchType fields.
        /// </summary>
        public const int Custom = (int)MatchType.Custom;
    }

    /// <summary>
    /// One quantised field: a value in Lo..Hi sent as Bits bits, in equal steps. Values outside
    /// the range (and NaN) are clamped and reported as such.
    /// </summary>
    public readonly struct Quant
    {
        /// <summary>
        /// Inclusive range of the field. When Hi equals Lo, every value encodes to 0 and decodes
        /// back to Lo.
        /// </summary>
        public readonly float Lo, Hi;
        public readonly int Bits;

        public Quant(float lo, float hi, int bits)
        {
            Lo = lo;
            Hi = hi;
            Bits = bits;
        }

        /// <summary>
        /// The largest code, 2^Bits - 1; for example, 3 bits gives 7. The 32-bit case is split off
        /// because C# masks a uint shift count to its low five bits, so 1u &lt;&lt; 32 would be 1
        /// and the result 0.
        /// </summary>
        private uint MaxCode => Bits >= 32 ? uint.MaxValue : (1u << Bits) - 1;

        /// <summary>The range for Lo..Hi at the given step, in as many bits as that takes.</summary>
        public static Quant Stepped(float lo, float hi, float step) =>
            new Quant(lo, hi, Math.Max(1, BitWriter.BitsFor((uint)Math.Ceiling((hi - lo) / step))));

        /// <summary>
        /// Maps the clamped value to a fraction t of the range, scales it by MaxCode and rounds to
        /// the nearest code. For example, with Lo 0, Hi 1 and 10 bits, MaxCode is 1023. The value
        /// 0.5 gives 511.5, which Math.Round's default to-even rule turns into 512. A NaN input is
        /// sent as Lo, and both NaN and out-of-range values set clamped.
        /// </summary>
        public uint Encode(float value, out bool clamped)
        {
            clamped = float.IsNaN(value) || value < Lo || value > Hi;
            if (float.IsNaN(value)) value = Lo;
            value = Math.Clamp(value, Lo, Hi);
            // The Hi > Lo test avoids dividing by a zero-width range.
            double t = Hi > Lo ? (value - Lo) / (double)(Hi - Lo) : 0;
            return (uint)Math.Round(t * MaxCode);
        }

        public float Decode(uint code)
        {
            // A code wider than this field's bit width can only come from a malformed message, so
            // it is rejected rather than decoded above Hi.
            if (code > MaxCode) throw new NetProtocolException("quantised value out of range");
            // Linear inverse of Encode: code 0 gives Lo and MaxCode gives Hi. Continuing the
            // example, 512 decodes to 512/1023, about 0.50049.
            return Hi > Lo ? (float)(Lo + (Hi - Lo) * (code / (double)MaxCode)) : Lo;
        }

        /// <summary>
        /// The value a receiver ends up with after one encode and decode, including clamping; 0.5
        /// in the example becomes about 0.50049.
        /// </summary>
        public float Round(float value) => Decode(Encode(value, out _));

        public void Write(BitWriter w)
        {
            // The bounds go as full floats and Bits as a range-checked integer, so a reader
            // rebuilds the quantiser exactly.
            Wire.WriteF32(w, Lo);
            Wire.WriteF32(w, Hi);
            Wire.WriteRange(w, Bits, 1, Limits.MaxQuantBits);
        }

        public static Quant Read(BitReader r)
        {
            float lo = r.ReadF32(), hi = r.ReadF32();
            int bits = Wire.ReadRange(r, 1, Limits.MaxQuantBits);
            // Written as !(hi >= lo) so that a NaN in either bound is also rejected, since any
            // comparison with NaN is false.
            if (!(hi >= lo)) throw new NetProtocolException("quant range upside down");
            return new Quant(lo, hi, bits);
        }
    }

    /// <summary>The quantisers of one match, one per QuantField, sized to its arena.</summary>
    public sealed class QuantTable
    {
        /// <summary>
        /// The quantiser arrays are indexed by a QuantField's numeric value. That only works while
        /// the enum's values run from 0 to FieldCount - 1.
        /// </summary>
        public static readonly int FieldCount = Enum.GetValues(typeof(QuantField)).Length;

        private readonly Quant[] fields = new Quant[FieldCount];

        public Quant this[QuantField field] => fields[(int)field];

        /// <summary>Positions cover the arena with room to spare, aims the wider area a cursor may point at.</summary>
        public static QuantTable Build(ArenaJson arena, ContentDatabase db)
        {
            if (arena == null) throw new ArgumentNullException(nameof(arena));
            UnityEngine.Rect b = arena.Bounds;
            // Capping the arena span keeps the position and aim ranges, and so their bit widths,
            // bounded.
            if (b.width > Limits.MaxArenaSpan || b.height > Limits.MaxArenaSpan)
                throw new InvalidOperationException($"arena '{arena.id}' is larger than {Limits.MaxArenaSpan}");
            var t = new QuantTable();
            // Positions get a 512-unit margin around the arena at 1/8 steps. For an arena 1000
            // wide, the range is 2024 units, which is 16192 steps. BitsFor of that step count sets
            // the width, and Stepped keeps it at least one bit.
            t.fields[(int)QuantField.PosX] = Quant.Stepped(b.xMin - 512, b.xMax + 512, 1 / 8f);
            t.fields[(int)QuantField.PosY] = Quant.Stepped(b.yMin - 512, b.yMax + 512, 1 / 8f);
            // Aims use a wider 1600-unit margin but a coarser 1/2 step, because a cursor may point
            // well outside the arena.
            t.fields[(int)QuantField.AimX] = Quant.Stepped(b.xMin - 1600, b.xMax + 1600, 1 / 2f);
            t.fields[(int)QuantField.AimY] = Quant.Stepped(b.yMin - 1600, b.yMax + 1600, 1 / 2f);
            // The remaining quantisers have fixed ranges that do not depend on the arena.
            t.fields[(int)QuantField.Size] = Quant.Stepped(0, 2048, 1 / 16f);
            t.fields[(int)QuantField.Health] = Quant.Stepped(0, 100000, 1 / 4f);
            t.fields[(int)QuantField.Meter] = Quant.Stepped(0, 100000, 1 / 4f);
            t.fields[(int)QuantField.Unit] = Quant.Stepped(0, 1, 1 / 1024f);
            t.fields[(int)QuantField.Tint] = Quant.Stepped(0, 1, 1 / 255f);
            t.fields[(int)QuantField.Extent] = Quant.Stepped(0, 8192, 1 / 8f);
            t.fields[(int)QuantField.Pitch] = Quant.Stepped(0, 4, 1 / 256f);
            t.fields[(int)QuantField.Volume] = Quant.Stepped(0, 4, 1 / 256f);
            t.fields[(int)QuantField.ForceSpeed] = Quant.Stepped(0, 20000, 1 / 4f);
            t.fields[(int)QuantField.BloodPower] = Quant.Stepped(0, 1000, 1 / 16f);
            t.fields[(int)QuantField.EffectScale] = Quant.Stepped(0, 64, 1 / 256f);
            return t;
        }

        public void Write(BitWriter w)
        {
            // Writes in array order, which is the order Read fills indices 0 to FieldCount - 1.
            // The reader therefore needs no arena to rebuild the table.
            foreach (var q in fields) q.Write(w);
        }

        public static QuantTable Read(BitReader r)
        {
            var t = new QuantTable();
            for (int i = 0; i < FieldCount; i++) t.fields[i] = Quant.Read(r);
            return t;
        }
    }

    /// <summary>How often each quantiser clamped, for the server's warnings.</summary>
    public sealed class QuantStats
    {
        /// <summary>
        /// One clamp counter per QuantField, indexed like QuantTable. Total is the number of
        /// CountClamp calls across all fields.
        /// </summary>
        private readonly int[] counts = new int[QuantTable.FieldCount];

        public int Total { get; private set; }

        public int this[QuantField field] => counts[(int)field];

        public void CountClamp(QuantField field)
        {
            counts[(int)field]++;
            Total++;
        }
    }

    /// <summary>Everything a client needs to build its replica of a match.</summary>
    public struct MatchStart : INetMessage
    {
        public ushort MatchSerial;
        public ushort RoomId;
        public uint StartTick;
        public ushort YourPlayerId;
        public Hash32 ContentKey;
        public ulong SchemaHash;
        public string ArenaId;
        public int MatchType;
        public string CustomMode;
        public ushort ScoreToWin;
        public byte Lives;
        public ushort RespawnTicks;
        public bool Competitive;
        public ModeTuning Mode;
        public float BaseSizeMultiplier;
        /// <summary>
        /// The arena bounds as four floats; Bounds rebuilds the Rect from them.
        /// </summary>
        public float XMin, YMin, XMax, YMax;
        public byte TickRate;
        public int FullEvery;
        public int EventWindow;
        public int MinInterpTicks;
        /// <summary>
        /// Required for writing. Clients decode later aim and position values with this table.
        /// </summary>
        public QuantTable Quant;
        public RosterEntry[] Roster;
        public bool PredictAllowed;
        public bool LagComp;
        public int[] LevelObjects;

        public MsgType Type => MsgType.MatchStart;

        public UnityEngine.Rect Bounds => UnityEngine.Rect.MinMaxRect(XMin, YMin, XMax, YMax);

        public void Write(BitWriter w)
        {
            // Checked before anything is written, so a missing table leaves the writer untouched.
            if (Quant == null) throw new InvalidOperationException("a match start needs its quantisers");
            w.WriteUShort(MatchSerial);
            w.WriteUShort(RoomId);
            Wire.WriteVar(w, StartTick);
            w.WriteUShort(YourPlayerId);
            Wire.WriteHash(w, ContentKey);
            Wire.WriteU64(w, SchemaHash);
            Wire.WriteStr(w, ArenaId, Limits.ContentIdBytes);
            Wire.WriteRange(w, MatchType, 0, Limits.MaxMatchType);
            Wire.WriteStr(w, CustomMode, Limits.ContentIdBytes);
            w.WriteUShort(ScoreToWin);
            w.WriteByte(Lives);
            w.WriteUShort(RespawnTicks);
            w.WriteBool(Competitive);
            ModeTuningWire.Write(w, Mode);
            Wire.WriteF32(w, BaseSizeMultiplier);
            Wire.WriteF32(w, XMin);
            Wire.WriteF32(w, YMin);
            Wire.WriteF32(w, XMax);
            Wire.WriteF32(w, YMax);
            w.WriteByte(TickRate);
            Wire.WriteRange(w, FullEvery, 0, Limits.MaxFullEvery);
            Wire.WriteRange(w, EventWindow, 1, Limits.MaxEventWindow);
            Wire.WriteRange(w, MinInterpTicks, 0, Limits.MaxInterpTicks);
            Quant.Write(w);
            // Only the count returned by ListCount is written and encoded, and Read allocates
            // exactly that many entries.
            int n = Wire.ListCount(Roster, Limits.MaxRoster);
            Wire.WriteRange(w, n, 0, Limits.MaxRoster);
            for (int i = 0; i < n; i++) Roster[i].Write(w);
            w.WriteBool(PredictAllowed);
            w.WriteBool(LagComp);
            // A null list is sent as empty. Sorting happens on a clone, so the caller's array
            // keeps its order while the wire always carries ascending ids.
            int[] objects = LevelObjects ?? Array.Empty<int>();
            int[] sorted = (int[])objects.Clone();
            Array.Sort(sorted);
            Wire.WriteIds(w, sorted, Limits.MaxLevelObjects);
        }

        /// <summary>
        /// No field is tagged, so this sequence must stay in step with Write. Adding or moving a
        /// field on one side only would misread everything after it.
        /// </summary>
        public void Read(BitReader r)
        {
            MatchSerial = r.ReadUShort();
            RoomId = r.ReadUShort();
            StartTick = Wire.ReadVar(r);
            YourPlayerId = r.ReadUShort();
            ContentKey = Wire.ReadHash(r);
            SchemaHash = Wire.ReadU64(r);
            ArenaId = Wire.ReadStr(r, Limits.ContentIdBytes);
            MatchType = Wire.ReadRange(r, 0, Limits.MaxMatchType);
            CustomMode = Wire.ReadStr(r, Limits.ContentIdBytes);
            ScoreToWin = r.ReadUShort();
            Lives = r.ReadByte();
            RespawnTicks = r.ReadUShort();
            Competitive = r.ReadBool();
            Mode = ModeTuningWire.Read(r);
            BaseSizeMultiplier = r.ReadF32();
            XMin = r.ReadF32();
            YMin = r.ReadF32();
            XMax = r.ReadF32();
            YMax = r.ReadF32();
            TickRate = r.ReadByte();
            FullEvery = Wire.ReadRange(r, 0, Limits.MaxFullEvery);
            EventWindow = Wire.ReadRange(r, 1, Limits.MaxEventWindow);
            MinInterpTicks = Wire.ReadRange(r, 0, Limits.MaxInterpTicks);
            Quant = QuantTable.Read(r);
            // The count is range-checked before the array is allocated, so a received length
            // cannot exceed MaxRoster.
            Roster = new RosterEntry[Wire.ReadRange(r, 0, Limits.MaxRoster)];
            for (int i = 0; i < Roster.Length; i++) Roster[i].Read(r);
            PredictAllowed = r.ReadBool();
            LagComp = r.ReadBool();
            LevelObjects = Wire.ReadIds(r, Limits.MaxLevelObjects);
        }
    }

    public struct MatchEnd : INetMessage
    {
        public ushort MatchSerial;
        public MatchEndReason Reason;
        public bool HasWinner;
        public int WinTeam;

        public MsgType Type => MsgType.MatchEnd;

        public void Write(BitWriter w)
        {
            w.WriteUShort(MatchSerial);
            // Reason is sent in the range 0 to MatchEndReason.Left.
            Wire.WriteRange(w, (int)Reason, 0, (int)MatchEndReason.Left);
            w.WriteBool(HasWinner);
            if (HasWinner) Wire.WriteRange(w, WinTeam, 0, (int)Team.None);
        }

        public void Read(BitReader r)
        {
            MatchSerial = r.ReadUShort();
            Reason = (MatchEndReason)Wire.ReadRange(r, 0, (int)MatchEndReason.Left);
            HasWinner = r.ReadBool();
            // Without a winner, WinTeam reads as 0, so check HasWinner before trusting WinTeam.
            WinTeam = HasWinner ? Wire.ReadRange(r, 0, (int)Team.None) : 0;
        }
    }

    /// <summary>
    /// One tick of a player's input. Aim and position ride the match's quantisers; facing and
    /// view lag are present only when the sender predicts.
    /// </summary>
    public struct InputSample
    {
        public int MoveX, MoveY;
        public int Action;
        public float AimX, AimY;
        public float Facing;
        public int ViewLag;
        public bool HasPos;
        public float PosX, PosY;

        public void Write(BitWriter w, MatchWire wire, bool withAim, bool withFacing)
        {
            // Out-of-range moves are clamped to -1..1 and an out-of-range Action is sent as 0, so
            // bad local input never makes the write fail.
            Wire.WriteRange(w, Math.Clamp(MoveX, -1, 1), -1, 1);
            Wire.WriteRange(w, Math.Clamp(MoveY, -1, 1), -1, 1);
            Wire.WriteRange(w, Action >= 0 && Action <= Limits.MaxAction ? Action : 0, 0, Limits.MaxAction);
            if (withAim)
            {
                wire.WriteQuant(w, QuantField.AimX, AimX);
                wire.WriteQuant(w, QuantField.AimY, AimY);
            }
            // withAim is not sent, so both ends must pass the same value. withFacing is sent as a
            // flag bit, which lets Read work without knowing the sender's prediction mode.
            w.WriteBool(withFacing);
            if (!withFacing) return;
            // Facing is sent as a 10-bit angle, followed by view lag clamped to 0..MaxViewLag.
            Wire.WriteAngle(w, Facing, 10);
            Wire.WriteRange(w, Math.Clamp(ViewLag, 0, Limits.MaxViewLag), 0, Limits.MaxViewLag);
            w.WriteBool(HasPos);
            if (!HasPos) return;
            wire.WriteQuant(w, QuantField.PosX, PosX);
            wire.WriteQuant(w, QuantField.PosY, PosY);
        }

        public void Read(BitReader r, MatchWire wire, bool withAim)
        {
            MoveX = Wire.ReadRange(r, -1, 1);
            MoveY = Wire.ReadRange(r, -1, 1);
            Action = Wire.ReadRange(r, 0, Limits.MaxAction);
            if (withAim)
            {
                AimX = wire.ReadQuant(r, QuantField.AimX);
                AimY = wire.ReadQuant(r, QuantField.AimY);
            }
            // When the sender did not include facing, Facing is NaN to mark it absent, ViewLag is
            // 0 and HasPos is false. PosX and PosY are only assigned when HasPos is true.
            Facing = float.NaN;
            ViewLag = 0;
            HasPos = false;
            if (!r.ReadBool()) return;
            Facing = Wire.ReadAngle(r, 10);
            ViewLag = Wire.ReadRange(r, 0, Limits.MaxViewLag);
            HasPos = r.ReadBool();
            if (!HasPos) return;
            PosX = wire.ReadQuant(r, QuantField.PosX);
            PosY = wire.ReadQuant(r, QuantField.PosY);
        }
    }

    /// <summary>The newest input samples, newest first; Frames[i] is tick NewestSeq - i.</summary>
    public struct Input : IMatchMessage
    {
        public uint NewestSeq;
        public PredMode PredMode;
        public InputSample[] Frames;

        public MsgType Type => MsgType.Input;

        public void Write(BitWriter w, MatchWire wire)
        {
            int n = Wire.ListCount(Frames, Limits.InputFramesPerMessage);
            // An empty input is refused, since the count is encoded with a minimum of one.
            if (n == 0) throw new InvalidOperationException("an input carries at least one sample");
            Wire.WriteVar(w, NewestSeq);
            Wire.WriteRange(w, (int)PredMode, 0, (int)PredMode.Shadow);
            Wire.WriteRange(w, n, 1, Limits.InputFramesPerMessage);
            // Facing, view lag and optional position travel only when prediction is not Off. Aim
            // is always sent.
            bool facing = PredMode != PredMode.Off;
            for (int i = 0; i < n; i++) Frames[i].Write(w, wire, withAim: true, withFacing: facing);
        }

        public void Read(BitReader r, MatchWire wire)
        {
            NewestSeq = Wire.ReadVar(r);
            PredMode = (PredMode)Wire.ReadRange(r, 0, (int)PredMode.Shadow);
            // The frame count is range-checked between 1 and InputFramesPerMessage before
            // allocation. Frames[0] is tick NewestSeq, Frames[1] is NewestSeq - 1, and so on.
            Frames = new InputSample[Wire.ReadRange(r, 1, Limits.InputFramesPerMessage)];
            for (int i = 0; i < Frames.Length; i++) Frames[i].Read(r, wire, withAim: true);
        }
    }

    /// <summary>A client's report that its own prediction failed in a game type's scripts.</summary>
    public struct PredictionFault : INetMessage
    {
        public PredictionFaultKind Kind;
        public Hash32 PackageHash;

        public MsgType Type => MsgType.PredictionFault;

        public void Write(BitWriter w)
        {
            // Kind is sent in the range 0 to PredictionFaultKind.Exception, followed by the
            // package hash.
            Wire.WriteRange(w, (int)Kind, 0, (int)PredictionFaultKind.Exception);
            Wire.WriteHash(w, PackageHash);
        }

        public void Read(BitReader r)
        {
            Kind = (PredictionFaultKind)Wire.ReadRange(r, 0, (int)PredictionFaultKind.Exception);
            PackageHash = Wire.ReadHash(r);
        }
    }

    /// <summary>Part of a custom mode's overlay for one player: keyed values, Absent removing a key.</summary>
    public struct ModeUi : INetMessage
    {
        public const int EntriesPerMessage = 16;

        public ushort MatchSerial;
        public ModeUiEntry[] Entries;

        public MsgType Type => MsgType.ModeUi;

        /// <summary>The entries cut into messages small enough to send.</summary>
        public static IEnumerable<ModeUi> Chunks(ushort matchSerial, List<ModeUiEntry> entries)
        {
            // Steps through the list in blocks of EntriesPerMessage. For 40 entries this yields
            // messages of 16, 16 and 8, and an empty list yields no messages at all.
            for (int at = 0; at < entries.Count; at += EntriesPerMessage)
            {
                int n = Math.Min(EntriesPerMessage, entries.Count - at);
                yield return new ModeUi { MatchSerial = matchSerial, Entries = entries.GetRange(at, n).ToArray() };
            }
        }

        public void Write(BitWriter w)
        {
            // A single message carries at most EntriesPerMessage entries. Larger lists should go
            // through Chunks.
            int n = Wire.ListCount(Entries, EntriesPerMessage);
            w.WriteUShort(MatchSerial);
            Wire.WriteRange(w, n, 0, EntriesPerMessage);
            for (int i = 0; i < n; i++)
            {
                // Each entry is a byte-capped key followed by its HudValue, with text capped at
                // ModeUiTextBytes.
                Wire.WriteStr(w, Entries[i].Key, Limits.ModeUiKeyBytes);
                Entries[i].Value.Write(w, Limits.ModeUiTextBytes);
            }
        }

        public void Read(BitReader r)
        {
            MatchSerial = r.ReadUShort();
            Entries = new ModeUiEntry[Wire.ReadRange(r, 0, EntriesPerMessage)];
            for (int i = 0; i < Entries.Length; i++)
            {
                string key = Wire.ReadStr(r, Limits.ModeUiKeyBytes);
                Entries[i] = new ModeUiEntry(key, HudValue.Read(r, Limits.ModeUiTextBytes));
            }
        }
    }

    /// <summary>A player's command to the running mode, in the mode command grammar.</summary>
    public struct ModeCommand : INetMessage
    {
        public ushort MatchSerial;
        public string Command;
        public string Arg;

        public MsgType Type => MsgType.ModeCommand;

        public void Write(BitWriter w)
        {
            w.WriteUShort(MatchSerial);
            Wire.WriteStr(w, Command, Limits.ModeCommandBytes);
            Wire.WriteStr(w, Arg, Limits.ModeCommandArgBytes);
        }

        public void Read(BitReader r)
        {
            MatchSerial = r.ReadUShort();
            Command = Wire.ReadStr(r, Limits.ModeCommandBytes);
            Arg = Wire.ReadStr(r, Limits.ModeCommandArgBytes);
            // Validated only after both strings are read, so a command or argument outside the
            // grammar fails the whole message with NetProtocolException.
            if (!ModeCommands.IsCommand(Command) || !ModeCommands.IsArg(Arg))
                throw new NetProtocolException("not a mode command");
        }
    }
}
