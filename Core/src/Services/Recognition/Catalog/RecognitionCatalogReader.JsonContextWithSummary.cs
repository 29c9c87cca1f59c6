using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Core.Models.Recognition;

namespace Core.Services.Recognition.Catalog;

/// <summary>Parses one <c>*.recognition.json</c> catalog into a per-resource table of measured recognition costs.</summary>
public static partial class RecognitionCatalogReader
{
    /// <summary>Serialization metadata for the recognition-catalog DTOs (AOT/trimming-safe path, never reflection).</summary>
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
