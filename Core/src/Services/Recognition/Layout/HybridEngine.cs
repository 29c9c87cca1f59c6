/*
 * Recognizes page images by combining OCR text lines with a layout detector and a table structure
 * model, and optionally sends tables and low-confidence text to a separate vision-language worker
 * process. Both the full-page and the single-region entry points first let the OCR engine read the
 * image upright, then run on a bitmap of the read pixels together with that OCR page. OCR lines
 * and layout regions are assembled into blocks, and the table model is called for each table's
 * bounds. Escalation then replaces blocks in that list in place. The engine is built through
 * CreateAsync, and Dispose releases the worker and all three models.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Numerics;
using Core.Services.Recognition.PpOcr;
using Core.Services.Recognition.Worker;
using Microsoft.ML.OnnxRuntime;
using SkiaSharp;

namespace Core.Services.Recognition.Layout;

public sealed class HybridEngine : IRecognitionEngine, IReadsUpright
{
    /// <summary>
    /// Token caps passed to the worker: text blocks get TextMaxTokens and table blocks get
    /// TableMaxTokens.
    /// </summary>
    const int TextMaxTokens = 2048;

    const int TableMaxTokens = 4096;

    readonly PpOcrEngine ocr;
    readonly DocLayoutModel layout;
    readonly TableStructureModel table;
    readonly RecognitionWorkerClient? vlm;
    /// <summary>
    /// Average word confidence below which a text block is re-read by the worker; it is 0 when no
    /// worker is configured.
    /// </summary>
    readonly float escalateBelow;

    public ComputeDevice Device { get; }

    public HybridTimings? LastTimings { get; private set; }

    HybridEngine(PpOcrEngine ocr, DocLayoutModel layout, TableStructureModel table, ComputeDevice device, RecognitionWorkerClient? vlm, float escalateBelow)
    {
        this.ocr = ocr;
        this.layout = layout;
        this.table = table;
        Device = device;
        this.vlm = vlm;
        this.escalateBelow = escalateBelow;
    }

    /// <summary>
    /// Each model is added to disposables as soon as it is built. If a later step throws, such as
    /// starting the worker, the models built so far are disposed before the exception is rethrown.
    /// </summary>
    public static async Task<HybridEngine> CreateAsync(
        HybridModels models,
        RapidOcrOptions options,
        int threads,
        ComputeDevice device,
        WebGpuRuntime webGpu,
        VlmRegions? vlm,
        CancellationToken cancellationToken)
    {
        var disposables = new List<IDisposable>();
        try
        {
            var ocr = new PpOcrEngine(models.Ocr, options, threads, device, webGpu);
            disposables.Add(ocr);
            var layout = new DocLayoutModel(Session(models.Layout, threads, device, webGpu));
            disposables.Add(layout);

            //table structure always runs on the CPU
            var table = new TableStructureModel(Session(models.Table, threads, ComputeDevice.Cpu, null));
            disposables.Add(table);

            RecognitionWorkerClient? worker = null;
            if (vlm is not null)
            {
                worker = await RecognitionWorkerClient.StartAsync(new NativeRecognitionWorkerProcessFactory(vlm.WorkerPath,
                        ["--model", vlm.ModelPath, "--mmproj", vlm.MmprojPath, "--threads", threads.ToString(CultureInfo.InvariantCulture)]),
                    RecognitionWorkerClient.DefaultHandshakeTimeout, TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            }

            // The escalation threshold comes from the worker settings and falls back to 0 when
            // there is no worker.
            return new HybridEngine(ocr, layout, table, device, worker, vlm?.TextConfidenceBelow ?? 0);
        }
        catch
        {
            disposables.ForEach(disposable => disposable.Dispose());
            throw;
        }
    }

    public Task<RecognizedPage> RecognizeAsync(PageImage image, CancellationToken cancellationToken) => RecognizeAsync(image, page => page, cancellationToken);

    /// <summary>
    /// The postprocess callback receives a page sized to the upright read image. The returned page
    /// carries the original image's width and height.
    /// </summary>
    public async Task<RecognizedPage> RecognizeAsync(PageImage image, Func<RecognizedPage, RecognizedPage> postprocess, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        var blocks = await ocr.ReadUprightAsync(image, (read, ocrPage, _) => OnBitmapAsync(read, async page =>
            {
                var converted = postprocess(new RecognizedPage(read.Width, read.Height, await RecognizeAsync(page, ocrPage, watch, cancellationToken).ConfigureAwait(false)));
                return converted.Blocks;
            }), cancellationToken).ConfigureAwait(false);

        return new RecognizedPage(image.Width, image.Height, blocks);
    }

    public async Task<IReadOnlyList<PageBlock>> RecognizeRegionAsync(PageImage image, Rectangle region, RegionKind kind, CancellationToken cancellationToken)
    {
        // The region must lie inside the image. It is then mapped into the coordinates of the
        // upright read image using toRead.
        image.RequireInside(region);
        return await ocr.ReadUprightAsync(image, (read, ocrPage, toRead) => OnBitmapAsync(read,
            page => RecognizeRegionAsync(page, ocrPage, RecognitionPipeline.MapRegion(region, toRead, read.Width, read.Height), kind, cancellationToken)), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The pinned pixels and the bitmap are disposed once the awaited callback finishes, so the
    /// bitmap must not be kept beyond it.
    /// </summary>
    static async Task<T> OnBitmapAsync<T>(PageImage image, Func<SKBitmap, Task<T>> recognize)
    {
        using var pixels = new PinnedPixels(image);
        using var page = pixels.ToBitmap();
        return await recognize(page).ConfigureAwait(false);
    }

    async Task<IReadOnlyList<PageBlock>> RecognizeAsync(SKBitmap page, RecognizedPage ocrPage, Stopwatch watch, CancellationToken cancellationToken)
    {
        // Only lines from text blocks are used; any other OCR block kinds are ignored.
        var lines = ocrPage.Blocks.OfType<TextBlock>().SelectMany(block => block.Lines).ToArray();

        // The watch started before the upright OCR read, so this first reading is the OCR time.
        // The restart then isolates layout detection.
        var ocrMs = watch.Elapsed.TotalMilliseconds;
        watch.Restart();
        var regions = layout.Detect(page, cancellationToken);
        var layoutMs = watch.Elapsed.TotalMilliseconds;

        // The table watch is started and stopped around every table callback, so it sums the time
        // across all tables. The finally block stops it even when recognition throws.
        var tableWatch = new Stopwatch();
        var blocks = PageAssembly.Assemble(page.Height, lines, regions, bounds =>
            {
                tableWatch.Start();
                try
                {
                    return table.Recognize(page, bounds, cancellationToken);
                }
                finally
                {
                    tableWatch.Stop();
                }
            });

        var vlmWatch = Stopwatch.StartNew();
        var escalated = vlm is null ? 0 : await EscalateAsync(page, blocks, cancellationToken).ConfigureAwait(false);
        // VLM time is reported as 0 whenever no block was escalated.
        LastTimings = new HybridTimings(ocrMs, layoutMs, tableWatch.Elapsed.TotalMilliseconds,
            escalated == 0 ? 0 : vlmWatch.Elapsed.TotalMilliseconds, escalated);

        return blocks;
    }

    async Task<IReadOnlyList<PageBlock>> RecognizeRegionAsync(SKBitmap page, RecognizedPage ocrPage, Rectangle region, RegionKind kind, CancellationToken cancellationToken)
    {
        // A word is kept only when more than half its area overlaps the region. For example, a
        // 10×10 word needs an overlap above 50. Lines left with no words are dropped.
        var lines = ocrPage.Blocks.OfType<TextBlock>().SelectMany(block => block.Lines)
            .Select(line => line with { Words = [.. line.Words.Where(word => DocLayoutModel.Intersection(word.Bounds, region) > DocLayoutModel.Area(word.Bounds) / 2)] })
            .Where(line => line.Words.Count > 0).ToArray();
        // A table request supplies one table region with confidence 1. Other kinds supply no
        // regions, so only text gets assembled.
        var regions = kind == RegionKind.Table ? new[] { new LayoutRegion(region, LayoutClass.Table, 1) } : Array.Empty<LayoutRegion>();

        var blocks = PageAssembly.Assemble(page.Height, lines, regions, bounds => table.Recognize(page, bounds, cancellationToken));

        //an explicit table region must yield exactly one table block
        if (kind == RegionKind.Table && (blocks.Count != 1 || blocks[0] is not TableBlock))
        {
            throw new InvalidDataException("No table was found in the region.");
        }

        if (vlm is not null)
        {
            await EscalateAsync(page, blocks, cancellationToken).ConfigureAwait(false);
        }

        return blocks;
    }

    /// <summary>
    /// Replaces blocks in the caller's list and returns how many were escalated. Table blocks are
    /// always sent to the worker, and the original block is kept when alignment returns null. A
    /// text block is escalated when its average word confidence falls below the threshold, with
    /// missing confidences counted as 1. For example, 0.9, 0.5 and null average to 0.8, which is
    /// escalated at a threshold of 0.85.
    /// </summary>
    async Task<int> EscalateAsync(SKBitmap page, List<PageBlock> blocks, CancellationToken cancellationToken)
    {
        var escalated = 0;
        for (var i = 0; i < blocks.Count; ++i)
        {
            switch (blocks[i])
            {
                case TableBlock tableBlock:
                    var tableText = await ReadAsync(page, tableBlock.Bounds, WorkerPrompt.Table, TableMaxTokens, cancellationToken).ConfigureAwait(false);
                    blocks[i] = VlmAlignment.Table(tableBlock, tableText) ?? tableBlock;
                    ++escalated;
                    break;
                case TextBlock text when text.Lines.SelectMany(line => line.Words).Average(word => word.Confidence ?? 1) < escalateBelow:
                    var read = await ReadAsync(page, text.Bounds, WorkerPrompt.Ocr, TextMaxTokens, cancellationToken).ConfigureAwait(false);
                    blocks[i] = VlmAlignment.Text(text, read);
                    ++escalated;
                    break;
            }
        }

        return escalated;
    }

    async Task<string> ReadAsync(SKBitmap page, RectangleF bounds, WorkerPrompt prompt, int maxTokens, CancellationToken cancellationToken)
    {
        // The float bounds are rounded to integer edges and clipped to the page, so the subset
        // always lies within the bitmap.
        var rect = SKRectI.Round(SKRect.Create(bounds.X, bounds.Y, bounds.Width, bounds.Height));
        rect.Intersect(new SKRectI(0, 0, page.Width, page.Height));

        using var subset = new SKBitmap();
        page.ExtractSubset(subset, rect);

        using var png = new MemoryStream();
        if (!subset.Encode(png, SKEncodedImageFormat.Png, quality: 100))
        {
            throw new InvalidDataException("The region could not be encoded as PNG.");
        }

        // GetBuffer can return more bytes than were written, so the memory is sliced to the stream
        // length.
        var result = await vlm!.RecognizeAsync(png.GetBuffer().AsMemory(0, (int)png.Length), prompt, maxTokens, cancellationToken).ConfigureAwait(false);
        return result.Text;
    }

    /// <summary>
    /// Releases everything in the reverse order of creation.
    /// </summary>
    public void Dispose()
    {
        vlm?.Dispose();
        table.Dispose();
        layout.Dispose();
        ocr.Dispose();
    }

    /// <summary>
    /// The session options are disposed once the session has been opened, whether or not Open
    /// succeeds. CPU sessions use the default options, and other devices use the WebGPU options.
    /// </summary>
    static InferenceSession Session(string path, int threads, ComputeDevice device, WebGpuRuntime? webGpu)
    {
        var options = device == ComputeDevice.Cpu ? RapidOcr.GetDefaultSessionOptions(threads) : PpOcrEngine.WebGpuSessionOptions(threads, webGpu);
        try
        {
            return OrtSessions.Open(path, options);
        }
        finally
        {
            options.Dispose();
        }
    }
}
