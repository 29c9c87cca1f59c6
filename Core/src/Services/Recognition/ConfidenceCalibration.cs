/*
 * Rebuilds a recognized page with each word confidence in text blocks and table cells
 * recalibrated, leaving other blocks and missing confidences untouched.
 */
namespace Core.Services.Recognition;

// Platt scaling with fixed parameters: recognition confidences arrive
// overconfident, so each one is mapped through
// logit(p) = Slope * logit(raw) + Intercept.
public sealed record ConfidenceCalibration(double Slope, double Intercept) : IPagePostprocessor
{
    private const double Edge = 1e-9;

    public RecognizedPage Process(RecognizedPage page) => page with
    {
        Blocks = [.. page.Blocks.Select(block => block switch
        {
            TextBlock text => text with { Lines = Calibrate(text.Lines) },
            TableBlock table => table with
            {
                Cells = [.. table.Cells.Select(cell => cell with { Lines = Calibrate(cell.Lines) })]
            },
            _ => block
        })]
    };

    private TextLine[] Calibrate(IReadOnlyList<TextLine> lines)
        => lines.Select(line => line with { Words = [.. line.Words.Select(word => word with { Confidence = Calibrate(word.Confidence) })] }).ToArray();

    private float? Calibrate(float? confidence)
    {
        if (confidence is not { } raw) return null;
        // Clamping keeps the logit finite, since a raw 0 or 1 would take the log of zero or
        // infinity.
        var x = Math.Clamp(raw, Edge, 1 - Edge);
        // Example: Slope 0.5, Intercept 0, raw 0.9 gives logit ln 9 ≈ 2.197, halved to 1.099, then
        // sigmoid ≈ 0.75.
        return (float)(1 / (1 + Math.Exp(-(Slope * Math.Log(x / (1 - x)) + Intercept))));
    }
}
