using Core.Services.Recognition.PpOcr;

namespace Core.Services.Recognition.Layout;

/// <summary>
/// Where the models live: the OCR model set, the layout model and the table model.
/// </summary>
public sealed record HybridModels(RapidOcrModelSet Ocr, string Layout, string Table);

/// <summary>
/// Settings for the vision-language worker: the worker, its model and projector, and
/// the text confidence threshold.
/// </summary>
public sealed record VlmRegions(
    string WorkerPath,
    string ModelPath,
    string MmprojPath,
    float TextConfidenceBelow = 0.55f);

/// <summary>
/// Milliseconds per stage, plus how many regions went to the vision-language model.
/// </summary>
public sealed record HybridTimings(
    double OcrMs,
    double LayoutMs,
    double TableMs,
    double VlmMs,
    int VlmRegions);
