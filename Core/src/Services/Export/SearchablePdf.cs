using System.Buffers.Binary;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using BitMiracle.LibTiff.Classic;
using Core.Services.Recognition;
using SkiaSharp;

namespace Core.Services.Export;

/// <summary>
/// Writes a scan as a searchable PDF: each page's image with the recognized words laid over it as invisible
/// text the selection can follow. The text runs through a glyphless TrueType font that gives every glyph the
/// same half-em advance, so no fonts are shipped and each word is stretched to the width it has on the page.
/// </summary>
public static class SearchablePdf
{
    // Object numbers.
    private const int Catalog = 1, Pages = 2, Font = 3, CidFont = 4, CidToGid = 5, ToUnicode = 6, Descriptor = 7, FontFile = 8, FirstPage = 9;

    private const int GlyphWidth = 500;

    private const double Advance = 0.5;

    /// <summary>Resolution bilevel pages are stored at, at most.</summary>
    private const float BilevelDpi = 300f;

    /// <summary>Resolution tone pages are stored at, at most.</summary>
    private const float ToneDpi = 200f;

    /// <summary>JPEG quality for tone pages.</summary>
    private const int JpegQuality = 75;

    /// <summary>The resolution and quality of tone pages for the reduced and bilevel encodings.</summary>
    private const float ReducedToneDpi = 150f;

    private const int ReducedJpegQuality = 50;

    private const int InkLuma = 64, PaperLuma = 192;
    private const int ColourChroma = 64, MaxTonePercent = 10;

    /// <summary>Exports on a worker thread; reading the document costs what decoding its pages costs.</summary>
    public static Task WriteAsync(RecognizedDocument document, string? watermark, bool archival,
        PageEncoding encoding, Stream destination, CancellationToken ct = default) =>
        Task.Run(() => Export(document, watermark, archival, encoding, destination, ct), ct);

    internal static void Export(RecognizedDocument document, string? watermark, bool archival,
        PageEncoding encoding, Stream destination, CancellationToken ct)
    {
        using var source = DocumentPages.Open(document.Path);
        // Pages are matched to their recognition results by index, so the counts must agree.
        if (source.Count != document.Pages.Count)
            throw new InvalidDataException(
                $"{Path.GetFileName(document.Path)} has {source.Count} pages, but {document.Pages.Count} were recognized.");

        var order = document.OutputOrder;
        var kept = order.Where(page => !document.Pages[page.Number - 1].Dropped).ToArray();
        // If every page was dropped, all pages are exported so the file still has at least one
        // page.
        if (kept.Length == 0)
            kept = order.ToArray();

        // An archival file declares its PDF/A-2b conformance in an XMP packet and carries the sRGB
        // profile its text and images are in.
        var metadata = FirstPage + 3 * kept.Length;
        var profile = metadata + 1;
        var pdf = new PdfFile(destination);
        pdf.Object(Catalog, archival
            ? $"<< /Type /Catalog /Pages {Pages} 0 R /Metadata {metadata} 0 R /OutputIntents [<< /Type /OutputIntent /S /GTS_PDFA1 " +
              $"/OutputConditionIdentifier (sRGB IEC61966-2.1) /DestOutputProfile {profile} 0 R >>] >>"
            : $"<< /Type /Catalog /Pages {Pages} 0 R >>");
        var kids = string.Join(' ', Enumerable.Range(0, kept.Length).Select(n => $"{FirstPage + 3 * n} 0 R"));
        pdf.Object(Pages, $"<< /Type /Pages /Kids [{kids}] /Count {kept.Length} >>");
        WriteFont(pdf);

        for (var n = 0; n < kept.Length; n++)
        {
            ct.ThrowIfCancellationRequested();
            var pageNumber = kept[n].Number;
            // The xref table lists offsets in the order objects were written, so objects must be
            // written in ascending number with no gaps: font objects 3 to 8, then three per page,
            // then metadata and profile.
            WritePage(pdf, FirstPage + 3 * n, document.Path, source.Render(pageNumber - 1, DocumentPages.MaxPagePixels),
                document.Pages[pageNumber - 1], kept[n].Rotation, watermark, encoding);
        }

        if (archival)
        {
            pdf.Stream(metadata, "/Type /Metadata /Subtype /XML", Encoding.UTF8.GetBytes($"""
                <?xpacket begin="{'\uFEFF'}" id="W5M0MpCehiHzreSzNTczkc9d"?>
                <x:xmpmeta xmlns:x="adobe:ns:meta/">
                 <rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#">
                  <rdf:Description rdf:about="" xmlns:pdfaid="http://www.aiim.org/pdfa/ns/id/">
                   <pdfaid:part>2</pdfaid:part>
                   <pdfaid:conformance>B</pdfaid:conformance>
                  </rdf:Description>
                 </rdf:RDF>
                </x:xmpmeta>
                <?xpacket end="w"?>
                """));
            pdf.Stream(profile, "/N 3", Asset("sRGB-v2-magic.icc"));
        }
        pdf.Finish(Catalog, archival ? Guid.NewGuid().ToByteArray() : null);
    }

    private static void WritePage(PdfFile pdf, int number, string path, PageImage image,
        RecognizedPage page, int turns, string? watermark, PageEncoding encoding)
    {
        // Page size in points at 72 per inch; a 2550-pixel width at 300 dpi gives 612 points.
        var width = image.Width * 72.0 / image.Dpi;
        var height = image.Height * 72.0 / image.Dpi;
        // Rotate is clockwise. The scan keeps its captured pixels on the page exactly as they were written.
        pdf.Object(number, $"<< /Type /Page /Parent {Pages} 0 R /MediaBox [0 0 {N(width)} {N(height)}]" +
            $"{(turns == 0 ? "" : $" /Rotate {90 * turns}")} " +
            $"/Resources << /XObject << /Im0 {number + 2} 0 R >> /Font << /F0 {Font} 0 R >> >> /Contents {number + 1} 0 R >>");
        var (filter, data, origin) = Encode(path, image, page, encoding);

        var content = new StringBuilder(Content(page, width, height, origin));
        if (watermark is not null)
        {
            var translate = turns switch
            {
                1 => "0 1 -1 0 " + N(width) + " 0 cm ",
                2 => $"-1 0 0 -1 {N(width)} {N(height)} cm ",
                3 => "0 -1 1 0 0 " + N(height) + " cm ",
                _ => ""
            };
            // Fill grey 128/255, wrapped in q/Q so the state doesn't reach later content.
            content.Append(CultureInfo.InvariantCulture, $"q {translate}{N(Watermark.Grey / 255.0)} g\n");
            foreach (var (verb, points) in Watermark.Outline(watermark, (float)(turns % 2 == 0 ? width : height)))
            {
                foreach (var point in points)
                    content.Append(CultureInfo.InvariantCulture, $"{N(point.X)} {N(point.Y)} ");
                content.Append(verb switch
                {
                    SKPathVerb.Move => "m\n",
                    SKPathVerb.Line => "l\n",
                    SKPathVerb.Cubic => "c\n",
                    _ => "h\n"
                });
            }
            content.Append("f Q\n");
        }
        pdf.Stream(number + 1, "/Filter /FlateDecode", Deflate(Encoding.ASCII.GetBytes(content.ToString())));
        pdf.Stream(number + 2, "/Type /XObject /Subtype /Image " + filter, data.Span);
    }

    private static string Content(RecognizedPage page, double width, double height, SKEncodedOrigin origin)
    {
        // Glyph coordinates are top-left points; PDF's are bottom-left. The origin's matrix draws the stored
        // image upright on the page.
        var reading = new SKMatrix(1, 0, 0, 0, -1, 1, 0, 0, 1)
            .PreConcat(DocumentPages.Upright(origin, 1, 1))
            .PreConcat(new SKMatrix(1, 0, 0, 0, -1, 1, 0, 0, 1));
        var content = new StringBuilder(
            $"q {N(reading.ScaleX * width)} {N(reading.SkewY * height)} {N(reading.SkewX * width)} {N(reading.ScaleY * height)} {N(reading.TransX * width)} {N(reading.TransY * height)} cm /Im0 Do Q\nBT 3 Tr\n");

        var sx = width / page.Width;
        var sy = height / page.Height;
        // A point of the page in PDF coordinates.
        (double X, double Y) At(PointF p) => (p.X * sx, height - p.Y * sy);
        foreach (var word in page.TextLines().SelectMany(line => line.Words))
        {
            var (bx, by) = At(word.Quad.TopLeft);
            var (cx, cy) = At(word.Quad.TopRight);
            var (ex, ey) = At(word.Quad.BottomRight);
            var (dx, dy) = At(word.Quad.BottomLeft);
            // Averages of the top and bottom edges give the word's direction and length; the side
            // edges give its height.
            var x = (cx - bx + ex - dx) / 2;
            var y = (cy - by + ey - dy) / 2;
            var span = Math.Sqrt(x * x + y * y);
            var cap = Math.Sqrt(Math.Pow((bx - dx + cx - ex) / 2, 2) + Math.Pow((by - dy + cy - ey) / 2, 2));
            // Empty words and degenerate quads are skipped, which avoids dividing by a zero span
            // or cap.
            if (word.Text.Length == 0 || span is <= 0 || cap is <= 0) continue;

            var cos = x / span;
            var sin = y / span;
            // Tz is a stretch in per cent of the font's measured width; the run follows the word direction.
            var stretch = 100 * span / (word.Text.Length * Advance * cap);
            content.Append(CultureInfo.InvariantCulture,
                $"/F0 {N(cap)} Tf {N(stretch)} Tz {N(cos)} {N(sin)} {N(-sin)} {N(cos)} {N(dx)} {N(dy)} Tm <");
            foreach (var ch in word.Text)
                content.Append(((int)ch).ToString("X4", CultureInfo.InvariantCulture));
            // A trailing space keeps this word apart from the next in extracted text.
            content.Append("0020> Tj\n");
        }
        return content.Append("ET\n").ToString();
    }

    private static (string Filter, ReadOnlyMemory<byte> Data, SKEncodedOrigin Origin) Encode(
        string path, PageImage image, RecognizedPage page, PageEncoding encoding)
    {
        (string Filter, ReadOnlyMemory<byte> Data, SKEncodedOrigin Origin)? original = null;
        var format = Path.GetExtension(path).ToLowerInvariant();
        if (format is ".jpg" or ".jpeg" or ".jfif")
        {
            var source = File.ReadAllBytes(path);
            using var codec = SKCodec.Create(new MemoryStream(source, writable: false));
            var origin = codec?.EncodedOrigin ?? SKEncodedOrigin.TopLeft;
            // The rendered image is upright, so where the EXIF origin turns it sideways the stored frame
            // is its transpose.
            var display = origin >= SKEncodedOrigin.LeftTop
                ? (Width: image.Height, Height: image.Width)
                : (Width: image.Width, Height: image.Height);
            var header = JpegFrame(source);
            // Only 8-bit grey or RGB frames whose size matches the rendered page pass through;
            // other component counts are re-encoded.
            if (header is { } found && found.Width == display.Width && found.Height == display.Height &&
                found.Channels is 1 or 3)
            {
                // The file is already a JPEG the PDF can hold, so it can go through unchanged.
                original = ("/Width " + found.Width + " /Height " + found.Height + " /BitsPerComponent 8 " +
                    $"/ColorSpace /{(found.Channels == 1 ? "DeviceGray" : "DeviceRGB")} /Filter /DCTDecode",
                    source, origin);
                // The passthrough is kept for the other encodings too, so its size can be compared
                // with the re-encoding.
                if (encoding == PageEncoding.Original)
                    return original.Value;
            }
        }

        var gray = IsGray(image);
        int channels = gray ? 1 : 3;
        var colorspace = gray ? "DeviceGray" : "DeviceRGB";
        var (samples, tone) = Samples(image, gray);

        if (encoding == PageEncoding.Original)
            return ("/Width " + image.Width + " /Height " + image.Height + " /BitsPerComponent 8 /ColorSpace /" +
                colorspace + " /Filter /FlateDecode", Deflate(samples), SKEncodedOrigin.TopLeft);

        // Bilevel where the page already is black and white, or where it has no figure and either the
        // setting asks for bilevel or the page is ink on paper.
        var bilevel = tone ||
            !page.Blocks.OfType<FigureBlock>().Any() &&
            (encoding == PageEncoding.Bilevel || InkOnPaper(samples, channels));
        var resolution = encoding >= PageEncoding.Reduced ? ReducedToneDpi : ToneDpi;
        var quality = encoding >= PageEncoding.Reduced ? ReducedJpegQuality : JpegQuality;
        var reduced = AtMost(image, bilevel ? BilevelDpi : resolution);
        // Samples are only rebuilt when the image was actually scaled down.
        if (!ReferenceEquals(reduced, image))
            samples = Samples(reduced, gray).Samples;
        var frame = $"/Width {reduced.Width} /Height {reduced.Height}";
        var (filter, data, _) = bilevel
            ? ($"{frame} /BitsPerComponent 1 /ColorSpace /DeviceGray /Filter /CCITTFaxDecode " +
               $"/DecodeParms << /K -1 /Columns {reduced.Width} /Rows {reduced.Height} >>",
               G4(samples, channels, reduced.Width, reduced.Height), SKEncodedOrigin.TopLeft)
            : ($"{frame} /BitsPerComponent 8 /ColorSpace /{colorspace} /Filter /DCTDecode",
                Jpeg(samples, reduced.Width, reduced.Height, gray, quality), SKEncodedOrigin.TopLeft);
        // The source JPEG goes through unchanged where re-encoding would not make it smaller.
        return original is { } passthrough && passthrough.Data.Length <= data.Length
            ? passthrough
            : (filter, data, SKEncodedOrigin.TopLeft);
    }

    /// <summary>Whether every pixel of the page is neutral grey.</summary>
    private static bool IsGray(PageImage image)
    {
        var pixels = image.Pixels.Span;
        for (var y = 0; y < image.Height; y++)
        {
            var row = pixels.Slice(y * image.Stride, image.Width * 4);
            // Only B, G and R are compared; alpha is ignored here.
            for (var x = 0; x < row.Length; x += 4)
                if (row[x] != row[x + 1] || row[x + 1] != row[x + 2])
                    return false;
        }
        return true;
    }

    /// <summary>
    /// The page's pixels over white as grey or RGB samples, and whether a grey page holds nothing but black
    /// and white.
    /// </summary>
    private static (byte[] Samples, bool Bilevel) Samples(PageImage image, bool gray)
    {
        var pixels = image.Pixels.Span;
        var channels = gray ? 1 : 3;
        var samples = new byte[image.Width * image.Height * channels];
        var bilevel = gray;
        for (var y = 0; y < image.Height; y++)
        {
            var source = pixels.Slice(y * image.Stride, image.Width * 4);
            var target = samples.AsSpan(y * image.Width * channels, image.Width * channels);
            for (var x = 0; x < image.Width; x++)
            {
                // Pixels are premultiplied, so adding the missing alpha composites over white. A
                // fully transparent pixel has channels 0 and alpha 0 and becomes 255.
                var white = 255 - source[x * 4 + 3];
                if (gray)
                {
                    target[x] = (byte)(source[x * 4] + white);
                    // Bilevel stays true only if every grey sample is exactly 0 or 255; a colour
                    // page never reports bilevel.
                    bilevel &= target[x] is 0 or 255;
                }
                else
                {
                    // Source is BGRA, so red comes from offset 2 and blue from offset 0.
                    target[x * 3] = (byte)(source[x * 4 + 2] + white);
                    target[x * 3 + 1] = (byte)(source[x * 4 + 1] + white);
                    target[x * 3 + 2] = (byte)(source[x * 4] + white);
                }
            }
        }
        return (samples, bilevel);
    }

    /// <summary>
    /// Whether at most <see cref="MaxTonePercent"/> per cent of the page's pixels are coloured or lie between
    /// ink and paper.
    /// </summary>
    private static bool InkOnPaper(byte[] samples, int channels)
    {
        long ink = 0, total = samples.Length / channels;
        for (var i = 0; i < samples.Length; i += channels)
        {
            var chroma = channels == 1 ? 0 : Math.Max(samples[i], Math.Max(samples[i + 1], samples[i + 2])) -
                Math.Min(samples[i], Math.Min(samples[i + 1], samples[i + 2]));
            var luma = Luma(samples, i, channels);
            // Pixels between ink and paper luma, or strongly coloured, count against bilevel.
            if (luma is > InkLuma and < PaperLuma || chroma >= ColourChroma)
                ink++;
        }
        // Integer form of ink/total ≤ 10 per cent, with no division.
        return ink * 100 <= total * MaxTonePercent;
    }

    private static int Luma(byte[] samples, int i, int channels) =>
        channels == 1 ? samples[i] : Luma(samples[i], samples[i + 1], samples[i + 2]);

    /// <summary>Rec. 601 luma in eight bits.</summary>
    internal static int Luma(byte red, byte green, byte blue) => (red * 77 + green * 150 + blue * 29) >> 8;

    /// <summary>Scales down to <paramref name="dpi"/> and never up.</summary>
    private static PageImage AtMost(PageImage image, float dpi)
    {
        // The factor is capped at 1 so pages are never scaled up. A 600 dpi page stored at 300 dpi
        // is halved.
        var factor = Math.Min(1f, dpi / image.Dpi);
        // At least one pixel each way, even for tiny images.
        var width = Math.Max(1, (int)MathF.Round(image.Width * factor));
        var height = Math.Max(1, (int)MathF.Round(image.Height * factor));
        if (width == image.Width && height == image.Height) return image;

        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var downsampled = new PageImage(width, height, info.RowBytes,
            Core.Services.Recognition.PagePixelFormat.Bgra8888, new byte[info.BytesSize], dpi);
        using var input = new PinnedPixels(image);
        using var output = new PinnedPixels(downsampled);
        using var source = new SKPixmap(input.Info, input.Address, input.RowBytes);
        using var destination = new SKPixmap(output.Info, output.Address, output.RowBytes);
        source.ScalePixels(destination, new SKSamplingOptions(SKCubicResampler.Mitchell));
        return downsampled;
    }

    private static byte[] Jpeg(byte[] samples, int width, int height, bool gray, int quality)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(width, height,
            gray ? SKColorType.Gray8 : SKColorType.Bgra8888, SKAlphaType.Opaque));
        var destination = bitmap.GetPixelSpan();
        for (var y = 0; y < height; y++)
        {
            var row = samples.AsSpan(y * width * (gray ? 1 : 3));
            var target = destination[(y * bitmap.RowBytes)..];
            if (gray)
                row[..width].CopyTo(target);
            else
                for (var x = 0; x < width; x++)
                {
                    target[x * 4] = row[x * 3 + 2];
                    target[x * 4 + 1] = row[x * 3 + 1];
                    target[x * 4 + 2] = row[x * 3];
                    target[x * 4 + 3] = 255;
                }
        }
        using var encoded = bitmap.Encode(SKEncodedImageFormat.Jpeg, quality);
        return encoded.ToArray();
    }

    /// <summary>A raw CCITT Group 4 (T.6) strip of the page, thresholded at mid-grey.</summary>
    private static byte[] G4(byte[] samples, int channels, int width, int height)
    {
        // Rows are padded to whole bytes; a width of 10 takes 2 bytes.
        var rowBytes = (width + 7) / 8;
        var packed = new byte[rowBytes * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                // Packed MSB first, a set bit for ink below luma 128.
                if (Luma(samples, (y * width + x) * channels, channels) < 128)
                    packed[y * rowBytes + (x >> 3)] |= (byte)(0x80 >> (x % 8));

        using var buffer = new MemoryStream();
        // The strip is first written through a TIFF in memory, then read back raw, so only the
        // coded T.6 data without the TIFF wrapper reaches the PDF, matching /K -1.
        using (var tiff = Tiff.ClientOpen("g4", "w", buffer, new TiffStream()))
        {
            foreach (var (field, value) in new (TiffTag Tag, object Value)[]
                {
                    (TiffTag.IMAGEWIDTH, width),
                    (TiffTag.IMAGELENGTH, height),
                    (TiffTag.BITSPERSAMPLE, 1),
                    (TiffTag.SAMPLESPERPIXEL, 1),
                    // Min-is-white: set bits are black, so ink is coded as black runs.
                    (TiffTag.PHOTOMETRIC, Photometric.MINISWHITE),
                    (TiffTag.COMPRESSION, Compression.CCITTFAX4),
                    (TiffTag.ROWSPERSTRIP, height)
                })
                tiff.SetField(field, value);
            tiff.WriteEncodedStrip(0, packed, packed.Length);
            tiff.WriteDirectory();
        }
        using var reader = Tiff.ClientOpen("g4", "r", new MemoryStream(buffer.ToArray(), writable: false), new TiffStream());
        var data = new byte[reader.RawStripSize(0)];
        reader.ReadRawStrip(0, data, 0, data.Length);
        return data;
    }

    /// <summary>
    /// The width, height and component count an 8-bit JPEG's frame header declares, or null where there is
    /// none this can pass through. These are the stored dimensions: on an orientation-tagged photo they are
    /// the displayed ones transposed.
    /// </summary>
    private static (int Width, int Height, int Channels)? JpegFrame(byte[] jpeg)
    {
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
            return null;
        // Walks marker segments by their big-endian lengths and stops at the first byte that is
        // not a marker or near the end of the data.
        for (var at = 2; at + 9 < jpeg.Length && jpeg[at] == 0xFF;
             at += 2 + BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(at + 2)))
        {
            var segment = jpeg[at + 1];
            // Skips everything but start-of-frame markers; C4, C8 and CC share the range but are
            // not frames.
            if (segment is < 0xC0 or > 0xCF or 0xC4 or 0xC8 or 0xCC)
                continue;
            // Frames beyond C2 (lossless, arithmetic and the like) and precisions other than 8
            // bits are not passed through.
            if (jpeg[at + 1] > 0xC2 || jpeg[at + 4] != 8)
                return null;
            // Frame header: precision at +4, height at +5, width at +7, components at +9.
            return (BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(at + 7)),
                BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(at + 5)), jpeg[at + 9]);
        }
        return null;
    }

    private static void WriteFont(PdfFile pdf)
    {
        pdf.Object(Font, $"<< /Type /Font /Subtype /Type0 /BaseFont /GlyphLessFont /Encoding /Identity-H " +
            $"/DescendantFonts [{CidFont} 0 R] /ToUnicode {ToUnicode} 0 R >>");
        pdf.Object(CidFont, $"<< /Type /Font /Subtype /CIDFontType2 /BaseFont /GlyphLessFont " +
            $"/CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> " +
            $"/FontDescriptor {Descriptor} 0 R /CIDToGIDMap {CidToGid} 0 R /DW {GlyphWidth} >>");
        pdf.Stream(CidToGid, "/Filter /FlateDecode", Deflate(CidToGidMap()));
        pdf.Stream(ToUnicode, "", Encoding.ASCII.GetBytes(IdentityCMap()));
        // /DW and the bounding box width must agree with the half-em advance the stretch in
        // Content assumes.
        pdf.Object(Descriptor, $"<< /Type /FontDescriptor /FontName /GlyphLessFont /Flags 5 /FontBBox [0 0 {GlyphWidth} 1000] " +
            $"/ItalicAngle 0 /Ascent 1000 /Descent -1 /CapHeight 1000 /StemV 80 /FontFile2 {FontFile} 0 R >>");
        var font = GlyphlessFont();
        pdf.Stream(FontFile, $"/Length1 {font.Length}", font);
    }

    /// <summary>The embedded glyphless TrueType font.</summary>
    internal static byte[] GlyphlessFont() => Asset("glyphless.ttf");

    /// <summary>Maps every 16-bit CID to glyph 1.</summary>
    internal static byte[] CidToGidMap()
    {
        // 65536 CIDs at two big-endian bytes each; the low byte is 1, so every CID maps to glyph
        // 1.
        var map = new byte[128 * 1024];
        for (var index = 1; index < map.Length; index += 2)
            map[index] = 1;
        return map;
    }

    private static byte[] Asset(string name)
    {
        // Throws if the resource is missing; both assets are required.
        using var stream = typeof(SearchablePdf).Assembly.GetManifestResourceStream("Core.Export." + name)!;
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>A ToUnicode CMap mapping every code to the same Unicode value, so extraction doesn't rely on the font's cmap.</summary>
    internal static string IdentityCMap()
    {
        var map = new StringBuilder("""
            /CIDInit /ProcSet findresource begin
            12 dict begin
            begincmap
            /CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def
            /CMapName /Adobe-Identity-UCS def
            /CMapType 2 def
            1 begincodespacerange
            <0000> <FFFF>
            endcodespacerange

            """);
        // At most 100 ranges in each block.
        foreach (var group in Enumerable.Range(0, 256).Chunk(100))
        {
            map.Append(CultureInfo.InvariantCulture, $"{group.Length} beginbfrange\n");
            foreach (var page in group)
                map.Append(CultureInfo.InvariantCulture, $"<{page:X2}00> <{page:X2}FF> <{page:X2}00>\n");
            map.Append("endbfrange\n");
        }
        return map.Append("""
            endcmap
            CMapName currentdict /CMap defineresource pop
            end
            end

            """).ToString();
    }

    private static byte[] Deflate(ReadOnlySpan<byte> data)
    {
        using var buffer = new MemoryStream();
        // The stream is disposed before reading the buffer so the zlib trailer is flushed.
        using (var stream = new ZLibStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
            stream.Write(data);
        return buffer.ToArray();
    }

    /// <summary>A number without exponent notation, short enough that the text a line produces stays cheap to compress.</summary>
    private static string N(double value) =>
        Math.Round(value, 4) is var rounded && rounded is 0 ? "0" :
        rounded.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes the file once, in order, counting its bytes itself so the stream needn't be seekable. Object
    /// numbers are the caller's so every <c>/Contents</c> and <c>/XObject</c> reference can be written before
    /// its object.
    /// </summary>
    private sealed class PdfFile
    {
        private readonly Stream output;
        private readonly List<long> offsets = [];
        private long position;

        public PdfFile(Stream output)
        {
            this.output = output;
            // The second line holds bytes above 127 so tools treat the file as binary; Latin-1
            // writes each as one byte, which keeps position a true byte count.
            Write("%PDF-1.4\n%âãÏÓ\n");
        }

        public void Object(int number, string body)
        {
            Begin(number);
            Write(body);
            Write("\nendobj\n");
        }

        public void Stream(int number, string dictionary, ReadOnlySpan<byte> data)
        {
            Begin(number);
            Write(string.Create(CultureInfo.InvariantCulture,
                $"<< {dictionary} /Length {data.Length} >>\nstream\n"));
            Write(data);
            Write("\nendstream\nendobj\n");
        }

        public void Finish(int root, byte[]? id)
        {
            // Entry 0 is the required free-list head; every other entry is taken positionally from
            // offsets, so object n must have been the nth written.
            var table = new StringBuilder(string.Create(CultureInfo.InvariantCulture,
                $"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n"));
            foreach (var offset in offsets)
                table.Append(CultureInfo.InvariantCulture, $"{offset:D10} 00000 n \n");
            // The document ID identifies the file, not its content.
            var identifier = id is null ? "" : $" /ID [<{Convert.ToHexString(id)}> <{Convert.ToHexString(id)}>]";
            table.Append(CultureInfo.InvariantCulture, $"""
                trailer
                << /Size {offsets.Count + 1} /Root {root} 0 R{identifier} >>
                startxref
                {position}
                %%EOF

                """);
            Write(table.ToString());
        }

        private void Begin(int number)
        {
            offsets.Add(position);
            Write(string.Create(CultureInfo.InvariantCulture, $"{number} 0 obj\n"));
        }

        /// <summary>
        /// Latin-1 maps each char to one byte, so the byte count added to position matches what was
        /// written.
        /// </summary>
        private void Write(string text) => Write(Encoding.Latin1.GetBytes(text));

        private void Write(ReadOnlySpan<byte> bytes)
        {
            output.Write(bytes);
            position += bytes.Length;
        }
    }
}
