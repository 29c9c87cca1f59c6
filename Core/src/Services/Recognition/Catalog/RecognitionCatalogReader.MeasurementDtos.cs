using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Core.Services.HardwareProbe;

namespace Core.Services.Recognition.Catalog;

public static partial class RecognitionCatalogReader
{
    /// <summary>Engine record for a hybrid pipeline: layout/table detector, angle classifier, recognizer droplet and its character dictionary, with an optional Vision-Language Model payload.</summary>
    internal sealed partial record HybridEngineDto;

    /// <summary>Vision-Language Model configuration carried on a hybrid engine when present.</summary>
    /// <param name="Model">Relative path to the decoder model.</param>
    /// <param name="Projector">Relative path to the vision projector model.</param>
    /// <param name="TextConfidenceBelow">The aggregate-text-confidence bar below which the VLM lane applies.</param>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    internal sealed record HybridVlmDto(string Model, string Projector, float TextConfidenceBelow);

    /// <summary>Engine record for a Tesseract droplet. <see cref="Languages" /> names the trained-data languages the recognizer should load.</summary>
    /// <param name="Languages">Tesseract language stack the recognizer loads (<c>+</c>-joined three-letter codes, e.g. <c>eng</c>, <c>eng+deu</c>).</param>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    internal sealed record TesseractEngineDto(string Languages) : EngineDto;

    /// <summary>Engine record for the explicit Null preset. It has no constructor parameters.</summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    internal sealed record NullEngineDto : EngineDto;

    /// <summary>The measurement metadata document.</summary>
    /// <param name="GeneratedBy">The producing line.</param>
    /// <param name="Basis">The matrix basis.</param>
    /// <param name="Measurements">The per-preset measurement descriptors.</param>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    internal sealed record MeasurementsDto(string GeneratedBy, BasisDto? Basis, IReadOnlyList<MeasurementDto> Measurements);

    /// <summary>The matrix's binding anchors: the suite, corpus and builds the measurements were produced on.</summary>
    /// <param name="Suite">The matrix schema suite.</param>
    /// <param name="FrozenHash">The frozen suite hash.</param>
    /// <param name="CorpusHash">Derived from the media corpus.</param>
    /// <param name="Cpu">The CPU build.</param>
    /// <param name="Gpu">The GPU build.</param>
    /// <param name="GpuKind">The GPU compute device — the accelerator counterpart of <paramref name="Gpu" />'s build string.</param>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    internal sealed record BasisDto(string Suite, string FrozenHash, string CorpusHash, string Cpu, string? Gpu = null, AcceleratorKind? GpuKind = null);

    /// <summary>One pipeline line's measurement: its accuracy, its cost, and the device it was produced on.</summary>
    /// <param name="Preset">The pipeline line.</param>
    /// <param name="RunId">The completed run identifier that produced this verdict.</param>
    /// <param name="MeasuredAt">The instant this row's verdict was produced.</param>
    /// <param name="Accuracy">The measured accuracy.</param>
    /// <param name="PagesPerSecond">The measured throughput.</param>
    /// <param name="PeakVramMb">The peak video memory, when measured.</param>
    /// <param name="Device">The compute device that ran <paramref name="Preset" />.</param>
    /// <param name="Tiers">The tiers the measurement belongs to.</param>
    /// <param name="Definition">Raw JSON object with the measurement's cross-reference keys.</param>
    /// <param name="CheckSet">The verification definition, when present.</param>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    internal sealed partial record MeasurementDto(string Preset, string RunId, DateTimeOffset MeasuredAt, double Accuracy, double PagesPerSecond, double? PeakVramMb, ComputeDevice Device, IReadOnlyList<string> Tiers, JsonObject Definition, JsonObject? CheckSet = null);
}
