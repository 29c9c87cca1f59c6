namespace Core.Services.Recognition.Catalog;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

public static partial class RecognitionCatalogReader
{
    /// <summary>
    /// <para>Provides deserialization methods for recognition DTO types.</para>
    /// <para>Single source of truth for JSON reading of recognition catalog types.</para>
    /// </summary>
    /// <remarks>
    /// Use <see cref="CatalogJsonContext"/> context for source-generated, trimmable deserialization of
    /// <see cref="CatalogDto"/>, <see cref="HybridEngineDto"/>, and related types.
    /// </remarks>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy      = JsonKnownNamingPolicy.CamelCase,
        UseStringEnumConverter    = true,
        AllowOutOfOrderMetadataProperties = true,
        RespectNullableAnnotations         = true,
        RespectRequiredConstructorParameters = true)]
    [JsonSerializable(typeof(CatalogDto))]
    [JsonSerializable(typeof(MeasurementsDto))]
    internal sealed partial class CatalogJsonContext : JsonSerializerContext;
}
