using System.Buffers.Binary;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Core.Services.Recognition;

/// <summary>
/// Reads a document — a multi-page PDF, a multi-page TIFF, or a single PNG, JPEG or WebP
/// photograph — as the pages it was scanned as, each rendered as a pixmap.
///
/// A TIFF reads each page from its own directory. A PNG, a JPEG, a WebP, a BMP or a GIF, and a
/// HEIC, AVIF or JPEG XL image where the platform supplies a decoder, is opened as a one-page document.
/// </summary>
public sealed class DocumentPages : IDisposable
{
    /// <summary>
    /// Setting the decoder rebuilds the format list and extension set together, so a platform
    /// format appears only while the installed decoder offers it.
    /// </summary>
    public static IPlatformImageDecoder PlatformDecoder { get => support.Decoder; set => support = Support.For(value); }

    public static IReadOnlyList<DocumentFormat> Formats => support.Types;

    public static IReadOnlySet<string> Extensions => support.Suffixes;

    private sealed record Support(IPlatformImageDecoder Decoder, DocumentFormat[] Types, IReadOnlySet<string> Suffixes)
    {
        public static Support For(IPlatformImageDecoder decoder)
        {
            var types = new List<DocumentFormat>();
            types.AddRange(CommonFormats);
            // Every platform format carries a PlatformFormat, so the null-forgiving access holds
            // for this array only.
            types.AddRange(PlatformFormats.Where(format => decoder.Available.Contains(format.PlatformFormat!.Value)));
            var collected = types.ToArray();
            // Extensions compare case-insensitively, so ".JPG" and ".jpg" both count as supported.
            return new(decoder, collected, collected.SelectMany(format => format.Extensions).ToHashSet(StringComparer.OrdinalIgnoreCase));
        }
    }

    private static readonly DocumentFormat[] CommonFormats =
    [
        new("PDF", [".pdf"], "com.adobe.pdf", "application/pdf"),
        new("PNG", [".png"], "public.png", "image/png"),
        new("JPEG", [".jpg", ".jpeg", ".jfif"], "public.jpeg", "image/jpeg"),
        new("TIFF", [".tif", ".tiff"], "public.tiff", "image/tiff"),
        new("WebP", [".webp"], "org.webmproject.webp", "image/webp"),
        new("BMP", [".bmp"], "com.microsoft.bmp", "image/bmp"),
        new("GIF", [".gif"], "com.compuserve.gif", "image/gif"),
    ];

    private static readonly DocumentFormat[] PlatformFormats =
    [
        new("HEIC", [".heic"], "public.heic", "image/heic", PlatformImageFormat.Heif),
        new("HEIC", [".heif"], "public.heif", "image/heif", PlatformImageFormat.Heif),
        new("AVIF", [".avif"], "public.avif", "image/avif", PlatformImageFormat.Avif),
        new("JPEG XL", [".jxl"], "public.jpeg-xl", "image/jxl", PlatformImageFormat.JpegXl),
    ];

    /// <summary>
    /// Until a decoder is set, HEIC, AVIF and JPEG XL are neither listed nor opened.
    /// </summary>
    private static Support support = Support.For(UnavailablePlatformImageDecoder.Instance);

    /// <summary>The resolution given to a page decoded by the platform decoder.</summary>
    internal const float DefaultDpi = 300f;

    /// <summary>The default cap on the longer side of a rendered PDF page.</summary>
    internal const int MaxPagePixels = 6000;

    /// <summary>An image with more pixels than this is refused.</summary>
    private const long MaxImagePixels = 1 << 28;

    private readonly string path;
    private readonly PdfPages? pdf;
    private readonly TiffPages? tiff;
    private readonly (IPlatformImageDecoder Decoder, PlatformImageFormat Format)? platform;
    /// <summary>
    /// One buffer serves every render and is overwritten by the next, so a returned page is valid
    /// only until the following Render call.
    /// </summary>
    private byte[] buffer = [];

    /// <summary>Whether the path's extension is one of the supported documents'.</summary>
    public static bool IsSupported(string path) => Extensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Opens a document. <paramref name="length"/> is its size in bytes where known.
    /// </summary>
    public static DocumentPages Open(string path, long? length = null) => new(path, length);

    private DocumentPages(string path, long? length)
    {
        this.path = path;
        // The support in force when the document opens is read once, so setting a new decoder
        // later does not change how this document decodes.
        var support = DocumentPages.support;
        // The switch lowercases the extension because its case labels are lowercase, while
        // IsSupported compares ignoring case.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".pdf":
                pdf = new PdfPages(path, length);
                Count = pdf.Count;
                break;
            case ".tif" or ".tiff":
                tiff = new TiffPages(path);
                Count = tiff.Count;
                break;
            // PDF and TIFF are matched above, so only single-image formats reach here and each
            // counts as one page.
            case var extension when support.Suffixes.Contains(extension):
                // A common format has no PlatformFormat and is decoded by SkiaSharp, while a
                // platform format goes to the decoder.
                if (Array.Find(support.Types, type => type.Extensions.Contains(extension))!.PlatformFormat is { } format)
                    platform = (support.Decoder, format);
                Count = 1;
                break;
            default:
                throw Invalid(path, "is not a supported document type");
        }
    }

    public int Count { get; }

    /// <summary>Whether the document is a signed PDF.</summary>
    public bool IsSigned => pdf?.IsSigned is true;

    /// <summary>
    /// One page as a pixmap; a PDF page has its longer side capped at <paramref name="maxPixels"/>.
    /// </summary>
    public PageImage Render(int index, int maxPixels = MaxPagePixels)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Count);

        // The branch order mirrors the constructor, where at most one of pdf, tiff and platform is
        // set.
        if (pdf is not null) return pdf.Render(index, maxPixels, ref buffer);
        if (platform is { } decoder)
        {
            return RenderPlatform(decoder.Decoder, decoder.Format);
        }
        if (tiff is not null) return tiff.Render(index, ref buffer);
        return RenderImage();
    }

    /// <summary>
    /// A page's text layer, or an empty page where there is none to read.
    /// See <see cref="PdfPages.ReadTextLayer"/>.
    /// </summary>
    public RecognizedPage ReadTextLayer(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Count);
        // A document that is not a PDF has no text layer and yields a zero-sized page with no
        // blocks.
        return pdf?.ReadTextLayer(index) ?? new RecognizedPage(0, 0, Array.Empty<PageBlock>());
    }

    internal static void CheckPixels(string path, int width, int height)
    {
        // The product is taken as long so a width and height near int.MaxValue cannot overflow
        // past the cap.
        if (width <= 0 || height <= 0 || (long)width * height > MaxImagePixels)
            throw Invalid(path, $"has an unsupported image size ({width}x{height})");
    }

    private PageImage RenderPlatform(IPlatformImageDecoder decoder, PlatformImageFormat format)
    {
        var width = 0;
        var height = 0;
        // The decoder reports the size first and receives the pixel address from the callback, so
        // the size is checked before any buffer is allocated.
        decoder.Decode(path, format, (decodedWidth, decodedHeight) =>
        {
            CheckPixels(path, decodedWidth, decodedHeight);
            width = decodedWidth;
            height = decodedHeight;
            // CheckPixels has capped width times height at 2^28, so four bytes each fits in an
            // int.
            var size = width * height * 4;
            return Rent(ref buffer, size);
        });
        return new PageImage(width, height, width * 4, PagePixelFormat.Bgra8888, buffer.AsMemory(0, width * height * 4), DefaultDpi);
    }

    /// <summary>
    /// A buffer of at least <paramref name="size"/> bytes, reused while it is large enough and
    /// otherwise allocated pinned and uninitialised, and the address of its first byte.
    /// </summary>
    internal static nint Rent(ref byte[] buffer, int size)
    {
        // Pinning keeps the array from moving while native code writes through the returned
        // address.
        if (buffer.Length < size) buffer = GC.AllocateUninitializedArray<byte>(size, pinned: true);
        return Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);
    }

    internal static InvalidDataException Invalid(string path, string reason) => new($"{Path.GetFileName(path)} {reason}.");

    private PageImage RenderImage()
    {
        using var stream = File.OpenRead(path);
        using var codec = SKCodec.Create(stream) ?? throw Invalid(path, "is not a readable image");
        // The pixmap is requested as premultiplied BGRA regardless of the source format.
        var bitmap = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        CheckPixels(path, bitmap.Width, bitmap.Height);
        var origin = codec.EncodedOrigin;
        // Origins from LeftTop onward are rotated a quarter turn, so the upright image swaps width
        // and height; a 400x300 stored image becomes 300x400.
        var upright = origin >= SKEncodedOrigin.LeftTop ? bitmap.WithSize(bitmap.Height, bitmap.Width) : bitmap;
        var pixels = Rent(ref buffer, upright.BytesSize);
        // With no rotation the codec writes straight into the rented buffer and no extra copy is
        // made.
        if (origin == SKEncodedOrigin.TopLeft) Decode(codec, bitmap, pixels);
        else
        {
            using var decoded = new SKBitmap(bitmap);
            Decode(codec, bitmap, decoded.GetPixels());
            using var surface = SKSurface.Create(upright, pixels, upright.RowBytes);
            // The rented buffer may hold an earlier page's pixels, so it is cleared before
            // drawing.
            surface.Canvas.Clear();
            surface.Canvas.SetMatrix(Upright(origin, bitmap.Width, bitmap.Height));
            surface.Canvas.DrawBitmap(decoded, 0, 0);
            surface.Flush();
        }
        return new PageImage(upright.Width, upright.Height, upright.RowBytes, PagePixelFormat.Bgra8888,
            buffer.AsMemory(0, upright.BytesSize), ImageHeader.DeclaredDpi(path));
    }

    private void Decode(SKCodec codec, SKImageInfo info, IntPtr pixels)
    {
        var result = codec.GetPixels(info, pixels);
        // A truncated file still yields the rows decoded so far rather than failing the page.
        if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
            throw Invalid(path, $"cannot be decoded ({result})");
    }

    /// <summary>The transform that stands pixels stored in the <paramref name="origin"/> orientation upright.</summary>
    internal static SKMatrix Upright(SKEncodedOrigin origin, float width, float height) => origin switch
    {
        SKEncodedOrigin.TopRight => new(-1, 0, width, 0, 1, 0, 0, 0, 1),
        SKEncodedOrigin.BottomRight => new(-1, 0, width, 0, -1, height, 0, 0, 1),
        SKEncodedOrigin.BottomLeft => new(1, 0, 0, 0, -1, height, 0, 0, 1),
        SKEncodedOrigin.LeftTop => new(0, 1, 0, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightTop => new(0, -1, height, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightBottom => new(0, -1, height, -1, 0, width, 0, 0, 1),
        SKEncodedOrigin.LeftBottom => new(0, 1, 0, -1, 0, width, 0, 0, 1),
        _ => SKMatrix.Identity,
    };

    public void Dispose()
    {
        tiff?.Dispose();
        pdf?.Dispose();
    }
}

internal static class ImageHeader
{
    /// <summary>
    /// A density times its units per inch, or 300 where either is not positive.
    /// </summary>
    internal static float DeclaredDpi(float density, float unitsPerInch) =>
        density > 0 && unitsPerInch > 0 ? density * unitsPerInch : DocumentPages.DefaultDpi;

    /// <summary>
    /// The resolution an image file declares in its header: a PNG's pHYs chunk, a JPEG's JFIF
    /// segment, a BMP's pixels per metre; 300 where it declares none or cannot be read.
    /// </summary>
    internal static float DeclaredDpi(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var head = new byte[64 * 1024];
            var length = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            return DeclaredDpi(head.AsSpan(0, length));
        }
        catch (IOException)
        {
            return DocumentPages.DefaultDpi;
        }
    }

    private static float DeclaredDpi(ReadOnlySpan<byte> head)
    {
        const float MetresPerInch = 0.0254f;
        if (head.StartsWith((ReadOnlySpan<byte>)[0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]))
        {
            // Chunks: length, type, data, CRC; pHYs comes before the image data.
            for (var at = 8; at + 8 <= head.Length;)
            {
                var size = (int)BinaryPrimitives.ReadUInt32BigEndian(head[at..]);
                var type = head.Slice(at + 4, 4);
                if (type.SequenceEqual("IDAT"u8) || size < 0 || at + 12 + size > head.Length) break;
                if (type.SequenceEqual("pHYs"u8) && size >= 9)
                    return DeclaredDpi(BinaryPrimitives.ReadUInt32BigEndian(head[(at + 8)..]), head[at + 16] == 1 ? MetresPerInch : 0);
                at += 12 + size;
            }
        }
        else if (head.Length > 4 && head[0] == 0xFF && head[1] == 0xD8)
        {
            // Segments: marker, length; JFIF's APP0 holds the density unit (1 inch, 2 cm) and density.
            for (var at = 2; at + 4 <= head.Length && head[at] == 0xFF;)
            {
                var marker = head[at + 1];
                var size = BinaryPrimitives.ReadUInt16BigEndian(head[(at + 2)..]);
                if (marker == 0xDA || at + 2 + size > head.Length) break;
                if (marker == 0xE0 && size >= 14 && head.Slice(at + 4, 5).SequenceEqual("JFIF\0"u8))
                    return DeclaredDpi(BinaryPrimitives.ReadUInt16BigEndian(head[(at + 12)..]),
                        head[at + 11] switch { 1 => 1, 2 => 2.54f, _ => 0 });
                at += 2 + size;
            }
        }
        else if (head.Length >= 46 && head[0] == (byte)'B' && head[1] == (byte)'M')
        {
            return DeclaredDpi(BinaryPrimitives.ReadInt32LittleEndian(head[38..]), MetresPerInch);
        }
        return DocumentPages.DefaultDpi;
    }
}

/// <summary>
/// The decoder in place until the platform supplies one; it offers no format and decodes nothing.
/// </summary>
public sealed class UnavailablePlatformImageDecoder : IPlatformImageDecoder
{
    private UnavailablePlatformImageDecoder() { }

    /// <summary>
    /// The empty set keeps every platform format out of the supported lists.
    /// </summary>
    public IReadOnlySet<PlatformImageFormat> Available { get; } = new HashSet<PlatformImageFormat>();

    public void Decode(string path, PlatformImageFormat format, Func<int, int, nint> pixels) =>
        throw new InvalidDataException($"{Path.GetFileName(path)} needs a {format} decoder, and none is installed.");

    public static UnavailablePlatformImageDecoder Instance { get; } = new();
}
