/*
 * Defines a fixed catalogue of six provider presets and a case-sensitive lookup by identifier.
 * Each preset pairs an Id with a name resource key, a base endpoint, fallback model IDs and a
 * models.dev identifier, and a member-less record stands beside them.
 */
namespace Core.Services.AI;

/// <summary>
/// Signals that the set of available AI providers has changed.
/// </summary>
public sealed record AiProviderCatalogChanged;

/// <summary>
/// A provider preset supplies Reviewer-owned endpoint defaults and optional fallback model identifiers.
/// </summary>
public sealed record AiProviderPreset(
    string Id,
    string NameResourceKey,
    Uri Endpoint,
    IReadOnlyList<string> FallbackModelIds)
{
    /// <summary>
    /// Identifier used by the public <c>models.dev</c> catalogue, or <c>null</c> when the provider has
    /// no <c>models.dev</c> entry.
    /// </summary>
    public string? ModelsDevProviderId { get; init; }
}

public static class AiProviderPresets
{
    public static AiProviderPreset OpenAi { get; } = new(
        "openai",
        "Preferences.AI.Provider.OpenAI",
        new Uri("https://api.openai.com/v1/"),
        [])
        { ModelsDevProviderId = "openai" };

    public static AiProviderPreset Grok { get; } = new(
        "xai",
        "Preferences.AI.Provider.Grok",
        new Uri("https://api.x.ai/v1/"),
        [])
        { ModelsDevProviderId = "xai" };

    /// <summary>
    /// Anthropic is the only preset with fallback model identifiers; the others pass an empty list.
    /// </summary>
    public static AiProviderPreset Anthropic { get; } = new(
        "anthropic",
        "Preferences.AI.Provider.Anthropic",
        new Uri("https://api.anthropic.com/v1/"),
        ["claude-sonnet-4-6", "claude-haiku-4-5"])
        { ModelsDevProviderId = "anthropic" };

    public static AiProviderPreset OpenRouter { get; } = new(
        "openrouter",
        "Preferences.AI.Provider.OpenRouter",
        new Uri("https://openrouter.ai/api/v1/"),
        [])
        { ModelsDevProviderId = "openrouter" };

    public static AiProviderPreset Mistral { get; } = new(
        "mistral",
        "Preferences.AI.Provider.Mistral",
        new Uri("https://api.mistral.ai/v1/"),
        [])
        { ModelsDevProviderId = "mistral" };

    /// <summary>
    /// Every endpoint ends in a slash, so resolving a relative path with new Uri(endpoint,
    /// "models") keeps /openai/v1/ in place, whereas without the slash its last segment would be
    /// replaced.
    /// </summary>
    public static AiProviderPreset Groq { get; } = new(
        "groq",
        "Preferences.AI.Provider.Groq",
        new Uri("https://api.groq.com/openai/v1/"),
        [])
        { ModelsDevProviderId = "groq" };

    public static IReadOnlyList<AiProviderPreset> All { get; } =
    [
        OpenAi,
        Grok,
        Anthropic,
        OpenRouter,
        Mistral,
        Groq
    ];

    /// <summary>
    /// Compares Ids ordinally, so "OpenAI" does not find "openai", and it returns null when nothing
    /// matches, including for a null providerId. A supplied list replaces All rather than extending
    /// it.
    /// </summary>
    public static AiProviderPreset? Find(
        string providerId,
        IReadOnlyList<AiProviderPreset>? presets = null) =>
        (presets ?? All).FirstOrDefault(preset => string.Equals(
            preset.Id,
            providerId,
            StringComparison.Ordinal));
}
