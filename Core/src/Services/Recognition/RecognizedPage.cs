using System.Drawing;
using System.Text.Json.Serialization;

namespace Core.Services.Recognition;

/// <summary>
/// A recognised page in source-image coordinates. Also the unit a recogniser
/// worker returns and that the daemon passes through.
/// </summary>
public sealed record RecognizedPage(int Width, int Height, IReadOnlyList<PageBlock> Blocks)
{
    /// <summary>
    /// True when the page was screened out as blank before recognition.
    /// Empty page-block sequences are also common for isolated
    /// table/text-region recognition, so this positive marker keeps the
    /// audit trail unambiguous.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Dropped { get; init; }

    /// <summary>
    /// The flat line sequence, table cells' included, in block order. Most
    /// readers want text rather than structure.
    /// </summary>
    public IEnumerable<TextLine> TextLines() => Blocks.SelectMany(static block => block switch
    {
        TextBlock text => text.Lines,
        TableBlock table => table.Cells.SelectMany(static cell => cell.Lines),
        _ => [],
    });

    /// <summary>
    /// Every word in the page with <paramref name="map"/> applied, its second
    /// argument the zero-based position of the word within the whole page, in
    /// block order. Line quads and bounds are kept as they were; the
    /// document's <see cref="Dropped"/> flag carries over unchanged. The copy
    /// is deep enough that editing a line's words never alters the original
    /// page's.
    /// </summary>
    public RecognizedPage MapWords(Func<RecognizedWord, int, RecognizedWord> map)
    {
        // The counter is shared by every line and cell, so ordinals run over the whole page in
        // traversal order.
        var ordinal = 0;
        // Words are numbered in the order the page is traversed, so the second argument to map
        // reflects block order.
        Func<RecognizedWord, RecognizedWord> mapOne = word => map(word, ordinal++);
        // A fresh array is built for each line, so the original lines' word lists are not
        // replaced.
        TextLine[] RemapLines(IReadOnlyList<TextLine> lines) => [.. lines.Select(line => line with { Words = [.. line.Words.Select(mapOne)] })];

        return this with
        {
            Blocks =
            [
                .. Blocks.Select<PageBlock, PageBlock>(block => block switch
                {
                    TextBlock text => text with { Lines = RemapLines(text.Lines) },
                    TableBlock table => table with { Cells = [.. table.Cells.Select(cell => cell with { Lines = RemapLines(cell.Lines) })] },
                    _ => block,
                }),
            ],
        };
    }

    /// <summary>
    /// The page turned clockwise in quarter-turn steps (negative turning
    /// counter-clockwise). <see cref="Width"/> and <see cref="Height"/> swap
    /// on odd steps, the blocks carry along, and the unchanged
    /// <see cref="Dropped"/> flag the blank-page audit relies on is preserved.
    /// The bounds are recomputed from the turned quad rather than naively
    /// rectangle-rotated, so they enclose the turned quad and nothing else.
    /// </summary>
    public RecognizedPage Rotate(int quarterTurns)
    {
        // The modulo is normalised into the range 0 to 3. For example, -1 becomes 3 and 5 becomes
        // 1.
        var turns = ((quarterTurns % 4) + 4) % 4;
        if (turns == 0)
        {
            return this;
        }

        // Odd turns swap the dimensions. The lambdas below mix the old Width and Height with the
        // new width and height on purpose.
        var width = turns is 1 or 3 ? Height : Width;
        var height = turns is 1 or 3 ? Width : Height;

        // Maps a point of the old image to its place in the new one. Clockwise
        // (x, y) -> (Height - y, x), twice that for 180, three times for 270
        PointF Point(PointF p) => turns switch
        {
            1 => new PointF(Height - p.Y, p.X),
            2 => new PointF(width - p.X, height - p.Y),
            _ => new PointF(p.Y, Width - p.X),
        };

        Quad Quad(Quad q) => new(Point(q.TopLeft), Point(q.TopRight), Point(q.BottomRight), Point(q.BottomLeft));

        // A box's axis-aligned bounds, recomputed from its turned quad
        RectangleF Bounds(RectangleF r) => Quad(Core.Services.Recognition.Quad.From(r)).GetBounds();

        TextLine[] RotateLines(IReadOnlyList<TextLine> lines) => [.. lines.Select(line => new TextLine(
            Bounds(line.Bounds),
            Quad(line.Quad),
            [.. line.Words.Select(word => word with { Bounds = Bounds(word.Bounds), Quad = Quad(word.Quad) })]))];

        // The with-copy keeps Dropped and any other members as they were.
        return this with
        {
            Width = width,
            Height = height,
            Blocks =
            [
                .. Blocks.Select<PageBlock, PageBlock>(block => block switch
                {
                    TextBlock text => text with { Bounds = Bounds(text.Bounds), Lines = RotateLines(text.Lines) },

                    TableBlock table => table with
                    {
                        Bounds = Bounds(table.Bounds),
                        Cells = [.. table.Cells.Select(cell => cell with { Bounds = Bounds(cell.Bounds), Lines = RotateLines(cell.Lines) })],
                    },
                    _ => block with { Bounds = Bounds(block.Bounds) },
                }),
            ],
        };
    }
}
