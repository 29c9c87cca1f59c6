/*
 * Re-splits multi-line text blocks into reading-order groups by recursive XY-cut. Other blocks,
 * and text blocks with one line, pass through unchanged. Each block is cut into columns by
 * horizontal gaps, then into bands by vertical gaps, then into the lines above a column region.
 * Each part is cut again until no cut applies. Leaf groups become TextBlocks with the union of
 * their line bounds and the original role, and the minimum gap for every cut is the block's median
 * line height.
 */
using System.Drawing;

namespace Core.Services.Recognition;

public sealed class XyCutReadingOrder : IPagePostprocessor
{
    public RecognizedPage Process(RecognizedPage page)
    {
        return page with { Blocks = page.Blocks.SelectMany(block => block is TextBlock { Lines.Count: > 1 } text
            ? Split(text)
            : [block]).ToArray() };
    }

    private static IEnumerable<PageBlock> Split(TextBlock block)
    {
        float[] heights = block.Lines.Select(line => line.Bounds.Height).Order().ToArray();
        // Upper median: heights 10, 12, 14, 20 give index 2, which is 14; the floor of 1 keeps the
        // gap positive.
        float lineHeight = Math.Max(1, heights[heights.Length / 2]);
        List<List<TextLine>> groups = [];
        // Parts are recursed in sweep order, left to right and top to bottom, so groups come out
        // in reading order.
        Cut(block.Lines.ToList(), lineHeight, groups);
        return groups.Select(lines => new TextBlock(lines.Select(line => line.Bounds).Aggregate(RectangleF.Union),
            block.Role,
            lines));
    }

    private static void Cut(List<TextLine> lines, float lineHeight, List<List<TextLine>> groups)
    {
        List<List<TextLine>> parts = Columns(lines, lineHeight);
        if (parts.Count < 2)
            parts = Partition(lines, line => line.Bounds.Top, line => line.Bounds.Bottom, lineHeight);
        if (parts.Count < 2)
            parts = SplitAboveColumns(lines, lineHeight);
        if (parts.Count > 1)
        {
            parts.ForEach(part => Cut(part, lineHeight, groups));
            return;
        }

        // A leaf group's lines are ordered top to bottom, then left to right.
        groups.Add(lines.OrderBy(line => line.Bounds.Top).ThenBy(line => line.Bounds.Left).ToList());
    }

    private static List<List<TextLine>> Columns(List<TextLine> lines, float lineHeight) =>
        Partition(lines, line => line.Bounds.Left, line => line.Bounds.Right, lineHeight);

    /// <summary>
    /// Finds the first clean horizontal cut, one that no line crosses, below which the rest splits
    /// into columns, such as a title over two columns. This cut needs no minimum gap.
    /// </summary>
    private static List<List<TextLine>> SplitAboveColumns(List<TextLine> lines, float lineHeight)
    {
        List<TextLine> sorted = lines.OrderBy(line => line.Bounds.Top).ToList();
        float cover = float.NegativeInfinity;
        for (int cut = 0; cut < sorted.Count - 1; cut++)
        {
            cover = Math.Max(cover, sorted[cut].Bounds.Bottom);
            if (sorted[cut + 1].Bounds.Top < cover)
                continue;
            List<TextLine> rest = sorted[(cut + 1)..];
            if (Columns(rest, lineHeight).Count < 2)
                continue;

            // Returns the lines above and below; Cut then recurses into both parts and splits the
            // lower one into columns.
            return [sorted[..(cut + 1)], [.. rest]];
        }

        return [lines];
    }

    /// <summary>
    /// Sweeps lines by start and begins a new group when a line starts at least minGap past the
    /// furthest end so far. With minGap 10, spans 0–100, 50–120 and 135–200 give two groups,
    /// because 135−120 = 15; a start of 125 would give one.
    /// </summary>
    private static List<List<TextLine>> Partition(
        List<TextLine> lines, Func<TextLine, float> start, Func<TextLine, float> end, float minGap)
    {
        List<List<TextLine>> groups = [];
        float cover = float.NegativeInfinity;
        foreach (TextLine line in lines.OrderBy(start))
        {
            // Overlapping lines produce a negative gap, so they stay in the same group.
            if (groups.Count == 0 || start(line) - cover >= minGap)
                groups.Add([]);
            groups[^1].Add(line);
            cover = Math.Max(cover, end(line));
        }

        return groups;
    }
}
