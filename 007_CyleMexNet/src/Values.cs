/*
 * Defines the small values the network layer exchanges, and the rules that shape them before they
 * are sent. Most structs pair a Write(BitWriter) with a Read(BitReader) that visit the same fields
 * in the same order with the same bounds. A field added, removed or reordered in one of them must
 * therefore change in the other and on every peer. PlayerKey and WireEndPoint hold fixed-size
 * identities, while PlayerNames and Reasons work on strings before they go out. ModeTuningWire
 * clamps mode settings before writing them, and RoomSettings hands its mode block to it.
 */
using System;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using GameCommons.CustomContent;
using CyleMex.Model;

namespace CyleMex.Net
{
    /// <summary>
    /// A player's 16-byte identity on one server: derived from the install's secret and the
    /// server's address, so servers cannot link one install's keys to each other.
    /// </summary>
    public readonly struct PlayerKey : IEquatable<PlayerKey>
    {
        /// <summary>
        /// The 16 key bytes are kept as two 64-bit halves, and equality and hashing work on these
        /// halves rather than on a byte array.
        /// </summary>
        private readonly ulong a, b;

        /// <summary>
        /// Reads 16 bytes starting at offset, each half in the machine's byte order through
        /// BitConverter, so the array needs at least offset + 16 bytes. CopyTo writes the halves
        /// back the same way, so a key read and copied on one machine keeps its bytes.
        /// </summary>
        public PlayerKey(byte[] bytes, int offset)
        {
            a = BitConverter.ToUInt64(bytes, offset);
            b = BitConverter.ToUInt64(bytes, offset + 8);
        }

        public static PlayerKey Derive(byte[] secret, string host, int port)
        {
            // The secret is the HMAC key, and the using declaration disposes the HMAC once the
            // hash is taken.
            using var mac = new HMACSHA256(secret);
            // The message is the lowercased host, a colon and the port, so hosts that differ only
            // in case give the same key: host "Arena" with port 5000 hashes "arena:5000". A null
            // host counts as empty. HMAC-SHA256 gives 32 bytes, and only the first 16 become the
            // key.
            byte[] sum = mac.ComputeHash(Encoding.UTF8.GetBytes((host ?? "").ToLowerInvariant() + ":" + port));
            return new PlayerKey(sum, 0);
        }

        public bool IsZero => a == 0 && b == 0;

        /// <summary>The first four bytes in hex, for logs.</summary>
        public string Short => (a & 0xFFFFFFFF).ToString("x8", CultureInfo.InvariantCulture);

        public void CopyTo(byte[] into, int offset)
        {
            // Each span is exactly 8 bytes, so TryWriteBytes always has room for the ulong. A span
            // that would run past the end of the array throws when it is constructed, so into
            // needs offset + 16 bytes.
            BitConverter.TryWriteBytes(new Span<byte>(into, offset, 8), a);
            BitConverter.TryWriteBytes(new Span<byte>(into, offset + 8, 8), b);
        }

        public bool Equals(PlayerKey o) => a == o.a && b == o.b;
        public override bool Equals(object obj) => obj is PlayerKey o && Equals(o);
        /// <summary>
        /// Folds both halves together with XOR before hashing, so keys that are equal by Equals
        /// always get equal hash codes.
        /// </summary>
        public override int GetHashCode() => (a ^ b).GetHashCode();
        public static bool operator ==(PlayerKey x, PlayerKey y) => x.Equals(y);
        public static bool operator !=(PlayerKey x, PlayerKey y) => !x.Equals(y);
        /// <summary>
        /// Prints the Short form, which is the low 32 bits of the first half as eight lowercase hex
        /// digits. A half ending in 0x00AB12CD prints "00ab12cd", so the whole key never appears in
        /// text.
        /// </summary>
        public override string ToString() => Short;
    }

    /// <summary>An IPv4 endpoint as the wire carries it: 32-bit address, 16-bit port.</summary>
    public struct WireEndPoint : IEquatable<WireEndPoint>
    {
        /// <summary>
        /// Address keeps the first octet in its top byte, and ToEndPoint takes the octets from the
        /// top down, so 0x01020304 gives octets 1, 2, 3, 4.
        /// </summary>
        public uint Address;
        public ushort Port;

        /// <summary>
        /// IPEndPoint ports lie in 0..65535, so the ushort cast keeps them unchanged.
        /// </summary>
        public static WireEndPoint From(IPEndPoint endPoint) =>
            new WireEndPoint { Address = IPv4.Key(endPoint.Address), Port = (ushort)endPoint.Port };

        public IPEndPoint ToEndPoint() =>
            new IPEndPoint(new IPAddress(new[] { (byte)(Address >> 24), (byte)(Address >> 16), (byte)(Address >> 8), (byte)Address }), Port);

        /// <summary>
        /// Writes the address and then the port, and Read takes them back in the same order.
        /// </summary>
        public void Write(BitWriter w)
        {
            Wire.WriteU32(w, Address);
            w.WriteUShort(Port);
        }

        public void Read(BitReader r)
        {
            Address = Wire.ReadU32(r);
            Port = r.ReadUShort();
        }

        public static void WriteList(BitWriter w, WireEndPoint[] list)
        {
            // Only the first n entries are written, where n is what ListCount returns for this
            // list and MaxLanEndPoints, and the same n is the count sent ahead of them.
            int n = Wire.ListCount(list, Limits.MaxLanEndPoints);
            Wire.WriteRange(w, n, 0, Limits.MaxLanEndPoints);
            for (int i = 0; i < n; i++) list[i].Write(w);
        }

        public static WireEndPoint[] ReadList(BitReader r)
        {
            // The count is read with the same 0..MaxLanEndPoints bounds it was written with, and
            // it sizes the array before any entry is read.
            var list = new WireEndPoint[Wire.ReadRange(r, 0, Limits.MaxLanEndPoints)];
            for (int i = 0; i < list.Length; i++) list[i].Read(r);
            return list;
        }

        public bool Equals(WireEndPoint o) => Address == o.Address && Port == o.Port;
        public override bool Equals(object obj) => obj is WireEndPoint o && Equals(o);
        /// <summary>
        /// Casts the address to int and XORs in the port, so endpoints that are equal by Equals get
        /// equal hashes.
        /// </summary>
        public override int GetHashCode() => (int)Address ^ Port;
        public override string ToString() => ToEndPoint().ToString();
    }

    /// <summary>Player names as the server accepts them: trimmed, single spaces, 3 to 16 letters, digits, spaces or
    /// _ - . '</summary>
    public static class PlayerNames
    {
        public static bool TryNormalize(string raw, out string name, out string error)
        {
            // name stays null on every failure path, and error is set on every return.
            name = null;
            var sb = new StringBuilder();
            bool space = false;
            // Trims the input, then collapses each run of whitespace, tabs and newlines included,
            // into one plain space: "Ann \t  Lee" becomes "Ann Lee". A null raw counts as empty
            // and goes on to the length checks.
            foreach (char c in (raw ?? "").Trim())
            {
                if (char.IsWhiteSpace(c)) { space = true; continue; }
                // A space is emitted only before the next non-space character and never at the
                // start, so no space can land at either end.
                if (space && sb.Length > 0) sb.Append(' ');
                space = false;
                sb.Append(c);
            }
            string text = sb.ToString();
            // Walks by code point: a surrogate pair advances by two, so its category is taken once
            // for the whole character.
            for (int i = 0; i < text.Length; i += char.IsSurrogatePair(text, i) ? 2 : 1)
            {
                // Letters are the categories up to OtherLetter (Lu, Ll, Lt, Lm, Lo).
                var category = CharUnicodeInfo.GetUnicodeCategory(text, i);
                // Anything past the letter categories is refused unless it is a decimal digit or
                // one of the five listed characters. For a surrogate pair, text[i] is the high
                // surrogate, which never matches that list. Characters are checked before length,
                // so a bad character is reported even in a name that is too short.
                if (category > UnicodeCategory.OtherLetter && category != UnicodeCategory.DecimalDigitNumber
                    && " _-.'".IndexOf(text[i]) < 0)
                {
                    error = "Names can only have letters, digits, spaces or _ - . '";
                    return false;
                }
            }
            // The length used for both limits comes from WireText.CountChars rather than
            // string.Length.
            int chars = WireText.CountChars(text);
            if (chars < Limits.PlayerNameMinChars)
            {
                error = $"Names need at least {Limits.PlayerNameMinChars} characters.";
                return false;
            }
            // Two upper limits share one message: the character count, and the UTF-8 byte count
            // against PlayerNameBytes. A name within the character limit but made of multi-byte
            // characters can still be refused, and it gets the character-limit message.
            if (chars > Limits.PlayerNameMaxChars || Encoding.UTF8.GetByteCount(text) > Limits.PlayerNameBytes)
            {
                error = $"Names can have at most {Limits.PlayerNameMaxChars} characters.";
                return false;
            }
            // The name handed back is the normalized text, not raw, so it differs from the input
            // whenever spacing was changed.
            name = text;
            error = null;
            return true;
        }
    }

    /// <summary>Disconnect and refusal reasons: "code: detail", the code machine-readable, the detail for people.</summary>
    public static class Reasons
    {
        /// <summary>
        /// An empty or null detail gives the bare code with no separator.
        /// </summary>
        public static string Make(string code, string detail) =>
            string.IsNullOrEmpty(detail) ? code : code + ": " + detail;

        /// <summary>
        /// Splits at the first ": ", so for "full: no seats left" the code is "full". With no
        /// separator the whole reason is the code, and null gives the empty string.
        /// </summary>
        public static string CodeOf(string reason)
        {
            int at = (reason ?? "").IndexOf(": ", StringComparison.Ordinal);
            return at < 0 ? reason ?? "" : reason.Substring(0, at);
        }

        /// <summary>
        /// The detail is everything after the first ": ", so later separators stay in it: "x: a: b"
        /// gives "a: b". Without a separator the whole reason comes back, which is the same text
        /// CodeOf returns.
        /// </summary>
        public static string DetailOf(string reason)
        {
            int at = (reason ?? "").IndexOf(": ", StringComparison.Ordinal);
            return at < 0 ? reason ?? "" : reason.Substring(at + 2);
        }
    }

    /// <summary>One value a HUD or mode overlay shows.</summary>
    public struct HudValue
    {
        /// <summary>
        /// Says which of Bool, Number or Text holds the value; Write and ToString ignore the other
        /// two fields.
        /// </summary>
        public HudTag Tag;
        public bool Bool;
        public float Number;
        public string Text;

        /// <summary>
        /// All fields are at their defaults, so Tag holds HudTag's zero value.
        /// </summary>
        public static readonly HudValue Absent = default;

        public static HudValue Of(bool value) => new HudValue { Tag = HudTag.Bool, Bool = value };
        public static HudValue Of(float value) => new HudValue { Tag = HudTag.Number, Number = value };
        /// <summary>
        /// A null string becomes empty before WireText.Clean is applied with maxBytes.
        /// </summary>
        public static HudValue Of(string value, int maxBytes) =>
            new HudValue { Tag = HudTag.Text, Text = WireText.Clean(value ?? "", maxBytes) };

        public void Write(BitWriter w, int maxBytes)
        {
            // The tag is written within 0..HudTag.Text. Only Bool, Number and Text carry a payload
            // after it, and any other tag is sent alone.
            Wire.WriteRange(w, (int)Tag, 0, (int)HudTag.Text);
            switch (Tag)
            {
                case HudTag.Bool: w.WriteBool(Bool); break;
                case HudTag.Number: Wire.WriteF32(w, Number); break;
                case HudTag.Text: Wire.WriteStr(w, Text, maxBytes); break;
            }
        }

        /// <summary>
        /// maxBytes must equal the writer's, because the text payload is read with it. A tag with
        /// no payload leaves the other fields at their defaults.
        /// </summary>
        public static HudValue Read(BitReader r, int maxBytes)
        {
            var v = new HudValue { Tag = (HudTag)Wire.ReadRange(r, 0, (int)HudTag.Text) };
            switch (v.Tag)
            {
                case HudTag.Bool: v.Bool = r.ReadBool(); break;
                case HudTag.Number: v.Number = r.ReadF32(); break;
                case HudTag.Text: v.Text = Wire.ReadStr(r, maxBytes); break;
            }
            return v;
        }

        /// <summary>
        /// Numbers use the invariant culture, so 1.5 prints "1.5" whatever the local decimal
        /// separator is. A tag with no payload prints as empty.
        /// </summary>
        public override string ToString() => Tag switch
        {
            HudTag.Bool => Bool ? "true" : "false",
            HudTag.Number => Number.ToString(CultureInfo.InvariantCulture),
            HudTag.Text => Text,
            _ => "",
        };
    }

    /// <summary>One keyed value of a custom mode's overlay.</summary>
    public struct ModeUiEntry
    {
        public string Key;
        public HudValue Value;

        /// <summary>
        /// Stores the key and value as given, with no checks on either.
        /// </summary>
        public ModeUiEntry(string key, HudValue value)
        {
            Key = key;
            Value = value;
        }
    }

    /// <summary>A game type as lists and rooms show it.</summary>
    public struct GameTypeRef
    {
        public Hash32 ContentHash;
        public string Name;
        public string Author;
        public string Version;
        public uint ArchiveBytes;
        public bool HasScripts;
        public bool HasArt;
        public ushort TuningChanges;
        public byte LuaFiles;
        public byte JsonFiles;
        public byte Removed;
        public byte SpriteFiles;
        /// <summary>
        /// Views is sent within 0..Only3D. ViewsLabel maps Only2D and Only3D to text and any other
        /// value to null.
        /// </summary>
        public GameTypeViews Views;

        /// <summary>"2D only" or "3D only" as the manifest says it; null for both.</summary>
        public string ViewsLabel => Views == GameTypeViews.Only2D ? "2D only" : Views == GameTypeViews.Only3D ? "3D only" : null;

        /// <summary>
        /// Each string is written with its own byte cap from Limits, and Read uses the same caps in
        /// the same order. The four file counts go out as single bytes, so each must fit in 0..255.
        /// </summary>
        public void Write(BitWriter w)
        {
            Wire.WriteHash(w, ContentHash);
            Wire.WriteStr(w, Name, Limits.GameTypeNameBytes);
            Wire.WriteStr(w, Author, Limits.GameTypeAuthorBytes);
            Wire.WriteStr(w, Version, Limits.GameTypeVersionBytes);
            Wire.WriteU32(w, ArchiveBytes);
            w.WriteBool(HasScripts);
            w.WriteBool(HasArt);
            w.WriteUShort(TuningChanges);
            w.WriteByte(LuaFiles);
            w.WriteByte(JsonFiles);
            w.WriteByte(Removed);
            w.WriteByte(SpriteFiles);
            Wire.WriteRange(w, (int)Views, 0, (int)GameTypeViews.Only3D);
        }

        public void Read(BitReader r)
        {
            ContentHash = Wire.ReadHash(r);
            Name = Wire.ReadStr(r, Limits.GameTypeNameBytes);
            Author = Wire.ReadStr(r, Limits.GameTypeAuthorBytes);
            Version = Wire.ReadStr(r, Limits.GameTypeVersionBytes);
            ArchiveBytes = Wire.ReadU32(r);
            HasScripts = r.ReadBool();
            HasArt = r.ReadBool();
            TuningChanges = r.ReadUShort();
            LuaFiles = r.ReadByte();
            JsonFiles = r.ReadByte();
            Removed = r.ReadByte();
            SpriteFiles = r.ReadByte();
            // Views is read within the same 0..Only3D range it was written with.
            Views = (GameTypeViews)Wire.ReadRange(r, 0, (int)GameTypeViews.Only3D);
        }
    }

    /// <summary>One row of the room list, and the room in a LAN advert or a hosted listing.</summary>
    public struct RoomSummary
    {
        public ushort RoomId;
        public string Name;
        public string HostName;
        public RoomPhase Phase;
        public int MatchType;
        public string ModeName;
        public string ArenaName;
        public int Players;
        public int MaxPlayers;
        public bool HasPassword;
        public bool AllowSpectators;
        public ulong GameTypeHashPrefix;
        public string GameTypeName;
        public bool GameTypeHasScripts;
        public bool GameTypeHasArt;
        public uint GameTypeArchiveBytes;
        public bool Hosted;

        public void Write(BitWriter w)
        {
            w.WriteUShort(RoomId);
            // The room name is written with both a byte cap and a character cap, and Read passes
            // both caps in the same order.
            Wire.WriteStr(w, Name, Limits.RoomNameBytes, Limits.RoomNameMaxChars);
            Wire.WriteStr(w, HostName, Limits.PlayerNameBytes);
            Wire.WriteRange(w, (int)Phase, 0, (int)RoomPhase.InMatch);
            Wire.WriteRange(w, MatchType, 0, Limits.MaxMatchType);
            Wire.WriteStr(w, ModeName, Limits.ModeNameBytes);
            Wire.WriteStr(w, ArenaName, Limits.ArenaNameBytes);
            // The counts are clamped before writing so they always fit their ranges: 300 players
            // go out as 255, and a negative count goes out as 0.
            Wire.WriteRange(w, Math.Clamp(Players, 0, 255), 0, 255);
            Wire.WriteRange(w, Math.Clamp(MaxPlayers, 0, Limits.MaxRoomPlayers), 0, Limits.MaxRoomPlayers);
            w.WriteBool(HasPassword);
            w.WriteBool(AllowSpectators);
            Wire.WriteU64(w, GameTypeHashPrefix);
            Wire.WriteStr(w, GameTypeName, Limits.GameTypeNameBytes);
            w.WriteBool(GameTypeHasScripts);
            w.WriteBool(GameTypeHasArt);
            Wire.WriteU32(w, GameTypeArchiveBytes);
            w.WriteBool(Hosted);
        }

        /// <summary>
        /// Fields come back in Write's order. Read does no clamping of its own and relies on the
        /// ranges passed to Wire.ReadRange.
        /// </summary>
        public void Read(BitReader r)
        {
            RoomId = r.ReadUShort();
            Name = Wire.ReadStr(r, Limits.RoomNameBytes, Limits.RoomNameMaxChars);
            HostName = Wire.ReadStr(r, Limits.PlayerNameBytes);
            Phase = (RoomPhase)Wire.ReadRange(r, 0, (int)RoomPhase.InMatch);
            MatchType = Wire.ReadRange(r, 0, Limits.MaxMatchType);
            ModeName = Wire.ReadStr(r, Limits.ModeNameBytes);
            ArenaName = Wire.ReadStr(r, Limits.ArenaNameBytes);
            Players = Wire.ReadRange(r, 0, 255);
            MaxPlayers = Wire.ReadRange(r, 0, Limits.MaxRoomPlayers);
            HasPassword = r.ReadBool();
            AllowSpectators = r.ReadBool();
            GameTypeHashPrefix = Wire.ReadU64(r);
            GameTypeName = Wire.ReadStr(r, Limits.GameTypeNameBytes);
            GameTypeHasScripts = r.ReadBool();
            GameTypeHasArt = r.ReadBool();
            GameTypeArchiveBytes = Wire.ReadU32(r);
            Hosted = r.ReadBool();
        }
    }

    /// <summary>A room's rules as the wire carries them; the host's side clamps them (WireSettings).</summary>
    public struct RoomSettings
    {
        public string Name;
        public string ArenaId;
        public int MatchType;
        public string CustomMode;
        public int ScoreToWin;
        public int Lives;
        public int RespawnSeconds;
        public int MaxPlayers;
        public int TeamCount;
        public bool AllowSpectators;
        public bool RequireAllReady;
        public Hash32 GameType;
        public ModeTuning Mode;

        /// <summary>
        /// Unlike RoomSummary, the numeric rules here are written without a Math.Clamp first, so
        /// they are expected to be inside their Limits ranges already.
        /// </summary>
        public void Write(BitWriter w)
        {
            Wire.WriteStr(w, Name, Limits.RoomNameBytes, Limits.RoomNameMaxChars);
            Wire.WriteStr(w, ArenaId, Limits.ContentIdBytes);
            Wire.WriteRange(w, MatchType, 0, Limits.MaxMatchType);
            Wire.WriteStr(w, CustomMode, Limits.ContentIdBytes);
            // Each rule has its own minimum rather than 0, so both ends of every range must match
            // the ones Read uses.
            Wire.WriteRange(w, ScoreToWin, Limits.MinScoreToWin, Limits.MaxScoreToWin);
            Wire.WriteRange(w, Lives, Limits.MinLives, Limits.MaxLives);
            Wire.WriteRange(w, RespawnSeconds, Limits.MinRespawnSeconds, Limits.MaxRespawnSeconds);
            Wire.WriteRange(w, MaxPlayers, Limits.MinRoomPlayers, Limits.MaxRoomPlayers);
            Wire.WriteRange(w, TeamCount, Limits.MinTeams, Limits.MaxTeams);
            w.WriteBool(AllowSpectators);
            w.WriteBool(RequireAllReady);
            Wire.WriteHash(w, GameType);
            // The mode block goes through ModeTuningWire, which clamps it before writing.
            ModeTuningWire.Write(w, Mode);
        }

        public void Read(BitReader r)
        {
            Name = Wire.ReadStr(r, Limits.RoomNameBytes, Limits.RoomNameMaxChars);
            ArenaId = Wire.ReadStr(r, Limits.ContentIdBytes);
            MatchType = Wire.ReadRange(r, 0, Limits.MaxMatchType);
            CustomMode = Wire.ReadStr(r, Limits.ContentIdBytes);
            ScoreToWin = Wire.ReadRange(r, Limits.MinScoreToWin, Limits.MaxScoreToWin);
            Lives = Wire.ReadRange(r, Limits.MinLives, Limits.MaxLives);
            RespawnSeconds = Wire.ReadRange(r, Limits.MinRespawnSeconds, Limits.MaxRespawnSeconds);
            MaxPlayers = Wire.ReadRange(r, Limits.MinRoomPlayers, Limits.MaxRoomPlayers);
            TeamCount = Wire.ReadRange(r, Limits.MinTeams, Limits.MaxTeams);
            AllowSpectators = r.ReadBool();
            RequireAllReady = r.ReadBool();
            GameType = Wire.ReadHash(r);
            // The mode block is read last, matching its place in Write.
            Mode = ModeTuningWire.Read(r);
        }
    }

    /// <summary>
    /// The mode settings on the wire. Each is 0 (the tuning's default) or inside its range in
    /// Limits; a custom mode's eight settings are 0..MaxModeSettingValue.
    /// </summary>
    public static class ModeTuningWire
    {
        /// <summary>
        /// Zero or negative means use the tuning's default and becomes 0, while any positive value
        /// is clamped. With a 10..50 range, 5 becomes 10, 80 becomes 50 and -3 becomes 0.
        /// </summary>
        private static int Fit(int value, int min, int max) => value <= 0 ? 0 : Math.Clamp(value, min, max);

        /// <summary>Clamps the settings in place, and returns them.</summary>
        public static ModeTuning Clamped(ref ModeTuning mode) => mode = Clamped(mode);

        /// <summary>
        /// Every named setting goes through Fit. The setting slots use a plain clamp to
        /// 0..MaxModeSettingValue with no default rule, so negatives there also become 0.
        /// </summary>
        public static ModeTuning Clamped(ModeTuning m)
        {
            m.MountSpeedPercent = Fit(m.MountSpeedPercent, Limits.MinMountSpeedPercent, Limits.MaxMountSpeedPercent);
            m.MountCastTicks = Fit(m.MountCastTicks, Limits.MinMountCastTicks, Limits.MaxMountCastTicks);
            m.Mounts = Fit(m.Mounts, 0, Limits.MaxMounts);
            m.RingAfterSeconds = Fit(m.RingAfterSeconds, Limits.MinRingAfterSeconds, Limits.MaxRingAfterSeconds);
            m.RingCloseSeconds = Fit(m.RingCloseSeconds, Limits.MinRingCloseSeconds, Limits.MaxRingCloseSeconds);
            m.RingDamagePerSecond = Fit(m.RingDamagePerSecond, Limits.MinRingDamagePerSecond, Limits.MaxRingDamagePerSecond);
            m.RoundWins = Fit(m.RoundWins, 0, Limits.MaxRoundWins);
            m.CleanSweep = Fit(m.CleanSweep, 0, Limits.MaxCleanSweep);
            m.ZoomLimitTenths = Fit(m.ZoomLimitTenths, Limits.MinZoomLimitTenths, Limits.MaxZoomLimitTenths);
            m.Fog = Fit(m.Fog, 0, Limits.MaxFog);
            m.FogConeDegrees = Fit(m.FogConeDegrees, Limits.MinFogConeDegrees, Limits.MaxFogConeDegrees);
            m.FogConeLength = Fit(m.FogConeLength, Limits.MinFogConeLength, Limits.MaxFogConeLength);
            m.FriendlyFire = Fit(m.FriendlyFire, 0, Limits.MaxFriendlyFire);
            m.FriendlyFirePercent = Fit(m.FriendlyFirePercent, Limits.MinFriendlyFirePercent, Limits.MaxFriendlyFirePercent);
            m.HitPause = Fit(m.HitPause, 0, Limits.MaxHitPause);
            m.RangedPauseTicks = Fit(m.RangedPauseTicks, Limits.MinPauseSetting, Limits.MaxPauseSetting);
            m.MeleePauseTicks = Fit(m.MeleePauseTicks, Limits.MinPauseSetting, Limits.MaxPauseSetting);
            m.AttackerPauseTicks = Fit(m.AttackerPauseTicks, Limits.MinPauseSetting, Limits.MaxPauseSetting);
            for (int i = 0; i < ModeTuning.SettingSlots; i++)
                m.SetSetting(i, Math.Clamp(m.Setting(i), 0, Limits.MaxModeSettingValue));
            return m;
        }

        public static void Write(BitWriter w, ModeTuning mode)
        {
            // After clamping, each value is either 0 or inside its Limits range. Every field can
            // therefore be written with a floor of 0 and its Limits maximum, and 0 has to stay
            // sendable because it stands for the default.
            var m = Clamped(mode);
            Wire.WriteRange(w, m.MountSpeedPercent, 0, Limits.MaxMountSpeedPercent);
            Wire.WriteRange(w, m.MountCastTicks, 0, Limits.MaxMountCastTicks);
            Wire.WriteRange(w, m.Mounts, 0, Limits.MaxMounts);
            Wire.WriteRange(w, m.RingAfterSeconds, 0, Limits.MaxRingAfterSeconds);
            Wire.WriteRange(w, m.RingCloseSeconds, 0, Limits.MaxRingCloseSeconds);
            Wire.WriteRange(w, m.RingDamagePerSecond, 0, Limits.MaxRingDamagePerSecond);
            Wire.WriteRange(w, m.RoundWins, 0, Limits.MaxRoundWins);
            Wire.WriteRange(w, m.CleanSweep, 0, Limits.MaxCleanSweep);
            Wire.WriteRange(w, m.ZoomLimitTenths, 0, Limits.MaxZoomLimitTenths);
            Wire.WriteRange(w, m.Fog, 0, Limits.MaxFog);
            Wire.WriteRange(w, m.FogConeDegrees, 0, Limits.MaxFogConeDegrees);
            Wire.WriteRange(w, m.FogConeLength, 0, Limits.MaxFogConeLength);
            Wire.WriteRange(w, m.FriendlyFire, 0, Limits.MaxFriendlyFire);
            Wire.WriteRange(w, m.FriendlyFirePercent, 0, Limits.MaxFriendlyFirePercent);
            Wire.WriteRange(w, m.HitPause, 0, Limits.MaxHitPause);
            Wire.WriteRange(w, m.RangedPauseTicks, 0, Limits.MaxPauseSetting);
            Wire.WriteRange(w, m.MeleePauseTicks, 0, Limits.MaxPauseSetting);
            Wire.WriteRange(w, m.AttackerPauseTicks, 0, Limits.MaxPauseSetting);
            // The setting slots go out as variable-length integers after the named fields, in slot
            // order.
            for (int i = 0; i < ModeTuning.SettingSlots; i++) Wire.WriteVarInt(w, m.Setting(i));
        }

        public static ModeTuning Read(BitReader r)
        {
            // An object initializer assigns in the order written, so the fields are read in
            // exactly Write's order. Moving a line here shifts every later field.
            var m = new ModeTuning
            {
                MountSpeedPercent = Wire.ReadRange(r, 0, Limits.MaxMountSpeedPercent),
                MountCastTicks = Wire.ReadRange(r, 0, Limits.MaxMountCastTicks),
                Mounts = Wire.ReadRange(r, 0, Limits.MaxMounts),
                RingAfterSeconds = Wire.ReadRange(r, 0, Limits.MaxRingAfterSeconds),
                RingCloseSeconds = Wire.ReadRange(r, 0, Limits.MaxRingCloseSeconds),
                RingDamagePerSecond = Wire.ReadRange(r, 0, Limits.MaxRingDamagePerSecond),
                RoundWins = Wire.ReadRange(r, 0, Limits.MaxRoundWins),
                CleanSweep = Wire.ReadRange(r, 0, Limits.MaxCleanSweep),
                ZoomLimitTenths = Wire.ReadRange(r, 0, Limits.MaxZoomLimitTenths),
                Fog = Wire.ReadRange(r, 0, Limits.MaxFog),
                FogConeDegrees = Wire.ReadRange(r, 0, Limits.MaxFogConeDegrees),
                FogConeLength = Wire.ReadRange(r, 0, Limits.MaxFogConeLength),
                FriendlyFire = Wire.ReadRange(r, 0, Limits.MaxFriendlyFire),
                FriendlyFirePercent = Wire.ReadRange(r, 0, Limits.MaxFriendlyFirePercent),
                HitPause = Wire.ReadRange(r, 0, Limits.MaxHitPause),
                RangedPauseTicks = Wire.ReadRange(r, 0, Limits.MaxPauseSetting),
                MeleePauseTicks = Wire.ReadRange(r, 0, Limits.MaxPauseSetting),
                AttackerPauseTicks = Wire.ReadRange(r, 0, Limits.MaxPauseSetting),
            };
            // Slots are read after the named fields and bounded by MaxModeSettingValue, the same
            // range Clamped uses.
            for (int i = 0; i < ModeTuning.SettingSlots; i++) m.SetSetting(i, Wire.ReadVarInt(r, Limits.MaxModeSettingValue));
            return m;
        }
    }

    /// <summary>One member of a room as everyone in it sees them.</summary>
    public struct RoomPlayer
    {
        public int PlayerId;
        public string Name;
        public string ClassId;
        public int Slot;
        public bool IsBot;
        public bool Ready;
        public MemberContent Content;
        public int Percent;

        public void Write(BitWriter w)
        {
            // The id goes out as 16 bits, and the cast keeps only the low 16, so 70000 arrives as
            // 4464.
            w.WriteUShort((ushort)PlayerId);
            Wire.WriteStr(w, Name, Limits.PlayerNameBytes);
            Wire.WriteStr(w, ClassId, Limits.ContentIdBytes);
            // Slot is bounded by RoomSlot.Max on both sides.
            Wire.WriteRange(w, Slot, 0, RoomSlot.Max);
            w.WriteBool(IsBot);
            w.WriteBool(Ready);
            // Content is sent within 0..MemberContent.Failed, and Read uses the same range.
            Wire.WriteRange(w, (int)Content, 0, (int)MemberContent.Failed);
            // Percent is clamped to 0..100 first, so 130 goes out as 100.
            Wire.WriteRange(w, Math.Clamp(Percent, 0, 100), 0, 100);
        }

        public void Read(BitReader r)
        {
            // PlayerId comes back from an unsigned 16-bit read, so it is always 0..65535.
            PlayerId = r.ReadUShort();
            Name = Wire.ReadStr(r, Limits.PlayerNameBytes);
            ClassId = Wire.ReadStr(r, Limits.ContentIdBytes);
            Slot = Wire.ReadRange(r, 0, RoomSlot.Max);
            IsBot = r.ReadBool();
            Ready = r.ReadBool();
            Content = (MemberContent)Wire.ReadRange(r, 0, (int)MemberContent.Failed);
            Percent = Wire.ReadRange(r, 0, 100);
        }
    }

    /// <summary>One seat of a match's start roster.</summary>
    public struct RosterEntry
    {
        public int PlayerId;
        public string Name;
        public string ClassId;
        public int Slot;
        public bool IsBot;

        /// <summary>
        /// Uses the same layout as RoomPlayer's first five fields, without Ready, Content or
        /// Percent. The id cast keeps only the low 16 bits, as it does there.
        /// </summary>
        public void Write(BitWriter w)
        {
            w.WriteUShort((ushort)PlayerId);
            Wire.WriteStr(w, Name, Limits.PlayerNameBytes);
            Wire.WriteStr(w, ClassId, Limits.ContentIdBytes);
            Wire.WriteRange(w, Slot, 0, RoomSlot.Max);
            w.WriteBool(IsBot);
        }

        /// <summary>
        /// Reads the five fields in Write's order.
        /// </summary>
        public void Read(BitReader r)
        {
            PlayerId = r.ReadUShort();
            Name = Wire.ReadStr(r, Limits.PlayerNameBytes);
            ClassId = Wire.ReadStr(r, Limits.ContentIdBytes);
            Slot = Wire.ReadRange(r, 0, RoomSlot.Max);
            IsBot = r.ReadBool();
        }
    }
}
