/*
 * Turns network messages into byte arrays and back. Ordinary messages go out as an opcode byte and
 * a body, while match traffic goes out as opcode, a 16-bit match serial, then the body. Hello and
 * LanAdvert are bare payloads with no opcode. Every encoder refuses output over its size cap.
 * TryDecode checks the header against MessageInfo, then either reads the body by opcode or, for
 * match traffic, only reads the serial and keeps the raw bytes so TryDecodeMatch can later decode
 * them against the current MatchWire. Every full body decode ends in CheckEnd.
 */
using System;

namespace CyleMex.Net
{
    /// <summary>
    /// Binary encoding of the network messages: an opcode byte, then the message's
    /// bits. Decoding checks size, direction and delivery before anything is parsed,
    /// and refuses trailing whole bytes and non-zero padding.
    /// </summary>
    public static class MessageCodec
    {
        /// <summary>
        /// Encodes a message that is not match traffic: opcode byte, then payload.
        /// Public even though sends go elsewhere: a test needs the exact bytes on the
        /// wire to inject malformed ones.
        /// </summary>
        public static byte[] Encode<T>(in T message) where T : struct, INetMessage
        {
            // MessageInfo supplies this opcode's size cap and flags. Match traffic is refused here
            // because its layout needs a serial and a wire.
            var info = MessageInfo.Get(message.Type);
            if (info.IsMatchTraffic)
            {
                throw new ArgumentException($"{info.Type} is match traffic: encode it with its MatchWire");
            }

            // The constructor argument is not the limit; Finish checks the encoded length against
            // the type's MaxBytes after the body is written.
            var w = new BitWriter(64);
            w.WriteByte((byte)info.Type);
            message.Write(w);
            return Finish(w, info);
        }

        /// <summary>
        /// The match path's encode: opcode, then the 16-bit match serial, then the body,
        /// so the serial can be read before the body is.
        /// </summary>
        public static byte[] Encode<T>(in T message, MatchWire wire) where T : IMatchMessage
        {
            if (wire == null)
            {
                throw new ArgumentNullException(nameof(wire));
            }

            var info = MessageInfo.Get(message.Type);
            if (!info.IsMatchTraffic)
            {
                throw new ArgumentException($"{info.Type} is not match traffic");
            }

            var w = new BitWriter(256);
            w.WriteByte((byte)info.Type);
            // The serial sits at a fixed position right after the opcode, so TryDecode can read it
            // without knowing anything about the body.
            w.WriteUShort(wire.MatchSerial);
            message.Write(w, wire);
            return Finish(w, info);
        }

        public static bool TryDecode(byte[] data, Delivery delivery, Side receiver,
            out Envelope message, out string error)
        {
            message = default;
            // CheckHeader runs before any reader is created, so empty, unknown, oversized,
            // misdirected or wrongly delivered packets are refused without touching the body.
            error = CheckHeader(data, delivery, receiver, out var info);
            if (error != null)
            {
                return false;
            }

            message.Type = info.Type;
            try
            {
                // Reading starts at byte 1, just past the opcode.
                var r = new BitReader(data, 1, -1);
                if (info.IsMatchTraffic)
                {
                    // Only the serial is read here; the body is decoded against the
                    // match's own wire by TryDecodeMatch.
                    message.Match = new MatchPacket
                    {
                        Type = info.Type,
                        MatchSerial = r.ReadUShort(),
                        Data = data,
                    };
                }
                else
                {
                    // ReadBody fills only the Envelope field that belongs to this opcode, then
                    // CheckEnd rejects anything left after it.
                    ReadBody(r, ref message);
                    CheckEnd(r);
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception from a reader, CheckEnd's included, resets the envelope so a
                // half-filled message never reaches the caller. The error is prefixed with the
                // message type.
                message = default;
                error = $"{info.Type}: {e.Message}";
                return false;
            }
        }

        /// <summary>
        /// Match traffic's real decoder. The packet's serial is checked against the
        /// current match before anything is bit-unpacked, so one match's traffic is never
        /// replayed against the next. The layout is opcode, 16-bit serial, then the body.
        /// </summary>
        public static MatchDecode TryDecodeMatch<T>(in MatchPacket packet, MatchWire wire,
            ref T into, out string error) where T : IMatchMessage
        {
            // A null wire, a null target or a mismatched type throws rather than returning
            // Invalid, because these come from the caller's arguments rather than from the packet.
            if (wire == null)
            {
                throw new ArgumentNullException(nameof(wire));
            }

            // For a struct T this test is always false; it only catches a null reference-type
            // message.
            if (into == null)
            {
                throw new ArgumentNullException(nameof(into));
            }

            if (packet.Type != into.Type)
            {
                // A caller bug, not bad traffic.
                throw new ArgumentException($"a {packet.Type} packet cannot decode into a {into.Type}");
            }

            error = null;
            // The serial comparison comes before any parsing, so a packet from match 7 arriving
            // after match 8 has started is reported as Stale, not as Invalid.
            if (packet.MatchSerial != wire.MatchSerial)
            {
                error = $"{packet.Type}: match {packet.MatchSerial} is not the current match {wire.MatchSerial}";
                return MatchDecode.Stale;
            }

            try
            {
                // Data is the whole packet, so the reader again starts past the opcode. The serial
                // is read only to skip it, since it was already compared above.
                var r = new BitReader(packet.Data, 1, -1);
                r.ReadUShort();
                into.Read(r, wire);
                CheckEnd(r);
                return MatchDecode.Ok;
            }
            catch (Exception e)
            {
                error = $"{packet.Type}: {e.Message}";
                return MatchDecode.Invalid;
            }
        }

        /// <summary>A <see cref="Hello"/> as its own blob, without an opcode.</summary>
        public static byte[] EncodeHello(in Hello hello)
        {
            var w = new BitWriter(160);
            hello.Write(w);
            // The 512-byte cap matches the one TryDecodeHello enforces, so anything this returns
            // passes the decoder's size check.
            if (w.ByteLength > 512)
            {
                throw new InvalidOperationException(
                    $"Hello encoded to {w.ByteLength} bytes, over {512}");
            }

            return w.ToArray();
        }

        public static bool TryDecodeHello(byte[] hail, out Hello hello, out string error)
        {
            // Decoding into a captured local means a failed read leaves hello as default rather
            // than partly filled.
            var value = new Hello();
            bool ok = TryReadPayload(hail, 512, "hello",
                r => value.Read(r), out error);
            hello = ok ? value : default;
            return ok;
        }

        /// <summary>A <see cref="LanAdvert"/>, as its own datagram without an opcode.</summary>
        public static byte[] EncodeLanAdvert(in LanAdvert advert)
        {
            var w = new BitWriter(256);
            advert.Write(w);
            if (w.ByteLength > 512)
            {
                throw new InvalidOperationException(
                    $"LanAdvert encoded to {w.ByteLength} bytes, over {512}");
            }

            return w.ToArray();
        }

        public static bool TryDecodeLanAdvert(byte[] data, out LanAdvert advert, out string error)
        {
            var value = new LanAdvert();
            // Reuses the shared payload reader, so a LanAdvert gets the same empty, size and
            // trailing-bit checks as a Hello.
            bool ok = TryReadPayload(data, 512, "lan advert",
                r => value.Read(r), out error);
            advert = ok ? value : default;
            return ok;
        }

        private static bool TryReadPayload(byte[] data, int maxBytes, string what,
            Action<BitReader> read, out string error)
        {
            error = null;
            // Null, empty and oversized data all set error before any reader exists, and the
            // single check below returns false for any of them.
            if (data == null || data.Length == 0)
            {
                error = $"no {what}";
            }
            else if (data.Length > maxBytes)
            {
                error = $"{what} of {data.Length} bytes is over {maxBytes}";
            }

            if (error != null)
            {
                return false;
            }

            try
            {
                // Offset 0, because these payloads carry no opcode byte.
                var r = new BitReader(data, 0, -1);
                read(r);
                CheckEnd(r);
                return true;
            }
            catch (Exception e)
            {
                error = $"{what}: {e.Message}";
                return false;
            }
        }

        private static byte[] Finish(BitWriter w, MessageInfo info)
        {
            // Going over the type's MaxBytes throws instead of returning bytes. CheckHeader
            // applies the same limit on receipt, so such a packet would be refused anyway.
            if (w.ByteLength > info.MaxBytes)
            {
                throw new InvalidOperationException(
                    $"{info.Type} encoded to {w.ByteLength} bytes, over its maximum of {info.MaxBytes}");
            }

            return w.ToArray();
        }

        private static string CheckHeader(byte[] data, Delivery delivery, Side receiver, out MessageInfo info)
        {
            info = default;
            if (data == null || data.Length == 0)
            {
                return "empty message";
            }

            // The first byte is cast to MsgType and looked up; an unknown value is reported with
            // the raw byte.
            if (!MessageInfo.TryGet((MsgType)data[0], out info))
            {
                return $"unknown message type {data[0]}";
            }

            // The checks run in a fixed order (empty, unknown, size, direction, delivery), and the
            // first one that fails supplies the error.
            if (data.Length > info.MaxBytes)
            {
                return $"{info.Type}: {data.Length} bytes is over its maximum of {info.MaxBytes}";
            }

            // A message arriving at the wrong side is dropped as malformed, never parsed.
            if (!info.IsReceivedBy(receiver))
            {
                return $"{info.Type}: wrong direction";
            }

            // Delivery must match the type's registered mode exactly, so the same opcode arriving
            // by another mode is refused.
            if (info.Delivery != delivery)
            {
                return $"{info.Type}: must arrive {info.Delivery}";
            }

            return null;
        }

        // One reader per opcode.
        private static void ReadBody(BitReader r, ref Envelope m)
        {
            // Each case reads into the Envelope field of the same name. Match traffic never
            // reaches this switch. An opcode that MessageInfo knows but that has no case here
            // throws, and TryDecode reports that as a decode error.
            switch (m.Type)
            {
                case MsgType.ServerWelcome: m.ServerWelcome.Read(r); break;
                case MsgType.ServerNotice: m.ServerNotice.Read(r); break;
                case MsgType.CommandResult: m.CommandResult.Read(r); break;
                case MsgType.OnlineCount: m.OnlineCount.Read(r); break;
                case MsgType.ChatSend: m.ChatSend.Read(r); break;
                case MsgType.ChatLines: m.ChatLines.Read(r); break;
                case MsgType.ListGames: m.ListGames.Read(r); break;
                case MsgType.GameList: m.GameList.Read(r); break;
                case MsgType.ListGameTypes: m.ListGameTypes.Read(r); break;
                case MsgType.GameTypeList: m.GameTypeList.Read(r); break;
                case MsgType.CreateGame: m.CreateGame.Read(r); break;
                case MsgType.JoinGame: m.JoinGame.Read(r); break;
                case MsgType.QuickMatch: m.QuickMatch.Read(r); break;
                case MsgType.LeaveGame: m.LeaveGame.Read(r); break;
                case MsgType.GameJoined: m.GameJoined.Read(r); break;
                case MsgType.GameLeft: m.GameLeft.Read(r); break;
                case MsgType.GetGameTypeInfo: m.GetGameTypeInfo.Read(r); break;
                case MsgType.GameTypeInfo: m.GameTypeInfo.Read(r); break;
                case MsgType.ReportGameType: m.ReportGameType.Read(r); break;
                case MsgType.RoomState: m.RoomState.Read(r); break;
                case MsgType.RoomCommand: m.RoomCommand.Read(r); break;
                case MsgType.ContentWanted: m.ContentWanted.Read(r); break;
                case MsgType.ContentOffer: m.ContentOffer.Read(r); break;
                case MsgType.ContentRequest: m.ContentRequest.Read(r); break;
                case MsgType.ContentChunk: m.ContentChunk.Read(r); break;
                case MsgType.ContentCredit: m.ContentCredit.Read(r); break;
                case MsgType.ContentDone: m.ContentDone.Read(r); break;
                case MsgType.ValidationStatus: m.ValidationStatus.Read(r); break;
                case MsgType.MatchStart: m.MatchStart.Read(r); break;
                case MsgType.MatchEnd: m.MatchEnd.Read(r); break;
                case MsgType.PredictionFault: m.PredictionFault.Read(r); break;
                case MsgType.ModeUi: m.ModeUi.Read(r); break;
                case MsgType.ModeCommand: m.ModeCommand.Read(r); break;
                case MsgType.HostRegister: m.HostRegister.Read(r); break;
                case MsgType.HostRegistered: m.HostRegistered.Read(r); break;
                case MsgType.JoinerIntro: m.JoinerIntro.Read(r); break;
                case MsgType.HostIntro: m.HostIntro.Read(r); break;
                case MsgType.PublishGameType: m.PublishGameType.Read(r); break;
                case MsgType.DownloadGameType: m.DownloadGameType.Read(r); break;
                default: throw new NetProtocolException("no reader");
            }
        }

        // Past the message only the unused low bits of the final byte may remain, and
        // they must be zero.
        private static void CheckEnd(BitReader r)
        {
            // BitsRemaining counts what is left after the body. A body ending 3 bits into its last
            // byte leaves 5 bits, which must all read as 0, while 10 remaining bits means one
            // whole trailing byte and is refused.
            int left = r.BitsRemaining;
            // Trailing whole bytes are not padding; they would be a second message.
            if (left >= 8)
            {
                throw new NetProtocolException($"{left / 8} trailing bytes");
            }

            if (left > 0 && r.ReadBits(left) != 0)
            {
                throw new NetProtocolException("non-zero padding bits");
            }
        }
    }
}
