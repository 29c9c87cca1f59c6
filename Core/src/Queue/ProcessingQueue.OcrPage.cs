/*
 * Adds to the queue a private value record that pairs a recognized page with a hash and page
 * number; its equality compares all three fields.
 */
using Core.Services.Export;
using Core.Services.Recognition;
namespace Core.Queue;
public sealed partial class ProcessingQueue : IDisposable
{
    private readonly record struct OcrPage(string Hash, int Number, RecognizedPage Page);
}
