using Avalonia.Media;
using Avalonia.Platform;
using SkiaSharp;

namespace Core.Services.Export;

/// <summary>The shared PDF watermark: Inter Regular rendered as vector paths.</summary>
internal static class Watermark
{
    const float Size = 7f;

    /// <summary>
    /// Fonts are measured at a 1000-unit em so MeasureText returns widths in thousandths of an em;
    /// dividing by this gives em units.
    /// </summary>
    const float Units = 1000f; // points per em

    public const byte Grey = 128;

    // The asset loader is built here rather than taken from Avalonia's locator, which a headless
    // run never sets up.
    public static readonly SKTypeface Inter = SKTypeface.FromStream(new StandardAssetLoader(typeof(Watermark).Assembly)
        .Open(new Uri("avares://Avalonia.Fonts.Inter/Assets/Inter-Regular.ttf")));

    // The text as outline commands in PDF coordinates: at most 7pt, scaled down
    // to fit nine tenths of the page width, centred, its baseline 1.5 em up the page.
    public static List<(SKPathVerb Verb, SKPoint[] Points)> Outline(string text, float pageWidth)
    {
        // Hinting off and linear metrics keep outlines and advances unsnapped, so the measured
        // width scales exactly to any point size.
        using var font = new SKFont(Inter, Units) { Hinting = SKFontHinting.None, LinearMetrics = true, Subpixel = true };
        var width = font.MeasureText(text) / Units;
        // Capped at 7pt; a text 20 em wide on a 100pt page gets 0.9 × 100 / 20 = 4.5pt.
        var size = Math.Min(Size, 0.9f * pageWidth / width);
        var scale = size / Units;

        // SkiaSharp is y-down; flip to the PDF's y-up coordinates.
        var matrix = SKMatrix.CreateScaleTranslation(
            scale, -scale, (pageWidth - width * size) / 2, 1.5f * size);
        // The origin is the baseline start, so the matrix's translation places both the centre
        // offset and the baseline height.
        using var path = font.GetTextPath(text, SKPoint.Empty);
        path.Transform(matrix);

        var outline = new List<(SKPathVerb, SKPoint[])>();
        using var iterator = path.CreateRawIterator();
        var points = new SKPoint[4];
        // Quadratics become cubics with control points two thirds of the way from each end towards
        // the quad's control point.
        for (var verb = iterator.Next(points); verb != SKPathVerb.Done; verb = iterator.Next(points))
            outline.Add(verb switch
            {
                SKPathVerb.Move => (verb, [points[0]]),
                SKPathVerb.Line => (verb, [points[1]]),
                SKPathVerb.Quad => (SKPathVerb.Cubic, [Third(points[1], points[0]), Third(points[1], points[2]), points[2]]),
                SKPathVerb.Cubic => (verb, [points[1], points[2], points[3]]),
                _ => (SKPathVerb.Close, []),
            });
        return outline;
    }

    static SKPoint Third(SKPoint control, SKPoint end) =>
        new(control.X + (end.X - control.X) / 3, control.Y + (end.Y - control.Y) / 3);
}
