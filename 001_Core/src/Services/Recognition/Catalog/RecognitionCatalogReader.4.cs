using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Core.Services.Recognition.Catalog;

public static partial class RecognitionCatalogReader
{
    [JsonSerializable(typeof(CatalogDto))]
    [JsonSerializable(typeof(MeasurementsDto))]
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        UseStringEnumConverter = true,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        AllowOutOfOrderMetadataProperties = true)]
    internal sealed partial class CatalogJsonContext : JsonSerializerContext;

    /// <summary>One measurement row of a preset, whichever device measured it.</summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    internal sealed record MeasurementDto(
        string Preset,
        string RunId,
        DateTimeOffset MeasuredAt,
        double Accuracy,
        double PagesPerSecond,
        double? PeakVramMb,
        ComputeDevice Device,
        IReadOnlyList<string> Tiers,
        JsonObject Definition,
        JsonObject CheckSet);
}
