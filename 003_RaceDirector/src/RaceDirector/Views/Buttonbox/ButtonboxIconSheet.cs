using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RaceDirector.Views.Buttonbox;

/// <summary>
/// The image work behind the buttonbox icon imports: reads a picture as BGRA pixels, finds the icons on
/// a sheet (by following the artwork or as an even grid), keys out a flat background, inverts dark line
/// art and encodes an icon as the base64 PNG the icon library stores.
/// </summary>
internal static class ButtonboxIconSheet
{
    // A pixel this far (largest channel difference) from the background colour is artwork.
    private const int InkDistance = 48;

    // Pixels at most this opaque count as background on a sheet with transparency.
    private const byte InkAlpha = 32;

    // Grey, black and white: the channels differ by at most this much.
    private const int NeutralSpread = 40;

    /// <summary>One icon's rectangle on the sheet, in pixels.</summary>
    public sealed class SheetCell
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>No artwork in the cell.</summary>
        public bool IsEmpty { get; set; }
    }

    public static byte[] ToBgra(BitmapSource image, out int stride)
    {
        BitmapSource bgraImage = image.Format == PixelFormats.Bgra32
            ? image
            : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);

        stride = bgraImage.PixelWidth * 4;
        var pixels = new byte[stride * bgraImage.PixelHeight];
        bgraImage.CopyPixels(pixels, stride, 0);
        return pixels;
    }

    /// <summary>The artwork is mostly black or grey: it would not read on the overlay's dark tiles.</summary>
    public static bool ArtworkIsDark(byte[] bgra, int width, int height, int stride)
    {
        var background = new Background(bgra);
        long inkPixels = 0, darkPixels = 0;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = y * stride + x * 4;
                if (!background.IsInk(bgra, i))
                    continue;

                inkPixels++;
                if (IsNeutral(bgra, i) && Luminance(bgra, i) < 100)
                    darkPixels++;
            }
        }

        return inkPixels > 0 && darkPixels * 2 > inkPixels;
    }

    /// <summary>
    /// The sheet with its flat background colour (the top-left pixel) made transparent; null when the
    /// sheet already has transparency or its corners don't share one background colour.
    /// </summary>
    public static BitmapSource KeyOutBackground(byte[] bgra, int width, int height, int stride)
    {
        for (int i = 3; i < bgra.Length; i += 4)
        {
            if (bgra[i] < 255)
                return null;
        }

        var background = new Background(bgra);
        int[] corners = { 0, (width - 1) * 4, (height - 1) * stride, (height - 1) * stride + (width - 1) * 4 };
        foreach (int corner in corners)
        {
            if (background.IsInk(bgra, corner))
                return null;
        }

        var keyed = (byte[])bgra.Clone();
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = y * stride + x * 4;
                if (!background.IsInk(bgra, i))
                    keyed[i + 3] = 0;
            }
        }

        return Create(keyed, width, height, stride);
    }

    /// <summary>Black, grey and white swapped (light for dark); saturated colours are left alone.</summary>
    public static BitmapSource InvertNeutrals(BitmapSource image)
    {
        byte[] pixels = ToBgra(image, out int stride);
        for (int i = 0; i < pixels.Length; i += 4)
        {
            if (!IsNeutral(pixels, i))
                continue;

            pixels[i] = (byte)(255 - pixels[i]);
            pixels[i + 1] = (byte)(255 - pixels[i + 1]);
            pixels[i + 2] = (byte)(255 - pixels[i + 2]);
        }

        return Create(pixels, image.PixelWidth, image.PixelHeight, stride);
    }

    /// <summary>The rows of icons, and the most icons in any row.</summary>
    public static (int rows, int cols) DetectGrid(byte[] bgra, int width, int height, int stride)
    {
        var background = new Background(bgra);
        var rowBands = Bands(RowProfile(bgra, stride, background, 0, width, 0, height), 0);

        int cols = 1;
        foreach (var (top, bottom) in rowBands)
            cols = Math.Max(cols, Bands(ColumnProfile(bgra, stride, background, 0, width, top, bottom), 0).Count);

        return (Math.Clamp(rowBands.Count, 1, 32), Math.Clamp(cols, 1, 32));
    }

    /// <summary>
    /// The icons found by following the artwork: a row wherever there is a band of artwork across the
    /// sheet, an icon wherever there is a band of artwork across the row.
    /// </summary>
    public static List<List<SheetCell>> DetectCells(byte[] bgra, int width, int height, int stride, bool trim, bool removeCaptions)
    {
        var background = new Background(bgra);
        var rows = new List<List<SheetCell>>();
        var rowBands = Bands(RowProfile(bgra, stride, background, 0, width, 0, height), 0);

        int tallest = 0;
        foreach (var (top, bottom) in rowBands)
            tallest = Math.Max(tallest, bottom - top);

        foreach (var (top, bottom) in rowBands)
        {
            // A strip of captions between rows of icons is no row of its own
            if (removeCaptions && (bottom - top) * 3 < tallest)
                continue;

            var row = new List<SheetCell>();
            foreach (var (left, right) in Bands(ColumnProfile(bgra, stride, background, 0, width, top, bottom), 0))
                row.Add(Finish(bgra, stride, background, left, top, right, bottom, trim, removeCaptions));
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>The sheet cut into an even grid, row by row.</summary>
    public static List<SheetCell> Slice(byte[] bgra, int width, int height, int stride, int rows, int cols, bool trim, bool removeCaptions)
    {
        var background = new Background(bgra);
        var cells = new List<SheetCell>();

        for (int r = 0; r < rows; r++)
        {
            int top = r * height / rows, bottom = (r + 1) * height / rows;
            for (int c = 0; c < cols; c++)
            {
                int left = c * width / cols, right = (c + 1) * width / cols;
                cells.Add(Finish(bgra, stride, background, left, top, right, bottom, trim, removeCaptions));
            }
        }

        return cells;
    }

    public static BitmapSource CropCell(BitmapSource sheet, SheetCell cell)
    {
        var cropped = new CroppedBitmap(sheet, new Int32Rect(cell.X, cell.Y, Math.Max(1, cell.Width), Math.Max(1, cell.Height)));
        cropped.Freeze();
        return cropped;
    }

    /// <summary>The image, scaled down to fit maxSize, as a base64 PNG; null for no image.</summary>
    public static string EncodePng(BitmapSource image, int maxSize)
    {
        if (image == null)
            return null;

        double scale = Math.Min(1.0, (double)maxSize / Math.Max(image.PixelWidth, image.PixelHeight));
        BitmapSource scaled = scale < 1.0 ? new TransformedBitmap(image, new ScaleTransform(scale, scale)) : image;

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(scaled));
        using (var stream = new MemoryStream())
        {
            encoder.Save(stream);
            return Convert.ToBase64String(stream.ToArray());
        }
    }

    /// <summary>
    /// A cell's rectangle, without a caption strip when asked (the shorter bands of artwork above or
    /// below its tallest band) and cropped to its artwork when asked.
    /// </summary>
    private static SheetCell Finish(byte[] bgra, int stride, Background background, int left, int top, int right, int bottom,
        bool trim, bool removeCaptions)
    {
        var bands = Bands(RowProfile(bgra, stride, background, left, right, top, bottom), top);
        if (bands.Count == 0)
            return new SheetCell { X = left, Y = top, Width = right - left, Height = bottom - top, IsEmpty = true };

        if (removeCaptions && bands.Count > 1)
        {
            var tallest = bands[0];
            foreach (var band in bands)
            {
                if (band.end - band.start > tallest.end - tallest.start)
                    tallest = band;
            }

            if (trim)
            {
                top = tallest.start;
                bottom = tallest.end;
            }
            else
            {
                // Keep the cell's margins, cut off only the captions.
                int index = bands.IndexOf(tallest);
                if (index > 0) top = bands[index - 1].end;
                if (index < bands.Count - 1) bottom = bands[index + 1].start;
            }
        }

        if (trim)
        {
            var columns = Bands(ColumnProfile(bgra, stride, background, left, right, top, bottom), left);
            var rows = Bands(RowProfile(bgra, stride, background, left, right, top, bottom), top);
            left = columns[0].start;
            right = columns[columns.Count - 1].end;
            top = rows[0].start;
            bottom = rows[rows.Count - 1].end;
        }

        return new SheetCell { X = left, Y = top, Width = right - left, Height = bottom - top };
    }

    /// <summary>For each pixel row from top to bottom: whether it holds artwork between left and right.</summary>
    private static bool[] RowProfile(byte[] bgra, int stride, Background background, int left, int right, int top, int bottom)
    {
        var profile = new bool[bottom - top];
        for (int y = top; y < bottom; y++)
        {
            for (int x = left; x < right && !profile[y - top]; x++)
                profile[y - top] = background.IsInk(bgra, y * stride + x * 4);
        }
        return profile;
    }

    /// <summary>For each pixel column from left to right: whether it holds artwork between top and bottom.</summary>
    private static bool[] ColumnProfile(byte[] bgra, int stride, Background background, int left, int right, int top, int bottom)
    {
        var profile = new bool[right - left];
        for (int x = left; x < right; x++)
        {
            for (int y = top; y < bottom && !profile[x - left]; y++)
                profile[x - left] = background.IsInk(bgra, y * stride + x * 4);
        }
        return profile;
    }

    /// <summary>
    /// The runs of artwork (start, end exclusive) along a profile, in sheet pixels (the profile starts at
    /// origin); gaps narrower than 1/100 of the profile (at least 2 pixels) don't split a run.
    /// </summary>
    private static List<(int start, int end)> Bands(bool[] profile, int origin)
    {
        int minGap = Math.Max(2, profile.Length / 100);
        var bands = new List<(int start, int end)>();
        int start = -1, lastInk = -1;

        for (int i = 0; i < profile.Length; i++)
        {
            if (!profile[i])
                continue;

            if (start < 0)
            {
                start = i;
            }
            else if (i - lastInk > minGap)
            {
                bands.Add((origin + start, origin + lastInk + 1));
                start = i;
            }
            lastInk = i;
        }

        if (start >= 0)
            bands.Add((origin + start, origin + lastInk + 1));

        return bands;
    }

    private static bool IsNeutral(byte[] bgra, int i)
    {
        int max = Math.Max(bgra[i], Math.Max(bgra[i + 1], bgra[i + 2]));
        int min = Math.Min(bgra[i], Math.Min(bgra[i + 1], bgra[i + 2]));
        return max - min <= NeutralSpread;
    }

    private static double Luminance(byte[] bgra, int i) => 0.114 * bgra[i] + 0.587 * bgra[i + 1] + 0.299 * bgra[i + 2];

    private static BitmapSource Create(byte[] bgra, int width, int height, int stride)
    {
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// The sheet's background: transparency when the top-left pixel is see-through, else the top-left
    /// pixel's colour.
    /// </summary>
    private readonly struct Background
    {
        private readonly bool _transparent;
        private readonly byte _b, _g, _r;

        public Background(byte[] bgra)
        {
            _transparent = bgra.Length < 4 || bgra[3] <= InkAlpha;
            _b = bgra.Length >= 4 ? bgra[0] : (byte)0;
            _g = bgra.Length >= 4 ? bgra[1] : (byte)0;
            _r = bgra.Length >= 4 ? bgra[2] : (byte)0;
        }

        public bool IsInk(byte[] bgra, int i)
        {
            if (bgra[i + 3] <= InkAlpha)
                return false;
            if (_transparent)
                return true;

            int distance = Math.Max(Math.Abs(bgra[i] - _b), Math.Max(Math.Abs(bgra[i + 1] - _g), Math.Abs(bgra[i + 2] - _r)));
            return distance > InkDistance;
        }
    }
}
