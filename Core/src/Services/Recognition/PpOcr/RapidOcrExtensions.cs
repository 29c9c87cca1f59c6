using System.Runtime.CompilerServices;
using Microsoft.ML.OnnxRuntime;
using RapidOcrNet;
using SkiaSharp;

namespace Core.Services.Recognition.PpOcr;

/// <summary>
/// Session options per net of the PP-OCR pipeline. A null entry takes the package's defaults on
/// <see cref="NumThread"/> threads.
/// </summary>
internal sealed class RapidOcrSessionOptions
{
    /// <summary>The text detector's options.</summary>
    public SessionOptions? Det { get; init; }

    /// <summary>The options of the classifier that votes on a page's orientation.</summary>
    public SessionOptions? Cls { get; init; }

    /// <summary>The text recognizer's options.</summary>
    public SessionOptions? Rec { get; init; }

    /// <summary>Threads for the nets that take the defaults.</summary>
    public int NumThread { get; init; }
}

/// <summary>
/// What the program asks of <see cref="RapidOcr"/> beyond the package's own calls: per-net
/// session options, a read that can be stopped once the text boxes are known, and the
/// orientation classifier's verdict on boxes of the program's choosing.
/// </summary>
internal static class RapidOcrExtensions
{
    /// <summary>
    /// The orientation classifier each pipeline was given, for <see cref="ClassifyBoxes"/>; it goes
    /// with its pipeline.
    /// </summary>
    static readonly ConditionalWeakTable<RapidOcr, Classifier> Classifiers = new();

    /// <summary>A classifier released once its pipeline is gone.</summary>
    sealed class Classifier(TextClassifier model)
    {
        public TextClassifier Model { get; } = model;

        ~Classifier() => Model.Dispose();
    }

    /// <summary>
    /// Loads the models. The package runs detection, its per-line turn check and recognition on
    /// one set of options: <see cref="RapidOcrSessionOptions.Det"/> (else
    /// <see cref="RapidOcrSessionOptions.Rec"/>, else the defaults). The page orientation
    /// classifier gets <see cref="RapidOcrSessionOptions.Cls"/>.
    /// </summary>
    public static void InitModels(this RapidOcr ocr, RapidOcrModelSet models, RapidOcrSessionOptions options)
    {
        if ((options.Det ?? options.Rec) is { } compute)
            ocr.InitModels(models, compute);
        else
            ocr.InitModels(models, options.NumThread);

        var classifier = new TextClassifier();
        try
        {
            if (options.Cls is { } cls)
                classifier.InitModel(models.ClsModelPath, cls);
            else
                classifier.InitModel(models.ClsModelPath, options.NumThread);
        }
        catch { classifier.Dispose(); throw; }
        Classifiers.AddOrUpdate(ocr, new Classifier(classifier));
    }

    /// <summary>
    /// Reads the page, then asks <paramref name="proceed"/> about it with the page and the text
    /// boxes found on it; null when it says no, so the caller can read a turned copy instead. With
    /// no question the read is returned as it is.
    /// </summary>
    public static OcrResult? DetectIf(this RapidOcr ocr, SKBitmap bitmap, RapidOcrOptions options,
        Func<SKBitmap, IReadOnlyList<TextBox>, bool>? proceed, CancellationToken cancellationToken = default)
    {
        var result = ocr.Detect(bitmap, options, cancellationToken);
        if (proceed is null) return result;
        TextBox[] boxes = [.. result.TextBlocks.Select(block => new TextBox { BoxPoints = block.BoxPoints, Score = block.BoxScore })];
        return proceed(bitmap, boxes) ? result : null;
    }

    /// <summary>
    /// The orientation classifier's verdict on each box cut out of <paramref name="page"/>: index 0
    /// for text the right way up, 1 for text standing on its head, with the score of the verdict.
    /// A box taller than half again its width is read turned a quarter clockwise, as the package
    /// reads its lines.
    /// </summary>
    public static IReadOnlyList<Angle> ClassifyBoxes(this RapidOcr ocr, SKBitmap page, IReadOnlyList<TextBox> boxes,
        bool preserveAspectRatio, CancellationToken cancellationToken)
    {
        if (!Classifiers.TryGetValue(ocr, out var classifier))
            throw new InvalidOperationException("The models are not loaded.");
        if (boxes.Count == 0) return [];
        var pieces = new SKBitmap[boxes.Count];
        try
        {
            using var source = SKImage.FromBitmap(page);
            for (var i = 0; i < pieces.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                pieces[i] = Cut(source, boxes[i].BoxPoints);
            }
            return classifier.Model.GetAngles(pieces, true, false, preserveAspectRatio, cancellationToken);
        }
        finally
        {
            foreach (var piece in pieces) piece?.Dispose();
        }
    }

    /// <summary>
    /// The box cut out straight: its first corner at the origin, its first side along the x axis
    /// and its last along the y axis.
    /// </summary>
    static SKBitmap Cut(SKImage page, SKPointI[] box)
    {
        SKPoint p0 = box[0], p1 = box[1], p3 = box[3];
        var width = Math.Max(1, (int)MathF.Round(SKPoint.Distance(p0, p1)));
        var height = Math.Max(1, (int)MathF.Round(SKPoint.Distance(p0, p3)));
        var along = new SKPoint((p1.X - p0.X) / width, (p1.Y - p0.Y) / width);
        var across = new SKPoint((p3.X - p0.X) / height, (p3.Y - p0.Y) / height);
        // Maps the piece's pixels onto the page; its inverse draws the page into the piece.
        var toPage = new SKMatrix(along.X, across.X, p0.X, along.Y, across.Y, p0.Y, 0, 0, 1);
        if (!toPage.TryInvert(out var toPiece)) toPiece = SKMatrix.CreateTranslation(-p0.X, -p0.Y);

        var upright = height < width * 1.5f;
        var piece = new SKBitmap(new SKImageInfo(upright ? width : height, upright ? height : width,
            SKColorType.Bgra8888, SKAlphaType.Opaque));
        using var canvas = new SKCanvas(piece);
        canvas.Clear(SKColors.White);
        if (!upright)
        {
            // A quarter turn clockwise: the piece's left edge becomes the top.
            canvas.Translate(height, 0);
            canvas.RotateDegrees(90);
        }
        canvas.Concat(in toPiece);
        canvas.DrawImage(page, 0, 0, new SKSamplingOptions(SKFilterMode.Linear), null);
        return piece;
    }
}
