namespace Core.Services.AI;

/// <summary>
/// A persisted OpenAI-wire-protocol chat configuration.
/// </summary>
/// <param name="Endpoint">Origin of the provider plus an optional path prefix. Client creation
/// appends the OpenAI SDK's relative v1 path after that prefix.</param>
/// <param name="ModelId">Explicitly selected discovered model identifier.</param>
public sealed record OpenAiCompatibleConfiguration(Uri Endpoint, string ModelId)
{
    /// <summary>Provider for a configuration discovered or supplied on loopback.</summary>
    public string ProviderId { get; init; } = "openai-compatible-loopback";

    /// <summary>
    /// Defaults to the enum's zero value when not set.
    /// </summary>
    public AiProviderLocation Location { get; init; }

    public string? CredentialId { get; init; }

    /// <summary>
    /// Defaults to an empty list, so consumers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> FallbackModelIds { get; init; } = [];

    /// <summary>
    /// Null means no known limit for this model.
    /// </summary>
    public int? ContextWindowTokens { get; init; }

    public int? MaxOutputTokens { get; init; }

    /// <summary>True for the same provider, normalized origin, and exact model identifier.</summary>
    public bool HasSameIdentity(OpenAiCompatibleConfiguration other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Location, credential, fallback models and token limits are ignored, so a configuration
        // that differs only in these has the same identity. Provider and model ids must match
        // exactly, including case.
        return string.Equals(ProviderId, other.ProviderId, StringComparison.Ordinal)
            && Endpoint == other.Endpoint
            && string.Equals(ModelId, other.ModelId, StringComparison.Ordinal);
    }

    /// <summary>True when the location is local and the provider is the loopback one.</summary>
    internal bool IsLocalProvider =>
        Location == AiProviderLocation.Local &&
        string.Equals(ProviderId, "openai-compatible-loopback", StringComparison.Ordinal);
}
