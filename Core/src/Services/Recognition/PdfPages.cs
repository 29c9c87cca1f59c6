using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace Core.Services.Recognition;

/// <summary>
/// One pdfium handle, cached for a walk over the pages: each
/// <see cref="Render"/> and <see cref="ReadTextLayer"/> call loads only
/// its own page, instead of re-opening (and re-reading) the whole file for
/// every page.
/// </summary>
internal sealed class PdfPages : IDisposable
{
    readonly string path;
    readonly byte[] data;        // PDFium reads this buffer until the document is closed
    nint document;

    /// <summary>A readable, unencrypted PDF.</summary>
    public PdfPages(string path, long? length = null)
    {
        this.path = path;
        data = ReadPinned(path, length);
        using var _ = Pdfium.Gate.EnterScope();
        Pdfium.EnsureInitialized();
        document = Pdfium.FPDF_LoadMemDocument64(Marshal.UnsafeAddrOfPinnedArrayElement(data, 0),
            (nuint)data.Length, password: 0);
        if (document == 0)
        {
            var error = Pdfium.FPDF_GetLastError();
            if (error is Pdfium.FPDF_ERR_PASSWORD or Pdfium.FPDF_ERR_SECURITY)
                throw new EncryptedDocumentException(path);
            throw DocumentPages.Invalid(path, "is not a readable PDF");
        }
        // -1: no security handler; anything else is protected.
        if (Pdfium.FPDF_GetSecurityHandlerRevision(document) != -1)
        {
            Pdfium.FPDF_CloseDocument(document);
            throw new EncryptedDocumentException(path);
        }
        Count = Pdfium.FPDF_GetPageCount(document);
        IsSigned = Pdfium.FPDF_GetSignatureCount(document) > 0;
    }

    public int Count { get; }

    /// <summary>Whether the document carries at least one signature.</summary>
    public bool IsSigned { get; }

    /// <summary>The page at <paramref name="index"/>, rendered at up to 300&#x2009;dpi and at most <paramref name="maxPixels"/> on its longer side.</summary>
    public PageImage Render(int index, int maxPixels, ref byte[] buffer)
    {
        using var _ = Pdfium.Gate.EnterScope();
        var page = LoadPage(index);
        try
        {
            var (w, h, scale) = PixelSize(page, maxPixels);
            int stride = w * 4;
            var bitmap = Pdfium.FPDFBitmap_CreateEx(w, h, Pdfium.FPDFBitmap_BGRA,
                DocumentPages.Rent(ref buffer, stride * h), stride);
            // Opaque white beneath the page: every later stage expects an opaque image.
            Pdfium.FPDFBitmap_FillRect(bitmap, 0, 0, w, h, 0xFFFFFFFF);
            Pdfium.FPDF_RenderPageBitmap(bitmap, page, 0, 0, w, h, 0, Pdfium.FPDF_ANNOT);
            Pdfium.FPDFBitmap_Destroy(bitmap);
            return new PageImage(w, h, stride, PagePixelFormat.Bgra8888, buffer.AsMemory(0, stride * h), scale);
        }
        finally
        {
            Pdfium.FPDF_ClosePage(page);
        }
    }

    /// <summary>The page's embedded text layer, in the pixel coordinates of a render at most 6000 pixels on its longer side.</summary>
    public RecognizedPage ReadTextLayer(int index)
    {
        using var _ = Pdfium.Gate.EnterScope();
        var page = LoadPage(index);
        try
        {
            var (w, h, _) = PixelSize(page, maxPixels: DocumentPages.MaxPagePixels);
            return PdfTextLayer.Read(page, w, h);
        }
        finally
        {
            Pdfium.FPDF_ClosePage(page);
        }
    }

    public void Dispose()
    {
        using var _ = Pdfium.Gate.EnterScope();
        if (document != 0) { Pdfium.FPDF_CloseDocument(document); document = 0; }
        GC.KeepAlive(data);     // the document may read it until the close above
    }

    nint LoadPage(int index)
    {
        var page = Pdfium.FPDF_LoadPage(document, index);
        return page != 0 ? page : throw DocumentPages.Invalid(path, $"page {index + 1} cannot be read");
    }

    static (int Width, int Height, float Scale) PixelSize(nint page, int maxPixels)
    {
        float pw = Pdfium.FPDF_GetPageWidthF(page), ph = Pdfium.FPDF_GetPageHeightF(page);
        float scale = Math.Min(300f, maxPixels * 72f / Math.Max(pw, ph));
        return (Math.Max(1, (int)Math.Round(pw * scale / 72f)),
            Math.Max(1, (int)Math.Round(ph * scale / 72f)), scale);
    }

    /// <summary>
    /// The whole file, read into a pinned array rather than mapped: a read
    /// error then surfaces here as an exception, not as a fault inside
    /// native code.
    /// </summary>
    internal static byte[] ReadPinned(string path, long? length = null)
    {
        using var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var data = GC.AllocateUninitializedArray<byte>(checked((int)(length ?? RandomAccess.GetLength(file))),
            pinned: true);
        for (int read = 0; read < data.Length;)
        {
            int n = RandomAccess.Read(file, data.AsSpan(read), read);
            if (n == 0) throw new EndOfStreamException(path);
            read += n;
        }
        return data;
    }

    /// <summary>
    /// <see cref="ReadPinned"/> without holding a thread while the bytes
    /// arrive from slow media.
    /// </summary>
    internal static async Task<byte[]> ReadPinnedAsync(string path, CancellationToken ct)
    {
        using var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            FileOptions.Asynchronous);
        var data = GC.AllocateUninitializedArray<byte>(checked((int)RandomAccess.GetLength(file)), pinned: true);
        for (int read = 0; read < data.Length;)
        {
            int n = await RandomAccess.ReadAsync(file, data.AsMemory(read), read, ct).ConfigureAwait(false);
            if (n == 0) throw new EndOfStreamException(path);
            read += n;
        }
        return data;
    }
}

/// <summary>
/// Words and lines with device-pixel quads, read back from libpdfium's
/// embedded text layer, which is in PDF user space (points from the bottom):
/// <see cref="Pdfium.FPDF_PageToDevice"/> maps it onto the device pixels the
/// render produced.
/// </summary>
internal static class PdfTextLayer
{
    public static RecognizedPage Read(nint page, int width, int height)
    {
        var text = Pdfium.FPDFText_LoadPage(page);
        if (text == 0) return new RecognizedPage(width, height, []);
        try { return new RecognizedPage(width, height, ReadBlocks(page, text, width, height)); }
        finally { Pdfium.FPDFText_ClosePage(text); }
    }

    static IReadOnlyList<PageBlock> ReadBlocks(nint page, nint text, int width, int height)
    {
        var lines = new List<TextLine>();
        var words = new List<RecognizedWord>();
        var chars = new StringBuilder();
        float left = float.MaxValue, top = float.MinValue, right = float.MinValue, bottom = float.MaxValue;

        int count = Pdfium.FPDFText_CountChars(text);
        for (int i = 0; i <= count; i++)                 // the final pass closes the last word and line
        {
            uint code = i < count ? Pdfium.FPDFText_GetUnicode(text, i) : 0x0A;
            if (code == 0 || code > 0x10FFFF) continue;
            if (code <= 0xFFFF && char.IsWhiteSpace((char)code))
            {
                EndWord();
                if (code is '\n' or '\r') EndLine();
                continue;
            }
            if (code <= 0xFFFF) chars.Append((char)code);
            else chars.Append(char.ConvertFromUtf32((int)code));
            if (!Pdfium.FPDFText_GetLooseCharBox(text, i, out var b)) continue;
            left = Math.Min(left, b.Left); top = Math.Max(top, b.Top);
            right = Math.Max(right, b.Right); bottom = Math.Min(bottom, b.Bottom);
        }
        if (lines.Count == 0) return [];
        return [new TextBlock(lines.Select(l => l.Bounds).Aggregate(RectangleF.Union), BlockRole.Body, lines)];

        void EndWord()
        {
            if (chars.Length > 0 && left <= right)
            {
                var quad = new Quad(Device(left, top), Device(right, top), Device(right, bottom), Device(left, bottom));
                words.Add(new RecognizedWord(chars.ToString(), quad.GetBounds(), quad, Confidence: null));
            }
            chars.Clear();
            left = bottom = float.MaxValue;
            top = right = float.MinValue;
        }

        void EndLine()
        {
            if (words.Count == 0) return;
            var first = words[0].Quad;
            var last = words[^1].Quad;
            lines.Add(new TextLine(words.Select(w => w.Bounds).Aggregate(RectangleF.Union),
                new Quad(first.TopLeft, last.TopRight, last.BottomRight, first.BottomLeft), [.. words]));
            words.Clear();
        }

        PointF Device(float x, float y)
        {
            Pdfium.FPDF_PageToDevice(page, 0, 0, width, height, 0, x, y, out int dx, out int dy);
            return new PointF(dx, dy);
        }
    }
}

/// <summary>
/// A <see cref="PageImage"/>'s pixels pinned in place for the engine's
/// duration, so that a <see cref="SKBitmap"/> can wrap them without a
/// native copy of the whole page.
/// </summary>
internal readonly struct PinnedPixels : IDisposable
{
    readonly GCHandle handle;

    public PinnedPixels(PageImage image)
    {
        if (!MemoryMarshal.TryGetArray(image.Pixels, out var a))
            a = new ArraySegment<byte>(image.Pixels.ToArray());     // not backed by an array: pin a copy
        handle = GCHandle.Alloc(a.Array, GCHandleType.Pinned);
        Address = handle.AddrOfPinnedObject() + a.Offset;
        Info = image.Format == PagePixelFormat.Gray8
            ? new(image.Width, image.Height, SKColorType.Gray8, SKAlphaType.Opaque)
            : new(image.Width, image.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        RowBytes = image.Stride;
    }

    public SKImageInfo Info { get; }
    public nint Address { get; }
    public int RowBytes { get; }

    /// <summary>A bitmap over the pinned pixels: free before this struct.</summary>
    public SKBitmap ToBitmap()
    {
        var bitmap = new SKBitmap();
        bitmap.InstallPixels(Info, Address, RowBytes);
        return bitmap;
    }

    public void Dispose() => handle.Free();
}
