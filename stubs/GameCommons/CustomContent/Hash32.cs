// Stand-in for the maker's GameCommons library (GameCommons.CustomContent): a 256-bit content hash (SHA-256)
// and the package hash over a set of files.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace GameCommons.CustomContent
{
    /// <summary>A 32-byte hash; default is zero. A prefix-only value knows just its first 8 bytes.</summary>
    public readonly struct Hash32 : IEquatable<Hash32>
    {
        private readonly ulong a, b, c, d;
        private readonly bool prefixOnly;

        public static readonly Hash32 Zero = default;
        public static readonly Hash32 Empty = default;

        public Hash32(byte[] bytes) : this(bytes, 0) { }

        public Hash32(byte[] bytes, int offset)
        {
            if (bytes == null || bytes.Length - offset < 32) throw new ArgumentException("a Hash32 needs 32 bytes");
            a = Read(bytes, offset); b = Read(bytes, offset + 8); c = Read(bytes, offset + 16); d = Read(bytes, offset + 24);
            // A prefix-only value is written as its prefix and 24 zero bytes, and reads back as one.
            prefixOnly = a != 0 && b == 0 && c == 0 && d == 0;
        }

        private Hash32(ulong prefix) { a = prefix; b = c = d = 0; prefixOnly = true; }

        public static Hash32 FromPrefix(ulong prefix) => new Hash32(prefix);

        public bool IsZero => a == 0 && b == 0 && c == 0 && d == 0;
        public bool IsPrefixOnly => prefixOnly;
        /// <summary>The first 8 bytes, big-endian.</summary>
        public ulong Prefix => a;
        /// <summary>The first 8 hex digits, for logs and labels.</summary>
        public string Short => ToHex().Substring(0, 8);

        public void CopyTo(byte[] buffer, int offset)
        {
            Write(buffer, offset, a); Write(buffer, offset + 8, b); Write(buffer, offset + 16, c); Write(buffer, offset + 24, d);
        }

        public byte[] ToArray() { var r = new byte[32]; CopyTo(r, 0); return r; }

        public string ToHex() => prefixOnly ? a.ToString("x16") : Convert.ToHexString(ToArray()).ToLowerInvariant();

        public static bool TryParseHex(string text, out Hash32 hash)
        {
            hash = default;
            if (text == null) return false;
            text = text.Trim();
            if (text.Length != 64) return false;
            foreach (char ch in text) if (!Uri.IsHexDigit(ch)) return false;
            hash = new Hash32(Convert.FromHexString(text));
            return true;
        }

        public bool Equals(Hash32 o) => a == o.a && b == o.b && c == o.c && d == o.d && prefixOnly == o.prefixOnly;
        public override bool Equals(object obj) => obj is Hash32 h && Equals(h);
        public override int GetHashCode() => a.GetHashCode();
        public static bool operator ==(Hash32 x, Hash32 y) => x.Equals(y);
        public static bool operator !=(Hash32 x, Hash32 y) => !x.Equals(y);
        public override string ToString() => ToHex();

        private static ulong Read(byte[] s, int o)
        {
            ulong v = 0;
            for (int i = 0; i < 8; i++) v = (v << 8) | s[o + i];
            return v;
        }

        private static void Write(byte[] s, int o, ulong v)
        {
            for (int i = 7; i >= 0; i--) { s[o + i] = (byte)v; v >>= 8; }
        }
    }

    /// <summary>The hash of a package: a tag, then every file as its path and bytes, in path order.</summary>
    public static class PackageHash
    {
        public static Hash32 Of(string tag, IReadOnlyDictionary<string, byte[]> files)
        {
            var paths = new List<string>(files.Keys);
            return Of(tag, paths, p => files[p]);
        }

        public static Hash32 Of(string tag, Dictionary<string, byte[]> files) => Of(tag, (IReadOnlyDictionary<string, byte[]>)files);

        public static Hash32 Of(string tag, List<string> paths, Func<string, byte[]> read)
        {
            var sorted = new List<string>(paths);
            sorted.Sort(StringComparer.Ordinal);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            sha.AppendData(Encoding.UTF8.GetBytes(tag ?? ""));
            var len = new byte[8];
            foreach (string path in sorted)
            {
                byte[] name = Encoding.UTF8.GetBytes(path);
                byte[] data = read(path) ?? Array.Empty<byte>();
                BitConverter.TryWriteBytes(len, (long)name.Length); sha.AppendData(len); sha.AppendData(name);
                BitConverter.TryWriteBytes(len, (long)data.Length); sha.AppendData(len); sha.AppendData(data);
            }
            return new Hash32(sha.GetHashAndReset());
        }

        public static Hash32 OfBytes(byte[] bytes) => new Hash32(SHA256.HashData(bytes ?? Array.Empty<byte>()));
    }
}
