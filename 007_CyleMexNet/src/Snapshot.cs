/*
 * Defines the wire form of the two snapshot messages. A WorldFrame is either a full frame or a
 * pose frame. A full frame carries the match header, optional stats, an EntityRecord for each
 * listed entity, the watched fighter's block and two HUD lists. A pose frame carries only
 * PoseRecords. Both kinds end with EventRecords. Each record type has a Write and a Read that walk
 * the same fields in the same order, with optional parts guarded by flags or masks written just
 * before them. Entity ids travel once as a list ahead of the records and are paired with them by
 * position. Indices into definitions, statuses, sounds, effects and actors are bounded by the
 * table sizes in the MatchWire, which both sides must share. SnapshotCodec picks the frame kind
 * from the packet type and turns encode failures into false.
 */
using System;
using System.Collections.Generic;
using CyleMex.Model;

namespace CyleMex.Net
{
    /// <summary>One team's score in a full snapshot; Sixtieths is the part-point (0..59).</summary>
    public readonly struct TeamScore
    {
        public readonly int Team;
        public readonly int Score;
        public readonly int Sixtieths;

        public TeamScore(int team, int score, int sixtieths)
        {
            Team = team;
            Score = score;
            Sixtieths = sixtieths;
        }
    }

    /// <summary>
    /// One entity in a full snapshot (and in MatchStatics). Id travels in the frame's id list, not
    /// in the record. Positions and sizes ride the match's quantisers; Look says which look fields
    /// matter, HasShape whether the shape does.
    /// </summary>
    public struct EntityRecord
    {
        /// <summary>
        /// Shared by entity, pose and event records for every angle they write, so changing it
        /// changes all three layouts at once.
        /// </summary>
        public const int AngleBits = 12;

        /// <summary>
        /// Not written by Write. The frame's id list carries it, and ReadFull fills it in after
        /// Read.
        /// </summary>
        public int Id;
        public bool IsActor;
        public int Def;
        public float X, Y;
        public float Rotation;
        public int Team;
        public int FrameCol, FrameRow;
        public float FinalSize;
        public bool Visible;
        public bool Invulnerable;
        public bool LevelObject;

        /// <summary>
        /// Selects which of the look fields below travel. Fields that are not flagged read back as
        /// neutral values.
        /// </summary>
        public LookMask Look;
        public float Spin, VisualScale, VisualAlpha, TintRed;
        public float TintR, TintG, TintB, TintA;
        public string Label;
        public byte LabelR, LabelG, LabelB;

        /// <summary>
        /// Read leaves this null when the count is zero.
        /// </summary>
        public int[] Overlays;

        public bool HasShape;
        public bool ShapeCircle;
        public float BaseW, BaseL;
        /// <summary>
        /// Read sets this to 1 when HasShape is false.
        /// </summary>
        public float HitBoxResize;

        public CursorMode Cursor;
        public float CursorX, CursorY;

        public int PlayerId;
        public float Health;
        public bool HasMaxHealth;
        public float MaxHealth;
        public bool Ghost;
        public bool ShowName;
        public bool ShowLives;
        public int Lives;

        public bool IsFighter => !IsActor;

        public void Write(BitWriter w, MatchWire wire)
        {
            // IsActor goes first because it decides which definition table Def indexes, whether
            // LevelObject is present, and whether the fighter-only tail follows.
            w.WriteBool(IsActor);
            Wire.WriteIndex(w, Def, wire.Index.DefCount(IsActor), "definition");
            // The frame grid depends on Def, so the frame cell bounds below are per definition.
            // The reader must decode Def before it can know those bounds.
            FrameGrid grid = wire.Index.FramesOf(IsActor, Def);
            wire.WriteQuant(w, QuantField.PosX, X);
            wire.WriteQuant(w, QuantField.PosY, Y);
            Wire.WriteAngle(w, Rotation, AngleBits);
            Wire.WriteRange(w, Math.Clamp(Team, 0, Limits.MaxTeams - 1), 0, Limits.MaxTeams - 1);
            // Frame cells are clamped into the definition's grid: a FrameCol of 9 in a 4-column
            // grid goes out as 3, and a negative one as 0.
            Wire.WriteRange(w, Math.Clamp(FrameCol, 0, grid.Columns - 1), 0, grid.Columns - 1);
            Wire.WriteRange(w, Math.Clamp(FrameRow, 0, grid.Rows - 1), 0, grid.Rows - 1);
            wire.WriteQuant(w, QuantField.Size, FinalSize);
            w.WriteBool(Visible);
            w.WriteBool(Invulnerable);
            // Only actors carry this flag, and Read only reads it for actors.
            if (IsActor) w.WriteBool(LevelObject);

            // Only the six bits of LookMask.All are sent, and any other bits in Look are dropped.
            // Each set bit then brings its own field, in the order below, and Read tests the bits
            // in the same order.
            w.WriteBits((uint)(Look & LookMask.All), 6);
            if ((Look & LookMask.Spin) != 0) Wire.WriteF32(w, Spin);
            if ((Look & LookMask.VisualScale) != 0) wire.WriteQuant(w, QuantField.Size, VisualScale);
            if ((Look & LookMask.VisualAlpha) != 0) wire.WriteQuant(w, QuantField.Unit, VisualAlpha);
            if ((Look & LookMask.TintRed) != 0) wire.WriteQuant(w, QuantField.Unit, TintRed);
            if ((Look & LookMask.Tint) != 0)
            {
                wire.WriteQuant(w, QuantField.Tint, TintR);
                wire.WriteQuant(w, QuantField.Tint, TintG);
                wire.WriteQuant(w, QuantField.Tint, TintB);
                wire.WriteQuant(w, QuantField.Tint, TintA);
            }
            if ((Look & LookMask.Label) != 0)
            {
                // The label is limited to EntityLabelBytes and is followed by its three colour
                // bytes.
                Wire.WriteStr(w, Label, Limits.EntityLabelBytes);
                w.WriteByte(LabelR);
                w.WriteByte(LabelG);
                w.WriteByte(LabelB);
            }

            // Overlays are counted up to MaxOverlaysPerEntity. Each one is an index into the
            // status table.
            int overlays = Wire.ListCount(Overlays, Limits.MaxOverlaysPerEntity);
            Wire.WriteRange(w, overlays, 0, Limits.MaxOverlaysPerEntity);
            for (int i = 0; i < overlays; i++) Wire.WriteIndex(w, Overlays[i], wire.Index.Statuses.Count, "status");

            w.WriteBool(HasShape);
            if (HasShape)
            {
                w.WriteBool(ShapeCircle);
                wire.WriteQuant(w, QuantField.Extent, BaseW);
                wire.WriteQuant(w, QuantField.Extent, BaseL);
                Wire.WriteF32(w, HitBoxResize);
            }

            // Actors stop here. Everything after this is written only for fighters, and Read
            // returns at the same point.
            if (IsActor) return;
            // Cursor is sent as its Line and Show bits in two bits. The aim point follows when
            // Cursor is not None.
            w.WriteBits((uint)(Cursor & (CursorMode.Line | CursorMode.Show)), 2);
            if (Cursor != CursorMode.None)
            {
                wire.WriteQuant(w, QuantField.AimX, CursorX);
                wire.WriteQuant(w, QuantField.AimY, CursorY);
            }
            // The cast keeps only the low 16 bits of PlayerId, and Read takes back an unsigned
            // 16-bit value.
            w.WriteUShort((ushort)PlayerId);
            wire.WriteQuant(w, QuantField.Health, Health);
            w.WriteBool(HasMaxHealth);
            if (HasMaxHealth) wire.WriteQuant(w, QuantField.Health, MaxHealth);
            w.WriteBool(Ghost);
            w.WriteBool(ShowName);
            w.WriteBool(ShowLives);
            // Lives are clamped into 0..MaxWireLives.
            Wire.WriteRange(w, Math.Clamp(Lives, 0, Limits.MaxWireLives), 0, Limits.MaxWireLives);
        }

        public void Read(BitReader r, MatchWire wire)
        {
            // Resets the whole struct, so anything the stream does not carry for this record
            // starts at its default. This includes Id, an actor's fighter tail and unflagged look
            // fields.
            this = default;
            IsActor = r.ReadBool();
            int count = wire.Index.DefCount(IsActor);
            // An empty table leaves no valid range 0..count-1, so it is refused before any index
            // is read.
            if (count == 0) throw new NetProtocolException("no definitions of that kind");
            Def = Wire.ReadRange(r, 0, count - 1);
            FrameGrid grid = wire.Index.FramesOf(IsActor, Def);
            X = wire.ReadQuant(r, QuantField.PosX);
            Y = wire.ReadQuant(r, QuantField.PosY);
            Rotation = Wire.ReadAngle(r, AngleBits);
            Team = Wire.ReadRange(r, 0, Limits.MaxTeams - 1);
            FrameCol = Wire.ReadRange(r, 0, grid.Columns - 1);
            FrameRow = Wire.ReadRange(r, 0, grid.Rows - 1);
            FinalSize = wire.ReadQuant(r, QuantField.Size);
            Visible = r.ReadBool();
            Invulnerable = r.ReadBool();
            if (IsActor) LevelObject = r.ReadBool();

            // Unflagged look fields read back as neutral values: scale and alpha 1, spin and red
            // tint 0, and all four tint channels 1.
            Look = (LookMask)r.ReadBits(6);
            Spin = (Look & LookMask.Spin) != 0 ? r.ReadF32() : 0f;
            VisualScale = (Look & LookMask.VisualScale) != 0 ? wire.ReadQuant(r, QuantField.Size) : 1f;
            VisualAlpha = (Look & LookMask.VisualAlpha) != 0 ? wire.ReadQuant(r, QuantField.Unit) : 1f;
            TintRed = (Look & LookMask.TintRed) != 0 ? wire.ReadQuant(r, QuantField.Unit) : 0f;
            TintR = TintG = TintB = TintA = 1f;
            if ((Look & LookMask.Tint) != 0)
            {
                TintR = wire.ReadQuant(r, QuantField.Tint);
                TintG = wire.ReadQuant(r, QuantField.Tint);
                TintB = wire.ReadQuant(r, QuantField.Tint);
                TintA = wire.ReadQuant(r, QuantField.Tint);
            }
            if ((Look & LookMask.Label) != 0)
            {
                Label = Wire.ReadStr(r, Limits.EntityLabelBytes);
                LabelR = r.ReadByte();
                LabelG = r.ReadByte();
                LabelB = r.ReadByte();
            }

            int overlays = Wire.ReadRange(r, 0, Limits.MaxOverlaysPerEntity);
            // With a count of zero, Overlays stays null rather than becoming an empty array.
            if (overlays > 0)
            {
                // An overlay cannot index an empty status table, so a nonzero count is refused in
                // that case.
                if (wire.Index.Statuses.Count == 0) throw new NetProtocolException("an overlay with no statuses");
                Overlays = new int[overlays];
                for (int i = 0; i < overlays; i++) Overlays[i] = Wire.ReadRange(r, 0, wire.Index.Statuses.Count - 1);
            }

            HasShape = r.ReadBool();
            // Without a shape, the resize factor reads as 1 rather than the 0 the reset left.
            HitBoxResize = 1f;
            if (HasShape)
            {
                ShapeCircle = r.ReadBool();
                BaseW = wire.ReadQuant(r, QuantField.Extent);
                BaseL = wire.ReadQuant(r, QuantField.Extent);
                HitBoxResize = r.ReadF32();
            }

            // Mirrors the early return in Write: actors have no cursor, player or health fields.
            if (IsActor) return;
            Cursor = (CursorMode)r.ReadBits(2);
            if (Cursor != CursorMode.None)
            {
                CursorX = wire.ReadQuant(r, QuantField.AimX);
                CursorY = wire.ReadQuant(r, QuantField.AimY);
            }
            PlayerId = r.ReadUShort();
            Health = wire.ReadQuant(r, QuantField.Health);
            HasMaxHealth = r.ReadBool();
            if (HasMaxHealth) MaxHealth = wire.ReadQuant(r, QuantField.Health);
            Ghost = r.ReadBool();
            ShowName = r.ReadBool();
            ShowLives = r.ReadBool();
            Lives = Wire.ReadRange(r, 0, Limits.MaxWireLives);
        }
    }

    /// <summary>Where an entity is on a pose tick: position, rotation and sprite cell.</summary>
    public struct PoseRecord
    {
        /// <summary>
        /// Id travels in the frame's id list. Read leaves Id untouched, since it does not reset the
        /// struct.
        /// </summary>
        public int Id;
        public float X, Y;
        public float Rotation;
        public int FrameCol, FrameRow;

        public void Write(BitWriter w, MatchWire wire)
        {
            wire.WriteQuant(w, QuantField.PosX, X);
            wire.WriteQuant(w, QuantField.PosY, Y);
            Wire.WriteAngle(w, Rotation, EntityRecord.AngleBits);
            // Frame cells are bounded by the fixed MaxFrameIndex rather than a definition's grid,
            // since a pose record names no definition.
            Wire.WriteRange(w, Math.Clamp(FrameCol, 0, Limits.MaxFrameIndex), 0, Limits.MaxFrameIndex);
            Wire.WriteRange(w, Math.Clamp(FrameRow, 0, Limits.MaxFrameIndex), 0, Limits.MaxFrameIndex);
        }

        public void Read(BitReader r, MatchWire wire)
        {
            X = wire.ReadQuant(r, QuantField.PosX);
            Y = wire.ReadQuant(r, QuantField.PosY);
            Rotation = Wire.ReadAngle(r, EntityRecord.AngleBits);
            FrameCol = Wire.ReadRange(r, 0, Limits.MaxFrameIndex);
            FrameRow = Wire.ReadRange(r, 0, Limits.MaxFrameIndex);
        }
    }

    /// <summary>
    /// One presentation event, Age ticks before the frame's tick. Which fields travel depends on
    /// the type; Seq orders the events of one tick.
    /// </summary>
    public struct EventRecord
    {
        public WireEvent Type;
        public int Seq;
        public int Age;
        public int Team;
        public bool OnOwn;
        public bool HasContext;
        public int ContextId;
        public int ContextSeqDelta;
        public float X, Y;
        public int Id;
        public float Pitch, Volume;
        public int Amount;
        public int SourceId;
        public float Dir;
        public float Power, Size, Speed;
        public float Rotation, Scale;
        public int State;
        public bool Melee;

        /// <summary>The events a player's own prediction may have shown already, which name what caused them.</summary>
        public static bool TakesContext(WireEvent type) =>
            type == WireEvent.Thrust || type == WireEvent.WorldEffect || type == WireEvent.ForcePush
            || type == WireEvent.RangedHit || type == WireEvent.MeleeHit || type == WireEvent.GameSound;

        /// <summary>
        /// GameSound, HealAt, MatchState, Scored, CleanSweep and Carried carry no position. Every
        /// other type carries a quantised X and Y right after the context.
        /// </summary>
        private static bool HasPosition(WireEvent type) =>
            type != WireEvent.GameSound && type != WireEvent.HealAt && type != WireEvent.MatchState
            && type != WireEvent.Scored && type != WireEvent.CleanSweep && type != WireEvent.Carried;

        public void Write(BitWriter w, MatchWire wire)
        {
            // Type is bounded by Carried, the last value. Both the position and the per-type part
            // depend on it, so it is read first.
            Wire.WriteRange(w, (int)Type, 0, (int)WireEvent.Carried);
            Wire.WriteVarInt(w, Seq);
            Wire.WriteRange(w, Math.Clamp(Age, 0, Limits.MaxEventAge), 0, Limits.MaxEventAge);
            // Team here may reach MaxTeams, one above the highest team an entity record allows.
            Wire.WriteRange(w, Math.Clamp(Team, 0, Limits.MaxTeams), 0, Limits.MaxTeams);
            w.WriteBool(OnOwn);
            w.WriteBool(HasContext);
            // The context id and sequence delta travel only behind this flag.
            if (HasContext)
            {
                Wire.WriteVarInt(w, ContextId);
                Wire.WriteZVar(w, ContextSeqDelta);
            }
            if (HasPosition(Type))
            {
                wire.WriteQuant(w, QuantField.PosX, X);
                wire.WriteQuant(w, QuantField.PosY, Y);
            }
            // Types with no case here, such as Scored, CleanSweep and Carried, end after the
            // common header, since they also have no position.
            switch (Type)
            {
                case WireEvent.GameSound:
                    Wire.WriteIndex(w, Id, wire.Index.Sounds.Count, "sound");
                    wire.WriteQuant(w, QuantField.Pitch, Pitch);
                    wire.WriteQuant(w, QuantField.Volume, Volume);
                    break;
                // HealAt and RangedHit share a layout of amount and source id.
                case WireEvent.HealAt:
                case WireEvent.RangedHit:
                    Wire.WriteZVar(w, Amount);
                    Wire.WriteVarInt(w, SourceId);
                    break;
                case WireEvent.ForcePush:
                    Wire.WriteAngle(w, Dir, EntityRecord.AngleBits);
                    wire.WriteQuant(w, QuantField.BloodPower, Power);
                    wire.WriteQuant(w, QuantField.Size, Size);
                    break;
                case WireEvent.Thrust:
                    Wire.WriteAngle(w, Dir, EntityRecord.AngleBits);
                    wire.WriteQuant(w, QuantField.ForceSpeed, Speed);
                    break;
                case WireEvent.WorldEffect:
                    Wire.WriteIndex(w, Id, wire.Index.Effects.Count, "effect");
                    Wire.WriteAngle(w, Rotation, EntityRecord.AngleBits);
                    wire.WriteQuant(w, QuantField.EffectScale, Scale);
                    break;
                case WireEvent.SpriteEffect:
                    // A presence bit replaces a negative Id, which means no effect. Read turns an
                    // absent one back into -1.
                    w.WriteBool(Id >= 0);
                    if (Id >= 0) Wire.WriteIndex(w, Id, wire.Index.Effects.Count, "effect");
                    Wire.WriteAngle(w, Rotation, EntityRecord.AngleBits);
                    wire.WriteQuant(w, QuantField.Size, Size);
                    break;
                case WireEvent.MatchState:
                    Wire.WriteRange(w, State, 0, Limits.MaxWireMatchState);
                    break;
                case WireEvent.MeleeHit:
                    Wire.WriteAngle(w, Dir, EntityRecord.AngleBits);
                    Wire.WriteZVar(w, Amount);
                    Wire.WriteVarInt(w, SourceId);
                    w.WriteBool(Melee);
                    break;
            }
        }

        public void Read(BitReader r, MatchWire wire)
        {
            // Reset, so fields this event type does not carry read as 0.
            this = default;
            Type = (WireEvent)Wire.ReadRange(r, 0, (int)WireEvent.Carried);
            Seq = Wire.ReadVarInt(r);
            Age = Wire.ReadRange(r, 0, Limits.MaxEventAge);
            Team = Wire.ReadRange(r, 0, Limits.MaxTeams);
            OnOwn = r.ReadBool();
            HasContext = r.ReadBool();
            if (HasContext)
            {
                ContextId = Wire.ReadVarInt(r);
                ContextSeqDelta = Wire.ReadZVar(r);
            }
            if (HasPosition(Type))
            {
                X = wire.ReadQuant(r, QuantField.PosX);
                Y = wire.ReadQuant(r, QuantField.PosY);
            }
            switch (Type)
            {
                case WireEvent.GameSound:
                    Id = ReadIndex(r, wire.Index.Sounds.Count);
                    Pitch = wire.ReadQuant(r, QuantField.Pitch);
                    Volume = wire.ReadQuant(r, QuantField.Volume);
                    break;
                case WireEvent.HealAt:
                case WireEvent.RangedHit:
                    Amount = Wire.ReadZVar(r);
                    SourceId = Wire.ReadVarInt(r);
                    break;
                case WireEvent.ForcePush:
                    Dir = Wire.ReadAngle(r, EntityRecord.AngleBits);
                    Power = wire.ReadQuant(r, QuantField.BloodPower);
                    Size = wire.ReadQuant(r, QuantField.Size);
                    break;
                case WireEvent.Thrust:
                    Dir = Wire.ReadAngle(r, EntityRecord.AngleBits);
                    Speed = wire.ReadQuant(r, QuantField.ForceSpeed);
                    break;
                case WireEvent.WorldEffect:
                    Id = ReadIndex(r, wire.Index.Effects.Count);
                    Rotation = Wire.ReadAngle(r, EntityRecord.AngleBits);
                    Scale = wire.ReadQuant(r, QuantField.EffectScale);
                    break;
                case WireEvent.SpriteEffect:
                    Id = r.ReadBool() ? ReadIndex(r, wire.Index.Effects.Count) : -1;
                    Rotation = Wire.ReadAngle(r, EntityRecord.AngleBits);
                    Size = wire.ReadQuant(r, QuantField.Size);
                    break;
                case WireEvent.MatchState:
                    State = Wire.ReadRange(r, 0, Limits.MaxWireMatchState);
                    break;
                case WireEvent.MeleeHit:
                    Dir = Wire.ReadAngle(r, EntityRecord.AngleBits);
                    Amount = Wire.ReadZVar(r);
                    SourceId = Wire.ReadVarInt(r);
                    Melee = r.ReadBool();
                    break;
            }
        }

        /// <summary>
        /// Refuses an empty table, since no index in 0..count-1 exists. This covers sounds and
        /// effects alike.
        /// </summary>
        private static int ReadIndex(BitReader r, int count)
        {
            if (count == 0) throw new NetProtocolException("an index into an empty table");
            return Wire.ReadRange(r, 0, count - 1);
        }
    }

    /// <summary>The watched fighter's private numbers, for the local HUD.</summary>
    public struct WatchedBlock
    {
        public int WatchedId;
        public float Energy, Charge;
        public bool HasMaxEnergy, HasMaxCharge;
        public float MaxEnergy, MaxCharge;
        public int RespawnTimer;
        public float Flash;
        public PrivateFlags Flags;

        /// <summary>
        /// Each optional maximum is guarded by its own flag. Read leaves MaxEnergy or MaxCharge at
        /// 0 when its flag is off.
        /// </summary>
        public void Write(BitWriter w, MatchWire wire)
        {
            Wire.WriteVarInt(w, WatchedId);
            wire.WriteQuant(w, QuantField.Meter, Energy);
            wire.WriteQuant(w, QuantField.Meter, Charge);
            w.WriteBool(HasMaxEnergy);
            if (HasMaxEnergy) wire.WriteQuant(w, QuantField.Meter, MaxEnergy);
            w.WriteBool(HasMaxCharge);
            if (HasMaxCharge) wire.WriteQuant(w, QuantField.Meter, MaxCharge);
            Wire.WriteVarInt(w, RespawnTimer);
            wire.WriteQuant(w, QuantField.Unit, Flash);
            // Flags travel as one byte, so only their low eight bits are carried.
            w.WriteByte((byte)Flags);
        }

        public void Read(BitReader r, MatchWire wire)
        {
            this = default;
            WatchedId = Wire.ReadVarInt(r);
            Energy = wire.ReadQuant(r, QuantField.Meter);
            Charge = wire.ReadQuant(r, QuantField.Meter);
            HasMaxEnergy = r.ReadBool();
            if (HasMaxEnergy) MaxEnergy = wire.ReadQuant(r, QuantField.Meter);
            HasMaxCharge = r.ReadBool();
            if (HasMaxCharge) MaxCharge = wire.ReadQuant(r, QuantField.Meter);
            RespawnTimer = Wire.ReadVarInt(r);
            Flash = wire.ReadQuant(r, QuantField.Unit);
            Flags = (PrivateFlags)r.ReadByte();
        }
    }

    /// <summary>The match's per-player totals, sent now and then in full snapshots.</summary>
    public sealed class StatsBlock
    {
        /// <summary>
        /// After Fill, lines are in ascending player id order. Each line's shares form a run in
        /// Shares that starts at its FirstShare.
        /// </summary>
        public readonly List<StatLine> Lines = new List<StatLine>();
        public readonly List<StatShare> Shares = new List<StatShare>();

        public void Clear()
        {
            Lines.Clear();
            Shares.Clear();
        }

        /// <summary>
        /// Rebuilds Lines from the match's stats. It takes at most MaxStatLines players, clamps
        /// counts to 0..MaxStatValue, rounds damage to whole numbers and then sorts by PlayerId.
        /// Math.Round sends halves to the even neighbour, so 12.5 becomes 12 and 13.5 becomes 14.
        /// </summary>
        public void Fill(Match match, IdTable actors)
        {
            Clear();
            foreach (PlayerStats s in match.Stats.All)
            {
                // Players past the cap are dropped in the order match.Stats.All yields them,
                // before sorting, so which players remain depends on that order.
                if (Lines.Count == Limits.MaxStatLines) break;
                Lines.Add(new StatLine
                {
                    PlayerId = s.PlayerId,
                    Kills = Clamp(s.Kills),
                    Deaths = Clamp(s.Deaths),
                    Damage = Clamp((int)Math.Round(s.Damage)),
                    DamageTaken = Clamp((int)Math.Round(s.DamageTaken)),
                    FirstShare = Shares.Count,
                });
            }
            // Sorting comes after the cap, so the kept lines go out in ascending player id.
            Lines.Sort((a, b) => a.PlayerId.CompareTo(b.PlayerId));
        }

        /// <summary>
        /// Negative totals become 0, and totals above MaxStatValue become that value.
        /// </summary>
        private static int Clamp(int v) => Math.Clamp(v, 0, Limits.MaxStatValue);

        /// <summary>
        /// Replaces this block's lines and shares with those of other.
        /// </summary>
        public void CopyFrom(StatsBlock other)
        {
            Clear();
            Lines.AddRange(other.Lines);
            Shares.AddRange(other.Shares);
        }

        /// <summary>Puts the totals on a replica's stats, for the players the replica already counts.</summary>
        public void ApplyTo(MatchStats stats, IdTable actors)
        {
            // Only kills, deaths, damage and damage taken are put on the replica's stats. The
            // line's other totals are not applied.
            foreach (StatLine line in Lines)
            {
                PlayerStats s = stats.Get(line.PlayerId);
                s.Kills = line.Kills;
                s.Deaths = line.Deaths;
                s.Damage = line.Damage;
                s.DamageTaken = line.DamageTaken;
            }
        }

        public void Write(BitWriter w, MatchWire wire)
        {
            // The line count is capped. Each line then carries its own share count and its shares,
            // taken from Shares starting at FirstShare.
            int n = Wire.ListCount(Lines, Limits.MaxStatLines);
            Wire.ListCount(Shares, Limits.MaxStatShares);
            Wire.WriteRange(w, n, 0, Limits.MaxStatLines);
            foreach (StatLine l in Lines)
            {
                // PlayerId is cut to 16 bits, matching the ReadUShort in Read.
                w.WriteUShort((ushort)l.PlayerId);
                Wire.WriteVarInt(w, Clamp(l.Kills));
                Wire.WriteVarInt(w, Clamp(l.FriendlyKills));
                Wire.WriteVarInt(w, Clamp(l.Deaths));
                Wire.WriteVarInt(w, Clamp(l.Damage));
                Wire.WriteVarInt(w, Clamp(l.FriendlyFire));
                Wire.WriteVarInt(w, Clamp(l.SelfDamage));
                Wire.WriteVarInt(w, Clamp(l.DamageTaken));
                Wire.WriteRange(w, l.ShareCount, 0, Limits.MaxStatShares);
                for (int i = 0; i < l.ShareCount; i++)
                {
                    // A line's shares sit next to each other. For a line with FirstShare 4 and
                    // ShareCount 2, these are Shares[4] and Shares[5].
                    StatShare s = Shares[l.FirstShare + i];
                    // The share's source is an index into the actor table.
                    Wire.WriteIndex(w, s.Source, wire.Index.Actors.Count, "actor");
                    Wire.WriteVarInt(w, Clamp(s.Amount));
                }
            }
        }

        public void Read(BitReader r, MatchWire wire)
        {
            Clear();
            int n = Wire.ReadRange(r, 0, Limits.MaxStatLines);
            for (int i = 0; i < n; i++)
            {
                // Fields are read in the order Write sends them. FirstShare is taken before this
                // line's shares are added, so it points to where they will start.
                var l = new StatLine
                {
                    PlayerId = r.ReadUShort(),
                    Kills = Wire.ReadVarInt(r, Limits.MaxStatValue),
                    FriendlyKills = Wire.ReadVarInt(r, Limits.MaxStatValue),
                    Deaths = Wire.ReadVarInt(r, Limits.MaxStatValue),
                    Damage = Wire.ReadVarInt(r, Limits.MaxStatValue),
                    FriendlyFire = Wire.ReadVarInt(r, Limits.MaxStatValue),
                    SelfDamage = Wire.ReadVarInt(r, Limits.MaxStatValue),
                    DamageTaken = Wire.ReadVarInt(r, Limits.MaxStatValue),
                    FirstShare = Shares.Count,
                    ShareCount = Wire.ReadRange(r, 0, Limits.MaxStatShares),
                };
                // The share cap covers the whole block, not one line. If earlier lines already
                // hold all but one allowed share, a line claiming two is refused.
                if (Shares.Count + l.ShareCount > Limits.MaxStatShares) throw new NetProtocolException("too many stat shares");
                for (int k = 0; k < l.ShareCount; k++)
                {
                    // A share cannot index an empty actor table, so it is refused.
                    if (wire.Index.Actors.Count == 0) throw new NetProtocolException("a share with no actors");
                    Shares.Add(new StatShare
                    {
                        Line = Lines.Count,
                        Source = Wire.ReadRange(r, 0, wire.Index.Actors.Count - 1),
                        Amount = Wire.ReadVarInt(r, Limits.MaxStatValue),
                    });
                }
                Lines.Add(l);
            }
        }
    }

    /// <summary>
    /// One snapshot: a full frame (header, records of every visible entity, the watched block,
    /// HUD values) or a pose frame (positions only), and in both the recent events.
    /// </summary>
    public sealed class WorldFrame : IMatchMessage
    {
        public FrameKind Kind;
        public long Tick;
        public uint AckInputSeq;

        public MatchState State;
        public int Timer;
        public bool HasWinner;
        public int WinTeam;
        public readonly List<TeamScore> Scores = new List<TeamScore>();
        public bool HasRing;
        public float RingX, RingY, RingRadius;
        public bool HasStats;
        public readonly StatsBlock Stats = new StatsBlock();
        public int OwnFighterId, ViewTargetId, AimOriginId;
        public readonly List<EntityRecord> Entities = new List<EntityRecord>();
        public bool HasWatched;
        public WatchedBlock Watched;
        public bool HasHud;
        public readonly List<HudValue> Hud = new List<HudValue>();
        public bool HasModeHud;
        public readonly List<HudValue> ModeHud = new List<HudValue>();

        public readonly List<PoseRecord> Poses = new List<PoseRecord>();
        public readonly List<EventRecord> Events = new List<EventRecord>();

        /// <summary>
        /// The message type follows Kind, so Kind must be set before encoding.
        /// </summary>
        public MsgType Type => Kind == FrameKind.Full ? MsgType.SnapshotFull : MsgType.SnapshotPose;

        public void Clear()
        {
            // Resets to a full frame. Read saves Kind around this call because of that reset.
            Kind = FrameKind.Full;
            Tick = 0;
            AckInputSeq = 0;
            State = default;
            Timer = 0;
            HasWinner = false;
            WinTeam = 0;
            Scores.Clear();
            HasRing = false;
            RingX = RingY = RingRadius = 0;
            HasStats = false;
            Stats.Clear();
            OwnFighterId = ViewTargetId = AimOriginId = 0;
            Entities.Clear();
            HasWatched = false;
            Watched = default;
            HasHud = false;
            Hud.Clear();
            HasModeHud = false;
            ModeHud.Clear();
            Poses.Clear();
            Events.Clear();
        }

        /// <summary>The row of an entity in Entities (sorted by id), or -1.</summary>
        public int IndexOfEntity(int id)
        {
            // Binary search over Entities, which must be sorted by ascending Id. For ids 3, 7, 9
            // and a search for 7, the first midpoint is index 1 and it returns 1. A search for 8
            // moves lo to 2, then hi to 1, and returns -1.
            int lo = 0, hi = Entities.Count - 1;
            while (lo <= hi)
            {
                int m = (lo + hi) / 2;
                int at = Entities[m].Id;
                if (at == id) return m;
                if (at < id) lo = m + 1; else hi = m - 1;
            }
            return -1;
        }

        public void Write(BitWriter w, MatchWire wire)
        {
            // Tick is clamped into the 32-bit range as in PredictionState, and a negative tick
            // goes out as 0.
            Wire.WriteVar(w, (uint)Math.Clamp(Tick, 0, uint.MaxValue));
            Wire.WriteVar(w, AckInputSeq);
            if (Kind == FrameKind.Full) WriteFull(w, wire);
            else
            {
                // Pose ids go out as one list ahead of the records. The reader pairs ids and
                // records by position, so both must stay in the same order.
                int[] ids = new int[Poses.Count];
                for (int i = 0; i < ids.Length; i++) ids[i] = Poses[i].Id;
                Wire.WriteIds(w, ids, Limits.MaxEntitiesPerSnapshot);
                foreach (var p in Poses) p.Write(w, wire);
            }
            // Events follow the body in both frame kinds, capped at MaxEventsPerSnapshot.
            int events = Wire.ListCount(Events, Limits.MaxEventsPerSnapshot);
            Wire.WriteRange(w, events, 0, Limits.MaxEventsPerSnapshot);
            foreach (var e in Events) e.Write(w, wire);
        }

        private void WriteFull(BitWriter w, MatchWire wire)
        {
            // The full header goes out first: match state, timer, winner, scores, ring, then
            // stats. ReadFull takes them back in that order.
            Wire.WriteRange(w, (int)State, 0, Limits.MaxWireMatchState);
            Wire.WriteRange(w, Math.Clamp(Timer, 0, Limits.MaxMatchTimer), 0, Limits.MaxMatchTimer);
            w.WriteBool(HasWinner);
            // The winning team is present only when HasWinner is set. Otherwise ReadFull sets
            // WinTeam to 0.
            if (HasWinner) Wire.WriteRange(w, WinTeam, 0, Limits.MaxTeams - 1);
            int scores = Wire.ListCount(Scores, Limits.MaxTeams);
            Wire.WriteRange(w, scores, 0, Limits.MaxTeams);
            foreach (var s in Scores)
            {
                Wire.WriteRange(w, s.Team, 0, Limits.MaxTeams - 1);
                Wire.WriteZVar(w, s.Score);
                Wire.WriteRange(w, s.Sixtieths, 0, Limits.MaxScoreSixtieths);
            }
            w.WriteBool(HasRing);
            if (HasRing)
            {
                wire.WriteQuant(w, QuantField.PosX, RingX);
                wire.WriteQuant(w, QuantField.PosY, RingY);
                // The radius travels in halves, rounded and clamped: 10.3 becomes 21 on the wire
                // and reads back as 10.5. A negative radius goes out as 0.
                Wire.WriteRange(w, (int)Math.Clamp(Math.Round(RingRadius * 2f), 0, Limits.MaxRingRadiusHalfPx), 0, Limits.MaxRingRadiusHalfPx);
            }
            w.WriteBool(HasStats);
            if (HasStats) Stats.Write(w, wire);
            // The three fighter ids travel as varints.
            Wire.WriteVarInt(w, OwnFighterId);
            Wire.WriteVarInt(w, ViewTargetId);
            Wire.WriteVarInt(w, AimOriginId);

            // Ids go first, in the order of Entities, and the records follow in that same order.
            // ReadFull sets each record's Id from the list by position.
            int[] ids = new int[Entities.Count];
            for (int i = 0; i < ids.Length; i++) ids[i] = Entities[i].Id;
            Wire.WriteIds(w, ids, Limits.MaxEntitiesPerSnapshot);
            foreach (var e in Entities) e.Write(w, wire);

            // The watched block and the two HUD lists are each guarded by their own flag.
            w.WriteBool(HasWatched);
            if (HasWatched) Watched.Write(w, wire);
            w.WriteBool(HasHud);
            if (HasHud) WriteHud(w, Hud, Limits.MaxHudKeys, Limits.HudStringBytes);
            w.WriteBool(HasModeHud);
            if (HasModeHud) WriteHud(w, ModeHud, Limits.MaxModeHudKeys, Limits.ModeHudStringBytes);
        }

        /// <summary>
        /// Writes a count capped at max, then each value with the string byte limit of its list.
        /// Standard and mode HUD lists use different limits.
        /// </summary>
        private static void WriteHud(BitWriter w, List<HudValue> values, int max, int bytes)
        {
            Wire.WriteRange(w, Wire.ListCount(values, max), 0, max);
            foreach (var v in values) v.Write(w, bytes);
        }

        private static void ReadHud(BitReader r, List<HudValue> into, int max, int bytes)
        {
            int n = Wire.ReadRange(r, 0, max);
            for (int i = 0; i < n; i++) into.Add(HudValue.Read(r, bytes));
        }

        /// <summary>Kind must be set first: it comes from the packet's type.</summary>
        public void Read(BitReader r, MatchWire wire)
        {
            // Kind is saved across Clear, which would reset it to Full. The stream does not carry
            // the kind itself.
            FrameKind kind = Kind;
            Clear();
            Kind = kind;
            Tick = Wire.ReadVar(r);
            AckInputSeq = Wire.ReadVar(r);
            if (Kind == FrameKind.Full) ReadFull(r, wire);
            else
            {
                // Id is set before Read because PoseRecord.Read does not reset the record and so
                // keeps it.
                foreach (int id in Wire.ReadIds(r, Limits.MaxEntitiesPerSnapshot))
                {
                    var p = new PoseRecord { Id = id };
                    p.Read(r, wire);
                    Poses.Add(p);
                }
            }
            // Events follow the body in both kinds, mirroring Write.
            int events = Wire.ReadRange(r, 0, Limits.MaxEventsPerSnapshot);
            for (int i = 0; i < events; i++)
            {
                var e = new EventRecord();
                e.Read(r, wire);
                Events.Add(e);
            }
        }

        private void ReadFull(BitReader r, MatchWire wire)
        {
            State = (MatchState)Wire.ReadRange(r, 0, Limits.MaxWireMatchState);
            Timer = Wire.ReadRange(r, 0, Limits.MaxMatchTimer);
            HasWinner = r.ReadBool();
            // WinTeam reads as 0 when there is no winner.
            WinTeam = HasWinner ? Wire.ReadRange(r, 0, Limits.MaxTeams - 1) : 0;
            int scores = Wire.ReadRange(r, 0, Limits.MaxTeams);
            // Arguments are evaluated left to right, so team, score and sixtieths are read in the
            // order WriteFull wrote them.
            for (int i = 0; i < scores; i++)
                Scores.Add(new TeamScore(Wire.ReadRange(r, 0, Limits.MaxTeams - 1), Wire.ReadZVar(r),
                    Wire.ReadRange(r, 0, Limits.MaxScoreSixtieths)));
            HasRing = r.ReadBool();
            if (HasRing)
            {
                RingX = wire.ReadQuant(r, QuantField.PosX);
                RingY = wire.ReadQuant(r, QuantField.PosY);
                // Halves back to the radius: a wire value of 21 gives 10.5.
                RingRadius = Wire.ReadRange(r, 0, Limits.MaxRingRadiusHalfPx) / 2f;
            }
            HasStats = r.ReadBool();
            // Stats.Read clears the block first, so a reused frame does not keep older lines.
            if (HasStats) Stats.Read(r, wire);
            OwnFighterId = Wire.ReadVarInt(r);
            ViewTargetId = Wire.ReadVarInt(r);
            AimOriginId = Wire.ReadVarInt(r);

            foreach (int id in Wire.ReadIds(r, Limits.MaxEntitiesPerSnapshot))
            {
                var e = new EntityRecord();
                e.Read(r, wire);
                // Id is set after Read because Read resets the whole record, which would wipe an
                // Id set beforehand.
                e.Id = id;
                Entities.Add(e);
            }

            HasWatched = r.ReadBool();
            // Watched is a field of this class, so Read fills it in place.
            if (HasWatched) Watched.Read(r, wire);
            HasHud = r.ReadBool();
            if (HasHud) ReadHud(r, Hud, Limits.MaxHudKeys, Limits.HudStringBytes);
            HasModeHud = r.ReadBool();
            if (HasModeHud) ReadHud(r, ModeHud, Limits.MaxModeHudKeys, Limits.ModeHudStringBytes);
        }
    }

    /// <summary>Snapshots to and from their datagrams.</summary>
    public static class SnapshotCodec
    {
        /// <summary>False when the frame does not fit a snapshot (too large, too many of something).</summary>
        public static bool TryEncode(WorldFrame frame, MatchWire wire, out byte[] bytes)
        {
            // Only InvalidOperationException and ArgumentException become false with null bytes.
            // Any other exception still propagates to the caller.
            try
            {
                bytes = MessageCodec.Encode(in frame, wire);
                return true;
            }
            catch (Exception e) when (e is InvalidOperationException || e is ArgumentException)
            {
                bytes = null;
                return false;
            }
        }

        public static MatchDecode TryDecode(in MatchPacket packet, MatchWire wire, WorldFrame into, out string error)
        {
            if (packet.Type != MsgType.SnapshotFull && packet.Type != MsgType.SnapshotPose)
            {
                error = $"{packet.Type} is not a snapshot";
                return MatchDecode.Invalid;
            }
            // Read uses Kind to choose the full or pose layout, so it is set from the packet type
            // before decoding.
            into.Kind = packet.Type == MsgType.SnapshotFull ? FrameKind.Full : FrameKind.Pose;
            return MessageCodec.TryDecodeMatch(in packet, wire, ref into, out error);
        }
    }
}
