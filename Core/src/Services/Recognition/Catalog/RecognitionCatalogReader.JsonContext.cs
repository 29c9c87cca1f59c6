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
}
