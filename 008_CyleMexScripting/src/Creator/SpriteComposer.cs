using System.Collections.Generic;

namespace CyleMex.Scripting.Creator
{
    /// <summary>
    /// Layers the character's parts into one picture, recoloring key-colored pixels with the
    /// swatch ramps the recipe picks; every other pixel keeps its own color.
    /// </summary>
    public static class SpriteComposer
    {
        /// <summary>The part added without a pick; every other layer is drawn as layer/id.</summary>
        public const string HeadPart = "head";

        /// <summary>
        /// Which parts this recipe's picks ask for, in layer order. A layer the recipe
        /// leaves out contributes nothing, so one catalog draws every body plan.
        /// </summary>
        public static List<string> PartsOf(CreatorCatalog c, CharacterRecipe r)
        {
            var parts = new List<string>();
            foreach (var layer in c.Layers)
            {
                // The head is drawn whether or not the recipe picks it.
                if (layer == HeadPart) { parts.Add(HeadPart); continue; }
                // An empty or missing pick leaves that layer out.
                if (r.Look.TryGetValue(layer, out var id) && !string.IsNullOrEmpty(id))
                    parts.Add(layer + "/" + id);
            }
            return parts;
        }

        /// <summary>The four recolored channels, in the order <see cref="KeyOf"/> numbers them.</summary>
        public static readonly IReadOnlyList<string> Channels = new[] { "skin", "main", "hair", "accent" };

        /// <summary>
        /// One full sheet from this recipe's picks, parts in layer order. A part can be null
        /// and is simply skipped.
        /// </summary>
        public static byte[] Compose(CreatorCatalog c, CharacterRecipe r, System.Func<string, PngDecoder.Image> part)
            => Compose(c, r, part, 0, 0, c.SheetWidth, c.SheetHeight);

        /// <summary>
        /// One frame of the same picture: the sheet cut to a FrameWidth × FrameHeight rectangle at
        /// (col, row).
        /// </summary>
        public static byte[] ComposeFrame(CreatorCatalog c, CharacterRecipe r,
            System.Func<string, PngDecoder.Image> part, int col, int row)
            => Compose(c, r, part, col * c.FrameWidth, row * c.FrameHeight, c.FrameWidth, c.FrameHeight);

        private static byte[] Compose(CreatorCatalog c, CharacterRecipe r,
            System.Func<string, PngDecoder.Image> part, int x0, int y0, int w, int h)
        {
            var dst = new byte[w * h * 4];
            var ramp = Ramps(c, r);
            foreach (var id in PartsOf(c, r))
            {
                var img = part(id);
                if (img?.Rgba == null) continue;
                // Clipped to the part image, so a part smaller than the sheet or frame leaves the
                // rest transparent; a frame wholly outside gives zero or negative counts and draws
                // nothing.
                int cols = System.Math.Min(w, img.Width - x0);
                int rows = System.Math.Min(h, img.Height - y0);
                for (int j = 0; j < rows; j++)
                    for (int i = 0; i < cols; i++)
                    {
                        int si = ((y0 + j) * img.Width + x0 + i) * 4;
                        // Fully transparent source pixels leave the destination unchanged.
                        byte a = img.Rgba[si + 3]; if (a == 0) continue;
                        byte tr = img.Rgba[si], tg = img.Rgba[si + 1], tb = img.Rgba[si + 2];
                        // A key color whose channel has no swatch at all keeps its raw key color.
                        if (KeyOf(tr, tg, tb, out int ch, out int tone) && ramp[ch] != null)
                        {
                            var col = ramp[ch][tone];
                            tr = col.R; tg = col.G; tb = col.B;
                        }
                        // Later parts are composited over earlier ones, so layer order decides
                        // which part shows on top.
                        Over(dst, (j * w + i) * 4, tr, tg, tb, a);
                    }
            }
            return dst;
        }

        /// <summary>The ramp each channel resolves to, falling back to its first swatch.</summary>
        private static IReadOnlyList<Rgb>[] Ramps(CreatorCatalog c, CharacterRecipe r)
        {
            var ramps = new IReadOnlyList<Rgb>[Channels.Count];
            for (int ch = 0; ch < Channels.Count; ch++)
            {
                var name = Channels[ch];
                var sw = r.Look.TryGetValue(name, out var id) ? c.SwatchOf(name, id) : null;
                // An unknown or missing pick uses the channel's first swatch; with no swatches the
                // channel stays null.
                sw = sw ?? (c.SwatchesFor(name).Count > 0 ? c.SwatchesFor(name)[0] : null);
                ramps[ch] = sw?.Ramp;
            }
            return ramps;
        }

        /// <summary>Which key color an RGBA reads as, and at which tone.</summary>
        public static bool KeyOf(byte r, byte g, byte b, out int channel, out int tone)
        {
            int v;
            if (g == 0 && b == 0 && r > 0)      { channel = 0; v = r; }
            else if (r == 0 && b == 0 && g > 0) { channel = 1; v = g; }
            else if (r == 0 && g == 0 && b > 0) { channel = 2; v = b; }
            else if (g == 0 && r == b && r > 0) { channel = 3; v = r; }
            else { channel = tone = -1; return false; }
            // Tone is (v - 40) / 40 rounded and held to 0..5; for example 120 gives 2, and 40 or
            // less gives 0. The swatch ramp must hold at least six colors.
            tone = System.Math.Max(0, System.Math.Min(5, (int)System.Math.Round((v - 40) / 40.0)));
            return true;
        }

        private static void Over(byte[] dst, int i, byte r, byte g, byte b, byte a)
        {
            int da = dst[i + 3];
            // An opaque source or an empty destination is copied straight, skipping the blend.
            if (a == 255 || da == 0) { dst[i] = r; dst[i + 1] = g; dst[i + 2] = b; dst[i + 3] = a; return; }
            // Standard source-over blending on straight, not premultiplied, alpha; o is the
            // resulting alpha as a fraction, never zero here because da is nonzero.
            double sa = a / 255.0, ia = da / 255.0, o = sa + ia * (1 - sa);
            dst[i]     = (byte)System.Math.Round((r * sa + dst[i] * ia * (1 - sa)) / o);
            dst[i + 1] = (byte)System.Math.Round((g * sa + dst[i + 1] * ia * (1 - sa)) / o);
            dst[i + 2] = (byte)System.Math.Round((b * sa + dst[i + 2] * ia * (1 - sa)) / o);
            dst[i + 3] = (byte)System.Math.Round(o * 255.0);
        }
    }
}
