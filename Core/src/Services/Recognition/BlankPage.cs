using System.Numerics;
using SkiaSharp;

namespace Core.Services.Recognition;

// Screens out empty pages - a blank separator sheet, the empty back of a duplex scan - before the
// recogniser sees them. The page is shrunk (averaging away dust), its outer margin is ignored
// (scanner edges and shadows), and the rest is laid out as a grid of cells; a cell holds ink when
// enough of its pixels are dark. A page is blank when fewer than the given percentage of its cells
// hold ink: one line of text across the page fills a few percent, a stray speck or a lone page
// number well under one.
internal sealed class BlankPage(int percent) : IPagePreprocessor
{
    private const int SampleSize = 1000;
    private const int Cells = 32;
    private const float Margin = 0.04f;
    private const byte InkBelow = 128;
    private const float InkedCell = 0.01f;

    public PreprocessedImage Process(PageImage image) =>
        new(image, Matrix3x2.Identity, Dropped: InkedShare(image) * 100 < percent);

    /// <summary>The share of the page's cells, inside its margin, that hold ink.</summary>
    internal static float InkedShare(PageImage image)
    {
        var scale = MathF.Min(1, (float)SampleSize / Math.Max(image.Width, image.Height));
        var info = new SKImageInfo(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)),
            SKColorType.Bgra8888, SKAlphaType.Premul);
        using var small = new SKBitmap(info);
        using (var pinned = new PinnedPixels(image))
        using (var page = pinned.ToBitmap())
        using (var canvas = new SKCanvas(small))
        using (var source = SKImage.FromBitmap(page))
        {
            // A white background keeps transparent areas from counting as ink.
            canvas.Clear(SKColors.White);
            canvas.Scale(scale);
            canvas.DrawImage(source, 0, 0, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        }

        int left = (int)(info.Width * Margin), top = (int)(info.Height * Margin);
        int width = info.Width - 2 * left, height = info.Height - 2 * top;
        if (width <= 0 || height <= 0) return 0;
        var dark = new int[Cells * Cells];
        var total = new int[Cells * Cells];
        var pixels = small.GetPixelSpan();
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var cell = y * Cells / height * Cells + x * Cells / width;
                total[cell]++;
                // The green channel of each BGRA pixel stands for its gray level.
                if (pixels[(top + y) * small.RowBytes + (left + x) * 4 + 1] < InkBelow) dark[cell]++;
            }
        var used = 0;
        var inked = 0;
        for (var cell = 0; cell < dark.Length; cell++)
        {
            if (total[cell] == 0) continue;
            used++;
            if (dark[cell] >= total[cell] * InkedCell) inked++;
        }
        return used == 0 ? 0 : (float)inked / used;
    }
}
