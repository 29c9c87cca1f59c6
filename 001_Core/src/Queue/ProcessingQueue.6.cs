using Core.Services.Export;
using Core.Services.Recognition;
namespace Core.Queue;
public sealed partial class ProcessingQueue : IDisposable
{
    /// <summary>
    /// Record equality compares Formats by list reference, not by contents.
    /// </summary>
    private sealed record ConversionTarget(string Output, IReadOnlyList<ExportFormat> Formats, bool Overwrite);

    private readonly record struct OcrPage(string Hash, int Number, RecognizedPage Page);
}
