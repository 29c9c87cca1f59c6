/*
 * Builds a comparison key for a provider setup from its configuration plus a SHA-256 hex digest of
 * the API key, and resolves a model's context window and output limit. Each limit comes from
 * preferred, then secondary, then declared values, then conservative catalog fallbacks.
 * ResolveCapabilities returns a copy that holds the chosen numbers and flags recording which
 * limits came from defaults. The copy is marked verified only when neither limit did.
 */
namespace Core.Services.AI;

internal readonly record struct ProviderVerificationKey(
    string ProviderId,
    Uri Endpoint,
    string ModelId,
    string CredentialFingerprint)
{
    public static ProviderVerificationKey Create(
        OpenAiCompatibleConfiguration configuration,
        string? apiKey)
    {
        // Only the digest is kept, so the raw key never appears in the key, and equal API keys
        // give equal fingerprints.
        var fingerprint = apiKey is null
            ? string.Empty
            : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(apiKey)));
        return new(
            configuration.ProviderId,
            configuration.Endpoint,
            configuration.ModelId,
            fingerprint);
    }
}

public sealed record TextGenerationModelDescriptor
{
    public required string ModelId { get; init; }
    public string? ModelVersion { get; init; }
    public int? ContextWindowTokens { get; init; }
    public int? MaxOutputTokens { get; init; }
    public int ReasoningOutputTokenReserve { get; init; }
    public bool HasVerifiedCapabilityMetadata { get; init; }
    internal bool ContextWindowUsesConservativeDefault { get; init; }
    internal bool MaxOutputUsesConservativeDefault { get; init; }

    internal TextGenerationModelDescriptor ResolveCapabilities(
        int? preferredContext, int? preferredOutput)
    {
        return ResolveCapabilities(preferredContext, preferredOutput, null, null);
    }

    internal TextGenerationModelDescriptor ResolveCapabilities(
        int? preferredContext, int? preferredOutput,
        int? secondaryContext, int? secondaryOutput)
    {
        // Takes the first positive value. For example, preferred null, secondary 0 and declared
        // 8000 gives 8000.
        var context = preferredContext is > 0 ? preferredContext.Value
            : secondaryContext is > 0 ? secondaryContext.Value
            : ContextWindowTokens is > 0 ? ContextWindowTokens.Value
            : ExternalModelCapabilityCatalog.ConservativeContextWindowTokens;
        // True only when neither preferred nor secondary context is positive, meaning the context
        // came from the descriptor or the catalog fallback.
        var contextMetadataCandidateAvailable =
            (preferredContext is <= 0 || !preferredContext.HasValue) &&
            (secondaryContext is <= 0 || !secondaryContext.HasValue);
        // A declared context counts as a default only if it was itself flagged conservative; the
        // bare 4096 fallback always counts as a default.
        var contextUsedDefault = contextMetadataCandidateAvailable &&
                                 (ContextWindowUsesConservativeDefault || ContextWindowTokens is not > 0);

        int maximumOutput;
        bool outputUsedDefault;
        // An output limit must be positive and no larger than the chosen context. With context
        // 8000 and preferred output 16000, the secondary value is tried next.
        if (preferredOutput is > 0 && preferredOutput <= context)
        {
            maximumOutput = preferredOutput.Value;
            outputUsedDefault = false;
        }
        else if (secondaryOutput is > 0 && secondaryOutput <= context)
        {
            maximumOutput = secondaryOutput.Value;
            outputUsedDefault = false;
        }
        else if (MaxOutputTokens is { } declaredOutput and > 0 && declaredOutput <= context)
        {
            maximumOutput = declaredOutput;
            // A declared output keeps its own conservative flag, so a descriptor resolved earlier
            // stays marked as defaulted.
            outputUsedDefault = MaxOutputUsesConservativeDefault;
        }
        else
        {
            // Clamped to the context so the fallback never exceeds the window.
            maximumOutput = Math.Min(ExternalModelCapabilityCatalog.ConservativeMaxOutputTokens, context);
            outputUsedDefault = true;
        }

        // The original record is left unchanged, and the flags carry into the copy for any later
        // resolution.
        return this with
        {
            ContextWindowTokens = context,
            MaxOutputTokens = maximumOutput,
            HasVerifiedCapabilityMetadata = !contextUsedDefault && !outputUsedDefault,
            ContextWindowUsesConservativeDefault = contextUsedDefault,
            MaxOutputUsesConservativeDefault = outputUsedDefault
        };
    }
}
