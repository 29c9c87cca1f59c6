using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace Core.Services.Recognition.Catalog;

public static partial class RecognitionCatalogReader
{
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
