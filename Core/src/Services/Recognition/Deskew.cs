using System.Numerics;
using SkiaSharp;

namespace Core.Services.Recognition;

// Measures page tilt by projection profile: sample the ink, and for each
// candidate angle project it onto rows; the rows pile up when the angle is
// parallel to the text lines, so the sum of squared bin weights peaks at the
// right tilt. A coarse pass finds the peak and a fine pass refines it.
internal sealed class Deskew : IPagePreprocessor
{
    private const float MaxDegrees = 10;
    private const float MinDegrees = 0.2f;
    private const int SampleSize = 1000;
    private const byte InkBelow = 200;
    private const int MinInkedPixels = 500;
    private const int Offset = 2000;

    public PreprocessedImage Process(PageImage image)
    {
        using var pinned = new PinnedPixels(image);
        using var page = pinned.ToBitmap();
        var tilt = TiltOf(page);
        // Tilts below 0.2 degrees leave the image unchanged.
        return MathF.Abs(tilt) < MinDegrees
            ? new PreprocessedImage(image, Matrix3x2.Identity, Dropped: false)
            : PageOrientation.Upright(page, image.Dpi, new PageTurn(PageRotation.None, tilt));
    }

    private static float TiltOf(SKBitmap page)
    {
        var ink = Ink(page, out _);
        // Too little ink gives no reliable peak, so the page is left untouched.
        if (ink.Count < MinInkedPixels) return 0;
        var coarse = Sharpest(ink, -MaxDegrees, MaxDegrees, step: 0.5f);
        // A peak at the edge of the coarse range may lie beyond it, and a stronger peak near 90
        // degrees means the lines run vertically; either way no tilt is reported.
        if (MathF.Abs(coarse.Degrees) > MaxDegrees - 0.25f ||
            Sharpest(ink, 90 - MaxDegrees, 90 + MaxDegrees, step: 0.5f).Score > coarse.Score)
            return 0; // landscape pending reorientation, or nothing trustworthy
        // Refines within one coarse step either side at 0.05 degree resolution.
        return Sharpest(ink, coarse.Degrees - 0.5f, coarse.Degrees + 0.5f, step: 0.05f).Degrees;
    }

    internal static List<Vector3> Ink(SKBitmap page, out SKSizeI size)
    {
        // Shrinks so the long side is at most 1000 pixels, never enlarging.
        var scale = MathF.Min(1, (float)SampleSize / Math.Max(page.Width, page.Height));
        var info = new SKImageInfo(Math.Max(1, (int)(page.Width * scale)), Math.Max(1, (int)(page.Height * scale)), SKColorType.Bgra8888, SKAlphaType.Premul);
        size = info.Size;
        using var small = new SKBitmap(info);
        using (var canvas = new SKCanvas(small))
        using (var pixels = page.PeekPixels())
        using (var image = SKImage.FromPixels(pixels))
        {
            // A white background keeps transparent areas from counting as ink.
            canvas.Clear(SKColors.White);
            canvas.Scale(scale);
            canvas.DrawImage(image, 0, 0, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        }

        var gray = small.GetPixelSpan();
        var ink = new List<Vector3>();
        for (var y = 0; y < info.Height; y++)
            for (var x = 0; x < info.Width; x++)
            {
                // Only the green channel of each BGRA pixel is read, as a gray level; darker
                // pixels weigh more, so 0 weighs 255.
                var v = gray[y * small.RowBytes + x * 4 + 1];
                if (v < InkBelow) ink.Add(new Vector3(x, y, 255 - v));
            }
        return ink;
    }

    private static (float Degrees, double Score) Sharpest(List<Vector3> ink, float from, float to, float step)
    {
        var bins = new float[2 * Offset];
        var best = (Degrees: 0f, Score: -1d);
        // The half step absorbs float drift so the last angle is still tried.
        for (var d = from; d <= to + step / 2; d += step)
        {
            Array.Clear(bins);
            // A tilt of d projects (x, y) onto the row y cos d - x sin d.
            var (sin, cos) = MathF.SinCos(d * MathF.PI / 180);
            foreach (var p in ink)
                bins[(int)(p.Y * cos - p.X * sin + Offset)] += p.Z;
            var score = 0.0;
            foreach (var bin in bins) score += (double)bin * bin;
            if (score > best.Score) best = (d, score);
        }
        return best;
    }
}
