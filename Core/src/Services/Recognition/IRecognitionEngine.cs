using System.Drawing;
using System.Numerics;

namespace Core.Services.Recognition;

/// <summary>
/// Finds text and its structure on a page pixmap.
///
/// Every engine inherits <see cref="RecognizeRegionAsync"/>: crop, recognise, and translate
/// the result back onto the page.
/// </summary>
public interface IRecognitionEngine : IDisposable
{
    ComputeDevice Device { get; }

    Task<RecognizedPage> RecognizeAsync(PageImage image, CancellationToken cancellationToken);

    /// <summary>
    /// Recognises a page's content inside <paramref name="region"/>, and returns its blocks in
    /// page coordinates. A region of <paramref name="kind"/> table is not supported.
    /// </summary>
    public async Task<IReadOnlyList<PageBlock>> RecognizeRegionAsync(PageImage image, Rectangle region, RegionKind kind, CancellationToken cancellationToken)
    {
        // The check comes before recognition, so a table region throws without cropping or running
        // the engine.
        if (kind == RegionKind.Table) throw new NotSupportedException($"{GetType().Name} has no table structure model and cannot read a region as a table.");
        var recognized = await RecognizeAsync(image.Crop(region), cancellationToken).ConfigureAwait(false);
        // The crop starts at the region's corner, so shifting by its X and Y moves cropped
        // coordinates back to page coordinates; a point at (5, 5) in a region at (100, 200) lands
        // at (105, 205).
        var toPage = Matrix3x2.CreateTranslation(region.X, region.Y);
        var blocks = new List<PageBlock>();
        blocks.AddRange(recognized.Blocks.Select(block => RecognitionPipeline.Map(block, toPage)));

        return blocks;
    }
}
