using System.Drawing;
using System.Globalization;
using Core.Services.Recognition.Worker;
using SkiaSharp;

namespace Core.Services.Recognition;

/// <summary>
/// A vision-language model that reads the whole page, run in the recognition worker. The model
/// answers with text only, so the words are laid out over the page in reading order: each line of
/// the answer gets an equal band of the page's height and each word a share of its width by its
/// length. The words carry no confidence.
/// </summary>
internal sealed class VlmPageEngine : IRecognitionEngine
{
    const int PageMaxTokens = 4096;

    readonly RecognitionWorkerClient worker;

    VlmPageEngine(RecognitionWorkerClient worker) => this.worker = worker;

    /// <summary>Where the worker said it runs.</summary>
    public ComputeDevice Device => worker.Ready.Device;

    /// <summary>Starts the worker on the model and its projector and waits for it to be ready.</summary>
    public static async Task<VlmPageEngine> StartAsync(string workerPath, string modelPath, string projectorPath, int threads,
        CancellationToken cancellationToken)
    {
        var worker = await RecognitionWorkerClient.StartAsync(new NativeRecognitionWorkerProcessFactory(workerPath,
                ["--model", modelPath, "--mmproj", projectorPath, "--threads", threads.ToString(CultureInfo.InvariantCulture)]),
            RecognitionWorkerClient.DefaultHandshakeTimeout, TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        return new VlmPageEngine(worker);
    }

    public async Task<RecognizedPage> RecognizeAsync(PageImage image, CancellationToken cancellationToken)
    {
        using var png = new MemoryStream();
        using (var pixels = new PinnedPixels(image))
        using (var page = pixels.ToBitmap())
        {
            if (!page.Encode(png, SKEncodedImageFormat.Png, quality: 100))
                throw new InvalidDataException("The page could not be encoded as PNG.");
        }
        var result = await worker.RecognizeAsync(png.GetBuffer().AsMemory(0, (int)png.Length), WorkerPrompt.Ocr, PageMaxTokens,
            cancellationToken).ConfigureAwait(false);
        return Layout(image.Width, image.Height, result.Text);
    }

    /// <summary>The answer's words placed over the page, one band per non-empty line.</summary>
    internal static RecognizedPage Layout(int width, int height, string text)
    {
        var rows = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(row => row.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(words => words.Length > 0)
            .ToArray();
        if (rows.Length == 0) return new RecognizedPage(width, height, []);

        var band = (float)height / rows.Length;
        var lines = rows.Select((words, row) =>
        {
            // Each word's share counts its characters and one space after it.
            var unit = (float)width / words.Sum(word => word.Length + 1);
            var x = 0f;
            var placed = words.Select(word =>
            {
                var bounds = new RectangleF(x, row * band, word.Length * unit, band);
                x += (word.Length + 1) * unit;
                return new RecognizedWord(word, bounds, Quad.From(bounds), null);
            }).ToList();
            var lineBounds = placed.Select(word => word.Bounds).Aggregate(RectangleF.Union);
            return new TextLine(lineBounds, Quad.From(lineBounds), placed);
        }).ToList();
        return new RecognizedPage(width, height,
            [new TextBlock(lines.Select(line => line.Bounds).Aggregate(RectangleF.Union), BlockRole.Body, lines)]);
    }

    public void Dispose() => worker.Dispose();
}
