using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Core.Services.Recognition.Catalog;

/// <summary>
/// Loads the fourth-way recognition catalog — the once-built,
/// developer-curated ledger of which tier composition serves each task
/// preset on this machine: model paths, hyperparameters, the
/// measurements that justify them, and the check set the sweep scored
/// against. The catalog is generated content (an offline measurement
/// sweep's output); a measurement entry carrying an unknown field fails
/// the load.
/// </summary>
public static partial class RecognitionCatalogReader
{
    // Source-generated serializer metadata for the catalog's wire shape.
    private sealed record CatalogDto(
        [property: JsonPropertyName("measurements")] MeasurementsDto Measurements);

    /// <summary>
    /// With RespectNullableAnnotations, a null or absent "models" array fails the load; "hybridVlm"
    /// may be null or missing.
    /// </summary>
    private sealed record MeasurementsDto(
        [property: JsonPropertyName("models")] IReadOnlyList<MeasurementDto> Models,
        [property: JsonPropertyName("hybridVlm")] HybridVlmDto? HybridVlm);

    /// <summary>
    /// Only measurement entries reject unknown fields; the catalog root, the measurements block and
    /// the hybrid entry skip unrecognized properties.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record MeasurementDto(
        string Preset,
        string RunId,
        DateTimeOffset MeasuredAt,
        double Accuracy,
        double PagesPerSecond,
        double? PeakVramMb,
        ComputeDevice Device,
        IReadOnlyList<string> Tiers,
        JsonObject Definition,
        JsonObject? CheckSet = null);

    /// <summary>
    /// A hybrid entry must carry all three fields because RespectRequiredConstructorParameters
    /// makes non-optional constructor parameters required.
    /// </summary>
    private sealed record HybridVlmDto(
        [property: JsonPropertyName("model")] string Model,
        [property: JsonPropertyName("projector")] string Projector,
        [property: JsonPropertyName("textConfidenceBelow")] float TextConfidenceBelow);

    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        UseStringEnumConverter = true,
        AllowOutOfOrderMetadataProperties = true,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true)]
    [JsonSerializable(typeof(CatalogDto))]
    [JsonSerializable(typeof(MeasurementsDto))]
    internal sealed partial class CatalogJsonContext : JsonSerializerContext;
}
