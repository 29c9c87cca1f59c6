using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Core.Platform;
using Core.Services.Export;
using Core.Services.Recognition;
using SkiaSharp;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace Core.Queue;

/// <summary>
/// The sheet that ends a document: one QR code carrying <see cref="Payload"/>, written as a
/// one-page PDF, and recognised on scanned pages.
/// </summary>
public static class SeparatorSheet
{
    /// <summary>The string this tool encodes and recognises.</summary>
    public const string Payload = "INKLIGHT-SEPARATOR";

    /// <summary>The QR code's drawn side, in PDF points.</summary>
    private const float QrSide = 216f;

    /// <summary>ZXing's TRY_HARDER hint, the decode every page is run under.</summary>
    private static readonly Dictionary<DecodeHintType, object> TryHarder = new()
    {
        [DecodeHintType.TRY_HARDER] = true,
    };

    /// <summary>
    /// Whether <paramref name="page"/> carries the sheet.
    /// </summary>
    /// <returns>
    /// Whether a TRY_HARDER QR decode of the page's luminance yields text starting with
    /// <see cref="Payload"/>.
    /// </returns>
    public static bool IsOn(PageImage page)
    {
        // Grey pages are read in place with their stride as the row width; others are flattened to
        // a tight Width-wide buffer.
        var (luminance, dataWidth) = page.Format == PagePixelFormat.Gray8
            ? (Bytes(page.Pixels), page.Stride)
            : (Grey(page), page.Width);
        var source = new PlanarYUVLuminanceSource(
            luminance, dataWidth, page.Height, 0, 0, page.Width, page.Height, false);
        var result = new QRCodeReader().decode(new BinaryBitmap(new HybridBinarizer(source)), TryHarder);
        // A prefix match, so a payload with text after it still counts; no code found gives false.
        return result?.Text.StartsWith(Payload, StringComparison.Ordinal) ?? false;
    }

    /// <summary>
    /// Avoids a copy when the memory is a whole array from offset 0; anything else is copied.
    /// </summary>
    private static byte[] Bytes(ReadOnlyMemory<byte> pixels) =>
        MemoryMarshal.TryGetArray(pixels, out var segment) && segment.Offset == 0 ? segment.Array! : pixels.ToArray();

    /// <summary>
    /// Bgra8888 flattened to one luminance byte per pixel, by <see cref="SearchablePdf"/>'s weights.
    /// </summary>
    private static byte[] Grey(PageImage page)
    {
        var luminance = new byte[page.Width * page.Height];
        var source = page.Pixels.Span;
        for (var row = 0; row < page.Height; row++)
        {
            // Only Width * 4 bytes per row are read, so stride padding is ignored.
            var line = source.Slice(row * page.Stride, page.Width * 4);
            for (var column = 0; column < page.Width; column++)
            {
                luminance[row * page.Width + column] = (byte)SearchablePdf.Luma(
                    line[column * 4 + 2], line[column * 4 + 1], line[column * 4]);
            }
        }
        return luminance;
    }

    /// <summary>
    /// Writes the sheet as a one-page PDF to the path the caller chose: the QR code in the
    /// upper middle, the title and the hint centred below it.
    /// </summary>
    /// <param name="title">The line printed under the code.</param>
    /// <param name="hint">
    /// The smaller line under the title, shrunk where needed to fit the page's width.
    /// </param>
    public static void Write(string path, ScanPaper paper, string title, string hint)
    {
        // Letter is 612 x 792 points; anything else is A4 at 595 x 842.
        var (width, height) = paper == ScanPaper.Letter ? (612f, 792f) : (595f, 842f);
        var code = new QRCodeWriter().encode(
            Payload, BarcodeFormat.QR_CODE, 0, 0,
            new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 });
        // For a 21-module code, each module is 216 / 21, about 10.3 points.
        var module = QrSide / code.Width;
        var left = (width - QrSide) / 2f;
        // Upper-middle: the code's top edge a quarter of the way down the page.
        var top = height / 4f;

        using var stream = File.Create(path);
        using var document = SKDocument.CreatePdf(stream);
        var canvas = document.BeginPage(width, height);
        using var paint = new SKPaint();

        // One rect per dark module, merged in one path.
        using var modules = new SKPath();
        for (var y = 0; y < code.Height; y++)
        {
            for (var x = 0; x < code.Width; x++)
            {
                if (!code[x, y])
                {
                    continue;
                }
                modules.AddRect(SKRect.Create(left + x * module, top + y * module, module, module));
            }
        }
        using var merged = new SKPath(modules);
        canvas.DrawPath(merged, paint);

        using var label = new SKFont(Watermark.Inter, 24f);
        canvas.DrawText(title, width / 2f, top + QrSide + 56f, SKTextAlign.Center, label, paint);
        // Measured at 11 points first, so the shrink below is scaled from that size.
        label.Size = 11f;
        // Keeps 48 points each side: a hint 700 points wide on A4 becomes 11 * 499 / 700, about
        // 7.8 points.
        label.Size = Math.Min(11f, 11f * (width - 96f) / label.MeasureText(hint));
        canvas.DrawText(hint, width / 2f, top + QrSide + 84f, SKTextAlign.Center, label, paint);
    }
}
