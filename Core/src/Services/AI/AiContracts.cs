/*
 * Gathers the contracts for chat providers: credential storage keyed by id, a configuration store
 * with an active entry and a catalog, readiness and health checks, local runtime detection, host
 * resolution, and creation of Microsoft.Extensions.AI chat clients. Enums report setup phases,
 * provider location, readiness and failure reasons, and the static classes hold fixed identifier
 * strings.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;

namespace Core.Services.AI;

public enum AiCompatibilityTestPhase
{
    Connecting = 0,
    DiscoveringModels = 1,
    Streaming = 2,
    Cancelling = 3,
}

/// <summary>
/// CustomCloud has the same text as OpenAiCompatibleHttpClientNames.Cloud, so comparing values
/// across the two classes cannot tell them apart.
/// </summary>
public static class AiProviderIds
{
    public const string Local = "openai-compatible-loopback";
    public const string CustomCloud = "openai-compatible-cloud";
}

public enum AiProviderLocation
{
    Local = 0,
    Cloud = 1,
}

public enum AiProviderReadinessState
{
    Ready = 0,
    SetupRequired = 1,
    Unreachable = 2,
}

public interface IAiCredentialStore
{
    ValueTask<bool> IsAvailableAsync(CancellationToken ct = default);
    ValueTask StoreAsync(string credentialId, string secret, CancellationToken ct = default);
    ValueTask<string> GetAsync(string credentialId, CancellationToken ct = default);
    ValueTask DeleteAsync(string credentialId, CancellationToken ct = default);
}

public interface IAiOnboardingWizard
{
    ValueTask<bool> ShowAsync(CancellationToken ct = default);
}

public interface IAiProviderConfigurationStore
{
    /// <summary>
    /// Configuration can be both read and set. AddOrActivate and Remove take the same configuration
    /// type as the entries that Catalog exposes.
    /// </summary>
    OpenAiCompatibleConfiguration Configuration { get; set; }
    IReadOnlyList<OpenAiCompatibleConfiguration> Catalog { get; }
    void AddOrActivate(OpenAiCompatibleConfiguration configuration);
    void Remove(OpenAiCompatibleConfiguration configuration);
}

public interface IAiProviderReadinessService
{
    ValueTask<AiProviderReadinessResult> CheckAsync(CancellationToken ct = default);
}

public interface IConfiguredAiProviderHealthCheck
{
    ValueTask<bool> IsHealthyAsync(CancellationToken ct = default);
}

public interface IConfiguredChatClientSource
{
    ValueTask<ConfiguredChatClient> CreateConfiguredChatClientAsync(CancellationToken ct = default);
}

public interface IHostAddressResolver
{
    /// <summary>
    /// Returns a list, so one host can resolve to several addresses, or to none.
    /// </summary>
    ValueTask<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken ct = default);
}

public interface ILocalAiRuntimeDetector
{
    ValueTask<IReadOnlyList<DetectedLocalAiRuntime>> DetectAsync(CancellationToken ct = default);
}

internal interface IOpenAiCompatibleChatClientFactory
{
    /// <summary>
    /// Turns one configuration into an IChatClient from Microsoft.Extensions.AI, asynchronously and
    /// with cancellation.
    /// </summary>
    ValueTask<IChatClient> CreateAsync(OpenAiCompatibleConfiguration configuration, CancellationToken ct = default);
}

public enum LocalAiRuntimeKind
{
    Generic = 0,
    Ollama = 1,
    LmStudio = 2,
}

public enum OpenAiCompatibleConfigurationFailure
{
    /// <summary>
    /// None is 0, so a zero-initialised value reads as no failure.
    /// </summary>
    None = 0,
    InvalidEndpoint = 1,
    Connection = 2,
    ModelDiscovery = 3,
    ModelUnavailable = 4,
    Compatibility = 5,
    InvalidResponse = 6,
    ConsentRequired = 7,
    CredentialRequired = 8,
    CredentialStore = 9,
    Authentication = 10,
}

public static class OpenAiCompatibleHttpClientNames
{
    public const string Local = "openai-compatible-local";
    public const string Cloud = "openai-compatible-cloud";
    public const string ModelsDev = "models-dev-capabilities";
}

public enum TextGenerationProviderFailure
{
    Configuration = 0,
    ModelUnavailable = 1,
    Compatibility = 2,
    ContextLimit = 3,
    Memory = 4,
    Connection = 5,
    RateLimited = 6,
    InvalidResponse = 7,
    ProviderUnavailable = 8,
    Inference = 9,
}
