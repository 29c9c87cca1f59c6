/*
 * Produces a searchable copy of an existing PDF. It loads the PDF into PDFium and places each
 * recognized word as invisible text over its quad. It can also add a grey watermark outline and
 * page turns, and it drops and reorders pages to match the requested output order. Pages are
 * edited at their source positions first and rearranged last. The result is written one of three
 * ways: the source bytes followed by only the objects whose bytes changed, with a new cross
 * reference section chained to the old one; a full save trimmed to reachable objects; or PDFium's
 * own incremental save. All PDFium work runs under a shared lock, and the returned flag reports
 * whether the source's XMP declares PDF/A.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Core.Services.Recognition;
using SkiaSharp;

namespace Core.Services.Export;

/// <summary>
/// Adds the recognized text without touching the existing PDF objects.
/// </summary>
public static partial class SearchablePdfCopy
{
    /// <summary>
    /// Text render mode 3 in PDF neither fills nor strokes glyphs, so the words can be found and
    /// selected but are never seen.
    /// </summary>
    private const int InvisibleText = 3;
    private const int NonZeroWinding = 2;
    /// <summary>
    /// PDFium save flag that writes the changes as an incremental update.
    /// </summary>
    private const uint Incremental = 1u;
    // Writes the whole document, with superseded objects left out.
    internal const uint NoIncremental = 2u;

    /// <summary>
    /// Loaded once and shared by every call; AddWords draws all words with this font, its identity
    /// CMap and its CID to glyph map.
    /// </summary>
    private static readonly byte[] Font = SearchablePdf.GlyphlessFont();
    private static readonly byte[] CidToGidMap = SearchablePdf.CidToGidMap();
    private static readonly string IdentityCMap = SearchablePdf.IdentityCMap();

    /// <summary>
    /// RightToLeft makes the first match the last startxref in the searched text, which is the
    /// newest one.
    /// </summary>
    [GeneratedRegex(@"startxref\s+(\d+)", RegexOptions.RightToLeft)]
    private static partial Regex StartXref();

    /// <summary>
    /// Recognizes an indirect object header such as "12 0 obj" at the start of the text, which is
    /// how a cross reference stream begins.
    /// </summary>
    [GeneratedRegex(@"^\d+\s+\d+\s+obj")]
    private static partial Regex ObjectHeader();

    [GeneratedRegex(@"/Size (\d+)")]
    private static partial Regex Size();

    /// <summary>
    /// Matches indirect references such as "5 0 R"; group 1 is the object number that
    /// WriteReachable follows.
    /// </summary>
    [GeneratedRegex(@"(\d+)\s+(\d+)\s+R\b")]
    private static partial Regex Reference();

    // XMP forms both `pdfaid:part>3<` and `pdfaid:part="3"`.
    [GeneratedRegex(@"pdfaid:part(?:>|\s*=\s*[""'])\s*[1-3]\s*[<""']")]
    private static partial Regex PdfAPart();

    /// <summary>
    /// Accepts the same two XMP forms as the part pattern, for conformance levels B and U only.
    /// </summary>
    [GeneratedRegex(@"pdfaid:conformance(?:>|\s*=\s*[""'])\s*[BU]\s*[<""']")]
    private static partial Regex PdfAConformance();

    /// <summary>
    /// When order is null, every recognized page is kept in place with no turn. Returns true when
    /// the source's XMP claims PDF/A, so the copy makes the same claim.
    /// </summary>
    public static Task<bool> WriteAsync(string path, IReadOnlyList<RecognizedPage> pages, IReadOnlyList<OutputPage> order, string? watermark, Stream destination, CancellationToken ct = default, bool appendOnly = false)
    {
        return Task.Run(() => Write(path, pages, order ?? [.. pages.Select((_, i) => new OutputPage(i + 1, 0))], watermark, destination, appendOnly, ct), ct);
    }

    private static bool Write(string path, IReadOnlyList<RecognizedPage> pages, IReadOnlyList<OutputPage> order, string? watermark, Stream destination, bool appendOnly, CancellationToken ct)
    {
        // PDFium reads the document straight from this array, so it stays pinned until the
        // document is closed in the inner finally.
        var data = File.ReadAllBytes(path);
        var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            // Pdfium is shared with recognition, and it is not thread safe.
            using var _ = Pdfium.Gate.EnterScope();
            Pdfium.EnsureInitialized();
            var document = Pdfium.FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), (uint)data.Length, 0);
            if (document == 0) throw DocumentPages.Invalid(path, "is not a readable PDF");
            var font = IntPtr.Zero;
            try
            {
                // Recognized pages are looked up by source page number, so the counts must match
                // one to one.
                if (Pdfium.FPDF_GetPageCount(document) != pages.Count)
                    throw DocumentPages.Invalid(path, $"does not have the {pages.Count} pages that were recognized");
                // Appending an update covers every page, so it only works when every page stays and keeps its place.
                var xref = LastXref(data);
                // When appendOnly is set or the order has as many entries as the source has pages,
                // the copy is appended to the source. Otherwise a full save is trimmed to
                // reachable objects. When the source has no readable startxref, PDFium's own
                // incremental save is used instead.
                var prefix = appendOnly || order.Count == pages.Count;
                // Object hashes come from a full save of the untouched document. After editing, a
                // second full save is compared against them so that only objects whose bytes
                // differ are appended.
                var before = xref == null || !prefix ? null : Hashes(SaveFull(document));
                // A font is only needed for words to draw.
                if (order.Any(page => pages[page.Number - 1] is not null))
                {
                    font = Pdfium.FPDFText_LoadCidType2Font(document, Font, (uint)Font.Length, IdentityCMap, CidToGidMap, (uint)CidToGidMap.Length);
                    if (font == 0) throw new InvalidOperationException("PDFium cannot load the glyphless font.");
                }

                // Every page is edited at its source index; deleting or moving pages first would
                // shift those indices, which is why Arrange runs after this loop.
                foreach (var (number, turns) in order)
                {
                    ct.ThrowIfCancellationRequested();
                    // A page with no words, no watermark and no turn is not loaded at all.
                    if (pages[number - 1] is null && watermark is null && turns == 0) continue;
                    AddToPage(document, font, number - 1, pages[number - 1], watermark, turns, path);
                }

                Arrange(document, pages.Count, order);

                // An append carries the source's bytes, the objects that changed, and one new cross reference section.
                if (!prefix)
                    WriteReachable(SaveFull(document), destination);
                else if (xref is { } last && before is { } values)
                    AppendUpdate(data, last, values, SaveFull(document), destination);
                else
                    Save(document, destination, Incremental);
            }
            finally
            {
                // The font handle belongs to the document, so it is closed before the document.
                if (font != IntPtr.Zero) Pdfium.FPDFFont_Close(font);
                Pdfium.FPDF_CloseDocument(document);
            }
        }
        finally
        {
            pin.Free();
        }

        // The PDF/A check reads the source bytes, since the copy carries over the source's
        // metadata.
        return KeepsPdfA(data);
    }

    // The copy keeps whatever XMP the source declares, so it claims PDF/A whenever the source did.
    private static bool KeepsPdfA(byte[] data)
    {
        // Searches for the last occurrence and looks at 2048 bytes on either side, which covers an
        // XMP packet around it; both the part and the conformance must match in that window.
        var at = data.AsSpan().LastIndexOf("pdfaid:part"u8);
        if (at < 0) return false;
        var head = Math.Max(0, at - 2048);
        var text = Encoding.Latin1.GetString(data.AsSpan(head, Math.Min(data.Length, at + 2048) - head));
        return PdfAPart().IsMatch(text) && PdfAConformance().IsMatch(text);
    }

    // Pages are removed back to front, then moved into place.
    private static void Arrange(nint document, int count, IReadOnlyList<OutputPage> order)
    {
        // OutputPage numbers are 1-based; used holds the zero-based source indices in output
        // order.
        var used = order.Select(page => page.Number - 1).ToList();
        for (var i = count - 1; i >= 0; i--)
            if (!used.Contains(i)) Pdfium.FPDFPage_Delete(document, i);

        // After the deletions the kept pages sit in ascending source order, so a page's current
        // index is its rank in ascending. Example: source pages 0 to 3 with order 3,1 gives used
        // [2,0]. Pages 3 and 1 are deleted, ascending is [0,2], and indices becomes [1,0]. Moving
        // those to position 0 yields the output order.
        var ascending = used.Order().ToList();
        var indices = used.Select(index => ascending.IndexOf(index)).ToArray();
        // When the kept pages already sit in output order, no move is made.
        if (!indices.SequenceEqual(Enumerable.Range(0, indices.Length))
            && !Pdfium.FPDF_MovePages(document, indices, new CULong((uint)indices.Length), 0))
            throw new InvalidOperationException("PDFium cannot reorder the pages.");
    }

    private static void AddToPage(nint document, nint font, int index, RecognizedPage? layout, string? watermark, int turns, string path)
    {
        var page = Pdfium.FPDF_LoadPage(document, index);
        try
        {
            // The page is clipped to its bounding box before anything is added to it.
            if ((watermark is not null || layout?.TextLines().Any(line => line.Words.Count > 0) == true)
                && Pdfium.FPDF_GetPageBoundingBox(page, out var box) && Pdfium.FPDFPage_TransFormWithClip(page, 0, in box))
            {
                // Only pages that will receive words or a watermark are clipped. The handle is
                // then replaced by a fresh load, and that reload is what the check below tests.
                Pdfium.FPDF_ClosePage(page);
                page = Pdfium.FPDF_LoadPage(document, index);
            }
            if (page == 0) throw DocumentPages.Invalid(path, $"page {index + 1} cannot be read");

            // Words are mapped before the rotation changes. The watermark is added after, so its
            // device mapping uses the page's new rotation and it runs along the displayed bottom
            // edge.
            var drew = layout is not null && AddWords(document, font, page, layout);
            // Rotation counts quarter turns; for example, a page at 3 turned by 2 ends at 5 % 4 =
            // 1.
            if (turns != 0) Pdfium.FPDFPage_SetRotation(page, (Pdfium.FPDFPage_GetRotation(page) + turns) % 4);
            if (watermark is not null) drew |= AddWatermark(page, watermark);
            // Content is regenerated only when objects were inserted, since a turn alone changes
            // only the page's rotation.
            if (drew && !Pdfium.FPDFPage_GenerateContent(page)) throw DocumentPages.Invalid(path, $"page {index + 1} cannot take a text layer");
        }
        finally
        {
            if (page != 0) Pdfium.FPDF_ClosePage(page);
        }
    }

    private static bool AddWords(nint document, nint font, nint page, RecognizedPage layout)
    {
        var words = layout.TextLines().SelectMany(line => line.Words).ToList();
        if (words.Count == 0 || layout.Width <= 0 || layout.Height <= 0) return false;

        // FPDF_DeviceToPage takes whole pixels, so three corners of the recognized image define an
        // affine map. P then places fractional quad points by stepping from origin by perX per
        // pixel across and perY per pixel down.
        Vector2 origin = Device(0, 0), perX = (Device(layout.Width, 0) - origin) / layout.Width, perY = (Device(0, layout.Height) - origin) / layout.Height;
        Vector2 Device(int x, int y)
        {
            Pdfium.FPDF_DeviceToPage(page, 0, 0, layout.Width, layout.Height, 0, x, y, out var px, out var py);
            return new((float)px, (float)py);
        }

        Vector2 P(PointF q) => origin + q.X * perX + q.Y * perY;
        var drew = false;
        foreach (var word in words)
        {
            // The word's baseline direction is the mean of its top and bottom edges and its height
            // is the mean of its two side edges. For example, top edge (40,0) and bottom edge
            // (42,0) give along (41,0).
            var (topLeft, topRight, bottomRight, bottomLeft) = (P(word.Quad.TopLeft), P(word.Quad.TopRight), P(word.Quad.BottomRight), P(word.Quad.BottomLeft));
            drew |= AddWord(document, font, page, word.Text, bottomLeft, ((topRight - topLeft) + (bottomRight - bottomLeft)) / 2, ((topLeft - bottomLeft) + (topRight - bottomRight)) / 2);
        }
        return drew;
    }

    private static bool AddWatermark(nint page, string watermark)
    {
        // The page size, rounded to whole points, is used as the device area, so one device pixel
        // is about one point.
        var width = Pdfium.FPDF_GetPageWidthF(page);
        var shownWidth = (int)MathF.Round(width);
        var shownHeight = (int)MathF.Round(Pdfium.FPDF_GetPageHeightF(page));
        Vector2 Device(int x, int y)
        {
            Pdfium.FPDF_DeviceToPage(page, 0, 0, shownWidth, shownHeight, 0, x, y, out var px, out var py);
            return new((float)px, (float)py);
        }
        if (shownWidth <= 0 || shownHeight <= 0) return false;
        // The displayed bottom left corner is the origin. along and up are unit vectors along the
        // displayed bottom edge and toward the displayed top, so the outline keeps its size and
        // follows the page's rotation.
        var baseline = Device(0, shownHeight);
        var along = Vector2.Normalize(Device(shownWidth, shownHeight) - baseline);
        var up = Vector2.Normalize(Device(0, 0) - baseline);

        var outline = Watermark.Outline(watermark, width);
        // The outline must begin with a Move that carries a point, which seeds the path; otherwise
        // nothing is drawn.
        if (outline is not [(SKPathVerb.Move, [{ } start]), ..])
            return false;

        var path = Pdfium.FPDFPageObj_CreateNewPath(start.X, start.Y);
        if (path == 0) return false;
        // Filled with the nonzero winding rule and not stroked, so overlapping glyph contours fill
        // solidly.
        Pdfium.FPDFPath_SetDrawMode(path, NonZeroWinding, false);
        Pdfium.FPDFPageObj_SetFillColor(path, Watermark.Grey, Watermark.Grey, Watermark.Grey, 255);
        foreach (var (verb, p) in outline.Skip(1))
            switch (verb)
            {
                case SKPathVerb.Move: Pdfium.FPDFPath_MoveTo(path, p[0].X, p[0].Y); break;
                case SKPathVerb.Line: Pdfium.FPDFPath_LineTo(path, p[0].X, p[0].Y); break;
                case SKPathVerb.Cubic: Pdfium.FPDFPath_BezierTo(path, p[0].X, p[0].Y, p[1].X, p[1].Y, p[2].X, p[2].Y); break;
                // Every verb other than Move, Line and Cubic closes the current subpath.
                default: Pdfium.FPDFPath_Close(path); break;
            }
        // Maps outline x along the displayed bottom edge and outline y toward the displayed top,
        // starting at the displayed bottom left.
        Pdfium.FPDFPageObj_Transform(path, along.X, along.Y, up.X, up.Y, baseline.X, baseline.Y);
        Pdfium.FPDFPage_InsertObject(page, path);
        return true;
    }

    // The word is measured without its trailing space, then stretched onto its quad.
    private static bool AddWord(nint document, nint font, nint page, string text, Vector2 bottomLeft, Vector2 along, Vector2 up)
    {
        if (text.Length == 0 || along.Length() <= 0 || up.Length() <= 0) return false;
        // Font size 1 gives bounds in units of the font size, which the transform below then
        // stretches to the quad.
        var word = Pdfium.FPDFPageObj_CreateTextObj(document, font, 1f);
        if (word == 0) return false;

        // Each UTF-16 code unit becomes one character code, with a space appended after the word.
        var codes = new uint[text.Length + 1];
        for (var i = 0; i < text.Length; i++) codes[i] = text[i];
        codes[^1] = ' ';

        // The bounds are measured on the word alone; a word whose glyphs have no positive width
        // and height is discarded.
        if (!Pdfium.FPDFText_SetCharcodes(word, codes, (uint)text.Length)
            || !Pdfium.FPDFTextObj_SetTextRenderMode(word, InvisibleText)
            || Pdfium.FPDFPageObj_GetBounds(word, out var left, out var bottom, out var right, out var top) == 0
            || right <= left || top <= bottom)
        {
            Pdfium.FPDFPageObj_Destroy(word);
            return false;
        }

        // The trailing space is set only after measuring, so it falls beyond the quad's right edge
        // instead of being squeezed into it.
        if (!Pdfium.FPDFText_SetCharcodes(word, codes, (uint)codes.Length))
        {
            Pdfium.FPDFPageObj_Destroy(word);
            return false;
        }

        // The matrix sends the measured box to the quad: (left,bottom) lands on bottomLeft,
        // (right,bottom) on bottomLeft+along, and (left,top) on bottomLeft+up. For example, bounds
        // 0 to 2.5 by -0.2 to 0.9 with along (100,0) and up (0,22) give scale (40,0), ascent
        // (0,20) and a vertical offset of bottomLeft.Y+4.
        var scale = new Vector2(along.X / (right - left), along.Y / (right - left));
        var ascent = new Vector2(up.X / (top - bottom), up.Y / (top - bottom));
        Pdfium.FPDFPageObj_Transform(word, scale.X, scale.Y, ascent.X, ascent.Y, bottomLeft.X - scale.X * left - ascent.X * bottom, bottomLeft.Y - scale.Y * left - ascent.Y * bottom);
        Pdfium.FPDFPage_InsertObject(page, word);
        return true;
    }

    /// <summary>The offset of the source's newest cross reference section, and whether it was a stream.</summary>
    private static (long Offset, bool Stream)? LastXref(byte[] data)
    {
        // Reads the last 1024 bytes, where the final startxref lies. An offset at or past the end
        // of the data yields null.
        var text = Encoding.Latin1.GetString(data.AsSpan(Math.Max(0, data.Length - 1024)));
        var at = StartXref().Match(text);
        if (!at.Success || !long.TryParse(at.Groups[1].Value, out var offset) || offset >= data.Length) return null;

        // Reads up to 64 bytes at the offset: "xref" marks a classic table, an object header marks
        // a cross reference stream, and anything else yields null.
        var head = Encoding.Latin1.GetString(data.AsSpan((int)offset, (int)Math.Min(64, data.Length - offset)));
        if (head.StartsWith("xref", StringComparison.Ordinal)) return (offset, false);
        return (ObjectHeader().IsMatch(head) ? (offset, true) : null);
    }

    private static byte[] SaveFull(IntPtr document)
    {
        using var full = new MemoryStream();
        // NoIncremental is PDFium's flag for a complete rewrite, whose cross reference table Parse
        // reads.
        Save(document, full, NoIncremental);
        return full.ToArray();
    }

    /// <summary>
    /// Each object number maps to the SHA-256 of its bytes, so a later full save can be compared
    /// object by object.
    /// </summary>
    private static Dictionary<int, byte[]> Hashes(byte[] full) =>
        Parse(full).Locations.ToDictionary(o => o.Key, o => SHA256.HashData(full.AsSpan(o.Value)));

    /// <summary>Every top level object in a full save, keyed by number, as a byte range, and the trailer dictionary.</summary>
    private static (Dictionary<int, Range> Locations, string Trailer) Parse(byte[] full)
    {
        var tail = Encoding.Latin1.GetString(full.AsSpan(Math.Max(0, full.Length - 64)));
        // Expects the classic table that a full save ends with, with CRLF line breaks and a
        // "trailer" keyword.
        var xrefStart = int.Parse(StartXref().Match(tail).Groups[1].Value);
        var section = Encoding.Latin1.GetString(full.AsSpan(xrefStart));
        var trailerAt = section.IndexOf("\r\ntrailer\r\n", StringComparison.Ordinal);

        List<(int, int)> offsets = [];
        var number = 0;
        // Skips the "xref" line. A two-token line starts a subsection at its first number, an "n"
        // entry records that number's offset, and any other entry only advances the number. For
        // example, "0 3", then "... f", "0000000017 00000 n" and "0000000081 00000 n" give objects
        // 1 at 17 and 2 at 81.
        foreach (var entry in section[..trailerAt].Split("\r\n").Skip(1))
        {
            var token = entry.Split(' ');
            if (token.Length == 2) number = int.Parse(token[0]);
            else if (token[2] == "n") offsets.Add((number++, int.Parse(token[0])));
            else number++;
        }

        // Sorted by offset, each object runs up to the next object's start, and the last one runs
        // up to the cross reference table.
        offsets.Sort((a, b) => a.Item2.CompareTo(b.Item2));
        var locations = offsets.Select((o, i) =>
            (o.Item1, new Range(o.Item2, i + 1 < offsets.Count ? offsets[i + 1].Item2 : xrefStart)))
            .ToDictionary(o => o.Item1, o => o.Item2);
        // The returned trailer is the dictionary text between the trailer keyword and startxref,
        // including its angle brackets.
        return (locations, section[(trailerAt + "\r\ntrailer\r\n".Length)..section.LastIndexOf("\r\nstartxref", StringComparison.Ordinal)]);
    }

    /// <summary>Writes only the objects reachable from the trailer, which leaves the removed pages out.</summary>
    private static void WriteReachable(byte[] full, Stream destination)
    {
        var (locations, trailer) = Parse(full);
        var reached = new HashSet<int>();
        // A depth-first walk from the trailer's references. Only the dictionary part before
        // "stream" is scanned, so stream data is never read as references.
        var open = new Stack<int>(References(trailer));
        while (open.TryPop(out var number))
        {
            if (!locations.TryGetValue(number, out var range)) continue;
            if (!reached.Add(number)) continue;
            var body = full.AsSpan(range);
            var stream = body.IndexOf("stream\r\n"u8);
            foreach (var reference in References(Encoding.Latin1.GetString(stream < 0 ? body : body[..stream])))
                open.Push(reference);
        }

        // Everything before the first object, which holds the header, is copied as is.
        var prologue = locations.Values.Min(range => range.Start.Value);
        destination.Write(full.AsSpan(0, prologue));
        var offset = (long)prologue;
        List<(int Number, long Offset)> written = [];
        // Kept objects are written in number order while their new offsets are recorded for the
        // table.
        foreach (var (number, range) in locations.Where(o => reached.Contains(o.Key)).OrderBy(o => o.Key))
        {
            var body = full.AsSpan(range);
            written.Add((number, offset));
            destination.Write(body);
            offset += body.Length;
        }

        // Object 0 is the head of the free list, as every classic table starts.
        var builder = new StringBuilder("xref\r\n0 1\r\n0000000000 65535 f\r\n");
        foreach (var run in Runs(written))
        {
            builder.Append($"{run[0].Number} {run.Count}\r\n");
            foreach (var (_, at) in run) builder.Append($"{at:D10} 00000 n\r\n");
        }
        // The trailer is reused unchanged and startxref points at the new table.
        builder.Append($"trailer\r\n{trailer}\r\nstartxref\r\n{offset}\r\n%%EOF\r\n");
        destination.Write(Encoding.Latin1.GetBytes(builder.ToString()));
    }

    private static IEnumerable<int> References(string text) =>
        Reference().Matches(text).Select(match => int.Parse(match.Groups[1].Value));

    /// <summary>Writes the source unchanged, then the objects that changed, then a cross reference section that extends its chain rather than rewriting it.</summary>
    private static void AppendUpdate(byte[] data, (long Offset, bool Stream) last, Dictionary<int, byte[]> before, byte[] full, Stream destination)
    {
        var (after, trailer) = Parse(full);
        // The angle brackets and the /Size entry are stripped so the remaining trailer entries can
        // be carried into the new section with new values.
        trailer = trailer[2..^2];
        var size = int.Parse(Size().Match(trailer).Groups[1].Value);
        trailer = trailer.Remove(Size().Match(trailer).Index, Size().Match(trailer).Length);
        destination.Write(data);
        var offset = (long)data.Length;
        // A CRLF keeps the first appended object on its own line when the source does not end with
        // a line break.
        if (data[^1] is not ((byte)'\n' or (byte)'\r')) { destination.Write("\r\n"u8); offset += 2; }

        List<(int Number, long Offset)> changed = [];
        foreach (var (number, range) in after.OrderBy(o => o.Key))
        {
            var body = full.AsSpan(range);
            // An object whose bytes hash the same as before the edits is left to the source's
            // copy.
            if (before.TryGetValue(number, out var hash) && SHA256.HashData(body).AsSpan().SequenceEqual(hash)) continue;
            changed.Add((number, offset));
            destination.Write(body);
            offset += body.Length;
        }

        var builder = new StringBuilder();
        if (last.Stream)
        {
            // A source whose cross reference is a stream is extended with another stream.
            changed.Add((size, offset));
            // Each entry is 10 bytes, matching /W[1 8 1]: type 1, an 8-byte big-endian offset, and
            // a zero generation byte.
            var width = new byte[changed.Count * 10];
            for (var i = 0; i < changed.Count; i++)
            {
                width[i * 10] = 1;
                BinaryPrimitives.WriteInt64BigEndian(width.AsSpan(i * 10 + 1), changed[i].Offset);
            }
            // /Prev chains the new section to the source's newest one, and /Size grows by one for
            // the stream itself.
            builder.Append($"{size} 0 obj\r\n<<{trailer}/Type/XRef/Size {size + 1}/Prev {last.Offset}/W[1 8 1]/Index[{Index(changed)}]/Length {width.Length}>>stream\r\n");
            destination.Write(Encoding.Latin1.GetBytes(builder.ToString()));
            destination.Write(width);
            builder.Clear().Append("\r\nendstream\r\nendobj\r\n");
        }
        else
        {
            builder.Append("xref\r\n");
            foreach (var run in Runs(changed))
            {
                builder.Append($"{run[0].Number} {run.Count}\r\n");
                foreach (var (_, at) in run) builder.Append($"{at:D10} 00000 n\r\n");
            }
            builder.Append($"trailer\r\n<<{trailer}/Size {size}/Prev {last.Offset}>>\r\n");
        }
        // startxref points at the new section, since offset was not advanced after the last
        // changed object.
        destination.Write(Encoding.Latin1.GetBytes(builder.Append($"startxref\r\n{offset}\r\n%%EOF\r\n").ToString()));
    }

    /// <summary>
    /// Builds the /Index array from the runs, for example "3 3 9 1" for objects 3, 4, 5 and 9.
    /// </summary>
    private static string Index(List<(int Number, long Offset)> entries) =>
        string.Join(' ', Runs(entries).Select(run => $"{run[0].Number} {run.Count}"));

    /// <summary>
    /// Groups entries whose numbers follow one another in list order. For example, 3, 4, 5, 9 gives
    /// [3,4,5] and [9]. Each group becomes one subsection.
    /// </summary>
    private static List<List<(int Number, long Offset)>> Runs(List<(int Number, long Offset)> entries)
    {
        List<List<(int Number, long Offset)>> runs = [];
        foreach (var entry in entries)
            if (runs.Count > 0 && runs[^1][^1].Number + 1 == entry.Number) runs[^1].Add(entry);
            else runs.Add([entry]);
        return runs;
    }

    internal static void Save(IntPtr document, Stream destination, uint flags)
    {
        Exception? failure = null;
        var block = Array.Empty<byte>();
        // PDFium hands over one block at a time. Each block is copied into a reusable buffer that
        // grows as needed, then written to the stream.
        Pdfium.WriteBlock callback = (_, data, size) =>
        {
            try
            {
                var length = checked((int)size.Value);
                if (block.Length < length) block = new byte[length];
                Marshal.Copy(data, block, 0, length);
                destination.Write(block, 0, length);
                return 1;
            }
            catch (Exception error)
            {
                // A failed write is recorded and 0 is returned, which tells PDFium the write
                // failed, so the exception is rethrown after the save.
                failure = error;
                return 0;
            }
        };

        var writer = new Pdfium.FileWrite { Version = 1, WriteBlock = Marshal.GetFunctionPointerForDelegate(callback) };
        var ok = Pdfium.FPDF_SaveAsCopy(document, ref writer, flags);
        // Keeps the delegate alive until PDFium no longer calls through its function pointer.
        GC.KeepAlive(callback);
        if (!ok || failure is not null) throw failure ?? new IOException("PDFium could not save the PDF.");
    }
}
