using System;
using System.IO;
using Core.Services.Recognition;
using SkiaSharp;

namespace Core.Queue;

/// <summary>
/// A document's first-page thumbnail, written as a JPEG.
/// </summary>
internal static class Thumbnail
{
    /// <summary>
    /// The longer side of every thumbnail, in pixels.
    /// </summary>
    public const int LongEdge = 512;

    /// <summary>
    /// Renders <paramref name="document"/>'s first page and writes it to <paramref name="file"/>
    /// via a same-directory temp + rename, so an interrupted write can never leave a
    /// half-written image under the thumbnail's own name.
    /// </summary>
    /// <param name="document">Owns the reader, so it must outlive this call.</param>
    /// <param name="file">Where the thumbnail goes; its folder is created if missing.</param>
    public static void Write(DocumentPages document, string file)
    {
        // Rendered at twice the thumbnail's edge, then resampled down.
        using var thumb = Draw(document.Render(0, LongEdge * 2), LongEdge);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temp = $"{file}.{Guid.NewGuid():N}.tmp";
        using var data = thumb.Encode(SKEncodedImageFormat.Jpeg, 85);
        using (var output = File.Create(temp))
        {
            data.SaveTo(output);
        }
        // The rename replaces any thumbnail already at the name in one step.
        File.Move(temp, file, overwrite: true);
    }

    /// <summary>
    /// <paramref name="image"/> scaled so its longer edge becomes <paramref name="longEdge"/>,
    /// drawn onto white with Mitchell's cubic resampling.
    /// </summary>
    public static SKBitmap Draw(PageImage image, int longEdge)
    {
        // For a 2480 x 3508 page, scale is 512 / 3508, giving 362 x 512.
        var scale = (double)longEdge / Math.Max(image.Width, image.Height);
        // Never below one pixel, even for a very thin page.
        var width = Math.Max(1, (int)Math.Round(image.Width * scale));
        var height = Math.Max(1, (int)Math.Round(image.Height * scale));
        var thumb = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(thumb);
        // White shows wherever the page's pixels are transparent.
        canvas.Clear(SKColors.White);
        // The page's pixels, wrapped into an SKImage without a copy.
        using var pinned = new PinnedPixels(image);
        using var full = SKImage.FromPixels(pinned.Info, pinned.Address, pinned.RowBytes);
        canvas.DrawImage(full, new SKRect(0f, 0f, width, height),
            new SKSamplingOptions(SKCubicResampler.Mitchell));
        return thumb;
    }

    /// <summary>
    /// A copy of <paramref name="bitmap"/> turned clockwise by <paramref name="quarterTurns"/>.
    /// </summary>
    public static SKBitmap Turn(SKBitmap bitmap, int quarterTurns)
    {
        // An odd turn count swaps width and height.
        var swapped = quarterTurns % 2 != 0;
        var turned = new SKBitmap(new SKImageInfo(
            swapped ? bitmap.Height : bitmap.Width,
            swapped ? bitmap.Width : bitmap.Height,
            bitmap.ColorType, bitmap.AlphaType));
        using var canvas = new SKCanvas(turned);
        // Rotates about the centre, then the source's centre is brought to the origin so it lands
        // in the middle.
        canvas.Translate(turned.Width / 2f, turned.Height / 2f);
        canvas.RotateDegrees(90 * quarterTurns);
        canvas.Translate(-bitmap.Width / 2f, -bitmap.Height / 2f);
        canvas.DrawBitmap(bitmap, 0f, 0f);
        return turned;
    }
}
