/*
 * Colours, texture helpers and small binding objects for the character creator panel, plus a
 * script editor field and an Escape guard. RGBA byte buffers whose first row is the top of the
 * image become point-filtered Unity textures and sprites. Textures made for lists are kept in
 * owner lists and destroyed together by Drop. The nested scope classes tie UI controls (button
 * cells, knobs, option cyclers, sheet settings, script pieces) to the panel's Creator and Recipe.
 * CodeField splits long scripts into editable pieces, and TextFocus records when Escape left a
 * text editor.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Presentation;
using CyleMex.Scripting;
using CyleMex.Scripting.Creator;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyleMex.Game
{
    public sealed partial class CharacterCreatorPanel : MonoBehaviour
    {
        static readonly Color Heading = LobbyStyle.Hex("FFFB6B");
        static readonly Color Soft = LobbyStyle.Hex("D8D8D8");
        static readonly Color Picked = LobbyStyle.Value;
        static readonly Color Changed = LobbyStyle.Hex("FFAE00");
        static readonly Color Card = LobbyStyle.Hex("FFFFFF14");
        static readonly Color CardHover = LobbyStyle.Hex("FFFFFF2C");
        static readonly Color CardPicked = LobbyStyle.Hex("9FFF9C40");
        static readonly Color StepFill = LobbyStyle.Hex("00000040");
        static readonly Color Off = LobbyStyle.Hex("FF6B5E30");
        /// <summary>
        /// Fully transparent; ButtonCell.Refresh uses it to hide the icon image when there is no
        /// icon sprite.
        /// </summary>
        static readonly Color None = new(0, 0, 0, 0);
        static readonly Color ButtonCard = LobbyStyle.Hex("4A4A4A");
        static readonly Color ButtonNew = LobbyStyle.Hex("4C7A4C");
        static readonly Color ButtonOff = LobbyStyle.Hex("7A4444");

        string search = "";
        /// <summary>
        /// CodeScope.Sync resets this to -1 when the script text changed outside the editor.
        /// </summary>
        int seenVersion = -1;
        readonly List<System.Action> refreshers = new();
        /// <summary>
        /// Default owner for portrait textures made by PortraitOf; Drop destroys and empties it.
        /// </summary>
        readonly List<Texture2D> listTextures = new();
        readonly List<Texture2D> pageTextures = new();

        List<CreatedCharacter> mine = new();
        int mineVersion = -1;
        readonly Dictionary<CharacterRecipe, int> ids = new();
        readonly List<Texture2D> welcomeTextures = new();
        string gallerySeen = "";

        readonly List<(RectTransform block, RectTransform ring, CharacterCreator.NumberRow n)> numberBlocks = new();
        int composedVersion = -1;

        /// <summary>
        /// Dragging across the preview turns the 3D model: each pixel of horizontal pointer
        /// movement adds 0.6 to Yaw, so a 100 px drag adds 60. Nothing happens while Panel or its
        /// model is null.
        /// </summary>
        sealed class DragYaw : MonoBehaviour, IDragHandler
        {
            public CharacterCreatorPanel Panel;
            public void OnDrag(PointerEventData e)
            {
                if (Panel?.model3D != null) Panel.model3D.Yaw += e.delta.x * 0.6f;
            }
        }

        /// <summary>
        /// Builds a cols × rows mask of frames holding visible pixels, with row 0 at the top of the
        /// sheet. A frame counts as filled once a sampled pixel has alpha 16 or more; only every
        /// second pixel in x and y is sampled. With no definition or texture every entry is false;
        /// if the pixels cannot be read every entry is true.
        /// </summary>
        bool[,] FilledFrames(SpriteSheetDef def, int cols, int rows)
        {
            var mask = new bool[cols, rows];
            var tex = def == null ? null : assets?.Texture(def.Texture);
            if (tex == null) return mask;
            Color32[] px;
            try { px = tex.GetPixels32(); } catch { for (int r = 0; r < rows; r++) for (int c = 0; c < cols; c++) mask[c, r] = true; return mask; }
            // A frame size of zero or less means the whole texture is one frame.
            int fw = def.FrameWidth > 0 ? def.FrameWidth : tex.width;
            int fh = def.FrameHeight > 0 ? def.FrameHeight : tex.height;
            for (int row = 0; row < rows; row++)
            {
                // Unity pixel rows start at the bottom, so the top-counted row is flipped: a 256
                // px tall sheet with 64 px frames gives topY 192 for row 0 and 0 for row 3.
                int topY = tex.height - (row + 1) * fh;
                for (int col = 0; col < cols; col++)
                {
                    int left = col * fw;
                    // Frames reaching past the texture edge are skipped and stay false.
                    if (left < 0 || topY < 0 || left + fw > tex.width) continue;
                    // The !mask test ends the row loop once the inner break has marked the frame.
                    for (int y = topY; y < topY + fh && !mask[col, row]; y += 2)
                        for (int x = left; x < left + fw; x += 2)
                            if (px[y * tex.width + x].a >= 16) { mask[col, row] = true; break; }
                }
            }
            return mask;
        }

        /// <summary>
        /// Shows a w × h preview sheet cut into a cols × rows grid of fw × fh sprites. The texture
        /// is recreated only when the size changes, pixels are uploaded only when a different array
        /// is passed, and the sprite grid is rebuilt only when the layout changes or the texture
        /// was recreated. framesOf is cleared on every call.
        /// </summary>
        void SetSheet(int w, int h, byte[] rgba, int fw, int fh, int cols, int rows)
        {
            if (rgba == null) return;
            framesOf = null;
            // Recreating the texture invalidates both the sprites made from it and the record of
            // what was uploaded, hence the two resets below.
            if (sheet == null || sheet.width != w || sheet.height != h)
            {
                if (sheet != null) Destroy(sheet);
                sheet = new Texture2D(w, h, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    name = "CreatorPreview"
                };
                frames = null;
                uploaded = null;
            }
            // Passing the same array object again counts as unchanged, so new pixels must arrive
            // in a new array.
            if (!ReferenceEquals(uploaded, rgba)) Upload(sheet, rgba, w, h);
            uploaded = rgba;
            if (frames != null && framesCols == cols && framesRows == rows && framesW == fw && framesH == fh)
                return;
            framesCols = cols;
            framesRows = rows;
            framesW = fw;
            framesH = fh;
            frames = new Sprite[cols, rows];
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                    frames[col, row] = Sprite.Create(sheet, new Rect(col * fw, h - (row + 1) * fh, fw, fh),
                        new Vector2(0.5f, 0.5f), 1f, 0, SpriteMeshType.FullRect);
        }

        /// <summary>
        /// Trimmed sprite of a built-in fighter, or null when content, the fighter or its sprite
        /// definition is missing.
        /// </summary>
        Sprite GamePortrait(string id)
        {
            var def = content?.GetFighter(id)?.Sprite;
            if (def == null) return null;
            return assets?.Trimmed(def);
        }

        /// <summary>
        /// Portrait for a recipe from its first frame. A recipe with a base composes the full based
        /// sheet and crops its top-left frame, falling back to the base fighter's game portrait if
        /// composing fails; otherwise frame (0, 0) is composed directly. The new texture goes into
        /// owner, listTextures by default, and must later be released with Drop.
        /// </summary>
        Sprite PortraitOf(CharacterRecipe r, List<Texture2D> owner = null)
        {
            owner ??= listTextures;
            if (r.HasBase)
            {
                var composed = Creator.ComposeBased(r);
                if (composed == null) return GamePortrait(r.BaseClass);
                var (w, h, rgba) = composed.Value;
                var crop = Crop(rgba, w, 0, 0, Catalog.FrameWidth, Catalog.FrameHeight);
                var t = Texture(Catalog.FrameWidth, Catalog.FrameHeight, crop, owner);
                return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 1f);
            }
            var frame = Creator.ComposeFrame(r, 0, 0);
            if (frame == null) return null;
            var tex = Texture(Catalog.FrameWidth, Catalog.FrameHeight, frame, owner);
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), 1f);
        }

        /// <summary>
        /// Copies a w × h block of 4-byte pixels from a sheet sheetW pixels wide, with y counted in
        /// buffer row order. For sheetW 256, x 0, y 0, w 64, row r reads 256 bytes starting at byte
        /// r × 1024.
        /// </summary>
        static byte[] Crop(byte[] rgba, int sheetW, int x, int y, int w, int h)
        {
            var o = new byte[w * h * 4];
            for (int r = 0; r < h; r++)
                System.Buffer.BlockCopy(rgba, ((y + r) * sheetW + x) * 4, o, r * w * 4, w * 4);
            return o;
        }

        /// <summary>
        /// Makes a point-filtered texture from a top-first buffer and records it in owner so the
        /// caller can destroy it with Drop.
        /// </summary>
        static Texture2D Texture(int w, int h, byte[] rgba, List<Texture2D> owner)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            Upload(t, rgba, w, h);
            owner.Add(t);
            return t;
        }

        /// <summary>
        /// LoadRawTextureData takes the bottom row first, while these buffers start at the top, so
        /// rows are reversed into a copy: with h 4, buffer row 0 lands in texture row 3.
        /// Apply(false) skips mipmaps.
        /// </summary>
        static void Upload(Texture2D tex, byte[] rgba, int w, int h)
        {
            var fixedRows = new byte[rgba.Length];
            int rowBytes = w * 4;
            for (int y = 0; y < h; y++)
                System.Buffer.BlockCopy(rgba, y * rowBytes, fixedRows, (h - 1 - y) * rowBytes, rowBytes);
            tex.LoadRawTextureData(fixedRows);
            tex.Apply(false);
        }

        /// <summary>
        /// Tint from the recipe as an HTML colour string; white when there is no recipe or the
        /// string does not parse.
        /// </summary>
        Color Tint()
        {
            return Recipe == null || !ColorUtility.TryParseHtmlString(CharacterFiles.Tint(Catalog, Recipe), out var c)
                ? Color.white : c;
        }

        static Color Color32(Rgb c) => new UnityEngine.Color32(c.R, c.G, c.B, 255);

        /// <summary>
        /// Destroys every texture still alive in the list and empties it; entries already destroyed
        /// compare equal to null and are skipped.
        /// </summary>
        void Drop(List<Texture2D> list)
        {
            foreach (var t in list) if (t != null) Destroy(t);
            list.Clear();
        }

        /// <summary>
        /// Removes children from last to first. Each is deactivated first because Destroy takes
        /// effect only at the end of the frame, and until then the child would still be shown and
        /// laid out.
        /// </summary>
        static void Clear(RectTransform list)
        {
            for (int i = list.childCount - 1; i >= 0; i--)
            {
                var g = list.GetChild(i).gameObject;
                g.SetActive(false);
                Destroy(g);
            }
        }

        /// <summary>
        /// One move-button tile on the Moves page. Refresh colours the card by slot state and shows
        /// the move's icon and name; without a move it shows ✕ and "Off" for a disabled button, ★
        /// and the original move's title for an untouched one, and + and "Empty" otherwise.
        /// </summary>
        sealed class ButtonCell
        {
            public ButtonScope scope;
            public MoveButton button;
            public Image card, icon;
            public Text glyph, label;
            public void Select()
            {
                // Clearing chooser closes any open preset chooser before the selection changes.
                scope.panel.chooser = null;
                scope.panel.Creator.SelectButton(button.Id);
            }

            public string Tip() => scope.panel.ButtonTip(button);

            public void Refresh()
            {
                var slot = scope.panel.Creator.SlotOf(button.Id);
                var m = scope.panel.Recipe.MoveOn(button.Id);
                var orig = scope.panel.Creator.Base?.MoveOn(button.Id);
                card.color = slot == CharacterCreator.Slot.New ? ButtonNew
                    : slot == CharacterCreator.Slot.Off ? ButtonOff : ButtonCard;
                // Icons are 48 × 48 frames in a single row of the icon sheet, picked by column.
                var sprite = m == null ? null : scope.panel.assets?.Frame("Creator/Icons", 48, 48, scope.panel.Moves.IconColumn(m.Icon), 0);
                icon.sprite = sprite;
                icon.color = sprite != null ? scope.panel.Tint() : None;
                SafeText.Set(glyph, m != null ? "" : slot == CharacterCreator.Slot.Off ? "✕" : slot == CharacterCreator.Slot.Original ? "★" : "+");
                glyph.color = slot == CharacterCreator.Slot.Off ? LobbyStyle.ErrorText : Soft;
                SafeText.Set(label, m != null ? m.Name : slot == CharacterCreator.Slot.Original ? orig.Title : slot == CharacterCreator.Slot.Off ? "Off" : "Empty");
                label.color = m != null ? Color.white : slot == CharacterCreator.Slot.Original ? Soft : LobbyStyle.Timestamp;
            }
        }

        /// <summary>
        /// Stateless helpers shared through Instance. IsShort treats names of 12 characters or
        /// fewer as short.
        /// </summary>
        [System.Serializable]
        sealed class Cached
        {
            public static readonly Cached Instance = new();

            public LookOption BarOption(BarRecipe b) => new(b.Id, b.Name);
            public bool IsShort(LookOption o) => o.Name.Length <= 12;
            public string NameOf(LookOption o) => o.Name;
            public string SquareTip() => "Makes the frame as tall as it is wide";
            public string GuessTip() => "The game's best guess at the frame size from the sheet's size";
            public string KeyOf(KeyValuePair<string, string> kv) => kv.Key;
            public string ValueOf(KeyValuePair<string, string> kv) => kv.Value;
        }

        /// <summary>
        /// Actions and tips for the button selected on the Moves page. The three preset actions all
        /// open the same "preset" chooser, and TurnOff and TurnOn are one Creator call with
        /// opposite flags.
        /// </summary>
        sealed class ButtonScope
        {
            public CharacterCreatorPanel panel;
            public MoveButton selectedButton;
            public OriginalMove orig;
            public string baseName;
            public void ChoosePreset() => panel.OpenChooser("preset");

            public void AddMove() => panel.Creator.AddMove(selectedButton.Id);

            public void ReplaceWithPreset() => panel.OpenChooser("preset");

            public string ReplaceTip() => string.Concat("A move of your own on ", selectedButton.Label, " instead of the ", orig.Title, " (you can bring it back)");

            public void TurnOff() => panel.Creator.TurnOff(selectedButton.Id, true);

            public string OffTip() => string.Concat(selectedButton.Label, " does nothing (you can turn it back on)");

            public void ShowNumbers() => panel.Creator.ShowPage("numbers");

            public string NumbersTip() => string.Concat("Cooldowns, damage and timings of the ", baseName, "'s moves are on All Numbers");

            public void TurnOn() => panel.Creator.TurnOff(selectedButton.Id, false);

            public void PickPreset() => panel.OpenChooser("preset");
        }

        /// <summary>
        /// Tip for the preset choice: the move limit when the fighter is full, otherwise a short
        /// description.
        /// </summary>
        sealed class PresetTip
        {
            public ButtonScope scope;
            public bool full;
            public string Tip() => full
                ? string.Concat("A fighter has at most ", scope.panel.Moves.MaxMoves.ToString(), " new moves")
                : "Start from one of the game's ready-made moves, then change anything";
        }

        /// <summary>
        /// Parallel arrays matched by index, so both must keep the same length and order; the
        /// "text" page is labelled Name.
        /// </summary>
        static readonly string[] PageIds = { "moves", "stats", "look", "numbers", "text", "script" };
        static readonly string[] PageLabels = { "Moves", "Stats", "Look", "Numbers", "Name", "Script" };

        /// <summary>
        /// Binds one editable field to a getter and a setter of boxed values.
        /// </summary>
        sealed class FieldScope
        {
            public MoveField f;
            public System.Func<object> value;
            public System.Action<object> @set;
            public string HelpTip() => f.Help;

            /// <summary>
            /// A current value that is not a string matches no option with a non-null Id.
            /// </summary>
            public bool IsCurrent(LookOption o) => o.Id == value() as string;

            /// <summary>
            /// For two-way toggles: index 1 sets true, any other index sets false.
            /// </summary>
            public void SetBool(int i) => @set(i == 1);
        }

        /// <summary>
        /// The slider runs over knob step indices, not raw values; At turns an index into a value
        /// and IndexOf turns a value back into an index.
        /// </summary>
        sealed class KnobScope
        {
            public FieldScope scope;
            public Knob knob;
            public Slider slider;
            public void SetAt(int i) => scope.@set(knob.At(i));

            public string LabelAt(int i) => knob.Format(knob.At(i));

            public string RangeTip() => (string.IsNullOrEmpty(scope.f.Help) ? "" : string.Concat(scope.f.Help, "  ")) + "(" + knob.Format(knob.Min) + " to " + knob.Format(knob.Max) + ")";

            /// <summary>
            /// Moves the slider to the current value's step, using the knob default when the value
            /// is not a double. It is left alone while the user drags, and SetValueWithoutNotify
            /// keeps the move from calling the setter again.
            /// </summary>
            public void Sync()
            {
                var k = knob;
                int i = k.IndexOf(scope.value() is double d ? d : knob.Default);
                if ((int)slider.value != i && !CharacterCreatorPanel.Dragging(slider)) slider.SetValueWithoutNotify(i);
            }
        }

        /// <summary>
        /// Cycles through look options with wrap-around, where index is the position of the current
        /// one: with 5 options and index 0, Previous picks option 4 and Next picks option 1.
        /// </summary>
        sealed class OptionScope
        {
            public FieldScope scope;
            public List<LookOption> options;
            public int index;
            public void SetAt(int i) => scope.@set(options[i].Id);

            public void Previous() => scope.@set(options[(index + options.Count - 1) % options.Count].Id);

            public void Next() => scope.@set(options[(index + 1) % options.Count].Id);
        }

        /// <summary>
        /// Sprite-sheet layout controls. Setters truncate the slider's double to int before passing
        /// it to the Creator.
        /// </summary>
        sealed class SheetScope
        {
            public CharacterCreatorPanel panel;
            public Text info;
            public PngDecoder.Image img;
            public void ShowInfo()
            {
                // Any layout problem reported for the recipe is added on its own line below the
                // summary.
                SafeText.Set(info, string.Concat(panel.Recipe.SheetColumns, " frames across, ", panel.Recipe.SheetRows, " rows down, each ",
                    panel.Recipe.SheetFrameWidth, " x ", panel.Recipe.SheetFrameHeight, ".",
                    CharacterArt.LayoutProblem(panel.Recipe) is string bad ? "\n" + bad : ""));
            }

            public double FrameWidth() => panel.Recipe.SheetFrameWidth;

            public void SetFrameWidth(double v) => panel.Creator.SetSheetFrame((int)v, panel.Recipe.SheetFrameHeight);

            public double FrameHeight() => panel.Recipe.SheetFrameHeight;

            public void SetFrameHeight(double v) => panel.Creator.SetSheetFrame(panel.Recipe.SheetFrameWidth, (int)v);

            public double StunRow() => panel.Recipe.SheetStunRow;

            public void SetStunRow(double v) => panel.Creator.SetSheetStunRow((int)v);

            /// <summary>
            /// Makes the frame height equal its width and bumps the panel's rebuilds counter.
            /// </summary>
            public void MakeSquare()
            {
                panel.Creator.SetSheetFrame(panel.Recipe.SheetFrameWidth, panel.Recipe.SheetFrameWidth);
                panel.rebuilds++;
            }

            /// <summary>
            /// Applies the frame size CharacterArt guesses from the decoded image and bumps the
            /// rebuilds counter.
            /// </summary>
            public void GuessFrame()
            {
                var (w, h) = CharacterArt.GuessFrame(panel.Catalog, img);
                panel.Creator.SetSheetFrame(w, h);
                panel.rebuilds++;
            }
        }

        /// <summary>
        /// The script shown as several CodeFields, one per entry in parts. While no field is
        /// focused, Sync compares the current script with the joined parts, and if they differ it
        /// bumps rebuilds and resets seenVersion.
        /// </summary>
        sealed class CodeScope
        {
            public CharacterCreatorPanel panel;
            public float minHeight;
            public string[] parts;
            public System.Action<string> changed;
            public CodeField[] fields;
            public System.Func<string> text;
            public void Sync()
            {
                if (fields.Any(f => f.isFocused) || text() == string.Concat(parts)) return;
                panel.rebuilds++;
                panel.seenVersion = -1;
            }
        }

        /// <summary>
        /// One piece of the script editor, at index k of code.parts.
        /// </summary>
        sealed class PieceScope
        {
            public CodeScope code;
            public string sized;
            public bool last;
            public RectTransform rect;
            public LayoutElement layout;
            public CodeField field;
            public int k;
            /// <summary>
            /// Resizes the piece to fit s, skipping the work when s is the same string object as
            /// last time. Height is at least 40, or minHeight for the last piece, at a fixed width
            /// of 758. A last piece after the first gets no top offset and 6 instead of 12 of
            /// padding.
            /// </summary>
            public void Resize(string s)
            {
                if (ReferenceEquals(s, sized)) return;
                sized = s;
                float height = Mathf.Max(last ? code.minHeight : 40f, field.HeightFor(s, 758f));
                UIFactory.Place(rect, new Vector2(0, 1), new Vector2(0, 1), new Vector2(6f, last && k > 0 ? 0f : -6f), new Vector2(758f, height));
                layout.minHeight = layout.preferredHeight = height + (last && k > 0 ? 6 : 12);
            }

            /// <summary>
            /// Stores the edited piece, then reports the whole script joined from all parts.
            /// </summary>
            public void Edit(string t) { code.parts[k] = t; code.changed(string.Concat(code.parts)); }

            /// <summary>
            /// While focused the field's live text sets the size, so the box grows as the user
            /// types.
            /// </summary>
            public void Sync() => Resize(field.isFocused ? field.text : code.parts[k]);
        }
    }

    /// Code that you type into.
    public sealed class CodeField : InputField
    {
        /// <summary>
        /// Hard upper size for one script piece in Pieces, unless a single line is longer.
        /// </summary>
        public const int MaxPieceChars = 4000;

        /// <summary>
        /// Builds a dark box holding an editable text area. Rich text is off so markup shows as
        /// typed, and vertical overflow is truncated, so the owner must size the box, as PieceScope
        /// does with HeightFor.
        /// </summary>
        public static CodeField Create(RectTransform parent, string text, bool readOnly)
        {
            var box = UIFactory.Image("Code", parent, new Color32(0x14, 0x14, 0x14, 0xFF));
            var field = box.gameObject.AddComponent<CodeField>();
            field.targetGraphic = box;
            var body = LobbyStyle.Text("Text", box.transform, "", 15, new Color32(0xE8, 0xE8, 0xE8, 0xFF), TextAnchor.UpperLeft);
            UIFactory.Stretch(body.rectTransform, 0f);
            body.rectTransform.offsetMin = new Vector2(10f, 6f);
            body.rectTransform.offsetMax = new Vector2(-10f, -6f);
            body.supportRichText = false;
            body.horizontalOverflow = HorizontalWrapMode.Wrap;
            body.verticalOverflow = VerticalWrapMode.Truncate;
            field.textComponent = body;
            field.lineType = LineType.MultiLineNewline;
            field.characterLimit = 120_000;
            field.readOnly = readOnly;
            field.customCaretColor = true;
            field.caretColor = Color.white;
            field.caretWidth = 2;
            field.selectionColor = LobbyStyle.Hex("3A6EA5C0");
            field.text = text ?? "";
            return field;
        }

        /// <summary>
        /// Splits a script into pieces that join back to exactly the input, cutting only between
        /// lines. Lines starting "function ", "local function " or "----" are boundaries: once the
        /// current piece holds soft characters or more, a boundary starts a new piece. Otherwise
        /// the last boundary or blank line is remembered as a cut point. If the next line would
        /// push the piece past max, the piece is cut there, or whole if no point is known, and the
        /// remainder carries over. Empty input gives one empty piece.
        /// </summary>
        public static List<string> Pieces(string text, int max = MaxPieceChars, int soft = 1800)
        {
            var pieces = new List<string>();
            var piece = new System.Text.StringBuilder();
            int blank = -1;
            text = text ?? "";
            for (int i = 0; i < text.Length;)
            {
                int nl = text.IndexOf('\n', i);
                var line = nl < 0 ? text[i..] : text.Substring(i, nl - i + 1);
                i += line.Length;
                bool boundary = line.StartsWith("function ") || line.StartsWith("local function ") || line.StartsWith("----");
                if (boundary && piece.Length >= soft)
                {
                    pieces.Add(piece.ToString());
                    piece.Clear();
                    blank = -1;
                }
                else if (boundary && piece.Length > 0) blank = piece.Length;
                // A single line longer than max still stays whole in its own piece.
                if (piece.Length + line.Length > max && piece.Length > 0)
                {
                    int cut = blank > 0 ? blank : piece.Length;
                    pieces.Add(piece.ToString(0, cut));
                    var rest = piece.ToString(cut, piece.Length - cut);
                    piece.Clear();
                    piece.Append(rest);
                    blank = -1;
                }
                piece.Append(line);
                if (line.Trim().Length == 0) blank = piece.Length;
            }
            if (piece.Length > 0 || pieces.Count == 0) pieces.Add(piece.ToString());
            return pieces;
        }

        /// <summary>
        /// Height needed to show text at the given width. 20 is removed from the width for the 10
        /// px side padding set in Create; 12 covers the top and bottom padding and 1.5 lines of
        /// spare room are added, 34.5 in total at font size 15.
        /// </summary>
        public float HeightFor(string text, float width)
        {
            var body = textComponent;
            var settings = body.GetGenerationSettings(new Vector2(width - 20f, 0f));
            return body.cachedTextGeneratorForLayout.GetPreferredHeight(text ?? "", settings) / Mathf.Max(0.01f, body.pixelsPerUnit) + 12f + body.fontSize * 1.5f;
        }

        /// <summary>
        /// Handles keys directly instead of the base handling. Escape records TextFocus and leaves
        /// the field; Tab inserts four spaces unless read-only; the separate tab character event is
        /// dropped so no raw tab is typed; other keys go to KeyPressed, and Finish leaves the
        /// field. The label is redrawn only when something was handled, and the event is always
        /// consumed.
        /// </summary>
        public override void OnUpdateSelected(BaseEventData eventData)
        {
            if (!isFocused) return;
            bool edited = false;
            var liveEvent = new Event();
            while (Event.PopEvent(liveEvent))
            {
                if (liveEvent.rawType == EventType.KeyDown)
                {
                    edited = true;
                    if (liveEvent.keyCode == KeyCode.Escape) { TextFocus.Note(); DeactivateInputField(); break; }
                    if (liveEvent.keyCode == KeyCode.Tab) { if (readOnly) continue; Append("    "); continue; }
                    if (liveEvent.character == '\t') continue;
                    if (KeyPressed(liveEvent) == EditState.Finish) { DeactivateInputField(); break; }
                }
                else if (liveEvent.type == EventType.ExecuteCommand || liveEvent.type == EventType.ValidateCommand)
                {
                    if (liveEvent.commandName == "SelectAll") { SelectAll(); edited = true; }
                }
            }
            if (edited) UpdateLabel();
            eventData.Use();
        }
    }

    /// Lets Escape back out of a text editor without leaving.
    public static class TextFocus
    {
        /// <summary>
        /// Starts far enough in the past that Recently is false at launch.
        /// </summary>
        static int lastFrame = -10;
        public static void Note() => lastFrame = Time.frameCount;
        /// <summary>
        /// True in the frame a text editor was last focused or left with Escape and in the frame
        /// after. Reading it also records the current frame while an InputField is focused: Escape
        /// at frame 100 gives true at frames 100 and 101 and false from 102.
        /// </summary>
        public static bool Recently
        {
            get
            {
                var sel = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
                var box = sel == null ? null : sel.GetComponent<InputField>();
                if (box != null && box.isFocused) Note();
                return Time.frameCount - lastFrame <= 1;
            }
        }
    }
}
