/*
 * Writes a small recognized document through each export writer and checks the result with a
 * separate reader. The pdftotext, pdfinfo and pdfattach programs are run as child processes for
 * the PDFs, and ZipArchive opens the Word and Excel packages. Input comes from Scan, which draws a
 * PNG page into the scratch directory, and from Document, which places the same words at
 * coordinates that match where Scan drew them. xUnit builds a new instance for each test, so each
 * test gets its own directory, and Dispose deletes it.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using Core.Queue;
using Core.Services.Export;
using Core.Services.Recognition;
using SkiaSharp;
using Xunit;
using TableCell = Core.Services.Recognition.TableCell;

namespace Core.Tests;

/// <summary>Each export format written through the program's writers and read back by another reader.</summary>
public sealed class ExportTests : IDisposable
{
    /// <summary>
    /// Every file a test writes goes here, including the PNG that Scan caches.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("export-tests").FullName;

    /// <summary>
    /// Deletes the scratch directory and all of its files after each test.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, recursive: true);

    [Fact]
    public async Task Pdf_carries_the_words_as_text_and_takes_a_watermark_without_a_running_app()
    {
        // Both the PDF export and the combined-PDF test start from this searchable PDF of the
        // scan.
        var pdf = Path.Combine(dir, "out.pdf");
        // The stream is disposed before pdftotext runs, so the whole PDF is on disk when it is
        // read.
        await using (var stream = File.Create(pdf))
            await SearchablePdf.WriteAsync(Document(Scan()), "Watermark", archival: true, PageEncoding.Original, stream);

        // The trailing dash makes pdftotext print to standard output, which Run returns; a
        // non-zero exit code fails the test.
        var text = Run("pdftotext", pdf, "-");
        // "Hello world" comes from the two-word body line and "Invoice" from the title block, so
        // both blocks must reach the text layer as text.
        Assert.Contains("Hello world", text);
        Assert.Contains("Invoice", text);
    }

    [Fact]
    public void Text_holds_the_lines()
    {
        // The text writer returns bytes, which are decoded here as UTF-8 before the search.
        var text = System.Text.Encoding.UTF8.GetString(ExportFormats.Text.Write(Document(Scan())));
        Assert.Contains("Hello world", text);
    }

    [Fact]
    public void Markdown_keeps_the_title_and_the_table()
    {
        var text = System.Text.Encoding.UTF8.GetString(ExportFormats.Markdown.Write(Document(Scan())));
        // The block with the Title role is expected to become a level-one Markdown heading.
        Assert.Contains("# Invoice", text);
        // The table's single row, with "Total" and "12", is expected as one Markdown table row.
        Assert.Contains("| Total | 12 |", text);
    }

    [Fact]
    public void Word_document_holds_styled_paragraphs_and_the_table()
    {
        // Part unzips the package and returns the main document part as a string.
        var xml = Part(ExportFormats.Word.Write(Document(Scan())), "word/document.xml");
        // The Title role is expected to map to the Word paragraph style named Title; the match
        // includes the exact serialized spacing.
        Assert.Contains("<w:pStyle w:val=\"Title\" />", xml);
        Assert.Contains("Hello world", xml);
        Assert.Contains("<w:tbl>", xml);
        Assert.Contains("Total", xml);
    }

    [Fact]
    public void Workbook_holds_a_sheet_per_table_and_nothing_without_one()
    {
        // The single table is expected on the first worksheet.
        var xml = Part(ExportFormats.Xlsx.Write(Document(Scan())), "xl/worksheets/sheet1.xml");
        Assert.Contains("Total", xml);
        // The "12" cell is the table's second column, so it is expected in column B of row 1,
        // written as an inline string.
        Assert.Contains("<c r=\"B1\" t=\"inlineStr\">", xml);

        // Keeps only the body block, so the document has no table; the workbook writer then
        // returns null rather than an empty workbook.
        var plain = Document(Scan()) with { Pages = [new RecognizedPage(1000, 1400, [Body()])] };
        Assert.Null(ExportFormats.Xlsx.Write(plain));
    }

    [Fact]
    public async Task Structured_formats_are_locked_on_the_free_tier()
    {
        // A fresh database and a default LicenseService; the test only asks CanExportAsync and
        // never starts the queue.
        using var queue = new ProcessingQueue(new Core.Data.SqliteConnectionFactory(Path.Combine(dir, "app.db")),
            null!, null!, new Core.Services.Licensing.LicenseService());

        // Plain text stays exportable without a paid licence.
        Assert.True(await queue.CanExportAsync(ExportFormats.Text));
        // Markdown, Word and Excel are each refused.
        foreach (var format in new[] { ExportFormats.Markdown, ExportFormats.Word, ExportFormats.Xlsx })
            Assert.False(await queue.CanExportAsync(format));
    }

    [Fact]
    public async Task Each_rung_of_the_shrink_ladder_is_no_larger_than_the_one_before()
    {
        // A photograph-like page keeps its tones (a figure), so only resolution and quality shrink it.
        var path = Path.Combine(dir, "photo.png");
        // A 1700 by 2200 page with a mirrored three-colour gradient and scattered circles, so the
        // encoder has detail to discard when resolution or quality drops.
        using (var bitmap = new SKBitmap(1700, 2200))
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint { Shader = SKShader.CreateLinearGradient(new(0, 0), new(1700, 2200),
                   [SKColors.Orange, SKColors.Teal, SKColors.Purple], SKShaderTileMode.Mirror) })
        {
            canvas.DrawRect(0, 0, 1700, 2200, paint);
            // Positions step by 37 and 53 modulo the page size and radii run from 20 to 49; for
            // example, i = 50 gives a circle at (150, 450) with radius 40.
            for (var i = 0; i < 400; i++)
                canvas.DrawCircle(i * 37 % 1700, i * 53 % 2200, 20 + i % 30, new SKPaint { Color = new SKColor((uint)(0xFF000000 | (uint)(i * 2654435761 % 0xFFFFFF))) });
            File.WriteAllBytes(path, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        // A single figure block covers the whole page and there are no words, so only the page
        // image drives the size.
        var document = new RecognizedDocument(path, [new RecognizedPage(1700, 2200, [new FigureBlock(new RectangleF(0, 0, 1700, 2200))])]);

        var sizes = new List<long>();
        // Smaller is written first and Reduced second, each into its own memory stream, so
        // sizes[0] and sizes[1] follow that order.
        foreach (var rung in new[] { PageEncoding.Smaller, PageEncoding.Reduced })
        {
            using var stream = new MemoryStream();
            await SearchablePdf.WriteAsync(document, null, false, rung, stream);
            sizes.Add(stream.Length);
        }
        // On failure, the message reports both byte counts.
        Assert.True(sizes[1] < sizes[0], $"Reduced wrote {sizes[1]} bytes, Smaller {sizes[0]}");
    }

    [Fact]
    public async Task Combined_pdf_holds_every_source_in_order()
    {
        var pdf = Path.Combine(dir, "first.pdf");
        await using (var stream = File.Create(pdf))
            await SearchablePdf.WriteAsync(Document(Scan()), null, false, PageEncoding.Original, stream);
        var combined = Path.Combine(dir, "combined.pdf");

        IReadOnlyList<int> counts;
        await using (var stream = File.Create(combined))
            counts = await CombinedPdf.WriteAsync([pdf, Scan()], stream, default);

        // Each source adds exactly one page.
        Assert.Equal([1, 1], counts);
        // pdfinfo pads its labels with spaces, so the match includes them.
        Assert.Contains("Pages:           2", Run("pdfinfo", combined));
        // Extracts only page 1; finding the text there shows the PDF source came first.
        Assert.Contains("Hello world", Run("pdftotext", "-f", "1", "-l", "1", combined, "-"));
    }

    [Fact]
    public async Task Text_layer_goes_onto_a_pdf_of_images_and_reads_back()
    {
        var image = Path.Combine(dir, "image.pdf");
        await using (var stream = File.Create(image))
            await SearchablePdf.WriteAsync(new RecognizedDocument(Scan(), [new RecognizedPage(1, 1, [])]), null, false, PageEncoding.Original, stream);
        // Precondition: the image PDF must have no text before the layer is added.
        Assert.DoesNotContain("Hello", Run("pdftotext", image, "-"));

        var copy = Path.Combine(dir, "copy.pdf");
        await using (var stream = File.Create(copy))
            await SearchablePdfCopy.WriteAsync(image, Document(Scan()).Pages, [new OutputPage(1, 0)], null, stream);

        Assert.Contains("Hello world", Run("pdftotext", copy, "-"));
        // Reads the copy back through the program's own PdfPages, as well as through pdftotext
        // above.
        using var pages = new PdfPages(copy);
        // Flattens the lines of page 0's text layer into words and looks for one word read back as
        // "world".
        Assert.Contains(pages.ReadTextLayer(0).TextLines().SelectMany(line => line.Words), word => word.Text == "world");
    }

    [Fact]
    public async Task Filing_inspection_flags_an_attachment()
    {
        var pdf = Path.Combine(dir, "plain.pdf");
        await using (var stream = File.Create(pdf))
            await SearchablePdf.WriteAsync(Document(Scan()), null, false, PageEncoding.Original, stream);
        var attached = Path.Combine(dir, "attached.pdf");
        // Embeds the scan PNG as an attachment in a copy of the plain PDF.
        Run("pdfattach", pdf, Scan(), attached);

        // The plain PDF is expected to raise no filing risk.
        Assert.Equal(FilingRisks.None, await FilingInspection.InspectAsync(pdf));
        // The attached PDF is expected to raise exactly the embedded-files risk.
        Assert.Equal(FilingRisks.EmbeddedFiles, await FilingInspection.InspectAsync(attached));
    }

    /// <summary>A white page at 150 dpi with a few words drawn where <see cref="Document"/> says they are.</summary>
    private string Scan()
    {
        // The path is fixed within the test's directory, so the page is drawn once and later calls
        // reuse it.
        var path = Path.Combine(dir, "scan.png");
        if (File.Exists(path)) return path;
        using var bitmap = new SKBitmap(1000, 1400);
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.Default, 36))
        using (var ink = new SKPaint { Color = SKColors.Black })
        {
            canvas.Clear(SKColors.White);
            // The baselines at 130, 230 and 430 fall inside the 40-pixel-high word boxes that
            // Document places starting at 100, 200 and 400.
            canvas.DrawText("Invoice", 100, 130, font, ink);
            canvas.DrawText("Hello world", 100, 230, font, ink);
            canvas.DrawText("Total", 100, 430, font, ink);
            canvas.DrawText("12", 400, 430, font, ink);
        }
        File.WriteAllBytes(path, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        return path;
    }

    /// <summary>
    /// Every word is 40 pixels high and has confidence 0.98; its quad is built from the same
    /// rectangle.
    /// </summary>
    private static RecognizedWord Word(string text, float x, float y, float width) =>
        new(text, new RectangleF(x, y, width, 40), Quad.From(new RectangleF(x, y, width, 40)), 0.98f);

    /// <summary>
    /// A line's bounds are the union of its word bounds: "Hello" at x 100, width 100 and "world" at
    /// x 210, width 110 give a line from 100 to 320.
    /// </summary>
    private static TextLine Line(params RecognizedWord[] words) =>
        new(words.Select(word => word.Bounds).Aggregate(RectangleF.Union), Quad.From(words.Select(word => word.Bounds).Aggregate(RectangleF.Union)), words);

    /// <summary>
    /// The body block's rectangle, x 100 and width 220, matches the union of its two words.
    /// </summary>
    private static TextBlock Body() => new(new RectangleF(100, 200, 220, 40), BlockRole.Body, [Line(Word("Hello", 100, 200, 100), Word("world", 210, 200, 110))]);

    /// <summary>
    /// One page of 1000 by 1400 with a title block, a body block and a one-row table.
    /// </summary>
    private static RecognizedDocument Document(string path) => new(path,
    [
        new RecognizedPage(1000, 1400,
        [
            new TextBlock(new RectangleF(100, 100, 130, 40), BlockRole.Title, [Line(Word("Invoice", 100, 100, 130))]),
            Body(),
            new TableBlock(new RectangleF(100, 400, 400, 40),
            [
                new TableCell(new RectangleF(100, 400, 100, 40), 0, 0, 1, 1, [Line(Word("Total", 100, 400, 90))]),
                new TableCell(new RectangleF(400, 400, 50, 40), 0, 1, 1, 1, [Line(Word("12", 400, 400, 40))]),
            ]),
        ]),
    ]);

    private static string Part(byte[]? package, string name)
    {
        // Asserts that the writer produced a package before opening it.
        Assert.NotNull(package);
        using var zip = new ZipArchive(new MemoryStream(package));
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    private static string Run(string program, params string[] arguments)
    {
        // ArgumentList passes each argument unchanged, so paths need no quoting.
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard output is read to the end before WaitForExit, so a large output cannot fill the
        // pipe and block the child process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The failure message includes the child's standard error.
        Assert.True(process.ExitCode == 0, $"{program} failed: {process.StandardError.ReadToEnd()}");
        return output;
    }
}
