/*
 * Defines the lobby messages exchanged between client and server, each a struct whose Write and
 * Read walk the same fields in the same order through BitWriter, BitReader and the Wire helpers.
 * Hello and LanAdvert travel without an opcode; the others implement INetMessage and name their
 * opcode through Type. Enums are sent as ranged integers bounded by a named member, strings carry
 * per-field byte limits, and each list sends a count capped by a Limits constant before its rows,
 * so Read sizes its array from that count.
 */
using System;
using GameCommons.CustomContent;

namespace CyleMex.Net
{
    /// <summary>The connect hail: build, base content, identity and name. Sent without an opcode.</summary>
    public struct Hello
    {
        public string BuildId;
        public Hash32 BaseHash;
        public PlayerKey PlayerKey;
        public string Name;
        public HelloRole Role;

        /// <summary>
        /// Field order here is the wire order; Read must follow it exactly, because the stream has
        /// no field tags.
        /// </summary>
        public void Write(BitWriter w)
        {
            Wire.WriteStr(w, BuildId, Limits.BuildIdBytes);
            Wire.WriteHash(w, BaseHash);
            Wire.WriteKey(w, PlayerKey);
            Wire.WriteStr(w, Name, Limits.PlayerNameBytes);
            // Both ends bound Role by HelloRole.Host, so a role valued above Host falls outside
            // the range.
            Wire.WriteRange(w, (int)Role, 0, (int)HelloRole.Host);
        }

        public void Read(BitReader r)
        {
            // Each read mirrors the matching write above; a difference in order or limits shifts
            // every later field.
            BuildId = Wire.ReadStr(r, Limits.BuildIdBytes);
            BaseHash = Wire.ReadHash(r);
            PlayerKey = Wire.ReadKey(r);
            Name = Wire.ReadStr(r, Limits.PlayerNameBytes);
            Role = (HelloRole)Wire.ReadRange(r, 0, (int)HelloRole.Host);
        }
    }

    /// <summary>A LAN discovery answer: the listen server and its room. Sent without an opcode.</summary>
    public struct LanAdvert
    {
        public byte WireVersion;
        public string ServerName;
        public ushort Port;
        public RoomSummary Room;

        public void Write(BitWriter w)
        {
            // A plain byte rather than a ranged value, so all 256 versions read back.
            w.WriteByte(WireVersion);
            Wire.WriteStr(w, ServerName, Limits.ServerNameBytes);
            w.WriteUShort(Port);
            Room.Write(w);
        }

        public void Read(BitReader r)
        {
            WireVersion = r.ReadByte();
            ServerName = Wire.ReadStr(r, Limits.ServerNameBytes);
            Port = r.ReadUShort();
            // Room is a RoomSummary, the same row type that GameList pages carry.
            Room.Read(r);
        }
    }

    public struct ServerWelcome : INetMessage
    {
        public ushort PlayerId;
        public string Name;
        public ServerKind ServerKind;
        public string ServerName;
        public string Motd;
        public string ServerVersion;
        public uint ServerUnixTime;
        public ushort ListenRoomId;
        public GameTypePolicy GameTypePolicy;
        public int MaxRoomPlayers;

        public MsgType Type => MsgType.ServerWelcome;

        public void Write(BitWriter w)
        {
            w.WriteUShort(PlayerId);
            Wire.WriteStr(w, Name, Limits.PlayerNameBytes);
            Wire.WriteRange(w, (int)ServerKind, 0, (int)ServerKind.Online);
            Wire.WriteStr(w, ServerName, Limits.ServerNameBytes);
            Wire.WriteStr(w, Motd, Limits.MotdBytes);
            Wire.WriteStr(w, ServerVersion, Limits.ServerVersionBytes);
            Wire.WriteU32(w, ServerUnixTime);
            w.WriteUShort(ListenRoomId);
            Wire.WriteRange(w, (int)GameTypePolicy, 0, (int)GameTypePolicy.Off);
            // Clamped before writing, so a configured value outside the limits goes out as the
            // nearest limit and Read receives the clamped number.
            Wire.WriteRange(w, Math.Clamp(MaxRoomPlayers, Limits.MinRoomPlayers, Limits.MaxRoomPlayers),
                Limits.MinRoomPlayers, Limits.MaxRoomPlayers);
        }

        public void Read(BitReader r)
        {
            PlayerId = r.ReadUShort();
            Name = Wire.ReadStr(r, Limits.PlayerNameBytes);
            ServerKind = (ServerKind)Wire.ReadRange(r, 0, (int)ServerKind.Online);
            ServerName = Wire.ReadStr(r, Limits.ServerNameBytes);
            Motd = Wire.ReadStr(r, Limits.MotdBytes);
            ServerVersion = Wire.ReadStr(r, Limits.ServerVersionBytes);
            ServerUnixTime = Wire.ReadU32(r);
            ListenRoomId = r.ReadUShort();
            GameTypePolicy = (GameTypePolicy)Wire.ReadRange(r, 0, (int)GameTypePolicy.Off);
            // Read without a clamp; the range alone bounds it.
            MaxRoomPlayers = Wire.ReadRange(r, Limits.MinRoomPlayers, Limits.MaxRoomPlayers);
        }
    }

    public struct ServerNotice : INetMessage
    {
        public NoticeKind Kind;
        public ushort Seconds;
        public string Text;

        public MsgType Type => MsgType.ServerNotice;

        public void Write(BitWriter w)
        {
            Wire.WriteRange(w, (int)Kind, 0, (int)NoticeKind.Slow);
            // A full 16 bits, so up to 65535.
            w.WriteUShort(Seconds);
            Wire.WriteStr(w, Text, Limits.NoticeTextBytes);
        }

        public void Read(BitReader r)
        {
            Kind = (NoticeKind)Wire.ReadRange(r, 0, (int)NoticeKind.Slow);
            Seconds = r.ReadUShort();
            Text = Wire.ReadStr(r, Limits.NoticeTextBytes);
        }
    }

    /// <summary>The answer to a request that has no answer of its own: its Seq, a code and a detail.</summary>
    public struct CommandResult : INetMessage
    {
        public ushort Seq;
        public ErrorCode Code;
        public string Detail;

        public MsgType Type => MsgType.CommandResult;

        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq);
            // The code is sent as a whole byte, not a range, and Read casts back whatever byte
            // arrives, whether or not an ErrorCode member has that value.
            w.WriteByte((byte)Code);
            Wire.WriteStr(w, Detail, Limits.DetailBytes);
        }

        public void Read(BitReader r)
        {
            Seq = r.ReadUShort();
            Code = (ErrorCode)r.ReadByte();
            Detail = Wire.ReadStr(r, Limits.DetailBytes);
        }
    }

    public struct OnlineCount : INetMessage
    {
        public int Players;

        public MsgType Type => MsgType.OnlineCount;

        /// <summary>
        /// Sent as a varint; Read accepts values up to ushort.MaxValue.
        /// </summary>
        public void Write(BitWriter w) => Wire.WriteVarInt(w, Players);
        public void Read(BitReader r) => Players = Wire.ReadVarInt(r, ushort.MaxValue);
    }

    public struct ListGames : INetMessage
    {
        public ushort Cursor;

        public MsgType Type => MsgType.ListGames;

        public void Write(BitWriter w) => w.WriteUShort(Cursor);
        public void Read(BitReader r) => Cursor = r.ReadUShort();
    }

    /// <summary>One page of rooms, up to PageRows.</summary>
    public struct GameList : INetMessage
    {
        public ushort Cursor;
        public ushort NextCursor;
        public ushort Total;
        public RoomSummary[] Rooms;

        public MsgType Type => MsgType.GameList;

        public void Write(BitWriter w)
        {
            // Wire.ListCount caps the rows at PageRows, and only the first n rows are written even
            // if Rooms holds more.
            int n = Wire.ListCount(Rooms, Limits.PageRows);
            // The page header is three 16-bit numbers, each from 0 to 65535.
            w.WriteUShort(Cursor);
            w.WriteUShort(NextCursor);
            w.WriteUShort(Total);
            // The count comes before the rows so that Read can allocate exactly that many.
            Wire.WriteRange(w, n, 0, Limits.PageRows);
            for (int i = 0; i < n; i++) Rooms[i].Write(w);
        }

        public void Read(BitReader r)
        {
            Cursor = r.ReadUShort();
            NextCursor = r.ReadUShort();
            Total = r.ReadUShort();
            // Sized by the count the sender wrote, then filled row by row.
            Rooms = new RoomSummary[Wire.ReadRange(r, 0, Limits.PageRows)];
            for (int i = 0; i < Rooms.Length; i++) Rooms[i].Read(r);
        }
    }

    public struct ListGameTypes : INetMessage
    {
        public ushort Cursor;

        public MsgType Type => MsgType.ListGameTypes;

        public void Write(BitWriter w) => w.WriteUShort(Cursor);
        public void Read(BitReader r) => Cursor = r.ReadUShort();
    }

    public struct GameTypeList : INetMessage
    {
        public ushort Cursor;
        public ushort NextCursor;
        public ushort Total;
        public GameTypeRef[] Types;

        public MsgType Type => MsgType.GameTypeList;

        public void Write(BitWriter w)
        {
            // The same paging layout as GameList, with game type references as rows.
            int n = Wire.ListCount(Types, Limits.PageRows);
            w.WriteUShort(Cursor);
            w.WriteUShort(NextCursor);
            w.WriteUShort(Total);
            Wire.WriteRange(w, n, 0, Limits.PageRows);
            for (int i = 0; i < n; i++) Types[i].Write(w);
        }

        public void Read(BitReader r)
        {
            Cursor = r.ReadUShort();
            NextCursor = r.ReadUShort();
            Total = r.ReadUShort();
            Types = new GameTypeRef[Wire.ReadRange(r, 0, Limits.PageRows)];
            for (int i = 0; i < Types.Length; i++) Types[i].Read(r);
        }
    }

    public struct CreateGame : INetMessage
    {
        public ushort Seq;
        /// <summary>
        /// Settings writes its own fields through RoomSettings.Write, between the sequence number
        /// and the password.
        /// </summary>
        public RoomSettings Settings;
        public string Password;

        public MsgType Type => MsgType.CreateGame;

        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq);
            Settings.Write(w);
            // The password is held to a byte limit and a character limit at the same time.
            Wire.WriteStr(w, Password, Limits.PasswordBytes, Limits.PasswordMaxChars);
        }

        public void Read(BitReader r)
        {
            Seq = r.ReadUShort();
            Settings.Read(r);
            Password = Wire.ReadStr(r, Limits.PasswordBytes, Limits.PasswordMaxChars);
        }
    }

    public struct JoinGame : INetMessage
    {
        public ushort Seq;
        public ushort RoomId;
        public string Password;
        public bool AsSpectator;

        public MsgType Type => MsgType.JoinGame;

        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq);
            w.WriteUShort(RoomId);
            // The same password layout as CreateGame.
            Wire.WriteStr(w, Password, Limits.PasswordBytes, Limits.PasswordMaxChars);
            w.WriteBool(AsSpectator);
        }

        public void Read(BitReader r)
        {
            Seq = r.ReadUShort();
            RoomId = r.ReadUShort();
            Password = Wire.ReadStr(r, Limits.PasswordBytes, Limits.PasswordMaxChars);
            AsSpectator = r.ReadBool();
        }
    }

    public struct QuickMatch : INetMessage
    {
        public ushort Seq;
        public bool SkipScripted;

        public MsgType Type => MsgType.QuickMatch;

        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq);
            // The request's only option, after the sequence number.
            w.WriteBool(SkipScripted);
        }

        public void Read(BitReader r)
        {
            Seq = r.ReadUShort();
            SkipScripted = r.ReadBool();
        }
    }

    /// <summary>No body: the opcode says it all.</summary>
    public struct LeaveGame : INetMessage
    {
        public MsgType Type => MsgType.LeaveGame;

        public void Write(BitWriter w) { }
        public void Read(BitReader r) { }
    }

    public struct GameJoined : INetMessage
    {
        public ushort Seq;
        public ushort RoomId;
        public bool IsHost;
        /// <summary>
        /// The same GameTypeRef that fills GameTypeList rows and RoomState.
        /// </summary>
        public GameTypeRef GameType;

        public MsgType Type => MsgType.GameJoined;

        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq);
            w.WriteUShort(RoomId);
            w.WriteBool(IsHost);
            // The game type reference is written by its own Write, so its layout becomes part of
            // this message's layout.
            GameType.Write(w);
        }

        public void Read(BitReader r)
        {
            Seq = r.ReadUShort();
            RoomId = r.ReadUShort();
            IsHost = r.ReadBool();
            GameType.Read(r);
        }
    }

    public struct GameLeft : INetMessage
    {
        public ushort RoomId;
        public GameLeftReason Reason;
        public string Text;

        public MsgType Type => MsgType.GameLeft;

        public void Write(BitWriter w)
        {
            w.WriteUShort(RoomId);
            // Bounded by GameLeftReason.ServerLimit and followed by free text of up to
            // ReasonBytes.
            Wire.WriteRange(w, (int)Reason, 0, (int)GameLeftReason.ServerLimit);
            Wire.WriteStr(w, Text, Limits.ReasonBytes);
        }

        public void Read(BitReader r)
        {
            RoomId = r.ReadUShort();
            Reason = (GameLeftReason)Wire.ReadRange(r, 0, (int)GameLeftReason.ServerLimit);
            Text = Wire.ReadStr(r, Limits.ReasonBytes);
        }
    }

    /// <summary>A request naming one game type by its content hash (info, publish, download).</summary>
    public struct GetGameTypeInfo : INetMessage
    {
        public ushort Seq;
        public Hash32 ContentHash;

        public MsgType Type => MsgType.GetGameTypeInfo;

        public void Write(BitWriter w) { w.WriteUShort(Seq); Wire.WriteHash(w, ContentHash); }
        public void Read(BitReader r) { Seq = r.ReadUShort(); ContentHash = Wire.ReadHash(r); }
    }

    public struct PublishGameType : INetMessage
    {
        public ushort Seq;
        public Hash32 ContentHash;

        public MsgType Type => MsgType.PublishGameType;

        /// <summary>
        /// Same layout as GetGameTypeInfo; only Type tells them apart.
        /// </summary>
        public void Write(BitWriter w) { w.WriteUShort(Seq); Wire.WriteHash(w, ContentHash); }
        public void Read(BitReader r) { Seq = r.ReadUShort(); ContentHash = Wire.ReadHash(r); }
    }

    public struct DownloadGameType : INetMessage
    {
        public ushort Seq;
        public Hash32 ContentHash;

        public MsgType Type => MsgType.DownloadGameType;

        /// <summary>
        /// Same layout as GetGameTypeInfo; only Type tells them apart.
        /// </summary>
        public void Write(BitWriter w) { w.WriteUShort(Seq); Wire.WriteHash(w, ContentHash); }
        public void Read(BitReader r) { Seq = r.ReadUShort(); ContentHash = Wire.ReadHash(r); }
    }

    public struct GameTypeInfo : INetMessage
    {
        public ushort Seq;
        public GameTypeRef GameType;
        public string Description;

        public MsgType Type => MsgType.GameTypeInfo;

        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq);
            GameType.Write(w);
            Wire.WriteStr(w, Description, Limits.GameTypeDescriptionBytes);
        }

        public void Read(BitReader r)
        {
            Seq = r.ReadUShort();
            GameType.Read(r);
            Description = Wire.ReadStr(r, Limits.GameTypeDescriptionBytes);
        }
    }

    public struct ReportGameType : INetMessage
    {
        public ushort Seq;
        public Hash32 ContentHash;
        public ReportReason Reason;
        public string Text;

        public MsgType Type => MsgType.ReportGameType;

        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq);
            Wire.WriteHash(w, ContentHash);
            // Bounded by ReportReason.Other and followed by free text of up to ReportTextBytes.
            Wire.WriteRange(w, (int)Reason, 0, (int)ReportReason.Other);
            Wire.WriteStr(w, Text, Limits.ReportTextBytes);
        }

        public void Read(BitReader r)
        {
            Seq = r.ReadUShort();
            ContentHash = Wire.ReadHash(r);
            Reason = (ReportReason)Wire.ReadRange(r, 0, (int)ReportReason.Other);
            Text = Wire.ReadStr(r, Limits.ReportTextBytes);
        }
    }

    /// <summary>The whole state of the room the receiver is in; Serial orders them.</summary>
    public struct RoomState : INetMessage
    {
        public ushort RoomId;
        public ushort Serial;
        public ushort HostPlayerId;
        public RoomPhase Phase;
        public int CountdownSeconds;
        public RoomSettings Settings;
        public GameTypeRef GameType;
        /// <summary>
        /// Only whether a password is set; the password itself is never part of the state.
        /// </summary>
        public bool HasPassword;
        /// <summary>One bit per team, Team 0 lowest.</summary>
        public int ActiveTeams;
        public bool TeamsLocked;
        public RoomPlayer[] Players;

        public MsgType Type => MsgType.RoomState;

        public void Write(BitWriter w)
        {
            // Up to twice MaxRoomPlayers rows are sent; rows past that cap are left out.
            int n = Wire.ListCount(Players, Limits.MaxRoomPlayers * 2);
            w.WriteUShort(RoomId);
            w.WriteUShort(Serial);
            w.WriteUShort(HostPlayerId);
            Wire.WriteRange(w, (int)Phase, 0, (int)RoomPhase.InMatch);
            // The countdown is clamped to 0..MaxCountdownSeconds before writing, so a negative or
            // overlong value goes out as the nearest end.
            Wire.WriteRange(w, Math.Clamp(CountdownSeconds, 0, Limits.MaxCountdownSeconds), 0, Limits.MaxCountdownSeconds);
            Settings.Write(w);
            GameType.Write(w);
            w.WriteBool(HasPassword);
            // The mask takes exactly MaxTeams bits and WriteBits drops any higher bits. With teams
            // 0 and 2 active, the value 5 (binary 101) is sent, and a bit at MaxTeams or above is
            // lost.
            w.WriteBits((uint)ActiveTeams, Limits.MaxTeams);
            w.WriteBool(TeamsLocked);
            Wire.WriteRange(w, n, 0, Limits.MaxRoomPlayers * 2);
            // Rows follow every other field, in list order.
            for (int i = 0; i < n; i++) Players[i].Write(w);
        }

        public void Read(BitReader r)
        {
            RoomId = r.ReadUShort();
            Serial = r.ReadUShort();
            HostPlayerId = r.ReadUShort();
            Phase = (RoomPhase)Wire.ReadRange(r, 0, (int)RoomPhase.InMatch);
            CountdownSeconds = Wire.ReadRange(r, 0, Limits.MaxCountdownSeconds);
            Settings.Read(r);
            GameType.Read(r);
            HasPassword = r.ReadBool();
            // Reads back as a non-negative int of MaxTeams bits.
            ActiveTeams = (int)r.ReadBits(Limits.MaxTeams);
            TeamsLocked = r.ReadBool();
            Players = new RoomPlayer[Wire.ReadRange(r, 0, Limits.MaxRoomPlayers * 2)];
            // Rows are read into a fresh array sized by the count.
            for (int i = 0; i < Players.Length; i++) Players[i].Read(r);
        }
    }

    /// <summary>
    /// One room action. Every kind carries the same fields, unused ones at their defaults, so the
    /// encoding does not depend on the kind.
    /// </summary>
    public struct RoomCommand : INetMessage
    {
        public ushort Seq;
        public RoomCommandKind Kind;
        public string ClassId;
        public int Slot;
        public bool Ready;
        public ushort PlayerId;
        public int Team;
        public bool Locked;
        public RoomSettings Settings;
        public PasswordMode PasswordMode;
        public string Password;

        public MsgType Type => MsgType.RoomCommand;

        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq);
            // Kind is sent first so that Read knows, when it reaches the end, whether the settings
            // block follows.
            Wire.WriteRange(w, (int)Kind, 0, (int)RoomCommandKind.TransferHost);
            Wire.WriteStr(w, ClassId, Limits.ContentIdBytes);
            // Slot, Ready, PlayerId, Team and Locked go out for every kind, so their defaults
            // travel even when the kind does not use them.
            Wire.WriteRange(w, Slot, 0, RoomSlot.Max);
            w.WriteBool(Ready);
            w.WriteUShort(PlayerId);
            // Team is an index from 0 to MaxTeams - 1, unlike the bitmask in RoomState.
            Wire.WriteRange(w, Team, 0, Limits.MaxTeams - 1);
            w.WriteBool(Locked);
            // Only UpdateSettings appends settings, password mode and password; this is the one
            // place where the layout depends on the kind.
            bool settings = Kind == RoomCommandKind.UpdateSettings;
            if (settings)
            {
                Settings.Write(w);
                Wire.WriteRange(w, (int)PasswordMode, 0, (int)PasswordMode.Set);
                // Sent under every password mode, so the layout does not vary with the mode.
                Wire.WriteStr(w, Password, Limits.PasswordBytes, Limits.PasswordMaxChars);
            }
        }

        public void Read(BitReader r)
        {
            Seq = r.ReadUShort();
            Kind = (RoomCommandKind)Wire.ReadRange(r, 0, (int)RoomCommandKind.TransferHost);
            ClassId = Wire.ReadStr(r, Limits.ContentIdBytes);
            Slot = Wire.ReadRange(r, 0, RoomSlot.Max);
            Ready = r.ReadBool();
            PlayerId = r.ReadUShort();
            Team = Wire.ReadRange(r, 0, Limits.MaxTeams - 1);
            Locked = r.ReadBool();
            // For any other kind, Read leaves Settings, PasswordMode and Password untouched, so
            // they keep whatever the struct held before.
            if (Kind == RoomCommandKind.UpdateSettings)
            {
                Settings.Read(r);
                PasswordMode = (PasswordMode)Wire.ReadRange(r, 0, (int)PasswordMode.Set);
                Password = Wire.ReadStr(r, Limits.PasswordBytes, Limits.PasswordMaxChars);
            }
        }
    }
}
