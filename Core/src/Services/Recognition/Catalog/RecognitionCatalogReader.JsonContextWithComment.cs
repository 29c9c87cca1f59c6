using System.Text.Json.Serialization;

namespace Core.Services.Recognition.Catalog;

public static partial class RecognitionCatalogReader
{
    // Source-generated JSON contract for the catalog DTOs: camelCase
    // property names, enums as strings, nullable annotations and required
    // constructor parameters enforced while reading.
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
