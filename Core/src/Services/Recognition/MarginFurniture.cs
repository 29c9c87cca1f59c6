using System.Drawing;
using System.Linq;

namespace Core.Services.Recognition;

/// <summary>
/// Splits each body text block of a page into header, body and footer blocks by where its
/// lines lie: a line ending within the top band is a header, one starting within the bottom
/// band a footer.
/// </summary>
public sealed class MarginFurniture(float band) : IPagePostprocessor
{
    public RecognizedPage Process(RecognizedPage page)
    {
        // A band of 0.1 on a 1000-high page gives a header edge at 100 and a footer edge at 900.
        var top = page.Height * band;
        var bottom = page.Height * (1 - band);
        var blocks = new List<PageBlock>();

        foreach (var block in page.Blocks)
        {
            // Only body text blocks are split, while other blocks and roles pass through
            // unchanged.
            if (block is not TextBlock text || text.Role != BlockRole.Body)
            {
                blocks.Add(block);
                continue;
            }

            // A line must end above the top edge or start below the bottom edge to leave the body,
            // so a line crossing either edge stays body.
            BlockRole Classify(TextLine line) => line.Bounds.Bottom <= top ? BlockRole.Header
                : line.Bounds.Top >= bottom ? BlockRole.Footer
                : BlockRole.Body;

            // Groups come out header, body, footer, and each new block's bounds are the union of
            // its lines; an empty role forms no block.
            blocks.AddRange(
                text.Lines.GroupBy(Classify).OrderBy(group => group.Key switch { BlockRole.Header => 0, BlockRole.Body => 1, _ => 2 })
                    .Select(group => new TextBlock(group.Select(line => line.Bounds).Aggregate(RectangleF.Union), group.Key, [.. group])));
        }

        return page with { Blocks = blocks };
    }
}
