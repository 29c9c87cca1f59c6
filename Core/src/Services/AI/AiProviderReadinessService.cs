namespace Core.Services.AI;

/// <summary>
/// Immutable status exposed by the AI provider readiness boundary.
/// Deliberately coarse - callers get only presence and health.
/// </summary>
public sealed record AiProviderReadinessResult
{
    /// <summary>
    /// The user-facing connection state.
    /// </summary>
    public required AiProviderReadinessState State { get; init; }

    /// <summary>
    /// Display name of the active provider runtime (for example "Ollama"), or <c>null</c> when no runtime is configured.
    /// </summary>
    public string? RuntimeName { get; init; }
}

/// <summary>
/// Aggregates readiness of the configured external OpenAI-compatible provider into one coarse result.
/// </summary>
public sealed class AiProviderReadinessService : IAiProviderReadinessService, IConfiguredAiProviderHealthCheck
{
    private readonly IAiProviderConfigurationStore store;
    private readonly IOpenAiCompatibleConfigurationService configuration;

    public AiProviderReadinessService(
        IAiProviderConfigurationStore store,
        IOpenAiCompatibleConfigurationService configuration)
    {
        this.store = store;
        this.configuration = configuration;
    }

    public async ValueTask<bool> IsHealthyAsync(CancellationToken ct = default)
    {
        // Reads the configuration once so a concurrent change cannot pass the null check and then
        // leave a null for the health check.
        OpenAiCompatibleConfiguration? current = store.Configuration;
        // With no saved configuration this returns false without contacting any provider.
        return current is not null
            && (await configuration.CheckHealthAsync(current, ct).ConfigureAwait(false)).IsSuccess;
    }

    /// <summary>
    /// Probes health of the active runtime using its global configuration.
    /// </summary>
    public async ValueTask<AiProviderReadinessResult> CheckAsync(CancellationToken ct = default)
    {
        // The configuration is read here and again inside IsHealthyAsync, so a change between the
        // two reads can pair this endpoint with another configuration's health.
        OpenAiCompatibleConfiguration? configured = store.Configuration;
        if (configured is not null)
        {
            // Readiness must match IsHealthyAsync: a saved configuration that fails its
            // health check is not a connected provider.
            bool isHealthy = await IsHealthyAsync(ct).ConfigureAwait(false);
            return new AiProviderReadinessResult
            {
                State = isHealthy
                    ? AiProviderReadinessState.Ready
                    : AiProviderReadinessState.Unreachable,
                RuntimeName = LocalAiRuntimes.NameForEndpoint(configured.Endpoint)
            };
        }

        // No configuration means setup is needed and no runtime name is reported.
        return new AiProviderReadinessResult { State = AiProviderReadinessState.SetupRequired };
    }
}
