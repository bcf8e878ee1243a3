using RaceDirector.Views.Buttonbox;
using Xunit;

namespace RaceDirector.Tests.Views
{
    public class ButtonboxIconSheetTests
    {
        // A white BGRA sheet with black rectangles drawn on it.
        private static byte[] Sheet(int width, int height, params (int x, int y, int w, int h)[] shapes)
        {
            var pixels = new byte[width * height * 4];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = 255;
            foreach (var (x, y, w, h) in shapes)
                for (int row = y; row < y + h; row++)
                    for (int col = x; col < x + w; col++)
                        pixels[row * width * 4 + col * 4] = pixels[row * width * 4 + col * 4 + 1] = pixels[row * width * 4 + col * 4 + 2] = 0;
            return pixels;
        }

        // Import an icon sheet: two rows of 20x20 cells, the last cell empty; the icons are found by the
        // artwork and by the even grid, cropped to their artwork.
        [Fact]
        public void IconsOfASheetAreFoundAndCropped()
        {
            byte[] sheet = Sheet(60, 40, (5, 5, 10, 10), (25, 5, 10, 10), (45, 5, 10, 10), (5, 25, 10, 10), (25, 25, 10, 10));

            // 240 is the stride, 60 pixels × 4 bytes; the result reads as 2 rows by 3 columns.
            Assert.Equal((2, 3), ButtonboxIconSheet.DetectGrid(sheet, 60, 40, 240));

            // The empty last cell is dropped here, so the second row holds only two icons.
            var rows = ButtonboxIconSheet.DetectCells(sheet, 60, 40, 240, true, false);
            Assert.Equal(new[] { 3, 2 }, new[] { rows[0].Count, rows[1].Count });
            Assert.Equal((25, 25, 10, 10), (rows[1][1].X, rows[1][1].Y, rows[1][1].Width, rows[1][1].Height));

            // Slicing by the even grid keeps all six cells, so index 5 is the empty one.
            var cells = ButtonboxIconSheet.Slice(sheet, 60, 40, 240, 2, 3, true, false);
            Assert.Equal((45, 5, 10, 10), (cells[2].X, cells[2].Y, cells[2].Width, cells[2].Height));
            Assert.True(cells[5].IsEmpty);
            Assert.False(cells[4].IsEmpty);
        }

        // A caption strip below the pictogram is cut off only when asked.
        [Fact]
        public void CaptionIsRemovedOnlyWhenAsked()
        {
            byte[] sheet = Sheet(20, 30, (5, 2, 10, 10), (4, 20, 12, 3));

            // With the caption kept, the crop runs from y 2 to y 22, giving 21 rows; without it,
            // only the 10-pixel pictogram.
            Assert.Equal(10, ButtonboxIconSheet.Slice(sheet, 20, 30, 80, 1, 1, true, true)[0].Height);
            Assert.Equal(21, ButtonboxIconSheet.Slice(sheet, 20, 30, 80, 1, 1, true, false)[0].Height);
        }
    }
}
