using CyleMex.Scripting;
using CyleMex.Scripting.Creator;
using Png = CyleMex.Scripting.PngDecoder;

namespace CyleMex.Game
{
	// The own-sheet layout: the frame size and stunned row of a sprite sheet the player brought, and
	// the words the sheet page uses for them.
	public sealed partial class CharacterCreator
	{
		public const int GridUneven = 0, GridStandard = 1, GridEven = 2;

		public static readonly string ArtSheetGuide =
			"Guesses the frame size again from the sheet: a sheet the size of the game's own gets its layout, any other is cut into square frames as tall as a row";

		// How a sheet cuts at a frame size: the game's own layout, an even grid, or frames that
		// leave a part of the picture over.
		public int SheetGridType(Png.Image img, int frameWidth, int frameHeight)
		{
			if (img == null || frameWidth <= 0 || frameHeight <= 0) return GridUneven;
			if (img.Width == Catalog.SheetWidth && img.Height == Catalog.SheetHeight
				&& frameWidth == Catalog.FrameWidth && frameHeight == Catalog.FrameHeight) return GridStandard;
			return img.Width % frameWidth == 0 && img.Height % frameHeight == 0 ? GridEven : GridUneven;
		}

		public static string GridTypeName(int type) => type switch
		{
			GridStandard => "the game's own sheet layout",
			GridEven => "an even grid of frames",
			_ => "frames that don't fit the picture exactly (the last row or column is cut short)",
		};

		public static string Explain(int frames) => frames == 1 ? "1 frame" : frames + " frames";

		// The side of a square frame: as tall as the frame is wide.
		public int SheetFrameSide => Recipe == null ? Catalog.FrameWidth : Recipe.SheetFrameWidth;

		// layoutMatched says the size was learned from the picture rather than set by hand: only
		// then does a sheet of the game's own size take the game's stunned row with it.
		public void SetSheetSize(int width, int height, bool layoutMatched)
		{
			if (Recipe == null) return;
			if (layoutMatched && Recipe.ArtImage != null && Recipe.ArtImage.Width == Catalog.SheetWidth
				&& Recipe.ArtImage.Height == Catalog.SheetHeight) Recipe.SheetStunRow = Catalog.StunRow + 1;
			SetSheetFrame(width, height);
		}

		public void SetStunRow(int row) => SetSheetStunRow(row);

		public void LearnSheetFromImage()
		{
			if (Recipe?.ArtImage == null) return;
			var guess = CharacterArt.GuessFrame(Catalog, Recipe.ArtImage);
			SetSheetSize(guess.Width, guess.Height, true);
		}
	}
}
