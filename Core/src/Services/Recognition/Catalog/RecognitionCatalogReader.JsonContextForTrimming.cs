using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Core.Services.Recognition.Catalog;

/// <remarks>
/// <para>
/// Deserialization goes through a source-generated context rather than reflection so it survives
/// trimming and AOT.
/// </para>
/// </remarks>
public static partial class RecognitionCatalogReader
{
    /// <summary>Pass as <c>JsonSerializer.Deserialize(..., context: CatalogJsonContext.Default)</c>.</summary>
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
