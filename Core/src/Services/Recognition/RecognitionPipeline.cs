using System.Drawing;
using System.Numerics;
using Core.Services.Recognition.Layout;

namespace Core.Services.Recognition;

/// <summary>
/// A recogniser loaded once and run against many pages, behind the
/// <c>Pipeline</c> manifest field: zero or more image operators, the
/// recogniser itself, then zero or more operators over its words. The
/// operators compose because the input-to-source transform composes with
/// them, the same method the recogniser uses for its on-the-fly rotate.
/// </summary>
public sealed class RecognitionPipeline(
    IRecognitionEngine engine,
    IReadOnlyList<IPagePreprocessor> preprocessors,
    IReadOnlyList<IPagePostprocessor> postprocessors) : IDisposable
{
    /// <summary>
    /// The single-pass empty-page screen used when a sequence carries no
    /// empty-page step of its own.
    /// </summary>
    static readonly BlankPage Blank = new(1);

    /// <summary>The engine's compute device.</summary>
    public ComputeDevice Device => engine.Device;

    /// <summary>The engine's native-memory release.</summary>
    public void Dispose() => engine.Dispose();

    /// <summary>
    /// Runs the chain. A step reports only what its setting observes, so a
    /// page it declined is none of its concern.
    /// </summary>
    public Task<RecognizedPage> RecognizeAsync(PageImage source, CancellationToken cancellationToken) =>
        RecognizeAsync(source, false, cancellationToken);

    /// <summary>
    /// <paramref name="dropBlankPages"/> lets an empty page be dropped before
    /// the whole-page recogniser runs: the operator sequence is where file
    /// extraction configures the screen, and reaching that decision without
    /// invoking the over-recall-prone recogniser is the point for explicit
    /// consumers. A sequence that carries its own empty-page step is trusted;
    /// without the flag such a step is skipped.
    /// </summary>
    public async Task<RecognizedPage> RecognizeAsync(
        PageImage source,
        bool dropBlankPages,
        CancellationToken cancellationToken)
    {
        // A dropped page never reaches the engine, and the result keeps the source's own size with
        // no blocks, so only the Dropped flag tells it apart from an empty read.
        var (processed, toSource, dropped) = Preprocess(source, dropBlankPages);
        if (dropped)
        {
            return new RecognizedPage(source.Width, source.Height, Array.Empty<PageBlock>()) { Dropped = true };
        }

        // A recogniser applying an upright pass on the fly runs the word
        // operators itself, so only the source mapping is left here.
        if (engine is IReadsUpright upright)
        {
            var whole = await upright
                .RecognizeAsync(processed, page => Postprocess(page), cancellationToken)
                .ConfigureAwait(false);
            // The upright engine has already run the word operators on its own page, so they are
            // not applied a second time here.
            return ToSource(source, whole.Blocks, toSource);
        }

        // Here the word operators run after the mapping, unlike the upright branch, where they ran
        // in the engine's own coordinates.
        var recognized = await engine.RecognizeAsync(processed, cancellationToken).ConfigureAwait(false);
        // The operators run over blocks already mapped into the source's
        // coordinate space.
        return Postprocess(ToSource(source, recognized.Blocks, toSource));
    }

    /// <summary>
    /// Re-reads one region at the engine's finest granularity. The whole
    /// chain applies, the same split as whole-page recognition: the engine
    /// reads the preprocessed image, and the word operators run over the
    /// result once it is placed in the source's coordinates.
    /// </summary>
    public async Task<IReadOnlyList<PageBlock>> RecognizeRegionAsync(
        PageImage source,
        Rectangle region,
        RegionKind kind,
        CancellationToken cancellationToken)
    {
        // The engine's coordinates and the source's only coincide when no
        // operator moves them, so the region must be in the source's own.
        source.RequireInside(region);
        // Blank-page screening is always off here, so a region read is never dropped and the flag
        // is discarded.
        var (processed, toSource, _) = Preprocess(source, false);
        // The inverse takes source coordinates to the processed image's. Its success result is
        // ignored, so a singular transform would leave toInput undefined.
        Matrix3x2.Invert(toSource, out var toInput);
        // A source region can map outside the processed image, or map to nothing once clipped,
        // since the result is intersected with the image.
        var mapped = MapRegion(region, toInput, processed.Width, processed.Height);
        var recognized = await engine.RecognizeRegionAsync(processed, mapped, kind, cancellationToken)
            .ConfigureAwait(false);
        // The coordinate contract is the source image's, so a block reaching
        // past the requested region must not escape it. The clip runs after
        // the mapping, which is geometric, so preprocessors may reorient the
        // page under the contract without breaking it.
        return
        [
            .. Clip(Postprocess(ToSource(source, recognized, toSource)).Blocks, region),
        ];
    }

    /// <summary>
    /// The region in the image the engine reads: the outward-rounded bounding
    /// box of the mapped region, clipped to the image.
    /// </summary>
    internal static Rectangle MapRegion(Rectangle region, Matrix3x2 m, int width, int height)
    {
        // Outward rounding never shrinks the region. A mapped edge at 10.2 to 20.7 becomes 10 to
        // 21.
        var p = Map(region, m);
        return Rectangle.Intersect(new Rectangle(0, 0, width, height), Rectangle.FromLTRB(
            (int)MathF.Floor(p.Left),
            (int)MathF.Floor(p.Top),
            (int)MathF.Ceiling(p.Right),
            (int)MathF.Ceiling(p.Bottom)));
    }

    /// <summary>
    /// Runs the image operators, composing the input-to-source transform as
    /// each is applied, the same method the recogniser uses for its upright
    /// pass. The empty-page screen, when requested for a sequence that
    /// carries no step of its own, puts <see cref="BlankPage"/> first; a
    /// sequence that carries one is trusted, and when the screen is not
    /// requested that step is skipped.
    /// </summary>
    (PageImage Processed, Matrix3x2 ToSource, bool Dropped) Preprocess(PageImage source, bool dropBlankPages)
    {
        var processed = source;
        var toSource = Matrix3x2.Identity;
        // The built-in screen runs on the untouched source, before any operator, and only when the
        // sequence has no BlankPage step of its own.
        if (dropBlankPages
            && !preprocessors.Any(static step => step is BlankPage)
            && Blank.Process(source).Dropped)
        {
            // Nothing has been applied yet, so the identity transform goes back with the source.
            return (source, toSource, true);
        }

        foreach (var step in preprocessors)
        {
            // A configured BlankPage step counts only when screening is requested, so plain
            // recognition never drops a page.
            if (step is BlankPage && !dropBlankPages)
            {
                continue;
            }

            var outcome = step.Process(processed);
            if (outcome.Dropped)
            {
                // The image returned is the last one that was kept, not the output of the step
                // that dropped the page.
                return (processed, toSource, true);
            }

            processed = outcome.Image;

            // The step maps its output back to its input, and the transform
            // so far maps that input to the source, so the step's own
            // transform applies first
            toSource = outcome.ToInput * toSource;
        }

        return (processed, toSource, false);
    }

    /// <summary>
    /// Maps blocks from the processed image's space into the source's.
    /// </summary>
    static RecognizedPage ToSource(PageImage source, IReadOnlyList<PageBlock> blocks, Matrix3x2 toSource)
    {
        var width = source.Width;
        var height = source.Height;
        // An identity transform passes the blocks through as the same list, without copying them.
        var mapped = toSource.IsIdentity ? blocks : [.. blocks.Select(block => Map(block, toSource))];
        return new RecognizedPage(width, height, mapped);
    }

    /// <summary>
    /// Applies the recognised-page operators in configured order. The page
    /// is in source coordinates already, so a zone filter's zones are in the
    /// source image's coordinates too.
    /// </summary>
    RecognizedPage Postprocess(RecognizedPage page) =>
        postprocessors.Aggregate(page, (current, step) => step.Process(current));

    /// <summary>
    /// Trims blocks to the part of them within <paramref name="region"/>. A
    /// word is judged by its centre rather than bounds overlap: a word half
    /// over the caller's edge belongs to the block that holds its middle, and
    /// counting it in both would double a modal cell's text outright.
    /// </summary>
    static PageBlock[] Clip(IEnumerable<PageBlock> blocks, System.Drawing.RectangleF region)
    {
        // A box wholly outside the region intersects to RectangleF.Empty rather than being
        // removed.
        RectangleF ClipBounds(RectangleF bounds) => RectangleF.Intersect(bounds, region);

        // Points are clamped onto the region's edge rather than dropped, so a quad partly outside
        // flattens against the boundary.
        PointF ClipPoint(PointF p) =>
            new(Math.Clamp(p.X, region.Left, region.Right), Math.Clamp(p.Y, region.Top, region.Bottom));

        Quad ClipQuad(Quad q) =>
            new(ClipPoint(q.TopLeft), ClipPoint(q.TopRight), ClipPoint(q.BottomRight), ClipPoint(q.BottomLeft));

        RecognizedWord ClipWord(RecognizedWord word)
        {
            var quad = ClipQuad(word.Quad);
            return word with { Bounds = quad.GetBounds(), Quad = quad };
        }

        // A line keeps its own extent where its kept words do not reach it,
        // clamped to the region like the words
        TextLine ClipLine(TextLine line, RecognizedWord[] words)
        {
            // The enclosing quad spans the line's own quad and its kept words. It is clamped
            // afterwards, so a line reaching past the region is cut at the edge.
            var quad = ClipQuad(PageAssembly.Enclosing(line.Quad, words.Select(static word => word.Quad)));
            return new TextLine(quad.GetBounds(), quad, words);
        }

        // Lines that keep no word by centre are removed, so a cell's line list can end up empty.
        TextLine[] ClipLines(IEnumerable<TextLine> lines) =>
            [.. lines
                .Select(line => (Line: line, Words: line.Words
                    .Where(word => region.Contains(Centre(word.Bounds)))
                    .Select(ClipWord)
                    .ToArray()))
                .Where(static kept => kept.Words.Length != 0)
                .Select(kept => ClipLine(kept.Line, kept.Words))];

        // Only text blocks left without lines are removed. Table blocks and other kinds stay even
        // if their bounds clipped to empty.
        return [.. blocks.Select(block => block switch
        {
            TextBlock text => text with
            {
                Bounds = ClipBounds(text.Bounds),
                Lines = ClipLines(text.Lines),
            },
            TableBlock table => table with
            {
                Bounds = ClipBounds(table.Bounds),
                Cells =
                [
                    .. table.Cells.Select(cell => cell with
                    {
                        Bounds = ClipBounds(cell.Bounds),
                        Lines = ClipLines(cell.Lines),
                    }),
                ],
            },
            _ => block with { Bounds = ClipBounds(block.Bounds) },
        }).Where(static block => block is not TextBlock { Lines.Count: 0 })];
    }

    /// <summary>The word's governing point, its centre.</summary>
    static PointF Centre(RectangleF bounds) =>
        new(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);

    /// <summary>
    /// Maps a block's bounds and the words and lines it carries. A table's
    /// nested lines and its block bounds must live in the same space as
    /// everything else a consumer reads off the recognition, or the table's
    /// own geometry puts it somewhere the text was not.
    /// </summary>
    internal static PageBlock Map(PageBlock block, Matrix3x2 m) => block switch
    {
        TextBlock text => text with { Bounds = Map(text.Bounds, m), Lines = Map(text.Lines, m) },
        TableBlock table => table with
        {
            Bounds = Map(table.Bounds, m),
            Cells = [.. table.Cells.Select(cell => cell with { Bounds = Map(cell.Bounds, m), Lines = Map(cell.Lines, m) })],
        },
        _ => block with { Bounds = Map(block.Bounds, m) },
    };

    static TextLine[] Map(IReadOnlyList<TextLine> lines, Matrix3x2 m) =>
        [.. lines.Select(line =>
        {
            var bounds = Map(line.Bounds, m);
            var quad = Map(line.Quad, m);

            return new TextLine(
                bounds,
                quad,
                [.. line.Words.Select(word => word with { Bounds = Map(word.Bounds, m), Quad = Map(word.Quad, m) })]);
        })];

    static Quad Map(Quad q, Matrix3x2 m) =>
        new(Map(q.TopLeft, m), Map(q.TopRight, m), Map(q.BottomRight, m), Map(q.BottomLeft, m));

    static PointF Map(PointF p, Matrix3x2 m) => new(Vector2.Transform(p.ToVector2(), m));

    /// <summary>
    /// A mapped axis-aligned box is the bounding box of its four mapped
    /// corners; mapping two opposite corners alone would not enclose a
    /// rotated box.
    /// </summary>
    static RectangleF Map(RectangleF r, Matrix3x2 m)
    {
        var corners = new[]
        {
            Vector2.Transform(new Vector2(r.Left, r.Top), m),
            Vector2.Transform(new Vector2(r.Right, r.Top), m),
            Vector2.Transform(new Vector2(r.Left, r.Bottom), m),
            Vector2.Transform(new Vector2(r.Right, r.Bottom), m),
        };

        // Seeding with the first corner and folding in the other three gives the min and max over
        // all four corners.
        var lo = corners[0];
        var hi = corners[0];
        foreach (var corner in corners[1..])
        {
            lo = Vector2.Min(lo, corner);
            hi = Vector2.Max(hi, corner);
        }

        return RectangleF.FromLTRB(lo.X, lo.Y, hi.X, hi.Y);
    }
}
