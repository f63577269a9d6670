using System;
using System.IO;

namespace CyleMex.Scripting {
    /// What a game-type archive brought in, so a summary can show what came in rather than just
    /// saying "ok".
    public sealed class GameTypeSummary {
        /// Numbers in the archive's tuning files that overrode a default.
        public int TuningChanges;
        /// Scripts in the archive.
        public int LuaFiles;
        /// Data files that are not tuning.
        public int JsonFiles;
        /// Images in the archive.
        public int ImageFiles;
        /// 3D models in the archive.
        public int ModelFiles;
        /// Files removed.
        public int Removed;
        /// Size of the archive in bytes.
        public int ArchiveBytes;
        /// The files that were added.
        public readonly System.Collections.Generic.List<string> Added = new System.Collections.Generic.List<string>();
        /// The individual numbers that changed.
        public readonly System.Collections.Generic.List<string> Overridden = new System.Collections.Generic.List<string>();
        /// True when the game type ships images or models.
        public bool HasArt { get { return this.ImageFiles > 0 || this.ModelFiles > 0; } }
        /// True when the game type ships scripts.
        public bool HasScripts { get { return this.LuaFiles > 0; } }
        /// A one-line description of what changed. Art counts as a change in its own right.
        public string ChangesLine() {
            System.Collections.Generic.List<string> bits = new System.Collections.Generic.List<string>();
            if (this.TuningChanges > 0) { bits.Add(this.TuningChanges == 1 ? "1 number" : this.TuningChanges.ToString() + " numbers"); }
            if (this.LuaFiles > 0) { bits.Add(this.LuaFiles == 1 ? "1 script" : this.LuaFiles.ToString() + " scripts"); }
            int data = this.JsonFiles;
            if (data > 0) { bits.Add(data == 1 ? "1 data file" : data.ToString() + " data files"); }
            if (this.ImageFiles > 0) { bits.Add(this.ImageFiles == 1 ? "1 image" : this.ImageFiles.ToString() + " images"); }
            if (this.ModelFiles > 0) { bits.Add(this.ModelFiles == 1 ? "1 3D model" : this.ModelFiles.ToString() + " 3D models"); }
            // Added files that are neither images nor models, counted once under "new files".
            int loose = this.Added.Count - this.ImageFiles - this.ModelFiles;
            if (loose > 0) { bits.Add(loose == 1 ? "1 new file" : loose.ToString() + " new files"); }
            if (this.Removed > 0) { bits.Add(this.Removed.ToString() + " removed"); }
            // The parts are joined with a middle dot. With nothing to report the line reads "no
            // changes".
            return bits.Count > 0 ? string.Join(" · ", bits) : "no changes";
        }
    }

    // ----- PNG decoding ---------------------------------------------------------------------------
    /// <summary>
    /// A small PNG decoder, so the game can read a game type's image assets itself.
    ///
    /// <para>Greyscale, greyscale+alpha, RGB, RGBA and indexed images are handled; 16-bit samples
    /// and interlacing are refused rather than silently mishandled. Decoding is bounded by the
    /// declared size, so a hostile header cannot make us allocate the earth.</para>
    /// </summary>
    public static class PngDecoder {
        public sealed class Image {
            /// <summary>Width in pixels.</summary>
            public int Width;
            /// <summary>Height in pixels.</summary>
            public int Height;
            /// RGBA, 4 bytes per pixel, row-major, top row first.
            public byte[] Rgba;
        }

        public struct Header {
            /// <summary>Width in pixels.</summary>
            public int Width;
            /// <summary>Height in pixels.</summary>
            public int Height;
            /// <summary>Bits per sample.</summary>
            public int BitDepth;
            /// <summary>RGBA = 6, RGB = 2, indexed = 3, grey = 0, grey+alpha = 4.</summary>
            public int ColorType;
            /// <summary>Interlaced (Adam7). Not supported.</summary>
            public bool Interlaced;
        }

        /// <summary>The eight bytes every PNG begins with.</summary>
        private const int SignatureLength = 8;

        /// <summary>True when the bytes start with the PNG signature.</summary>
        public static bool LooksLikePng(byte[] bytes) {
            // The fixed eight-byte signature defined by the PNG standard.
            return bytes != null && bytes.Length >= SignatureLength
                && bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71
                && bytes[4] == 13 && bytes[5] == 10 && bytes[6] == 26 && bytes[7] == 10;
        }

        /// <summary>Reads the header without decompressing the image — cheap enough to run over
        /// every file an archive holds before deciding whether any of it is too big.</summary>
        public static Header? ReadHeader(byte[] png, int maxWidth, int maxHeight, out string error) {
            error = null;
            if (!LooksLikePng(png)) { error = "not a PNG file"; return null; }
            int pos = SignatureLength;
            // A fresh table is built on each call. Decode builds another for its own walk.
            uint[] crc = BuildCrcTable();
            string type;
            int start;
            int length;
            if (!NextChunk(png, crc, ref pos, out type, out start, out length, out error)) { return null; }
            if (type != "IHDR" || length != 13) { error = "the PNG does not start with its header"; return null; }
            Header h = new Header {
                Width = ReadInt(png, start),
                Height = ReadInt(png, start + 4),
                BitDepth = png[start + 8],
                ColorType = png[start + 9],
                Interlaced = png[start + 12] != 0
            };
            if (h.Width <= 0 || h.Height <= 0 || h.Width > maxWidth || h.Height > maxHeight) {
                // Math.Max keeps a width read above 2^31, which is negative as an int, from
                // showing as a negative number.
                error = string.Format("the image is {0}×{1}; at most {2}×{3}",
                    Math.Max(0, h.Width), Math.Max(0, h.Height), maxWidth, maxHeight);
                return null;
            }
            // Bytes 10 and 11 of IHDR must both be 0, the only compression and filter methods
            // defined.
            if (png[start + 10] != 0 || png[start + 11] != 0) {
                error = "unknown PNG compression or filter method";
                return null;
            }
            if (h.Interlaced) {
                error = "interlaced PNGs are not supported (save it without interlacing)";
                return null;
            }
            if (!Supported(h.ColorType, h.BitDepth)) {
                error = h.BitDepth == 16
                    ? "16-bit PNGs are not supported (save it as 8-bit)"
                    : string.Format("unsupported PNG format (colour type {0}, {1}-bit)", h.ColorType, h.BitDepth);
                return null;
            }
            return h;
        }

        private static bool Supported(int colorType, int bitDepth) {
            switch (colorType) {
                case 0: return bitDepth == 1 || bitDepth == 2 || bitDepth == 4 || bitDepth == 8;
                case 3: return bitDepth == 1 || bitDepth == 2 || bitDepth == 4 || bitDepth == 8;
                case 2: case 4: case 6: return bitDepth == 8;
                default: return false;
            }
        }

        /// <summary>Decodes a PNG to RGBA. Every failure says what was wrong with the file.</summary>
        public static Image Decode(byte[] png, int maxWidth, int maxHeight, out string error) {
            // A malformed file can still make the decompressor or an index throw, so the whole
            // decode degrades to "this file is not a picture" rather than taking the game down.
            try {
                return DecodeChecked(png, maxWidth, maxHeight, out error);
            } catch (Exception e) when (e is InvalidDataException || e is IOException || e is IndexOutOfRangeException || e is ArgumentException || e is OverflowException) {
                error = "the PNG is damaged: " + e.Message;
                return null;
            }
        }

        private static Image DecodeChecked(byte[] png, int maxWidth, int maxHeight, out string error) {
            Header? maybeH = ReadHeader(png, maxWidth, maxHeight, out error);
            if (maybeH == null) { return null; }
            Header h = maybeH.Value;

            // An indexed pixel is a single sample, its palette index.
            int channels = h.ColorType == 2 ? 3 : h.ColorType == 4 ? 2 : h.ColorType == 6 ? 4 : 1; // 3 = index (1 sample/pixel)
            int bitsPerPixel = channels * h.BitDepth;
            // Rounds up to whole bytes: 3 pixels at 4 bits is 12 bits, which becomes 2 bytes.
            int rowBytes = (int)(((long)h.Width * bitsPerPixel + 7) / 8);
            // Each row carries one filter byte ahead of its pixels. For example, 5 rows of a
            // 3-pixel 4-bit greyscale image give rowBytes 2 and expected 5 × 3 = 15.
            long expected = (long)h.Height * (1 + rowBytes);

            // Walk the chunks once, collecting the ones that say how to read pixels
            // (PLTE, tRNS, IDAT) while checking the structure as we go.
            uint[] crc = BuildCrcTable();
            byte[] palette = null;
            byte[] paletteAlpha = null;
            int[] key = null;                 // the one transparent colour for greyscale/RGB
            System.IO.MemoryStream data = new System.IO.MemoryStream();
            int pos = SignatureLength;
            bool first = true, idatStarted = false, idatDone = false, ended = false;
            while (!ended) {
                string type;
                int at, length;
                if (!NextChunk(png, crc, ref pos, out type, out at, out length, out error)) { return null; }
                // The first chunk is IHDR, which ReadHeader has already checked, so the loop
                // starts with the second.
                if (first) { first = false; continue; }
                switch (type) {
                    case "IHDR": error = "the PNG has a second header"; return null;
                    case "PLTE":
                        // A palette holds whole RGB triples, at most 256 of them (768 bytes), and
                        // must come before the image data.
                        if (length % 3 != 0 || length == 0 || length > 768 || idatStarted) { error = "the PNG palette is malformed"; return null; }
                        palette = new byte[length];
                        Buffer.BlockCopy(png, at, palette, 0, length);
                        break;
                    case "tRNS":
                        if (h.ColorType == 3) {
                            // Indexed transparency has at most one alpha per palette entry. A
                            // shorter table leaves the later entries opaque.
                            if (length > 256) { error = "the PNG transparency is malformed"; return null; }
                            paletteAlpha = new byte[length];
                            Buffer.BlockCopy(png, at, paletteAlpha, 0, length);
                        } else if (h.ColorType == 0 && length == 2) {
                            // The key is a raw sample value and is compared before greyscale is
                            // scaled to 0–255.
                            key = new[] { ReadU16(png, at) };
                        } else if (h.ColorType == 2 && length == 6) {
                            key = new[] { ReadU16(png, at), ReadU16(png, at + 2), ReadU16(png, at + 4) };
                        }
                        break;
                    case "IDAT":
                        if (idatDone) { error = "the PNG's image data is split by other chunks"; return null; }
                        idatStarted = true;
                        data.Write(png, at, length);
                        break;
                    case "IEND": ended = true; break;
                    default:
                        // An ancillary chunk (lowercase first letter) is safe to skip.
                        if (char.IsUpper(type[0])) { error = "the PNG has an unknown required chunk '" + type + "'"; return null; }
                        break;
                }
                // Once any other chunk follows IDAT, a later IDAT is rejected, because all IDAT
                // chunks must be consecutive.
                if (idatStarted && type != "IDAT") { idatDone = true; }
            }
            if (!idatStarted) { error = "the PNG has no image data"; return null; }
            if (h.ColorType == 3 && palette == null) { error = "the indexed PNG has no palette"; return null; }

            byte[] raw = Inflate(data.ToArray(), expected, out error);
            if (raw == null) { return null; }
            // Filters work on whole bytes, so sub-byte depths use a one-byte distance: 1-bit
            // greyscale gives 0, which is raised to 1. This must run before ToRgba, which reads
            // reconstructed bytes.
            if (!Unfilter(raw, h.Height, rowBytes, Math.Max(1, channels * h.BitDepth / 8), out error)) { return null; }

            byte[] rgba = ToRgba(raw, h, rowBytes, palette, paletteAlpha, key);
            return new Image { Width = h.Width, Height = h.Height, Rgba = rgba };
        }

        // ----- zlib / deflate ---------------------------------------------------------------------

        /// <summary>
        /// zlib is a two-byte header, the deflate stream, and an Adler-32 check of what was
        /// decompressed. The framework wants raw deflate, so the header is stepped over (and
        /// verified) and the result is checked against the size the image header promised.
        /// </summary>
        private static byte[] Inflate(byte[] zlib, long expected, out string error) {
            error = null;
            // Byte 0 must name deflate (method 8) with a window of at most 32K, the two header
            // bytes together must be a multiple of 31, and the preset-dictionary bit must be
            // clear. The framework's raw inflater cannot take one.
            if (zlib.Length < 2 || (zlib[0] & 0x0F) != 8 || (zlib[0] >> 4) > 7
                || (zlib[0] * 256 + zlib[1]) % 31 != 0 || (zlib[1] & 0x20) != 0) {
                error = "the PNG's image data is not a plain zlib stream";
                return null;
            }
            // Keeps a single array below 1 GiB, however large the header limits are.
            if (expected > (1 << 30) - 1) { error = "the image is too large"; return null; }
            byte[] output = new byte[expected];
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(zlib, 2, zlib.Length - 2, false))
            using (System.IO.Compression.DeflateStream inflater =
                new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress)) {
                int got = 0;
                // A read can return fewer bytes than asked, so the loop keeps going until full or
                // until the stream ends.
                while (got < output.Length) {
                    int n = inflater.Read(output, got, output.Length - got);
                    if (n <= 0) { break; }
                    got += n;
                }
                if (got < output.Length) { error = "the PNG's image data is truncated"; return null; }
                byte[] extra = new byte[1];
                // Reading one byte past the promised size tells a stream that merely filled the
                // buffer apart from one with data left over.
                if (inflater.Read(extra, 0, 1) > 0) { error = "the PNG has more image data than its size"; return null; }
            }
            return output;
        }

        // ----- row filters --------------------------------------------------------------------------

        /// <summary>
        /// Reverses the per-row filters in place: each row's first byte names the filter, and the
        /// rest is the row minus a prediction made from already-reconstructed neighbours, so the
        /// loop only needs the reconstructed row above.
        /// </summary>
        private static bool Unfilter(byte[] raw, int height, int rowBytes, int bpp, out string error) {
            error = null;
            int stride = rowBytes + 1;
            for (int y = 0; y < height; y++) {
                int rowStart = y * stride;
                int filter = raw[rowStart];
                int p = rowStart + 1;
                // Offset of the previous row's data, already reconstructed. -1 on the top row
                // means every "up" value is zero.
                int prior = y == 0 ? -1 : (y - 1) * stride + 1;
                switch (filter) {
                    case 0: break;                                                      // none
                    case 1:                                                             // sub
                        // The first bpp bytes have no left neighbour, so under Sub they already
                        // hold their final value.
                        for (int x = bpp; x < rowBytes; x++) { raw[p + x] = (byte)(raw[p + x] + raw[p + x - bpp]); }
                        break;
                    case 2:                                                             // up
                        // Up on the top row adds zero, so that row is left as it is.
                        if (prior >= 0) {
                            for (int x = 0; x < rowBytes; x++) { raw[p + x] = (byte)(raw[p + x] + raw[prior + x]); }
                        }
                        break;
                    case 3:                                                             // average
                        for (int x = 0; x < rowBytes; x++) {
                            int left = x >= bpp ? raw[p + x - bpp] : 0;
                            int up = prior >= 0 ? raw[prior + x] : 0;
                            // The average uses integer halving, matching the encoder's (left + up)
                            // / 2 on non-negative values.
                            raw[p + x] = (byte)(raw[p + x] + ((left + up) >> 1));
                        }
                        break;
                    case 4:                                                             // paeth
                        for (int x = 0; x < rowBytes; x++) {
                            int left = x >= bpp ? raw[p + x - bpp] : 0;
                            int up = prior >= 0 ? raw[prior + x] : 0;
                            int up_left = prior >= 0 && x >= bpp ? raw[prior + x - bpp] : 0;
                            raw[p + x] = (byte)(raw[p + x] + Paeth(left, up, up_left));
                        }
                        break;
                    default:
                        error = string.Format("the PNG uses an unknown row filter {0}", filter);
                        return false;
                }
            }
            return true;
        }

        /// <summary>The Paeth predictor from the PNG specification — whichever of the left,
        /// above and upper-left neighbours is closest to left + above - upper-left.</summary>
        private static int Paeth(int a, int b, int c) {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            // Ties go to a, then b, then c. The encoder's copy must keep this order or filtered
            // rows will not round-trip.
            if (pa <= pb && pa <= pc) { return a; }
            return pb <= pc ? b : c;
        }

        // ----- colour conversion ----------------------------------------------------------------

        /// <summary>
        /// Reads each pixel out of the de-filtered rows and produces RGBA. Sub-byte samples
        /// (1/2/4-bit greyscale and palette images) are unpacked one pixel at a time.
        /// </summary>
        private static byte[] ToRgba(byte[] raw, Header h, int rowBytes, byte[] palette, byte[] paletteAlpha, int[] key) {
            byte[] rgba = new byte[(long)h.Width * h.Height * 4];
            int stride = rowBytes + 1;
            // The largest sample at this depth: 2-bit gives 3, so a value of 2 scales to 2 × 255 /
            // 3 = 170.
            int max = (1 << h.BitDepth) - 1;
            for (int y = 0; y < h.Height; y++) {
                int at = y * stride + 1;
                // Output offset for the start of the row, 4 bytes per pixel and no filter byte.
                int o = y * h.Width * 4;
                for (int x = 0; x < h.Width; x++) {
                    byte r, g, b;
                    byte a = 255;
                    switch (h.ColorType) {
                        case 0: {                                  // greyscale
                            int v = Sample(raw, at, x, h.BitDepth);
                            int grey = v * 255 / max;
                            r = g = b = (byte)grey;
                            if (key != null && v == key[0]) { a = 0; }
                            break;
                        }
                        case 2: {                                  // RGB
                            int p = at + x * 3;
                            r = raw[p]; g = raw[p + 1]; b = raw[p + 2];
                            if (key != null && r == key[0] && g == key[1] && b == key[2]) { a = 0; }
                            break;
                        }
                        case 3: {                                  // indexed
                            int index = Sample(raw, at, x, h.BitDepth);
                            int c = index * 3;
                            // An index past the end of the palette becomes black rather than
                            // throwing.
                            if (c + 2 < palette.Length) { r = palette[c]; g = palette[c + 1]; b = palette[c + 2]; }
                            else { r = g = b = 0; }
                            if (paletteAlpha != null && index < paletteAlpha.Length) { a = paletteAlpha[index]; }
                            break;
                        }
                        case 4: {                                  // greyscale + alpha
                            int p = at + x * 2;
                            r = g = b = raw[p];
                            a = raw[p + 1];
                            break;
                        }
                        default: {                                 // RGBA
                            int p = at + x * 4;
                            r = raw[p]; g = raw[p + 1]; b = raw[p + 2]; a = raw[p + 3];
                            break;
                        }
                    }
                    rgba[o] = r; rgba[o + 1] = g; rgba[o + 2] = b; rgba[o + 3] = a;
                    o += 4;
                }
            }
            return rgba;
        }

        /// <summary>Reads sample x of a row for the 1/2/4/8-bit sample depths.</summary>
        private static int Sample(byte[] raw, int row, int x, int bits) {
            if (bits == 8) { return raw[row + x]; }
            int bit = x * bits;
            int b = raw[row + (bit >> 3)];
            // Samples are packed with the most significant bits first. For bits = 2 and x = 5, bit
            // 10 lies in byte 1 with shift 8 − 2 − 2 = 4.
            int shift = 8 - bits - (bit & 7);
            return (b >> shift) & ((1 << bits) - 1);
        }

        // ----- chunks ---------------------------------------------------------------------------

        /// <summary>
        /// Steps from one chunk to the next, checking the declared length fits in what was
        /// supplied and that the CRC32 over type+data matches — a flipped byte anywhere in the
        /// file is caught here, not as a mysteriously wrong colour later.
        /// </summary>
        private static bool NextChunk(byte[] png, uint[] crcTable, ref int pos, out string type,
                                      out int dataStart, out int length, out string error) {
            type = null; dataStart = 0; length = 0; error = null;
            if (png.Length - pos < 12) { error = "the PNG ends early"; return false; }
            uint len = (uint)ReadInt(png, pos);
            // Both sides are widened to long, so a declared length with the top bit set counts as
            // huge and is refused here instead of turning negative when cast to int below. The
            // twelve bytes are the length, type and CRC around the data.
            if (len > png.Length - pos - 12) { error = "a PNG chunk runs past the end of the file"; return false; }
            length = (int)len;
            char[] name = new char[4];
            for (int i = 0; i < 4; i++) {
                byte b = png[pos + 4 + i];
                // Chunk names are ASCII letters only, which is also what lets the parser test case
                // on the first letter as a flag.
                if (!((b >= 65 && b <= 90) || (b >= 97 && b <= 122))) { error = "a PNG chunk has a bad name"; return false; }
                name[i] = (char)b;
            }
            type = new string(name);
            dataStart = pos + 8;
            uint crc = Crc(png, pos + 4, length + 4, crcTable);
            // The stored CRC is read as a signed int, so the computed uint is cast to compare the
            // same 32 bits.
            if (ReadInt(png, dataStart + length) != (int)crc) {
                error = "the PNG's '" + type + "' chunk is damaged (bad CRC)";
                return false;
            }
            pos = dataStart + length + 4;
            return true;
        }

        private static int ReadInt(byte[] b, int i) {
            return (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
        }

        private static int ReadU16(byte[] b, int i) {
            return (b[i] << 8) | b[i + 1];
        }

        // ----- CRC32 ----------------------------------------------------------------------------

        /// <summary>CRC32 over a run of bytes, using a table built once per decode.</summary>
        private static uint Crc(byte[] bytes, int start, int count, uint[] table) {
            uint crc = 0xFFFFFFFFu;
            for (int i = start; i < start + count; i++) {
                crc = table[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFFu;
        }

        private static uint[] BuildCrcTable() {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++) {
                uint c = n;
                for (int k = 0; k < 8; k++) {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }
    }

    // ----- PNG encoding ---------------------------------------------------------------------------
    /// <summary>
    /// A small PNG ENCODER, mirroring <see cref="PngDecoder"/>.
    /// </summary>
    public static class PngEncoder {
        /// <summary>
        /// Built once and shared by every encode.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyList<uint> CrcTable = MakeCrcTable();

        /// <summary>
        /// Encodes RGBA pixels as an 8-bit PNG: indexed when the image has 256 colours or fewer,
        /// truecolour + alpha otherwise. <paramref name="rgba"/> is 4 bytes per pixel, row-major
        /// with the TOP row first.
        /// </summary>
        public static byte[] Encode(int width, int height, byte[] rgba) {
            if (width <= 0 || height <= 0) { throw new System.ArgumentException("an image needs a size"); }
            // Each pixel is four bytes, R, G, B, A, with rows from the top down.
            if (rgba == null || rgba.Length != width * height * 4) {
                throw new System.ArgumentException("expected 4 bytes for each pixel");
            }
            using (System.IO.MemoryStream png = new System.IO.MemoryStream()) {
                byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
                png.Write(signature, 0, signature.Length);

                // Indexed when the colours fit a palette, truecolour otherwise.
                System.Collections.Generic.List<uint> palette;
                byte[] indices;
                if (TryPalette(rgba, out palette, out indices)) {
                    WriteIndexed(png, width, height, palette, indices);
                } else {
                    WriteTruecolour(png, width, height, rgba);
                }
                // IEND carries no data, only its length, type and CRC.
                Chunk(png, "IEND", System.Array.Empty<byte>());
                return png.ToArray();
            }
        }

        /// <summary>
        /// Collects the distinct colours (every fully transparent pixel counts as one) and each
        /// pixel's index into them; fails past 256. Translucent entries are moved to the front so
        /// the tRNS chunk can stop at the last of them.
        /// </summary>
        private static bool TryPalette(byte[] rgba, out System.Collections.Generic.List<uint> palette, out byte[] indices) {
            palette = new System.Collections.Generic.List<uint>();
            indices = new byte[rgba.Length / 4];
            System.Collections.Generic.Dictionary<uint, int> seen = new System.Collections.Generic.Dictionary<uint, int>();
            for (int p = 0, i = 0; p < rgba.Length; p += 4, i++) {
                // Every fully transparent pixel maps to 0, so transparent pixels with different
                // RGB share one entry.
                uint colour = rgba[p + 3] == 0 ? 0u
                    : ((uint)rgba[p] << 24) | ((uint)rgba[p + 1] << 16) | ((uint)rgba[p + 2] << 8) | rgba[p + 3];
                int index;
                if (!seen.TryGetValue(colour, out index)) {
                    // Checked before adding, so exactly 256 distinct colours still fit.
                    if (palette.Count == 256) { return false; }
                    index = palette.Count;
                    palette.Add(colour);
                    seen[colour] = index;
                }
                indices[i] = (byte)index;
            }
            System.Collections.Generic.List<int> order = new System.Collections.Generic.List<int>();
            // Entries with alpha below 255 go first and opaque ones after, each group keeping its
            // first-seen order.
            for (int i = 0; i < palette.Count; i++) { if ((palette[i] & 0xFF) < 255) { order.Add(i); } }
            for (int i = 0; i < palette.Count; i++) { if ((palette[i] & 0xFF) == 255) { order.Add(i); } }
            byte[] remap = new byte[palette.Count];
            System.Collections.Generic.List<uint> sorted = new System.Collections.Generic.List<uint>(palette.Count);
            for (int n = 0; n < order.Count; n++) {
                remap[order[n]] = (byte)n;
                sorted.Add(palette[order[n]]);
            }
            // Rewrites each pixel's index to the entry's new position after sorting.
            for (int i = 0; i < indices.Length; i++) { indices[i] = remap[indices[i]]; }
            palette = sorted;
            return true;
        }

        /// <summary>
        /// PNG color type 3 (indexed): an 8-bit PLTE chunk and a tRNS chunk for the alpha. Chosen
        /// whenever the art has 256 colours or fewer.
        /// </summary>
        private static void WriteIndexed(System.IO.Stream png, int width, int height,
                                         System.Collections.Generic.List<uint> palette, byte[] indices) {
            Chunk(png, "IHDR", Header(width, height, 8, 3));
            byte[] plte = new byte[palette.Count * 3];
            int translucent = 0;
            for (int i = 0; i < palette.Count; i++) {
                plte[i * 3] = (byte)(palette[i] >> 24);
                plte[i * 3 + 1] = (byte)(palette[i] >> 16);
                plte[i * 3 + 2] = (byte)(palette[i] >> 8);
                // Because translucent entries were sorted to the front, this ends up as the count
                // of translucent entries, so tRNS covers exactly them.
                if ((palette[i] & 0xFF) != 255) { translucent = i + 1; }
            }
            Chunk(png, "PLTE", plte);
            if (translucent > 0) {
                byte[] trns = new byte[translucent];
                for (int i = 0; i < translucent; i++) { trns[i] = (byte)(palette[i] & 0xFF); }
                Chunk(png, "tRNS", trns);
            }
            // Indexed rows are stored with filter type 0 (none): each row is a zero byte followed
            // by the indices.
            byte[] scan = new byte[height * (width + 1)];
            for (int y = 0; y < height; y++) {
                scan[y * (width + 1)] = 0;
                System.Buffer.BlockCopy(indices, y * width, scan, y * (width + 1) + 1, width);
            }
            Chunk(png, "IDAT", Zlib(scan));
        }

        /// <summary>
        /// Truecolour+alpha, for art with more colours than an indexed PNG can hold. Each row gets
        /// whichever of the five filters leaves the smallest sum of residuals.
        /// </summary>
        private static void WriteTruecolour(System.IO.Stream png, int width, int height, byte[] rgba) {
            Chunk(png, "IHDR", Header(width, height, 8, 6));
            int stride = width * 4;
            byte[] scan = new byte[height * (stride + 1)];
            byte[] current = new byte[stride];
            byte[] best = new byte[stride];
            for (int y = 0; y < height; y++) {
                int choice = 0;
                long bestScore = long.MaxValue;
                for (int type = 0; type <= 4; type++) {
                    long score = 0;
                    for (int k = 0; k < stride; k++) {
                        byte raw = rgba[y * stride + k];
                        int left = k >= 4 ? rgba[y * stride + k - 4] : 0;
                        int up = y > 0 ? rgba[(y - 1) * stride + k] : 0;
                        int upLeft = k >= 4 && y > 0 ? rgba[(y - 1) * stride + k - 4] : 0;
                        int predicted;
                        switch (type) {
                            case 0: predicted = 0; break;
                            case 1: predicted = left; break;
                            case 2: predicted = up; break;
                            // Integer division here matches the decoder's shift for these
                            // non-negative sums.
                            case 3: predicted = (left + up) / 2; break;
                            default: predicted = Paeth(left, up, upLeft); break;
                        }
                        // The residual wraps modulo 256, as the decoder's addition does.
                        byte filtered = (byte)(raw - predicted);
                        current[k] = filtered;
                        // The residual is scored as a signed byte's magnitude, so 250 counts as 6,
                        // not 250.
                        score += filtered < 128 ? filtered : 256 - filtered;
                    }
                    // Strict less-than keeps the lowest filter type on a tie.
                    if (score < bestScore) {
                        bestScore = score;
                        choice = type;
                        System.Buffer.BlockCopy(current, 0, best, 0, stride);
                    }
                }
                scan[y * (stride + 1)] = (byte)choice;
                System.Buffer.BlockCopy(best, 0, scan, y * (stride + 1) + 1, stride);
            }
            Chunk(png, "IDAT", Zlib(scan));
        }

        // ----- filters -----------------------------------------------------------------------

        /// <summary>The Paeth predictor from the PNG spec: whichever of the left, above and
        /// upper-left neighbours is closest to left + above - upper-left.</summary>
        private static int Paeth(int a, int b, int c) {
            int p = a + b - c;
            int pa = System.Math.Abs(p - a), pb = System.Math.Abs(p - b), pc = System.Math.Abs(p - c);
            return (pa <= pb && pa <= pc) ? a : (pb <= pc ? b : c);
        }

        // ----- chunks and compression ----------------------------------------------------------------

        private static byte[] Header(int width, int height, int bitDepth, int colourType) {
            byte[] ihdr = new byte[13];
            WriteInt(ihdr, 0, width);
            WriteInt(ihdr, 4, height);
            ihdr[8] = (byte)bitDepth;
            ihdr[9] = (byte)colourType;
            // Bytes 10–12 stay zero: the standard compression, the standard filter method, and no
            // interlacing.
            return ihdr;
        }

        /// <summary>Deflate wrapped in the zlib framing PNG expects (with a CMF/FLG header and an
        /// Adler-32 checksum of the uncompressed data).</summary>
        private static byte[] Zlib(byte[] data) {
            byte[] result;
            using (System.IO.MemoryStream deflated = new System.IO.MemoryStream()) {
                // 0x78 0xDA is a zlib header for deflate with a 32K window. 0x78DA = 30938 = 31 ×
                // 998, which passes the multiple-of-31 check the decoder applies.
                deflated.WriteByte(0x78);
                deflated.WriteByte(0xDA);
                using (System.IO.Compression.DeflateStream stream =
                    new System.IO.Compression.DeflateStream(deflated, System.IO.Compression.CompressionLevel.Optimal, true)) {
                    stream.Write(data, 0, data.Length);
                }
                // Adler-32 over the raw bytes, most significant half first.
                uint a = 1, b = 0;
                foreach (byte value in data) {
                    a = (a + value) % 65521;
                    b = (b + a) % 65521;
                }
                byte[] checksum = new byte[4];
                // Adler-32 stores the sum b in the high 16 bits and a in the low 16, big-endian.
                WriteInt(checksum, 0, (int)((b << 16) | a));
                deflated.Write(checksum, 0, 4);
                result = deflated.ToArray();
            }
            return result;
        }

        /// <summary>One PNG chunk: big-endian length, four-character type, data, and a CRC-32
        /// covering the type and data (but not the length).</summary>
        private static void Chunk(System.IO.Stream s, string type, byte[] data) {
            byte[] len = new byte[8];
            WriteInt(len, 0, data.Length);
            // The type is written as its four ASCII bytes. The CRC below starts at byte 4, so it
            // covers type and data but not the length.
            for (int i = 0; i < 4; i++) { len[4 + i] = (byte)type[i]; }
            s.Write(len, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8; i++) { crc = CrcTable[(int)((crc ^ len[i]) & 0xFF)] ^ (crc >> 8); }
            foreach (byte b in data) { crc = CrcTable[(int)((crc ^ b) & 0xFF)] ^ (crc >> 8); }
            byte[] crcBytes = new byte[4];
            WriteInt(crcBytes, 0, (int)(crc ^ 0xFFFFFFFFu));
            s.Write(crcBytes, 0, 4);
        }

        private static void WriteInt(byte[] b, int i, int v) {
            b[i] = (byte)(v >> 24);
            b[i + 1] = (byte)(v >> 16);
            b[i + 2] = (byte)(v >> 8);
            b[i + 3] = (byte)v;
        }

        private static uint[] MakeCrcTable() {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++) {
                uint c = n;
                for (int k = 0; k < 8; k++) { c = (c & 1u) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; }
                table[n] = c;
            }
            return table;
        }
    }
}
