namespace Core.Services.AI;

/// <summary>User-supplied API password entered once during cloud endpoint setup.</summary>
public sealed class CloudAiProviderSetup(
    string providerId,
    string endpoint,
    string apiKey,
    bool hasTranscriptTransferConsent)
{
    /// <summary>
    /// The values are stored exactly as given; trimming and validation are left to whatever
    /// consumes this setup.
    /// </summary>
    public string ProviderId { get; } = providerId;

    public string Endpoint { get; } = endpoint;

    /// <summary>
    /// Kept out of ToString so diagnostics never print the API key.
    /// </summary>
    public string ApiKey { get; } = apiKey;

    public bool HasTranscriptTransferConsent { get; } = hasTranscriptTransferConsent;

    /// <summary>Hides credential-bearing construction state from diagnostics.</summary>
    public override string ToString() =>
        $"{nameof(CloudAiProviderSetup)} {{ ProviderId = {ProviderId}, Endpoint = {Endpoint}, " +
        $"HasTranscriptTransferConsent = {HasTranscriptTransferConsent} }}";
}

/// <summary>
/// Callers should check IsSuccess before reading Models.
/// </summary>
public sealed record OpenAiCompatibleModelDiscoveryResult(
    IReadOnlyList<TextGenerationModelDescriptor> Models,
    OpenAiCompatibleConfigurationFailure Failure)
{
    /// <summary>
    /// Success means only that Failure is None; Models may still be empty.
    /// </summary>
    public bool IsSuccess => Failure == OpenAiCompatibleConfigurationFailure.None;
}

public sealed record OpenAiCompatibleConfigurationResult(OpenAiCompatibleConfigurationFailure Failure)
{
    public bool IsSuccess => Failure == OpenAiCompatibleConfigurationFailure.None;
}

public interface IOpenAiCompatibleConfigurationService
{
    /// <summary>
    /// Null when no configuration has been saved.
    /// </summary>
    OpenAiCompatibleConfiguration? Current { get; }

    /// <summary>
    /// Every configuration in the catalog, the current one included.
    /// </summary>
    IReadOnlyList<OpenAiCompatibleConfiguration> Catalog => Current is { } current ? [current] : [];

    /// <summary>
    /// The current model descriptor when this configuration has the current one's provider, endpoint
    /// and model; otherwise a descriptor built from the configuration's model identifier.
    /// </summary>
    TextGenerationModelDescriptor DescribeModel(OpenAiCompatibleConfiguration configuration)
    {
        // Read once so the comparison and the returned model use the same snapshot.
        OpenAiCompatibleConfiguration? current = Current;

        // The matching model is returned only when CurrentModel is also set. If it is null, a
        // descriptor is built from the configuration's model id even when identities match.
        if (current is not null &&
            current.ProviderId == configuration.ProviderId &&
            current.Endpoint == configuration.Endpoint &&
            current.ModelId == configuration.ModelId &&
            CurrentModel is { } model)
        {
            return model;
        }

        // Builds a descriptor from the model id alone, so context window and output limits from
        // discovery are not included here.
        return OpenAiCompatibleModelDiscovery.DescribeModel(new TextGenerationModelDescriptor { ModelId = configuration.ModelId }, configuration.ProviderId);
    }

    TextGenerationModelDescriptor? CurrentModel { get; }

    /// <summary>Discover models for an endpoint (no authentication).</summary>
    ValueTask<OpenAiCompatibleModelDiscoveryResult> DiscoverModelsAsync(
        string endpoint,
        CancellationToken ct = default);

    /// <summary>Discover models with a saved configuration's own transfer consent and credential.</summary>
    ValueTask<OpenAiCompatibleModelDiscoveryResult>
        DiscoverConfiguredModelsAsync(OpenAiCompatibleConfiguration configuration,
            CancellationToken ct = default);

    /// <summary>
    /// Convenience overload that converts the runtime's endpoint to a string and delegates to the
    /// string overload.
    /// </summary>
    ValueTask<OpenAiCompatibleConfigurationResult> ValidateAndSaveAsync(
        LocalAiRuntime runtime,
        string modelId,
        CancellationToken ct = default) => ValidateAndSaveAsync(runtime.Endpoint.ToString(), modelId, ct);

    ValueTask<OpenAiCompatibleConfigurationResult> ValidateAndSaveAsync(
        string endpoint,
        string modelId,
        CancellationToken ct = default);

    /// <summary>Save a cloud endpoint with a pre-selected model (no chat generation required).</summary>
    ValueTask<OpenAiCompatibleConfigurationResult> ValidateAndSaveCloudAsync(
        CloudAiProviderSetup setup,
        string modelId,
        CancellationToken ct = default);

    /// <summary>Discover models on a cloud setup candidate.</summary>
    ValueTask<OpenAiCompatibleModelDiscoveryResult> DiscoverCloudModelsAsync(
        CloudAiProviderSetup setup,
        CancellationToken ct = default);

    /// <summary>
    /// Test a cloud setup candidate without persisting: discover models then run one conversation
    /// completion as the completion gate. Never adds the endpoint to the catalog.
    /// </summary>
    ValueTask<OpenAiCompatibleModelDiscoveryResult> TestCloudSetupAsync(
        CloudAiProviderSetup setup,
        IProgress<AiCompatibilityTestPhase>? progress = null,
        CancellationToken ct = default);

    /// <summary>Persist a previously validated endpoint's model selection.</summary>
    ValueTask<OpenAiCompatibleConfigurationResult> SaveSelectionAsync(
        OpenAiCompatibleConfiguration configuration,
        CancellationToken ct = default);

    /// <summary>
    /// The result reports failure through its Failure value rather than by throwing.
    /// </summary>
    ValueTask<OpenAiCompatibleConfigurationResult> CheckHealthAsync(
        OpenAiCompatibleConfiguration configuration,
        CancellationToken ct = default);

    /// <summary>
    /// Removes the current configuration; see DeregisterAsync for removing a specific entry.
    /// </summary>
    ValueTask RemoveAsync(CancellationToken ct = default);

    /// <summary>
    /// Removes this exact configuration from the catalog (and deletes its credential), leaving
    /// every other catalog entry untouched. The no-argument overload removes the current entry.
    /// </summary>
    ValueTask DeregisterAsync(OpenAiCompatibleConfiguration configuration, CancellationToken ct = default);
}
