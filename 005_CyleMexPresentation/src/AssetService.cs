using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using CyleMex.Model;
using CyleMex.Scripting;
using GameCommons.CustomContent;
using UnityEngine;

namespace CyleMex.Presentation
{
    /// <summary>
    /// The art, fonts and sounds the views and the front end draw with. Built-in art is
    /// <c>StreamingAssets/Sprites/&lt;key&gt;.png</c>; a shown package's own <c>sprites/</c> win over it.
    /// Keys are texture paths without extension. Pixel rectangles and pivots count from the
    /// art's top-left, as the content writes them. Missing art is a blank white placeholder.
    /// </summary>
    public sealed class AssetService
    {
        const int PlaceholderSize = 4;
        const int MaxArtSide = 8192;

        readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        readonly Dictionary<string, AudioClip> sounds = new Dictionary<string, AudioClip>();
        readonly Dictionary<(int, int), Texture2D> blanks = new Dictionary<(int, int), Texture2D>();
        readonly HashSet<string> canvasArt = new HashSet<string>();
        PackageSnapshot shown;
        FilterMode canvasFilter = FilterMode.Point;
        Font worldFont;

        /// <summary>The package whose art is shown; zero for the built-in art.</summary>
        public Hash32 ShownArt => shown != null ? shown.Hash : default;

        /// <summary>The font world labels and combat numbers are drawn in.</summary>
        public Font WorldFont => worldFont ??= Font.CreateDynamicFontFromOSFont("Arial", 64);

        /// <summary>The filtering of art drawn on the HUD canvas (see <see cref="MarkCanvasArt"/>).</summary>
        public FilterMode CanvasFilter
        {
            set
            {
                canvasFilter = value;
                foreach (string key in canvasArt)
                    if (textures.TryGetValue(key, out Texture2D t) && t != null) t.filterMode = value;
            }
        }

        /// <summary>Art the HUD canvas draws, so it takes <see cref="CanvasFilter"/>.</summary>
        public void MarkCanvasArt(string key)
        {
            if (string.IsNullOrEmpty(key) || !canvasArt.Add(key)) return;
            if (textures.TryGetValue(key, out Texture2D t) && t != null) t.filterMode = canvasFilter;
        }

        /// <summary>Shows a package's art over the built-in art, or (null or false) the built-in art alone.</summary>
        public void SetPackageArt(PackageSnapshot package, bool show)
        {
            PackageSnapshot next = show && package != null && package.HasArt ? package : null;
            if (next == shown) return;
            shown = next;
            textures.Clear();
            sprites.Clear();
        }

        /// <summary>A text file of the shown package, by its path in the package.</summary>
        public bool TryGetPackageText(string path, out string text)
        {
            text = shown != null && !string.IsNullOrEmpty(path) ? shown.GetText(path) : null;
            return text != null;
        }

        /// <summary><paramref name="key"/> with <paramref name="suffix"/> where that art exists, else the key.</summary>
        public string Variant(string key, string suffix) =>
            !string.IsNullOrEmpty(key) && Load(key + suffix) != null ? key + suffix : key;

        /// <summary>The texture of a key; a blank one where the art is missing.</summary>
        public Texture2D Texture(string key) => Load(key) ?? Blank(PlaceholderSize, PlaceholderSize);

        /// <summary>The whole texture as a sprite, hung at a pixel pivot (the centre when none).</summary>
        public Sprite Whole(string key, Vector2? pivotPx = null)
        {
            Texture2D t = Texture(key);
            return Cut(key, t, 0, 0, t.width, t.height, pivotPx);
        }

        /// <summary>Frame (col, row) of a sheet of w x h frames, rows counted from the top.</summary>
        public Sprite Frame(string key, int w, int h, int col = 0, int row = 0, Vector2? pivot = null)
        {
            Texture2D t = Load(key);
            if (t == null) return Cut(key, Blank(Math.Max(1, w), Math.Max(1, h)), 0, 0, w, h, pivot);
            return Cut(key, t, col * w, row * h, w, h, pivot);
        }

        /// <summary>A frame of a content sheet; a sheet without a frame size is split by its columns and rows.</summary>
        public Sprite Frame(SpriteSheetDef sheet, int col, int row)
        {
            if (sheet == null || string.IsNullOrEmpty(sheet.Texture)) return null;
            Texture2D t = Texture(sheet.Texture);
            int w = sheet.FrameWidth > 0 ? sheet.FrameWidth : t.width / Math.Max(1, sheet.Columns);
            int h = sheet.FrameHeight > 0 ? sheet.FrameHeight : t.height / Math.Max(1, sheet.Rows);
            return Frame(sheet.Texture, w, h, col, row, sheet.Origin);
        }

        /// <summary>A pixel rectangle of a texture, from its top-left.</summary>
        public Sprite Region(string key, int x, int y, int w, int h)
        {
            Texture2D t = Load(key);
            if (t == null) return Cut(key, Blank(Math.Max(1, w), Math.Max(1, h)), 0, 0, w, h, null);
            return Cut(key, t, x, y, w, h, null);
        }

        /// <summary>A sheet frame cut down to its visible pixels, for portraits.</summary>
        public Sprite Trimmed(SpriteSheetDef sheet, int col = 0, int row = 0)
        {
            Sprite frame = Frame(sheet, col, row);
            Texture2D t = frame?.texture;
            if (t == null || !t.isReadable) return frame;
            Rect r = frame.rect;
            Color32[] pixels = t.GetPixels32();
            int x0 = (int)r.xMax, y0 = (int)r.yMax, x1 = -1, y1 = -1;
            for (int y = (int)r.y; y < (int)r.yMax; y++)
                for (int x = (int)r.x; x < (int)r.xMax; x++)
                {
                    if (pixels[y * t.width + x].a == 0) continue;
                    x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
                    y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                }
            if (x1 < 0 || (x1 - x0 + 1 == (int)r.width && y1 - y0 + 1 == (int)r.height)) return frame;
            return Sprite.Create(t, new Rect(x0, y0, x1 - x0 + 1, y1 - y0 + 1), new Vector2(0.5f, 0.5f), 1f);
        }

        /// <summary>A sound file's clip, made once per file and kept; an empty name has none.</summary>
        public AudioClip Sound(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            if (!sounds.TryGetValue(file, out AudioClip clip))
                sounds[file] = clip = AudioClip.Create(file, 1, 1, 44100, false);
            return clip;
        }

        /// <summary>Loads a song over a frame and hands its clip to <paramref name="done"/>.</summary>
        public IEnumerator LoadSong(string file, Action<AudioClip> done)
        {
            yield return null;
            done?.Invoke(Sound(file));
        }

        /// <summary>The art of a key: the shown package's, else the built-in file; null when neither has it.</summary>
        Texture2D Load(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (textures.TryGetValue(key, out Texture2D t)) return t;
            byte[] png = null;
            if (shown == null || !shown.TryGetImage(key, out png))
            {
                string path = Path.Combine(Application.streamingAssetsPath, "Sprites", key + ".png");
                png = File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            PngDecoder.Image image = png != null ? PngDecoder.Decode(png, MaxArtSide, MaxArtSide, out _) : null;
            if (image != null)
            {
                t = new Texture2D(image.Width, image.Height) { name = key };
                // PNG rows run down from the top, a texture's up from the bottom.
                var pixels = new Color32[image.Width * image.Height];
                for (int y = 0; y < image.Height; y++)
                    for (int x = 0; x < image.Width; x++)
                    {
                        int o = ((image.Height - 1 - y) * image.Width + x) * 4;
                        pixels[y * image.Width + x] = new Color32(image.Rgba[o], image.Rgba[o + 1], image.Rgba[o + 2], image.Rgba[o + 3]);
                    }
                t.SetPixels32(pixels);
                t.Apply();
                if (canvasArt.Contains(key)) t.filterMode = canvasFilter;
            }
            textures[key] = t;
            return t;
        }

        Texture2D Blank(int w, int h)
        {
            if (blanks.TryGetValue((w, h), out Texture2D t)) return t;
            t = new Texture2D(w, h) { name = "blank" };
            var white = new Color32[w * h];
            Array.Fill(white, new Color32(255, 255, 255, 255));
            t.SetPixels32(white);
            t.Apply();
            return blanks[(w, h)] = t;
        }

        /// <summary>A sprite of a top-left pixel rectangle, pivoted at a top-left pixel point.</summary>
        Sprite Cut(string key, Texture2D t, int x, int y, int w, int h, Vector2? pivotPx)
        {
            Vector2 pivot = pivotPx ?? new Vector2(w / 2f, h / 2f);
            string id = $"{key}|{x},{y},{w},{h}|{pivot.x},{pivot.y}";
            if (sprites.TryGetValue(id, out Sprite s)) return s;
            var rect = new Rect(x, t.height - y - h, w, h);
            s = Sprite.Create(t, rect, new Vector2(pivot.x / Math.Max(1, w), 1f - pivot.y / Math.Max(1, h)), 1f);
            return sprites[id] = s;
        }
    }
}
