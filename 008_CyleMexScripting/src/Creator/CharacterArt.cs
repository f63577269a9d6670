using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting.Creator
{
    /// <summary>
    /// Character pictures that aren't composed from parts: a picture the player
    /// brought (it becomes the character) and a premade sprite sheet (it takes
    /// the character's place). <see cref="Model"/> also builds the picture's
    /// in-game shape in the "nq-model" format: a voxel mesh, the picture
    /// extruded into a flat slab.
    /// </summary>
    public static class CharacterArt
    {
        /// <summary>The choices, as they're stored (<c>CharacterRecipe.Art</c>).</summary>
        public const string Builtin = "builtin";
        public const string Picture = "picture";
        public const string Sheet = "sheet";

        /// <summary>Largest picture or sheet the reader will unpack, in pixels a side.</summary>
        public const int MaxImportSide = 2048;

        /// <summary>The largest sheet a server will take: at most 1024 wide, 2048 tall.</summary>
        public const int MaxSheetWidth = 1024;
        public const int MaxSheetHeight = 2048;

        /// <summary>Most bytes one texture may take: 512 KiB.</summary>
        public const int MaxSheetBytes = 524288;

        /// <summary>Smallest frame a sprite sheet can be cut into.</summary>
        public const int MinFrame = 16;

        /// <summary>Biggest frame a sprite sheet can be cut into.</summary>
        public const int MaxFrame = 512;

        /// <summary>Biggest side a picture may have.</summary>
        public const int MaxPictureSide = 1024;

        /// <summary>The side in pixels a picture gets at 100% size.</summary>
        public const int PictureSide = 40;

        /// <summary>The size slider's range, as percent of <see cref="PictureSide"/>.</summary>
        public const double MinSize = 60;
        public const double MaxSize = 140;

        /// <summary>How far one arrow press moves the size.</summary>
        public const double SizeStep = 5;

        /// <summary>Picture sides above this are shrunk when kept.</summary>
        public const int MaxKeptSide = 256;

        /// <summary>How different a color can be from the background's and still count as it.</summary>
        private const int BackgroundTolerance = 48;

        /// <summary>The cut-out the player brought, in its own place in <c>sprites/characters/</c>.</summary>
        public static string ImportPath(string id) => "sprites/" + "Characters".ToLowerInvariant() + "/" + id + "_import.png";

        /// <summary>
        /// Picks a picture apart and checks that it's one this creator can use:
        /// PNG, up to the size cap, and not completely see-through. On failure
        /// returns null and fills in <paramref name="problem"/>.
        /// </summary>
        public static PngDecoder.Image Read(byte[] bytes, out string problem)
        {
            problem = null;
            if (bytes == null || bytes.Length == 0)
            {
                problem = "That file is empty.";
                return null;
            }

            if (!PngDecoder.LooksLikePng(bytes))
            {
                // Other formats are recognised by their signatures. JPEG starts with FF D8, GIF
                // with "GIF" and BMP with "BM", and WEBP has "WEBP" at byte 8 after its RIFF
                // header.
                string other = bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? "a JPG picture"
                    : bytes.Length >= 3 && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F' ? "a GIF picture"
                    : bytes.Length >= 2 && bytes[0] == 'B' && bytes[1] == 'M' ? "a BMP picture"
                    : bytes.Length >= 12 && bytes[8] == 'W' && bytes[9] == 'E' && bytes[10] == 'B' && bytes[11] == 'P' ? "a WEBP picture"
                    : null;
                problem = other != null
                    ? $"That's {other}. Open it in Paint, choose Save as > PNG picture, and pick the PNG."
                    : "That file isn't a PNG picture. Save your picture as a PNG and pick that.";
                return null;
            }

            string readProblem;
            // The header is read with no size limit so the message can give the picture's real
            // size; the decode below enforces MaxImportSide. When the header can't be read, Decode
            // reports the problem instead.
            PngDecoder.Header? header = PngDecoder.ReadHeader(bytes, int.MaxValue, int.MaxValue, out readProblem);
            if (header.HasValue && (header.Value.Width > MaxImportSide || header.Value.Height > MaxImportSide))
            {
                problem = $"That picture is {header.Value.Width} x {header.Value.Height}. "
                    + $"Make it at most {MaxImportSide} x {MaxImportSide} (in Paint: Resize) and pick it again.";
                return null;
            }

            PngDecoder.Image img = PngDecoder.Decode(bytes, MaxImportSide, MaxImportSide, out readProblem);
            if (img == null)
            {
                problem = readProblem != null && readProblem.Contains("interlaced")
                    ? "That PNG is saved 'interlaced'. Save it again without that option (Paint does) and pick it again."
                    : $"That PNG can't be read ({readProblem ?? "damaged"}). Save it again and pick it again.";
                return null;
            }

            // This fails only when every pixel has alpha 0; one faint pixel is enough to pass.
            if (!Pixels(img).Any(p => p.Item4 > 0))
            {
                problem = "That picture is completely see-through.";
                return null;
            }

            return img;
        }

        /// <summary>
        /// A picture exactly the built-in sheet's size counts as a sheet;
        /// anything else as a single picture.
        /// </summary>
        public static string ModeFor(CreatorCatalog c, PngDecoder.Image img)
        {
            // Only an exact match of both sides makes a sheet; a sheet a pixel off counts as a
            // picture.
            return img != null && img.Width == c.SheetWidth && img.Height == c.SheetHeight ? Sheet : Picture;
        }

        /// <summary>
        /// Why a premade sheet can't be used, in words a player can act on; null
        /// when it can.
        /// </summary>
        public static string SheetProblem(CreatorCatalog c, PngDecoder.Image img)
        {
            if (img == null)
            {
                return "Pick a sprite sheet first.";
            }

            // Width and height are checked separately: 1024 x 2048 passes, 1025 x 16 doesn't.
            if (img.Width > MaxSheetWidth || img.Height > MaxSheetHeight)
            {
                return $"That sheet is {img.Width} x {img.Height}: "
                    + $"a sheet can be at most {MaxSheetWidth} wide and {MaxSheetHeight} tall "
                    + "(what a server takes). Make its frames smaller, or use fewer per row.";
            }

            if (img.Width < MinFrame || img.Height < MinFrame)
            {
                return $"That sheet is {img.Width} x {img.Height}: too small for even one frame.";
            }

            return null;
        }

        /// <summary>
        /// Why the recipe's frame layout doesn't fit its sheet; null when it does
        /// or when there's no sheet.
        /// </summary>
        public static string LayoutProblem(CharacterRecipe r)
        {
            PngDecoder.Image img = r.ArtImage;
            if (img == null)
            {
                return null;
            }

            // A sheet exactly one frame wide or tall passes.
            if (r.SheetFrameWidth > img.Width || r.SheetFrameHeight > img.Height)
            {
                return $"The frames ({r.SheetFrameWidth} x {r.SheetFrameHeight}) are bigger than the sheet ({img.Width} x {img.Height}).";
            }

            if (r.SheetStunRow > r.SheetRows)
            {
                return $"The stunned row ({r.SheetStunRow}) is past the sheet's last row ({r.SheetRows}).";
            }

            return null;
        }

        /// <summary>
        /// The frame size a sheet seems to be laid out in. A sheet of the
        /// built-in size, or no picture, gets the built-in frame; anything else
        /// is guessed as the largest common square frame that divides it evenly,
        /// falling back to a fifth of its width.
        /// </summary>
        public static (int Width, int Height) GuessFrame(CreatorCatalog c, PngDecoder.Image img)
        {
            if (img == null)
            {
                return (c.FrameWidth, c.FrameHeight);
            }

            // An exact built-in size means the built-in layout, frame and all.
            if (img.Width == c.SheetWidth && img.Height == c.SheetHeight)
            {
                return (c.FrameWidth, c.FrameHeight);
            }

            // The list runs largest first, so the first side that divides both dimensions wins. It
            // reuses MaxKeptSide (256), PictureSide (40) and MinFrame (16) as entries, so changing
            // those constants changes the guesses. A side only fits when it gives at most 16
            // columns and 32 rows. For a 640 x 1024 sheet, 256 down to 160 fail to divide both,
            // and 128 gives 5 x 8 frames.
            foreach (int side in new[] { MaxKeptSide, 200, 192, 160, 150, 144, 140, 128, 120, 112, 100, 96, 80, 72, 64, 60, 50, 48, PictureSide, 32, 24, MinFrame })
            {
                if (img.Width % side == 0 && img.Height % side == 0
                    && img.Width / side <= 16 && img.Height / side <= 32 && img.Width / side >= 1)
                {
                    return (side, side);
                }
            }

            // When no listed side fits, the frame is a fifth of the width, at least 16, with the
            // height capped by the sheet's own. A 100 x 30 sheet gets 20 x 20.
            int fallback = Math.Max(MinFrame, img.Width / 5);
            return (fallback, Math.Min(img.Height, fallback));
        }

        /// <summary>
        /// Shrinks a picture for keeping while leaving <paramref name="img"/>
        /// itself at full size.
        /// </summary>
        public static PngDecoder.Image ForKeeping(PngDecoder.Image img)
        {
            int longest = Math.Max(img.Width, img.Height);
            if (longest <= MaxKeptSide)
            {
                // A picture within 256 a side is returned as the same object, not copied.
                return img;
            }

            double factor = (double)MaxKeptSide / longest;
            // For example, 1024 x 512 shrinks by 0.25 to 256 x 128. Math.Max keeps a very thin
            // side at least one pixel.
            return Resize(img, Math.Max(1, (int)Math.Round(img.Width * factor)), Math.Max(1, (int)Math.Round(img.Height * factor)));
        }

        /// <summary>
        /// Whether the picture has a background worth cutting away: opaque around
        /// the entire edge, with all four corners of about the same color.
        /// </summary>
        public static bool HasBackground(PngDecoder.Image img)
        {
            if (img == null)
            {
                return false;
            }

            int w = img.Width;
            int h = img.Height;
            for (int x = 0; x < w; x++)
            {
                // The cut is 250 rather than 255, so a nearly opaque edge still counts. One
                // clearer pixel anywhere on the border means there's no drawn background.
                if (Alpha(img, x, 0) < 250 || Alpha(img, x, h - 1) < 250)
                {
                    return false;
                }
            }

            for (int y = 0; y < h; y++)
            {
                if (Alpha(img, 0, y) < 250 || Alpha(img, w - 1, y) < 250)
                {
                    return false;
                }
            }

            // The background is one color, not four. If the corners disagree by
            // more than a dither, the edge is a picture going to its border, not
            // a background, and clearing it would take the player's picture too.
            Rgb[] corners = { At(img, 0, 0), At(img, w - 1, 0), At(img, 0, h - 1), At(img, w - 1, h - 1) };
            // Every corner is compared with the top-left one, which is also the colour
            // RemoveBackground clears. Each channel may differ by up to 48.
            return corners.All(c => Distance(c, corners[0]) <= BackgroundTolerance);
        }

        /// <summary>
        /// The sprite sheet a recipe is delivered as: the composed one, or the
        /// player's picture prepared as it would be kept (<see cref="Prepare"/>).
        /// </summary>
        public static byte[] SheetOf(CreatorCatalog c, CharacterRecipe r, Func<string, PngDecoder.Image> parts)
        {
            if (r.UsesOwnArt && r.Art == Picture)
            {
                // The picture is prepared again on each call from the recipe's fields, so the
                // sheet follows any change of facing, size or background.
                PngDecoder.Image prepared = Prepare(r.ArtImage, r.ArtFacing, r.ArtSize, r.ArtKeepBackground);
                return SheetFromPicture(c, prepared, GlowOf(c, r));
            }

            return SpriteComposer.Compose(c, r, parts);
        }

        /// <summary>The whole frame grid as a picture, for the preview.</summary>
        public static PngDecoder.Image SheetImage(CreatorCatalog c, CharacterRecipe r, Func<string, PngDecoder.Image> parts)
        {
            // This returns the recipe's own image object, not a copy. A sheet with a problem falls
            // through to the built sheet.
            if (r.UsesOwnArt && r.Art == Sheet && SheetProblem(c, r.ArtImage) == null)
            {
                // The player's own sheet is its own pixels; anything else is
                // the sheet built from the recipe.
                return r.ArtImage;
            }

            return new PngDecoder.Image { Width = c.SheetWidth, Height = c.SheetHeight, Rgba = SheetOf(c, r, parts) };
        }

        /// <summary>
        /// The character's own art for the page's big preview: the prepared
        /// picture, or the sheet's top-left frame trimmed and kept at most 64
        /// pixels a side. Null when the character uses no art of its own or the
        /// sheet can't be used.
        /// </summary>
        public static PngDecoder.Image IdlePicture(CreatorCatalog c, CharacterRecipe r)
        {
            if (!r.UsesOwnArt)
            {
                return null;
            }

            if (r.Art == Picture)
            {
                return Prepare(r.ArtImage, r.ArtFacing, r.ArtSize, r.ArtKeepBackground);
            }

            // A sheet that fails SheetProblem gets no preview at all.
            if (SheetProblem(c, r.ArtImage) != null)
            {
                return null;
            }

            // Top-left frame, trimmed of any padding the sheet's author left in
            // it, so the preview shows the character rather than the frame.
            int fw = Math.Min(r.SheetFrameWidth, r.ArtImage.Width);
            // Frames larger than the sheet are clamped so the copy stays inside it.
            int fh = Math.Min(r.SheetFrameHeight, r.ArtImage.Height);
            var frame = new PngDecoder.Image { Width = fw, Height = fh, Rgba = new byte[fw * fh * 4] };
            for (int row = 0; row < fh; row++)
            {
                // Each row copies fw pixels from the start of the sheet's row, which is the
                // top-left frame.
                Buffer.BlockCopy(r.ArtImage.Rgba, row * r.ArtImage.Width * 4, frame.Rgba, row * fw * 4, fw * 4);
            }

            PngDecoder.Image trimmed = Trim(frame);
            // Only a frame over 64 pixels a side is shrunk; a smaller one is returned as it is.
            return Math.Max(trimmed.Width, trimmed.Height) <= 64 ? trimmed : Thumbnail(trimmed, 64);
        }

        /// <summary>The color the picture's glow takes: the accent swatch's light shade, or white.</summary>
        public static Rgb GlowOf(CreatorCatalog c, CharacterRecipe r)
        {
            // No accent chosen, or an id with no swatch, gives white.
            Swatch swatch = r.Look.TryGetValue("accent", out string id) ? c.SwatchOf("accent", id) : null;
            return swatch == null ? new Rgb(255, 255, 255) : swatch.Light;
        }

        /// <summary>
        /// The picture's average colour over its mostly opaque pixels; grey when
        /// there are none.
        /// </summary>
        public static Rgb AverageColour(PngDecoder.Image img)
        {
            long r = 0;
            long g = 0;
            long b = 0;
            long n = 0;
            foreach (var p in Pixels(img))
            {
                // Pixels with alpha 128 or more count; fainter ones don't pull the average.
                if (p.Item4 >= 128)
                {
                    r += p.Item1;
                    g += p.Item2;
                    b += p.Item3;
                    n++;
                }
            }

            // Integer division rounds each channel down.
            return n == 0 ? new Rgb(0xC0, 0xC0, 0xC0) : new Rgb((byte)(r / n), (byte)(g / n), (byte)(b / n));
        }

        /// <summary>
        /// A smaller copy of a picture, for a thumbnail — nothing is made
        /// bigger, so a small picture stays crisp.
        /// </summary>
        public static PngDecoder.Image Thumbnail(PngDecoder.Image img, int maxSide)
        {
            int longest = Math.Max(img.Width, img.Height);
            if (longest <= maxSide)
            {
                return img;
            }

            double factor = (double)maxSide / longest;
            // This follows the same rule as ForKeeping with the side given: a 128 x 96 picture at
            // 64 becomes 64 x 48.
            return Resize(img, Math.Max(1, (int)Math.Round(img.Width * factor)), Math.Max(1, (int)Math.Round(img.Height * factor)));
        }

        /// <summary>
        /// The picture as it'd become a character: a drawn background cut away,
        /// turned according to its facing, trimmed of padding, drawn at its
        /// chosen size (grown with nearest-neighbour so pixel art keeps its
        /// pixels, shrunk by averaging so detail survives), and ringed with a
        /// dark edge.
        /// </summary>
        public static PngDecoder.Image Prepare(PngDecoder.Image img, string facing, double sizePercent, bool keepBackground)
        {
            // RemoveBackground clears alpha in place, so it works on a copy and the caller's
            // picture keeps its background.
            var worked = Copy(img);
            if (!keepBackground && HasBackground(worked))
            {
                RemoveBackground(worked);
            }

            int facingIndex = Facings.ToList().IndexOf(facing ?? "down");
            // Facings index 0 down, 1 left, 2 up, 3 right. An unknown facing gives -1 and is
            // treated as down. Left turns three clockwise quarters, right one, up two.
            int quarters = facingIndex <= 0 ? 0 : facingIndex == 2 ? 2 : facingIndex == 1 ? 3 : 1;
            worked = Turn(worked, quarters);
            worked = Trim(worked);

            // The side the size slider aims at, before the picture's outline
            // is added on.
            double percent = Math.Max(MinSize, Math.Min(MaxSize, double.IsNaN(sizePercent) ? 100D : sizePercent));
            int target = Math.Max(8, (int)Math.Round(PictureSide * percent / 100D));
            int longest = Math.Max(worked.Width, worked.Height);
            // Growth is by a whole multiple only, so pixel art stays on its grid. A 15-pixel
            // picture aiming at 40 becomes 30, not 40. One longer than half the target isn't grown
            // at all.
            if (longest < target)
            {
                int times = Math.Max(1, target / longest);
                if (times > 1)
                {
                    worked = Resize(worked, worked.Width * times, worked.Height * times, nearest: true);
                }
            }
            else if (longest > target)
            {
                double factor = (double)target / longest;
                worked = Resize(worked, Math.Max(1, (int)Math.Round(worked.Width * factor)), Math.Max(1, (int)Math.Round(worked.Height * factor)));
            }

            // The outline adds a pixel all round, so the result is two pixels wider and taller
            // than the sized picture.
            return Outlined(worked);
        }

        /// <summary>
        /// A sprite sheet in the built-in layout made of the prepared picture,
        /// posed differently per row and frame (<see cref="PoseOf"/>), with a
        /// glow and stun stars where the pose asks for them.
        /// </summary>
        public static byte[] SheetFromPicture(CreatorCatalog c, PngDecoder.Image prepared, Rgb glow)
        {
            int fw = c.FrameWidth;
            int fh = c.FrameHeight;
            int sw = c.SheetWidth;
            byte[] sheet = new byte[sw * c.SheetHeight * 4];
            for (int row = 0; row < c.Rows; row++)
            {
                // Rows past RowFrames get one frame, and columns are capped at Columns.
                int frames = row < c.RowFrames.Count ? c.RowFrames[row] : 1;
                for (int col = 0; col < Math.Min(frames, c.Columns); col++)
                {
                    Pose pose = PoseOf(row, col);
                    byte[] frame = Frame(prepared, fw, fh, pose);
                    // Glow goes on before stars, so the stars are drawn over the halo.
                    if (pose.Glow > 0)
                    {
                        Glow(frame, fw, fh, glow, pose.Glow);
                    }

                    if (pose.Stars >= 0)
                    {
                        Stars(frame, fw, fh, pose.Stars, prepared.Height);
                    }

                    for (int fy = 0; fy < fh; fy++)
                    {
                        // Frame row fy of cell (row, col) starts at pixel (row·fh + fy)·sw +
                        // col·fw. With fw 64, fh 64 and sw 320, frame row 0 of (1, 2) starts at
                        // pixel 20608.
                        Buffer.BlockCopy(frame, fy * fw * 4, sheet, ((row * fh + fy) * sw + col * fw) * 4, fw * 4);
                    }
                }
            }

            return sheet;
        }

        /// <summary>
        /// The own-art sheet of a character based on a game fighter, laid out in
        /// the fighter's columns and rows, or null when it has none: row 0 idle,
        /// the fighter's stun row turning with stars, every other row cycling
        /// through a few small wiggles.
        /// </summary>
        public static (int Width, int Height, byte[] Rows)? BasedSheet(CreatorCatalog c, CharacterRecipe r, GameFighter b)
        {
            if (!r.UsesOwnArt || r.Art != Picture || b == null)
            {
                return null;
            }

            PngDecoder.Image prepared = Prepare(r.ArtImage, r.ArtFacing, r.ArtSize, r.ArtKeepBackground);
            int fw = c.FrameWidth;
            int fh = c.FrameHeight;
            // Zero or negative counts still give one column and one row.
            int columns = Math.Max(1, b.Columns);
            int rows = Math.Max(1, b.Rows);
            int sw = fw * columns;

            Pose[] poses =
            {
                P(),
                P(turn: -8, dy: -1),
                P(turn: 6, dy: 2, sx: 1.04, sy: 1.04),
                P(turn: 10, dy: 3, sx: 1.06, sy: 1.06),
                P(turn: 4, dy: 1),
            };

            byte[] sheet = new byte[sw * fh * rows * 4];
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    Pose pose;
                    // Row 0 is checked first, so a stun row of 0 still draws idle.
                    if (row == 0)
                    {
                        pose = P();
                    }
                    else if (row == b.StunRow)
                    {
                        // Stun frames cycle through three turns and star phases by column,
                        // repeating every third frame.
                        pose = P(turn: new[] { -10, 0, 10 }[col % 3], shade: 0.25, stars: col % 3);
                    }
                    else
                    {
                        // Every other row cycles through the five wiggles by column. None of them
                        // carries glow, so only stars are drawn below.
                        pose = poses[(col) % poses.Length];
                    }

                    byte[] frame = Frame(prepared, fw, fh, pose);
                    if (pose.Stars >= 0)
                    {
                        Stars(frame, fw, fh, pose.Stars, prepared.Height);
                    }

                    for (int fy = 0; fy < fh; fy++)
                    {
                        Buffer.BlockCopy(frame, fy * fw * 4, sheet, ((row * fh + fy) * sw + col * fw) * 4, fw * 4);
                    }
                }
            }

            return (sw, fh * rows, sheet);
        }

        /// <summary>One frame's pose: where and at what size the picture sits, its glow, star phase, and shade.</summary>
        private static Pose P(double turn = 0, double dy = 0, double sx = 1, double sy = 1, double glow = 0, int stars = -1, double shade = 0, double dx = 0)
        {
            // Stars default to -1, meaning none.
            return new Pose { Turn = turn, Dx = dx, Dy = dy, Sx = sx, Sy = sy, Glow = glow, Stars = stars, Shade = shade };
        }

        /// <summary>The pose of a frame in the built-in sheet's layout, by row and column.</summary>
        private static Pose PoseOf(int row, int col)
        {
            switch (row)
            {
                // The column is capped at each row's last pose, so extra frames repeat it. Row 0
                // and rows above 6 are idle.
                case 1: return new[] { P(turn: -12, dy: -2), P(turn: 6, dy: 3, sx: 1.03, sy: 1.03), P(turn: 14, dy: 5, sx: 1.06, sy: 1.06), P(turn: 8, dy: 3, sx: 1.03, sy: 1.03), P(dy: 1) }[Math.Min(col, 4)];
                case 2: return new[] { P(), P(dy: -1, sx: 1.06, sy: 1.06, glow: 0.45), P(dy: -1, sx: 1.1, sy: 1.1, glow: 0.8), P(dx: 0, dy: 0, sx: 1.03, sy: 1.03, glow: 0.3) }[Math.Min(col, 3)];
                case 3: return new[] { P(turn: -10, shade: 0.25, stars: 0), P(dy: 1, shade: 0.25, stars: 1), P(turn: 10, shade: 0.25, stars: 2) }[Math.Min(col, 2)];
                case 4: return new[] { P(dy: 2, sx: 0.9, sy: 1.12), P(dy: 4, sx: 0.85, sy: 1.18), P(dy: 2, sx: 0.93, sy: 1.08) }[Math.Min(col, 2)];
                case 5: return new[] { P(dy: 0, glow: 0.3), P(dy: -1, sx: 1.1, sy: 1.1, glow: 0.7), P(dy: -2, sx: 1.18, sy: 1.18, glow: 1), P(dy: -1, sx: 1.1, sy: 1.1, glow: 0.6) }[Math.Min(col, 3)];
                case 6: return new[] { P(turn: -3, dy: -2, sx: 0.96, sy: 0.96), P(turn: 3, dy: -2, sx: 0.96, sy: 0.96) }[Math.Min(col, 1)];
                default: return P();
            }
        }

        /// <summary>
        /// One frame: the picture inside it, turned clockwise by the pose, scaled
        /// about its own middle and nudged off it, inverse-mapped and
        /// nearest-neighbour sampled so the pixel art keeps its hard edges.
        /// </summary>
        private static byte[] Frame(PngDecoder.Image src, int fw, int fh, Pose pose)
        {
            var frame = new byte[fw * fh * 4];
            double cx = fw / 2D + pose.Dx;
            double cy = fh / 2D + pose.Dy;
            // This maps each frame pixel back onto the picture, so the angle is negated: undoing a
            // clockwise turn (clockwise on screen, with y pointing down) is a turn the other way.
            // Dividing by Sx and Sy likewise makes scales above 1 enlarge the picture.
            double angle = -pose.Turn * Math.PI / 180D;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            double halfW = src.Width / 2D;
            double halfH = src.Height / 2D;
            for (int fy = 0; fy < fh; fy++)
            {
                for (int fx = 0; fx < fw; fx++)
                {
                    double x = fx + 0.5 - cx;
                    double y = fy + 0.5 - cy;
                    double u = (x * cos - y * sin) / pose.Sx;
                    double v = (x * sin + y * cos) / pose.Sy;
                    // Floor rather than a cast, so positions just left of or above the picture (u
                    // + halfW between -1 and 0) fall outside instead of onto column or row 0.
                    int sx = (int)Math.Floor(u + halfW);
                    int sy = (int)Math.Floor(v + halfH);
                    if (sx < 0 || sy < 0 || sx >= src.Width || sy >= src.Height)
                    {
                        continue;
                    }

                    int si = (sy * src.Width + sx) * 4;
                    // Clear source pixels are skipped so the frame stays clear there. The glow and
                    // stars then tell filled from empty by alpha.
                    if (src.Rgba[si + 3] == 0)
                    {
                        continue;
                    }

                    int di = (fy * fw + fx) * 4;
                    // Shade darkens the colour only, and alpha is copied unchanged. With shade
                    // 0.25, a channel of 200 becomes 150.
                    double curtain = 1 - pose.Shade;
                    frame[di] = (byte)(src.Rgba[si] * curtain);
                    frame[di + 1] = (byte)(src.Rgba[si + 1] * curtain);
                    frame[di + 2] = (byte)(src.Rgba[si + 2] * curtain);
                    frame[di + 3] = src.Rgba[si + 3];
                }
            }

            return frame;
        }

        /// <summary>A see-through halo, up to two pixels wide, around the frame's filled pixels.</summary>
        private static void Glow(byte[] frame, int fw, int fh, Rgb colour, double strength)
        {
            // Filled is taken before any halo is painted, so the halo doesn't grow from its own
            // pixels.
            bool[] filled = new bool[fw * fh];
            for (int i = 0; i < filled.Length; i++)
            {
                filled[i] = frame[i * 4 + 3] > 0;
            }

            for (int y = 0; y < fh; y++)
            {
                for (int x = 0; x < fw; x++)
                {
                    int i = y * fw + x;
                    if (filled[i])
                    {
                        continue;
                    }

                    // Ring ends as the Chebyshev distance to the nearest filled pixel; 3 means
                    // none within two.
                    int ring = 3;
                    for (int dy = -2; dy <= 2; dy++)
                    {
                        for (int dx = -2; dx <= 2; dx++)
                        {
                            int nx = x + dx;
                            int ny = y + dy;
                            if (nx >= 0 && ny >= 0 && nx < fw && ny < fh && filled[ny * fw + nx])
                            {
                                ring = Math.Min(ring, Math.Max(Math.Abs(dx), Math.Abs(dy)));
                            }
                        }
                    }

                    if (ring > 2)
                    {
                        continue;
                    }

                    // Ring 1 gets 70% of the strength and ring 2 gets 35%. At strength 0.8 that's
                    // alpha 143 and 71.
                    byte alpha = (byte)Math.Round(255 * strength * (ring == 1 ? 0.7 : 0.35));
                    frame[i * 4] = colour.R;
                    frame[i * 4 + 1] = colour.G;
                    frame[i * 4 + 2] = colour.B;
                    frame[i * 4 + 3] = alpha;
                }
            }
        }

        /// <summary>Three little bright spots floating above the picture, turning with the phase.</summary>
        private static void Stars(byte[] frame, int fw, int fh, int phase, int pictureHeight)
        {
            // The stars sit two pixels above the picture's top, but never closer than four pixels
            // to the frame's top. In a 64-tall frame with a 42-tall picture, min(28, 23) = 23 puts
            // them at y 9.
            double baseY = fh / 2D - Math.Min(fh / 2D - 4, pictureHeight / 2D + 2);
            for (int i = 0; i < 3; i++)
            {
                // The three stars are 120° apart on an ellipse 9 pixels wide and 3 tall. Each
                // phase step moves them on by 40°, so phases 0 to 2 cover one 120° step.
                double angle = (phase * 40 + i * 120) * Math.PI / 180D;
                int x = (int)Math.Round(fw / 2D + Math.Cos(angle) * 9);
                int y = (int)Math.Round(baseY + Math.Sin(angle) * 3);
                // Each star is a five-pixel plus; pixels off the frame are dropped.
                foreach ((int dx, int dy) in new[] { (0, 0), (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    int nx = x + dx;
                    int ny = y + dy;
                    if (nx < 0 || ny < 0 || nx >= fw || ny >= fh)
                    {
                        continue;
                    }

                    int di = (ny * fw + nx) * 4;
                    frame[di] = Star.R;
                    frame[di + 1] = Star.G;
                    frame[di + 2] = Star.B;
                    frame[di + 3] = 255;
                }
            }
        }

        /// <summary>
        /// The picture as an "nq-model" voxel mesh: each painted cell is a front
        /// face plus the side faces that border an unpainted cell, grouped into
        /// one submesh per palette colour (at most 64, after <see cref="Palette"/>).
        /// The picture's longer side spans 2.6 units. Null for no picture.
        /// </summary>
        public static JObject Model(string id, PngDecoder.Image picture)
        {
            if (picture == null)
            {
                return null;
            }

            var palette = Palette(picture, 64);
            int w = picture.Width;
            int h = picture.Height;
            // The longer side spans 2.6 units, so a 42-pixel picture gets cells about 0.062 wide.
            // The slab runs from -0.16 to 0.16 on the y axis, 0.32 deep.
            double cell = 2.6 / Math.Max(w, h);
            const double Z = 0.16;
            const double BackZ = -0.16;

            bool Painted(int x, int y)
            {
                // Out-of-range cells count as unpainted, so the picture's border gets side faces.
                // Alpha 128 is the same cut the palette uses.
                return x >= 0 && y >= 0 && x < w && y < h && picture.Rgba[(y * w + x) * 4 + 3] >= 128;
            }

            var positions = new List<double>();
            var normals = new List<double>();
            var byColour = new Dictionary<int, List<int>>();

            void Cell(int colour, (double x, double y, double z) a, (double x, double y, double z) b, (double x, double y, double z) c, (double x, double y, double z) d, (double x, double y, double z) n)
            {
                // Each quad adds four vertices. Triangle indices are vertex numbers, a third of
                // the position count.
                int start = positions.Count / 3;
                foreach ((double x, double y, double z) in new[] { a, b, c, d })
                {
                    positions.Add(Math.Round(x, 4));
                    positions.Add(Math.Round(y, 4));
                    positions.Add(Math.Round(z, 4));
                    normals.Add(n.x);
                    normals.Add(n.y);
                    normals.Add(n.z);
                }

                if (!byColour.TryGetValue(colour, out List<int> t))
                {
                    byColour[colour] = t = new List<int>();
                }

                // Wound towards the outside: cross product against the normal
                // orients the quad, and the second triangle follows suit.
                double e1x = b.x - a.x;
                double e1y = b.y - a.y;
                double e1z = b.z - a.z;
                double e2x = c.x - a.x;
                double e2y = c.y - a.y;
                double e2z = c.z - a.z;
                // This is (b − a) × (c − a) dotted with the normal. When it's negative the corners
                // run the other way, so both triangles are flipped and every face winds outward.
                double cross = (e1y * e2z - e1z * e2y) * n.x + (e1z * e2x - e1x * e2z) * n.y + (e1x * e2y - e1y * e2x) * n.z;
                t.AddRange(cross >= 0 ? new[] { start, start + 1, start + 2, start, start + 2, start + 3 }
                    : new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (!Painted(x, y))
                    {
                        continue;
                    }

                    int colour = Nearest(palette, At(picture, x, y));

                    // Picture coordinates to model units, centred on the
                    // picture's middle.
                    double left = -(x - w / 2D) * cell;
                    double right = -(x + 1 - w / 2D) * cell;
                    double bottom = (y - h / 2D) * cell;
                    double top = (y + 1 - h / 2D) * cell;

                    Cell(colour, (left, Z, bottom), (left, Z, top), (right, Z, top), (right, Z, bottom), (0, 1, 0));
                    // Side faces are only emitted where the neighbour is unpainted, so touching
                    // cells share no inner walls.
                    if (!Painted(x, y + 1))
                    {
                        Cell(colour, (left, Z, top), (left, BackZ, top), (right, BackZ, top), (right, Z, top), (0, 0, 1));
                    }

                    if (!Painted(x, y - 1))
                    {
                        Cell(colour, (right, Z, bottom), (right, BackZ, bottom), (left, BackZ, bottom), (left, Z, bottom), (0, 0, -1));
                    }

                    if (!Painted(x - 1, y))
                    {
                        Cell(colour, (left, Z, bottom), (left, BackZ, bottom), (left, BackZ, top), (left, Z, top), (1, 0, 0));
                    }

                    if (!Painted(x + 1, y))
                    {
                        Cell(colour, (right, Z, top), (right, BackZ, top), (right, BackZ, bottom), (right, Z, bottom), (-1, 0, 0));
                    }
                }
            }

            // Submeshes are ordered by palette index so the output is stable. The material is
            // "picture" plus that index, e.g. "picture3", and the colour is the hex without its
            // '#'.
            var submeshes = new JArray(byColour.OrderBy(kv => kv.Key).Select(kv => (object)new JObject
            {
                ["material"] = Picture + kv.Key,
                ["color"] = palette[kv.Key].Hex.TrimStart('#'),
                ["triangles"] = new JArray(kv.Value.Select(t => (object)t).ToArray()),
            }).ToArray());

            return new JObject
            {
                ["format"] = "nq-model",
                ["version"] = 1,
                ["id"] = id,
                ["radius"] = 1.0,
                ["anchors"] = new JObject
                {
                    ["Face"] = new JArray(0D, 1.25, 1D),
                },
                ["parts"] = new JArray(new JObject
                {
                    ["name"] = "Head",
                    ["parent"] = JValue.CreateNull(),
                    ["pivot"] = new JArray(0D, 1.25, 0D),
                    ["positions"] = new JArray(positions.Select(v => (object)v).ToArray()),
                    ["normals"] = new JArray(normals.Select(v => (object)v).ToArray()),
                    ["submeshes"] = submeshes,
                }),
            };
        }

        /// <summary>
        /// Up to <paramref name="max"/> colours for a mesh's own materials:
        /// the opaque pixels binned by the top four bits of each channel,
        /// most-used bins first, each averaged.
        /// </summary>
        private static List<Rgb> Palette(PngDecoder.Image img, int max)
        {
            var bins = new Dictionary<int, (int Count, long R, long G, long B)>();
            foreach (var p in Pixels(img))
            {
                if (p.Item4 < 128)
                {
                    continue;
                }

                // The twelve-bit bin key comes from each channel's top four bits: (0xAB, 0xCD,
                // 0xEF) goes to 0xACE. Each bin keeps sums, so its colour is the average of its
                // own pixels.
                int key = (p.Item1 >> 4) << 8 | (p.Item2 >> 4) << 4 | (p.Item3 >> 4);
                bins.TryGetValue(key, out var bin);
                bins[key] = (bin.Count + 1, bin.R + p.Item1, bin.G + p.Item2, bin.B + p.Item3);
            }

            var colours = bins.Values.OrderByDescending(c => c.Count)
                .Take(max)
                .Select(c => new Rgb((byte)(c.R / c.Count), (byte)(c.G / c.Count), (byte)(c.B / c.Count)))
                .ToList();
            // A picture with no opaque pixel still gets one grey entry, so Nearest always has
            // index 0 to return.
            if (colours.Count == 0)
            {
                colours.Add(new Rgb(200, 200, 200));
            }

            return colours;
        }

        private static int Nearest(List<Rgb> palette, Rgb c)
        {
            int best = 0;
            int distance = int.MaxValue;
            for (int i = 0; i < palette.Count; i++)
            {
                int d = Distance(palette[i], c);
                // Strictly less, so a tie keeps the earlier, more-used colour.
                if (d < distance)
                {
                    distance = d;
                    best = i;
                }
            }

            return best;
        }

        private static IEnumerable<(byte, byte, byte, byte)> Pixels(PngDecoder.Image img)
        {
            // Pixels walks four bytes at a time in RGBA order, so Item4 is alpha.
            for (int i = 0; i < img.Rgba.Length; i += 4)
            {
                yield return (img.Rgba[i], img.Rgba[i + 1], img.Rgba[i + 2], img.Rgba[i + 3]);
            }
        }

        private static byte Alpha(PngDecoder.Image img, int x, int y) => img.Rgba[(y * img.Width + x) * 4 + 3];

        private static Rgb At(PngDecoder.Image img, int x, int y)
        {
            int i = (y * img.Width + x) * 4;
            return new Rgb(img.Rgba[i], img.Rgba[i + 1], img.Rgba[i + 2]);
        }

        /// <summary>Largest per-channel difference between two colors.</summary>
        private static int Distance(Rgb a, Rgb b) => Math.Max(Math.Abs(a.R - b.R), Math.Max(Math.Abs(a.G - b.G), Math.Abs(a.B - b.B)));

        public static PngDecoder.Image Copy(PngDecoder.Image img)
        {
            // Clone copies the pixel array, so changes to the copy leave the source alone.
            return new PngDecoder.Image { Width = img.Width, Height = img.Height, Rgba = (byte[])img.Rgba.Clone() };
        }

        /// <summary>
        /// Clears every pixel of the background color that's connected to the
        /// edge; a bit of the same color inside a drawing that doesn't reach the
        /// edge is left alone.
        /// </summary>
        private static void RemoveBackground(PngDecoder.Image img)
        {
            int w = img.Width;
            int h = img.Height;
            Rgb background = At(img, 0, 0);
            var seen = new bool[w * h];
            var queue = new Stack<int>();
            // Every edge pixel seeds the fill, so background areas that meet the edge in separate
            // places are all reached.
            for (int x = 0; x < w; x++)
            {
                queue.Push(x);
                queue.Push((h - 1) * w + x);
            }

            for (int y = 0; y < h; y++)
            {
                queue.Push(y * w);
                queue.Push(y * w + w - 1);
            }

            while (queue.Count > 0)
            {
                int p = queue.Pop();
                if (seen[p])
                {
                    continue;
                }

                // A pixel is marked seen before the colour test, so each pixel is examined once. A
                // pixel off the background colour stops the fill there.
                seen[p] = true;
                int x = p % w;
                int y = p / w;
                if (Distance(At(img, x, y), background) > BackgroundTolerance)
                {
                    continue;
                }

                // Only alpha is cleared; the colour stays in the bytes.
                img.Rgba[p * 4 + 3] = 0;
                if (x > 0) queue.Push(p - 1);
                if (x < w - 1) queue.Push(p + 1);
                if (y > 0) queue.Push(p - w);
                if (y < h - 1) queue.Push(p + w);
            }
        }

        /// <summary>The picture turned, clockwise, by a whole number of quarters (0 none, 1 a right, 2 upside down, 3 a left).</summary>
        private static PngDecoder.Image Turn(PngDecoder.Image img, int quarters)
        {
            // This normalises to 0–3, so -1 becomes 3.
            quarters = ((quarters % 4) + 4) % 4;
            if (quarters == 0)
            {
                // With no turn, the same object is returned.
                return img;
            }

            int w = img.Width;
            int h = img.Height;
            int nw = quarters == 2 ? w : h;
            int nh = quarters == 2 ? h : w;
            var result = new PngDecoder.Image { Width = nw, Height = nh, Rgba = new byte[nw * nh * 4] };
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int nx;
                    int ny;
                    if (quarters == 1)
                    {
                        // One quarter clockwise turns the old bottom row into the new left column.
                        nx = h - 1 - y;
                        ny = x;
                    }
                    else if (quarters == 2)
                    {
                        nx = w - 1 - x;
                        ny = h - 1 - y;
                    }
                    else
                    {
                        // Three quarters turn the old top row into the new left column, running
                        // upward.
                        nx = y;
                        ny = w - 1 - x;
                    }

                    Buffer.BlockCopy(img.Rgba, (y * w + x) * 4, result.Rgba, (ny * nw + nx) * 4, 4);
                }
            }

            return result;
        }

        /// <summary>
        /// The picture cut to the box around its pixels that are more than
        /// faintly visible; a picture with none is returned as it is.
        /// </summary>
        private static PngDecoder.Image Trim(PngDecoder.Image img)
        {
            int w = img.Width;
            int h = img.Height;
            int minX = w;
            int minY = h;
            int maxX = -1;
            int maxY = -1;
            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    // Alpha is compared against MinFrame, so a pixel counts as visible from alpha
                    // 16 up. Changing MinFrame also moves this trim threshold.
                    if (Alpha(img, x, y) < MinFrame)
                    {
                        continue;
                    }

                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }

            if (maxX < 0)
            {
                return img;
            }

            int cw = maxX - minX + 1;
            int ch = maxY - minY + 1;
            var trimmed = new PngDecoder.Image { Width = cw, Height = ch, Rgba = new byte[cw * ch * 4] };
            for (int row = 0; row < ch; row++)
            {
                Buffer.BlockCopy(img.Rgba, ((minY + row) * img.Width + minX) * 4, trimmed.Rgba, row * cw * 4, cw * 4);
            }

            return trimmed;
        }

        /// <summary>
        /// Shrinks or grows a picture to the exact size given. With
        /// <paramref name="nearest"/>, each output pixel copies one source pixel;
        /// otherwise each takes the average of the source pixels it covers,
        /// weighted by their alpha, so transparent neighbours don't bleed their
        /// colour into the edge.
        /// </summary>
        private static PngDecoder.Image Resize(PngDecoder.Image img, int w, int h, bool nearest = false)
        {
            var result = new PngDecoder.Image { Width = w, Height = h, Rgba = new byte[w * h * 4] };
            double scaleX = (double)img.Width / w;
            double scaleY = (double)img.Height / h;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int di = (y * w + x) * 4;
                    if (nearest)
                    {
                        // Nearest takes the source pixel under the output pixel's top-left corner.
                        // Growing 20 to 60 (scale 1/3) maps outputs 0–2 to source 0.
                        int si = (((int)(y * scaleY) * img.Width) + (int)(x * scaleX)) * 4;
                        Buffer.BlockCopy(img.Rgba, si, result.Rgba, di, 4);
                        continue;
                    }

                    // These are the source pixels the output pixel covers, at least one wide.
                    // Shrinking 100 to 40 (scale 2.5), output 0 reads columns 0 to 2 and output 1
                    // reads columns 2 to 4.
                    int x0 = (int)(x * scaleX);
                    int x1 = Math.Max(x0 + 1, (int)Math.Ceiling((x + 1) * scaleX));
                    int y0 = (int)(y * scaleY);
                    int y1 = Math.Max(y0 + 1, (int)Math.Ceiling((y + 1) * scaleY));
                    double r = 0;
                    double g = 0;
                    double b = 0;
                    double weight = 0;
                    int covered = 0;
                    for (int sy = y0; sy < Math.Min(y1, img.Height); sy++)
                    {
                        for (int sx = x0; sx < Math.Min(x1, img.Width); sx++)
                        {
                            int si = (sy * img.Width + sx) * 4;
                            double a = img.Rgba[si + 3] / 255D;
                            r += img.Rgba[si] * a;
                            g += img.Rgba[si + 1] * a;
                            b += img.Rgba[si + 2] * a;
                            weight += a;
                            covered++;
                        }
                    }

                    // A span with no visible source pixel stays clear.
                    if (covered == 0 || weight <= 0)
                    {
                        continue;
                    }

                    // Barely covered pixels stay clear, mostly covered ones
                    // solid, and those between keep a partial alpha so the
                    // shrunk picture's edge isn't a hard stair step.
                    double covering = weight / covered;
                    // Covering is the span's mean alpha, from 0 to 1. Under 0.35 the pixel stays
                    // clear, over 0.85 it becomes solid, and in between it keeps that alpha, e.g.
                    // 0.6 gives 153.
                    if (covering < 0.35)
                    {
                        continue;
                    }

                    // Dividing by the summed alpha undoes the weighting, so the colour comes from
                    // the visible pixels only.
                    result.Rgba[di] = (byte)Math.Round(r / weight);
                    result.Rgba[di + 1] = (byte)Math.Round(g / weight);
                    result.Rgba[di + 2] = (byte)Math.Round(b / weight);
                    result.Rgba[di + 3] = covering > 0.85 ? (byte)255 : (byte)Math.Round(covering * 255);
                }
            }

            return result;
        }

        /// <summary>The picture grown by a pixel on each side, with a dark outline around its opaque pixels.</summary>
        private static PngDecoder.Image Outlined(PngDecoder.Image img)
        {
            // One pixel of room on each side gives the outline somewhere to go even where the
            // picture touches its edge.
            int w = img.Width + 2;
            int h = img.Height + 2;
            var grown = new PngDecoder.Image { Width = w, Height = h, Rgba = new byte[w * h * 4] };
            for (int y = 0; y < img.Height; y++)
            {
                Buffer.BlockCopy(img.Rgba, y * img.Width * 4, grown.Rgba, ((y + 1) * w + 1) * 4, img.Width * 4);
            }

            // Opaque is a snapshot taken before any outline is drawn, so the outline stays one
            // pixel wide instead of spreading.
            var opaque = new bool[w * h];
            for (int i = 0; i < opaque.Length; i++)
            {
                opaque[i] = grown.Rgba[i * 4 + 3] >= 128;
            }

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (grown.Rgba[i * 4 + 3] >= 128)
                    {
                        continue;
                    }

                    // Only four neighbours are checked, so the outline doesn't fill diagonal
                    // corners.
                    if ((x > 0 && opaque[i - 1]) || (x < w - 1 && opaque[i + 1]) || (y > 0 && opaque[i - w]) || (y < h - 1 && opaque[i + w]))
                    {
                        grown.Rgba[i * 4] = Outline.R;
                        grown.Rgba[i * 4 + 1] = Outline.G;
                        grown.Rgba[i * 4 + 2] = Outline.B;
                        grown.Rgba[i * 4 + 3] = 255;
                    }
                }
            }

            return grown;
        }

        /// <summary>Facings of the picture, as they're stored.</summary>
        public static readonly IReadOnlyList<string> Facings = new[] { "down", "left", "up", "right" };

        private static readonly Rgb Outline = new Rgb(0x11, 0x0B, 0x16);
        private static readonly Rgb Star = new Rgb(0xFF, 0xE2, 0x5A);

        private struct Pose
        {
            /// <summary>Clockwise turn of the picture within the frame, in degrees.</summary>
            public double Turn;

            /// <summary>Horizontal and vertical offset of the picture from the frame's center, in pixels on the frame.</summary>
            public double Dx;
            public double Dy;

            /// <summary>The picture's own scale about its middle, horizontally and vertically.</summary>
            public double Sx;
            public double Sy;

            /// <summary>How strong the halo around the frame's pixels is; 0 none.</summary>
            public double Glow;

            /// <summary>Darkness laid over the picture, 0 none to 1 black.</summary>
            public double Shade;

            /// <summary>Phase (0 to 2) of the stun stars that float above, or -1 for no stars.</summary>
            public int Stars;
        }

    }
}
