/*
 * Loads a list of per-provider model token limits from JSON, either from raw bytes or from a
 * resource embedded in this assembly, and answers lookups with a text-generation descriptor. The
 * reader deserializes the list and checks every entry, then builds the catalog through its
 * internal constructor; any bad input becomes an InvalidDataException. Describe returns verified
 * limits when exactly one entry matches. Otherwise it falls back to the 4096/512 conservative
 * limits and sets flags that mark them as defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace Core.Services.AI;

public sealed class ExternalModelCapabilityCatalog
{
    public const int ConservativeContextWindowTokens = 4096;
    public const int ConservativeMaxOutputTokens = 512;

    internal ExternalModelCapabilityCatalog(IReadOnlyList<ExternalModelCapability> models)
    {
        Models = models;
    }

    public IReadOnlyList<ExternalModelCapability> Models { get; }

    public static ExternalModelCapabilityCatalog Empty { get; } = new([]);

    internal ExternalModelCapability? Find(string providerId, string modelId)
    {
        // SingleOrDefault throws if two entries share both ids; catalogs built by Read cannot
        // contain such duplicates. The match is ordinal, so "GPT" does not find "gpt".
        return Models.SingleOrDefault(model => string.Equals(
                model.ProviderId,
                providerId,
                StringComparison.Ordinal)
            && string.Equals(model.ModelId, modelId, StringComparison.Ordinal));
    }

    public TextGenerationModelDescriptor Describe(string providerId, string modelId) =>
        Describe(modelId, Find(providerId, modelId));

    public TextGenerationModelDescriptor Describe(string modelId)
    {
        // Take(2) is enough to tell one match from several. If the same model id is listed under
        // two providers, the lookup is ambiguous and the result falls back to the defaults.
        var matches = Models
            .Where(model => string.Equals(model.ModelId, modelId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        return Describe(modelId, matches is [var known] ? known : null);
    }

    /// <summary>
    /// A missing or ambiguous entry gets both conservative-default flags. A known entry has its
    /// limits copied and is marked as verified.
    /// </summary>
    private static TextGenerationModelDescriptor Describe(
        string modelId,
        ExternalModelCapability? known) => known is null
        ? new()
        {
            ModelId = modelId,
            ContextWindowTokens = ConservativeContextWindowTokens,
            MaxOutputTokens = ConservativeMaxOutputTokens,
            ContextWindowUsesConservativeDefault = true,
            MaxOutputUsesConservativeDefault = true
        }
        : new TextGenerationModelDescriptor
        {
            ModelId = modelId,
            ContextWindowTokens = known.ContextWindowTokens,
            MaxOutputTokens = known.MaxOutputTokens,
            HasVerifiedCapabilityMetadata = true
        };
}

public static partial class ExternalModelCapabilityCatalogReader
{
    public static ExternalModelCapabilityCatalog Read(ReadOnlySpan<byte> catalogJson)
    {
        IReadOnlyList<ExternalModelCapability> models;
        try
        {
            // A literal JSON null deserializes to null and is rejected here. That exception is not
            // a JsonException, so the catch below passes it through unwrapped.
            models = System.Text.Json.JsonSerializer.Deserialize(
                    catalogJson,
                    CapabilityJsonContext.Default.IReadOnlyListExternalModelCapability)
                ?? throw InvalidCatalog();
        }
        catch (System.Text.Json.JsonException error)
        {
            throw new System.IO.InvalidDataException(
                "The external model capability catalog is invalid.",
                error);
        }
        // An empty list is rejected too.
        if (models.Count is 0
            || models.Any(IsInvalid)
            || HasDuplicateModels(models))
        {
            throw InvalidCatalog();
        }

        return new(models);
    }

    public static ExternalModelCapabilityCatalog ReadBundled() =>
        ReadBundled(typeof(ExternalModelCapabilityCatalogReader).Assembly.GetManifestResourceStream);

    /// <summary>
    /// The resource opener is a parameter; the public overload passes this assembly's manifest
    /// resource lookup.
    /// </summary>
    internal static ExternalModelCapabilityCatalog ReadBundled(
        Func<string, Stream?> openResource)
    {
        using var stream = openResource(CatalogResource)
            ?? throw new System.IO.InvalidDataException(
                "The bundled external model capability catalog is missing.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return Read(memory.ToArray());
    }

    /// <summary>
    /// The context window is checked only through MaxOutputTokens. For example, a max output of
    /// 8192 with a 4096 context is rejected, and a positive max output forces a positive context
    /// window.
    /// </summary>
    private static bool IsInvalid(ExternalModelCapability? model) =>
        model is null
        || string.IsNullOrWhiteSpace(model.ProviderId)
        || string.IsNullOrWhiteSpace(model.ModelId)
        || model.MaxOutputTokens <= 0
        || model.MaxOutputTokens > model.ContextWindowTokens;

    /// <summary>
    /// Tuple keys compare strings ordinally, the same way Find does.
    /// </summary>
    private static bool HasDuplicateModels(IReadOnlyList<ExternalModelCapability> models) =>
        models.GroupBy(model => (model.ProviderId, model.ModelId)).Any(group => group.Count() > 1);
    private static System.IO.InvalidDataException InvalidCatalog() =>
        new("The external model capability catalog contains invalid metadata.");
    [System.Text.Json.Serialization.JsonSourceGenerationOptions(
        PropertyNameCaseInsensitive = true)]
    [System.Text.Json.Serialization.JsonSerializable(
        typeof(IReadOnlyList<ExternalModelCapability>))]
    internal sealed partial class CapabilityJsonContext
        : System.Text.Json.Serialization.JsonSerializerContext;
    private const string CatalogResource = "Core.AI.external-model-capabilities.json";
}
