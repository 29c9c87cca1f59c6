// Stand-in of the scanner SDK's image context (NAPS2.Images.ImageSharp): it decodes files with
// SkiaSharp, which is served here, into the SDK's memory images. Not the SDK itself.
using SkiaSharp;

namespace NAPS2.Images.ImageSharp;

public sealed class ImageSharpImageContext : ImageContext
{
    /// <summary>
    /// Decodes an image file into a 32-bit image; SkiaSharp reads no resolution from the file, so
    /// the caller gives one.
    /// </summary>
    internal override IMemoryImage Load(string path, float resolution)
    {
        using SKBitmap decoded = SKBitmap.Decode(path)
            ?? throw new InvalidDataException($"{path} is not an image SkiaSharp can decode.");
        using SKBitmap bgra = decoded.ColorType == SKColorType.Bgra8888 && decoded.AlphaType != SKAlphaType.Unpremul
            ? decoded.Copy()
            : decoded.Copy(SKColorType.Bgra8888);
        var image = new MemoryImage(bgra.Width, bgra.Height, ImagePixelFormat.ARGB32, resolution);
        ReadOnlySpan<byte> source = bgra.GetPixelSpan();
        for (int y = 0; y < bgra.Height; y++)
        {
            source.Slice(y * bgra.RowBytes, bgra.Width * 4).CopyTo(image.Pixels.AsSpan(y * image.Stride));
        }
        return image;
    }
}
