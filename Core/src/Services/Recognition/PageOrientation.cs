using System.Numerics;
using Core.Services.Recognition.PpOcr;
using RapidOcrNet;
using SkiaSharp;

namespace Core.Services.Recognition;

/// <summary>
/// How many quarter turns the text of a page is rotated by, and how much further its lines tilt.
/// </summary>
internal readonly record struct PageTurn(PageRotation Rotation, float Skew)
{
    /// <summary>Whether the page already reads the way it stands.</summary>
    public bool IsUpright => Rotation == PageRotation.None && Skew == 0;

    /// <summary>How many quarter turns the text turned by, counted up and clockwise.</summary>
    public static PageRotation RotationOf(bool vertical, bool upsideDown) => (vertical, upsideDown) switch
    {
        (false, false) => PageRotation.None,
        (false, true) => PageRotation.UpsideDown,
        (true, false) => PageRotation.Counterclockwise,
        (true, true) => PageRotation.Clockwise
    };

    /// <summary>The sine and cosine of the angle that turns the page back upright.</summary>
    public (float X, float Y) Back() => Skew != 0
        ? MathF.SinCos(-((int)Rotation * 90 + Skew) * MathF.PI / 180)
        : Rotation switch
        {
            PageRotation.Clockwise => (-1, 0),
            PageRotation.UpsideDown => (0, -1),
            PageRotation.Counterclockwise => (1, 0),
            _ => (0, 1)
        };
}

/// <summary>
/// Finds out how many quarter turns a page was scanned at, and how far out of square it stands,
/// from the long lines of text found on it and the classifier's verdict on pieces of them.
/// </summary>
internal static class PageOrientation
{
    /// <summary>A line this many times as long as it is thick can be trusted to point somewhere.</summary>
    const float MinLineAspect = 3;

    /// <summary>Fewer lines than this, and there is nothing to measure the tilt of a page against.</summary>
    const int MinLines = 3;

    /// <summary>
    /// The lines the verdicts are taken on. They are the longest ones, and not the best-scored on
    /// the test's own terms — a fragment of a broken word can be recognised down to the letter and
    /// still say nothing about how the page reads.
    /// </summary>
    const int VotingLines = 8;

    /// <summary>How many pieces are cut along every line.</summary>
    const int PiecesPerLine = 2;

    /// <summary>How many times as long as it is thick each piece is at most.</summary>
    const float PieceAspect = 3;

    /// <summary>Tilts smaller than this are left alone.</summary>
    const float MinSkewDegrees = 0.5f;

    /// <summary>
    /// The long side of a line's box: its length, how many times longer it is than the short side,
    /// whether it stands vertical, and its tilt in degrees from the nearest axis.
    /// </summary>
    static (float Length, float Aspect, bool Vertical, float Skew) Direction(SKPointI[] box)
    {
        var side = new Vector2(box[1].X - box[0].X, box[1].Y - box[0].Y);
        var across = new Vector2(box[3].X - box[0].X, box[3].Y - box[0].Y);
        // Whichever side is longer counts as the line's direction, so the order of the box's
        // corners does not matter.
        if (across.Length() > side.Length()) (side, across) = (across, side);

        var angle = MathF.Atan2(side.Y, side.X) * 180 / MathF.PI;
        // Folds the angle into [0, 180), since a line's box has no head or tail: -170° and 10°
        // describe the same line.
        angle -= MathF.Floor(angle / 180) * 180;
        var vertical = angle is >= 45 and < 135;

        // The tilt is measured from the nearest axis, giving values between -45 and 45; an angle
        // of 178° gives -2, and 93° on a vertical line gives 3.
        return (side.Length(), side.Length() / MathF.Max(1, across.Length()), vertical,
            angle - (vertical ? 90 : 180 * MathF.Round(angle / 180)));
    }

    /// <summary>
    /// Narrow lengthwise pieces along a line, on the line itself, to be cut out of the page the
    /// way a line is.
    /// </summary>
    static IEnumerable<TextBox> Pieces(SKPointI[] box)
    {
        var p0 = new Vector2(box[0].X, box[0].Y);
        var p1 = new Vector2(box[1].X, box[1].Y);
        var p2 = new Vector2(box[2].X, box[2].Y);
        var p3 = new Vector2(box[3].X, box[3].Y);
        var top = Vector2.Distance(p0, p1);
        var side = Vector2.Distance(p0, p3);
        // Each piece's share of the line, chosen so that its length is at most three times its
        // thickness; a line 300 long and 20 thick gives 60/300 = 0.2.
        var span = MathF.Min(1, PieceAspect * MathF.Min(top, side) / MathF.Max(MathF.Max(top, side), 1));

        for (var i = 0; i < PiecesPerLine; i++)
        {
            // Centres piece i on its own equal part of the line, clamped to stay on it; pieces
            // overlap when the span exceeds half.
            var from = Math.Clamp((i + 0.5f) / PiecesPerLine - span / 2, 0, 1 - span);
            var to = from + span;
            yield return new TextBox
            {
                BoxPoints = top >= side
                    ? [Lerp(p0, p1, from), Lerp(p0, p1, to), Lerp(p3, p2, to), Lerp(p3, p2, from)]
                    : [Lerp(p0, p3, from), Lerp(p1, p2, from), Lerp(p1, p2, to), Lerp(p0, p3, to)]
            };
        }
    }

    /// <summary>The value at which, counting upwards, half of the total weight is reached.</summary>
    static float WeightedMedian(IEnumerable<(float Value, float Weight)> samples)
    {
        var ordered = samples.OrderBy(sample => sample.Value).ToArray();
        var remaining = ordered.Sum(sample => sample.Weight) / 2;
        foreach (var (value, weight) in ordered)
        {
            remaining -= weight;
            if (remaining <= 0) return value;
        }
        // Reached only when the weights sum to zero or less, or are NaN; an empty sequence throws
        // here.
        return ordered[^1].Value;
    }

    /// <summary>
    /// The quarter turn and tilt of a page, from its long lines only — a letter is not long enough
    /// to have a direction.
    /// </summary>
    public static PageTurn Estimate(RapidOcr ocr, SKBitmap page, IReadOnlyList<TextBox> boxes, bool preserveAspectRatio, CancellationToken cancellationToken)
    {
        var lines = boxes
            .Select(box => (Box: box, Direction: Direction(box.BoxPoints)))
            .Where(candidate => candidate.Direction.Aspect >= MinLineAspect)
            .ToArray();
        // Lines are weighed by total length, so a few long vertical lines outweigh many short
        // horizontal ones.
        var vertical = lines.Where(candidate => candidate.Direction.Vertical).Sum(candidate => candidate.Direction.Length)
            > lines.Where(candidate => !candidate.Direction.Vertical).Sum(candidate => candidate.Direction.Length);

        var sample = lines.Where(candidate => candidate.Direction.Vertical == vertical)
            .OrderByDescending(candidate => candidate.Direction.Length).ToArray();
        // The default value is upright with no tilt, which leaves the page unchanged.
        if (sample.Length < MinLines) return default;

        // Only the longest lines are sent to the classifier, each as several pieces, so one
        // misread piece cannot decide the verdict.
        var votes = ocr.ClassifyBoxes(page, [.. sample.Take(VotingLines).SelectMany(candidate => Pieces(candidate.Box.BoxPoints))], preserveAspectRatio, cancellationToken);

        // Upside down when the votes for a half turn outweigh the votes for none.
        var upsideDown = votes.Where(vote => vote.Index == 1).Sum(vote => vote.Score) > votes.Where(vote => vote.Index == 0).Sum(vote => vote.Score);

        // Weighted by each line's own length.
        var skew = WeightedMedian(sample.Select(candidate => (candidate.Direction.Skew, candidate.Direction.Length)));

        // Vertical text is turned a quarter either way, and the classifier's half-turn verdict
        // decides which.
        return new PageTurn(PageTurn.RotationOf(vertical, upsideDown), MathF.Abs(skew) < MinSkewDegrees ? 0 : skew);
    }

    internal static SKPointI Lerp(Vector2 from, Vector2 to, float t)
    {
        var p = Vector2.Lerp(from, to, t);
        return new SKPointI((int)MathF.Round(p.X), (int)MathF.Round(p.Y));
    }

    /// <summary>
    /// The turned page with its text running upright and its lines level, on a white background.
    /// The inverse transform goes with it, so results can be mapped back to the original page's
    /// coordinates.
    /// </summary>
    public static PreprocessedImage Upright(SKBitmap page, float dpi, PageTurn turn)
    {
        var (sin, cos) = turn.Back();
        // The bounding box of the turned page; the small offset keeps a quarter turn from gaining
        // a pixel through rounding, so 1000×600 turned a quarter becomes 600×1000.
        var width = (int)MathF.Ceiling(MathF.Abs(cos) * page.Width + MathF.Abs(sin) * page.Height - 0.01f);
        var height = (int)MathF.Ceiling(MathF.Abs(sin) * page.Width + MathF.Abs(cos) * page.Height - 0.01f);
        // Translates the page centre to the origin, turns it there, then moves it to the centre of
        // the new canvas, so the whole turned page fits with equal white margins.
        var forward = Matrix3x2.CreateTranslation(-page.Width / 2f, -page.Height / 2f)
            * new Matrix3x2(cos, sin, -sin, cos, 0, 0)
            * Matrix3x2.CreateTranslation(width / 2f, height / 2f);
        Matrix3x2.Invert(forward, out var backward);

        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        var image = new PageImage(width, height, info.RowBytes, PagePixelFormat.Bgra8888, new byte[info.BytesSize], dpi);
        using (var pixels = new PinnedPixels(image))
        using (var target = pixels.ToBitmap())
        using (var canvas = new SKCanvas(target))
        using (var peek = page.PeekPixels())
        using (var source = SKImage.FromPixels(peek))
        {
            canvas.Clear(SKColors.White);
            // SkiaSharp takes a row-major matrix whose third column holds the translation, whereas
            // Matrix3x2 keeps it in its third row, so the elements are read transposed.
            canvas.SetMatrix(new SKMatrix(forward.M11, forward.M21, forward.M31, forward.M12, forward.M22, forward.M32, 0, 0, 1));
            canvas.DrawImage(source, 0, 0, new SKSamplingOptions(SKFilterMode.Linear), null);
        }
        return new PreprocessedImage(image, backward, false);
    }
}
