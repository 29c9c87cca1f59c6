using System.Drawing;

namespace Core.Services.Recognition;

/// <summary>A decoded page or region: pixel planes plus geometry, independent of where they came from.</summary>
/// <param name="Pixels">One byte per pixel, or four interleaved B,G,R,A in <see cref="PagePixelFormat.Bgra8888"/> order.</param>
public sealed record PageImage(int Width, int Height, int Stride, PagePixelFormat Format, ReadOnlyMemory<byte> Pixels, float Dpi)
{
    public PageImage Crop(Rectangle region)
    {
        RequireInside(region);
        // Four bytes per pixel for everything except Gray8. The crop keeps the parent's stride, so
        // rows still step over the full page width.
        var start = region.Y * Stride + region.X * (Format == PagePixelFormat.Gray8 ? 1 : 4);
        return this with { Width = region.Width, Height = region.Height, Pixels = Pixels[start..] };
    }

    internal void RequireInside(Rectangle region)
    {
        // An empty region is rejected, as is any region reaching past the page edge, so every
        // cropped row lies inside the pixel buffer.
        if (region.Width <= 0 || region.Height <= 0 || !new Rectangle(0, 0, Width, Height).Contains(region))
            throw new ArgumentOutOfRangeException(nameof(region), region, $"The region must be a non-empty part of the {Width}×{Height} page.");
    }
}
