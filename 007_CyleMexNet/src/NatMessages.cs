namespace CyleMex.Net
{
    /// <summary>A host's listing of its game on the online server, with the LAN addresses it can be punched at.</summary>
    public struct HostRegister : INetMessage
    {
        public RoomSummary Room;
        public WireEndPoint[] LanEndPoints;

        public MsgType Type => MsgType.HostRegister;

        public void Write(BitWriter w)
        {
            Room.Write(w);
            WireEndPoint.WriteList(w, LanEndPoints);
        }

        public void Read(BitReader r)
        {
            Room.Read(r);
            LanEndPoints = WireEndPoint.ReadList(r);
        }
    }

    /// <summary>The online server's answer to a listing: the number it is listed under and the host's public endpoint.</summary>
    public struct HostRegistered : INetMessage
    {
        public ErrorCode Code;
        public string Detail;
        public ushort ListedRoomId;
        public WireEndPoint Public;

        public MsgType Type => MsgType.HostRegistered;

        public void Write(BitWriter w)
        {
            w.WriteByte((byte)Code);
            Wire.WriteStr(w, Detail, Limits.DetailBytes);
            w.WriteUShort(ListedRoomId);
            Public.Write(w);
        }

        public void Read(BitReader r)
        {
            Code = (ErrorCode)r.ReadByte();
            Detail = Wire.ReadStr(r, Limits.DetailBytes);
            ListedRoomId = r.ReadUShort();
            Public.Read(r);
        }
    }

    /// <summary>To the host: a joiner is coming; punch it under IntroId, or take it by relay RelayId.</summary>
    public struct JoinerIntro : INetMessage
    {
        public uint IntroId;
        public uint RelayId;
        public WireEndPoint Joiner;

        public MsgType Type => MsgType.JoinerIntro;

        public void Write(BitWriter w)
        {
            Wire.WriteU32(w, IntroId);
            Wire.WriteU32(w, RelayId);
            Joiner.Write(w);
        }

        public void Read(BitReader r)
        {
            IntroId = Wire.ReadU32(r);
            RelayId = Wire.ReadU32(r);
            Joiner.Read(r);
        }
    }

    /// <summary>To the joiner, answering its JoinGame: where the host is and how to reach it.</summary>
    public struct HostIntro : INetMessage
    {
        public ushort Seq;
        public ushort RoomId;
        public uint IntroId;
        public uint RelayId;
        public string HostName;
        public WireEndPoint Host;
        public WireEndPoint[] LanEndPoints;

        public MsgType Type => MsgType.HostIntro;

        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq);
            w.WriteUShort(RoomId);
            Wire.WriteU32(w, IntroId);
            Wire.WriteU32(w, RelayId);
            Wire.WriteStr(w, HostName, Limits.PlayerNameBytes);
            Host.Write(w);
            WireEndPoint.WriteList(w, LanEndPoints);
        }

        public void Read(BitReader r)
        {
            Seq = r.ReadUShort();
            RoomId = r.ReadUShort();
            IntroId = Wire.ReadU32(r);
            RelayId = Wire.ReadU32(r);
            HostName = Wire.ReadStr(r, Limits.PlayerNameBytes);
            Host.Read(r);
            LanEndPoints = WireEndPoint.ReadList(r);
        }
    }
}
