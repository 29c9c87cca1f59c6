/*
 * Manages the saved OpenAI-compatible chat configurations: it validates local and cloud endpoints,
 * discovers their models, runs a real chat probe before saving, and hands out a cached chat client
 * for the current configuration. Each save path validates the endpoint, runs model discovery and a
 * compatibility check, then writes the store, trims the verification cache and resets the cached
 * client. Trust rests on a verification key built from the configuration and its freshly read
 * secret, plus catalog membership and a set of invalidated entries. The cached client, its key,
 * its lifetime and a generation counter share one lock. Any credential or selection change bumps
 * the generation, so an in-flight client creation is dropped rather than adopted.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace Core.Services.AI;

/// <summary>
/// Acts both as the configuration service and as the source of the lease-carrying chat client. It
/// is disposable because it owns a cached client lifetime and a semaphore.
/// </summary>
public sealed class OpenAiCompatibleConfigurationService : IOpenAiCompatibleConfigurationService,
    IConfiguredChatClientSource, IDisposable
{
    /// <summary>
    /// Wraps the loopback policy in an OpenAI-compatible policy with a null second argument and
    /// passes UnavailableAiCredentialStore.Instance as the credential store. The built-in preset
    /// list is used, so insecure preset endpoints stay disallowed.
    /// </summary>
    public OpenAiCompatibleConfigurationService(IAiProviderConfigurationStore store,
        LoopbackEndpointPolicy endpointPolicy,
        ExternalModelCapabilityCatalog modelCatalog,
        IHttpClientFactory httpClientFactory)
        : this(store, new OpenAiCompatibleEndpointPolicy(endpointPolicy, null), modelCatalog,
            UnavailableAiCredentialStore.Instance, httpClientFactory)
    {
    }

    public OpenAiCompatibleConfigurationService(
        IAiProviderConfigurationStore store,
        OpenAiCompatibleEndpointPolicy endpointPolicy,
        ExternalModelCapabilityCatalog modelCatalog,
        IAiCredentialStore credentials,
        IHttpClientFactory httpClientFactory)
        : this(store, endpointPolicy, modelCatalog, credentials, null, httpClientFactory)
    {
    }

    /// <summary>
    /// The only constructor that accepts a preset list, a chat-client factory and custom metadata
    /// endpoints or timeouts. Any null optional falls back to the built-in default.
    /// </summary>
    internal OpenAiCompatibleConfigurationService(
        IAiProviderConfigurationStore store,
        OpenAiCompatibleEndpointPolicy endpointPolicy,
        ExternalModelCapabilityCatalog modelCatalog,
        IAiCredentialStore credentials,
        IReadOnlyList<AiProviderPreset>? presets,
        IHttpClientFactory httpClientFactory,
        IOpenAiCompatibleChatClientFactory? chatClientFactory = null,
        Uri? modelsDevEndpoint = null,
        TimeSpan? modelsDevTimeout = null,
        TimeSpan? ollamaMetadataTimeout = null,
        TimeSpan? lmStudioMetadataTimeout = null)
    {
        _store = store;
        _endpointPolicy = endpointPolicy;
        _modelCatalog = modelCatalog;
        _credentials = credentials;
        _httpClientFactory = httpClientFactory;
        _modelsDevCatalogClient = new ModelsDevCapabilityCatalogClient(httpClientFactory, modelsDevEndpoint,
            modelsDevTimeout);
        _ollamaModelMetadataClient = new OllamaModelMetadataClient(httpClientFactory, ollamaMetadataTimeout);
        _lmStudioModelMetadataClient = new LmStudioModelMetadataClient(httpClientFactory, lmStudioMetadataTimeout);
        // The default factory is given the same credential store, so secrets it resolves match the
        // ones CreateVerificationKeyAsync reads.
        _chatClientFactory = chatClientFactory ?? new OpenAiCompatibleChatClientFactory(httpClientFactory, credentials);
        _presets = presets ?? AiProviderPresets.All;
        // Supplying an explicit preset list is what lets a non-https preset endpoint be validated
        // as Local in CreateCloudCandidateAsync. With the built-in list, every cloud candidate is
        // validated as Cloud.
        _allowInsecurePresetEndpoints = presets is not null;
    }

    private readonly IAiProviderConfigurationStore _store;
    private readonly OpenAiCompatibleEndpointPolicy _endpointPolicy;
    private readonly ExternalModelCapabilityCatalog _modelCatalog;
    private readonly IAiCredentialStore _credentials;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ModelsDevCapabilityCatalogClient _modelsDevCatalogClient;
    private readonly OllamaModelMetadataClient _ollamaModelMetadataClient;
    private readonly LmStudioModelMetadataClient _lmStudioModelMetadataClient;
    private readonly IReadOnlyList<AiProviderPreset> _presets;
    private readonly bool _allowInsecurePresetEndpoints;
    private readonly IOpenAiCompatibleChatClientFactory _chatClientFactory;
    /// <summary>
    /// Holds the keys of configurations whose chat probe has passed, so later validations and trust
    /// checks can skip a fresh probe.
    /// </summary>
    private readonly ProviderCompatibilityVerificationCache _verificationCache = new();
    /// <summary>
    /// Guards the cached client, its key and lifetime, the generation counter and the
    /// invalidated-entries set. It is held only for short synchronous steps, never across an await.
    /// </summary>
    private readonly Lock _configuredChatClientGate = new();
    /// <summary>
    /// Serializes whole CreateConfiguredChatClientAsync calls, awaits included, so two callers
    /// never build competing clients at once.
    /// </summary>
    private readonly SemaphoreSlim _configuredChatClientCreationGate = new(1, 1);
    /// <summary>
    /// Identities whose live client reported a closed endpoint. While an identity is here and its
    /// key is not cached, IsTrustedConfiguration rejects it until a save, a selection or a health
    /// check removes it.
    /// </summary>
    private readonly HashSet<ConfigurationIdentity> _invalidatedCatalogEntries = [];
    private ProviderVerificationKey? _configuredChatClientKey;
    private ConfiguredChatClient? _configuredChatClient;
    private RetainedChatClient? _configuredChatClientLifetime;
    /// <summary>
    /// Incremented by every reset, invalidation and credential store or delete. A creation that
    /// captured an older value is treated as stale when it tries to adopt its client.
    /// </summary>
    private long _configuredChatClientGeneration;

    public OpenAiCompatibleConfiguration? Current => _store.Configuration;
    /// <summary>
    /// Re-resolves the current model's capabilities on each read, so a persisted context window or
    /// output limit overrides the catalog values.
    /// </summary>
    public TextGenerationModelDescriptor? CurrentModel => Current is { } configuration ? DescribeModel(configuration) : null;
    public IReadOnlyList<OpenAiCompatibleConfiguration> Catalog => _store.Catalog;

    /// <summary>
    /// Uses the models.dev provider id of a matching preset when one exists, so the catalog lookup
    /// is scoped to that provider. Persisted token limits are applied over the catalog values
    /// before the descriptor is finished for the configuration's provider.
    /// </summary>
    public TextGenerationModelDescriptor DescribeModel(OpenAiCompatibleConfiguration configuration)
    {
        var modelsDevProviderId = GetModelsDevProviderId(configuration);
        var model = modelsDevProviderId is null
            ? _modelCatalog.Describe(configuration.ModelId)
            : _modelCatalog.Describe(modelsDevProviderId, configuration.ModelId);
        return OpenAiCompatibleModelDiscovery
            .DescribeModel(model.ResolveCapabilities(configuration.ContextWindowTokens, configuration.MaxOutputTokens),
                configuration.ProviderId);
    }

    /// <summary>
    /// Only discovers models and never saves. The endpoint is always validated as Local, so this
    /// path serves loopback runtimes only.
    /// </summary>
    public async ValueTask<OpenAiCompatibleModelDiscoveryResult> DiscoverModelsAsync(string endpoint,
        CancellationToken ct = default)
    {
        var validation = await _endpointPolicy.ValidateAsync(endpoint, AiProviderLocation.Local, ct)
            .ConfigureAwait(false);
        if (!validation.IsValid)
        {
            return FailedDiscovery(OpenAiCompatibleConfigurationFailure.InvalidEndpoint);
        }

        // The model id is empty because discovery lists every model and no model is selected yet.
        var configuration = new OpenAiCompatibleConfiguration(validation.Endpoint, string.Empty);
        var discovery = await CreateRegistrationModelDiscoveryAsync(configuration, ct).ConfigureAwait(false);
        return await discovery.DiscoverModelsAsync(ct).ConfigureAwait(false);
    }

    public async ValueTask<OpenAiCompatibleModelDiscoveryResult> DiscoverConfiguredModelsAsync(
        OpenAiCompatibleConfiguration configuration,
        CancellationToken ct = default)
    {
        var discovery = await CreateRegistrationModelDiscoveryAsync(configuration, ct)
            .ConfigureAwait(false);
        return await discovery.DiscoverModelsAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a runtime kind, the local save detects the runtime from the endpoint itself.
    /// </summary>
    public ValueTask<OpenAiCompatibleConfigurationResult> ValidateAndSaveAsync(string endpoint, string modelId,
        CancellationToken ct = default)
        => ValidateAndSaveLocalAsync(endpoint, modelId, null, ct);

    public ValueTask<OpenAiCompatibleConfigurationResult> ValidateAndSaveAsync(LocalAiRuntime runtime,
        string modelId, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        return ValidateAndSaveLocalAsync(runtime.Endpoint.ToString(), modelId, runtime.Kind, ct);
    }

    /// <summary>
    /// Validates a local endpoint, confirms that modelId is among the discovered models, passes the
    /// chat probe, adds runtime-specific context limits, and then adds or activates the entry.
    /// Failures return without touching the store or the cached client.
    /// </summary>
    private async ValueTask<OpenAiCompatibleConfigurationResult> ValidateAndSaveLocalAsync(string endpoint,
        string modelId,
        LocalAiRuntimeKind? runtimeKind,
        CancellationToken ct)
    {
        var validation = await _endpointPolicy.ValidateAsync(endpoint, AiProviderLocation.Local,
                ct).ConfigureAwait(false);
        if (!validation.IsValid)
        {
            return new OpenAiCompatibleConfigurationResult(OpenAiCompatibleConfigurationFailure.InvalidEndpoint);
        }

        var configuration = new OpenAiCompatibleConfiguration(validation.Endpoint, modelId);
        // An explicit runtime kind wins. Otherwise the endpoint decides, so a caller that passes
        // only a URL still gets the runtime metadata below.
        var detectedRuntimeKind = runtimeKind ?? LocalAiRuntimes.KindForEndpoint(configuration.Endpoint);
        // LM Studio context windows are fetched before discovery because discovery takes them as
        // an input. Every other runtime passes null.
        var nativeContextWindows = detectedRuntimeKind == LocalAiRuntimeKind.LmStudio
            ? await _lmStudioModelMetadataClient
                .GetContextWindowsAsync(configuration.Endpoint, ct).ConfigureAwait(false)
            : null;
        var discovery = await CreateRegistrationModelDiscoveryAsync(configuration, ct, nativeContextWindows)
            .ConfigureAwait(false);
        var validationResult = await ValidateCompatibilityAsync(discovery, configuration, modelId, ct)
            .ConfigureAwait(false);
        if (validationResult is CompatibilityValidationResult.Failed failed)
        {
            return new OpenAiCompatibleConfigurationResult(failed.Failure);
        }
        // The cast cannot fail, because the only other result type, Failed, has already returned.
        var selected = ((CompatibilityValidationResult.Succeeded)validationResult).Model;
        if (detectedRuntimeKind == LocalAiRuntimeKind.Ollama)
        {
            var ollamaContextWindow = await _ollamaModelMetadataClient
                .GetContextWindowAsync(configuration.Endpoint, modelId, ct).ConfigureAwait(false);
            // The `is > 0` pattern is false for null, zero and negative values, so a missing or
            // unusable Ollama value keeps the discovered limit and the output limit stays
            // unchanged.
            if (ollamaContextWindow is > 0)
            {
                selected = selected.ResolveCapabilities(ollamaContextWindow, null);
            }
        }
        // Stores only limits that did not come from conservative defaults, so a default is
        // re-derived later instead of being frozen into the saved entry.
        configuration = WithPersistedCapabilities(configuration, selected);
        var verificationKey = await CreateVerificationKeyAsync(configuration, ct).ConfigureAwait(false);

        // The store is written only after every await has succeeded. A cancellation or failure
        // earlier leaves the catalog unchanged.
        _store.AddOrActivate(configuration);
        ClearInvalidation(configuration);
        // Keeps only this configuration's key in the verification cache, so every other previously
        // verified configuration must probe again before it is trusted from the cache.
        _verificationCache.RetainOnly(verificationKey);
        // Drops any cached client, so the next request builds one for the newly active
        // configuration.
        ResetConfiguredChatClient();
        return new OpenAiCompatibleConfigurationResult(OpenAiCompatibleConfigurationFailure.None);
    }

    /// <summary>
    /// Lists a cloud setup's models without saving. A newly entered key is stored under a temporary
    /// id only for the duration of the request and removed afterwards.
    /// </summary>
    public async ValueTask<OpenAiCompatibleModelDiscoveryResult> DiscoverCloudModelsAsync(
        CloudAiProviderSetup setup,
        CancellationToken ct = default)
    {
        var candidate = await CreateCloudCandidateAsync(setup, string.Empty, ct).ConfigureAwait(false);
        if (candidate.Failure != OpenAiCompatibleConfigurationFailure.None)
        {
            return FailedDiscovery(candidate.Failure);
        }

        OpenAiCompatibleModelDiscoveryResult result;
        try
        {
            var discovery = await CreateRegistrationModelDiscoveryAsync(candidate.Configuration, ct)
                .ConfigureAwait(false);
            result = await discovery.DiscoverModelsAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // On an exception the temporary secret is deleted before rethrowing. A failed deletion
            // cannot replace the original exception.
            if (candidate.IsTemporaryCredential)
            {
                await DeleteCredentialQuietlyAsync(candidate.Configuration.CredentialId!).ConfigureAwait(false);
            }

            throw;
        }

        // On a normal return, a temporary secret that cannot be deleted turns even a successful
        // discovery into a CredentialStore failure. Example: discovery returns three models but
        // deletion throws, so the caller gets an empty list with CredentialStore.
        return candidate.IsTemporaryCredential
            && !await DeleteCredentialQuietlyAsync(candidate.Configuration.CredentialId!).ConfigureAwait(false)
            ? FailedDiscovery(OpenAiCompatibleConfigurationFailure.CredentialStore)
            : result;
    }

    /// <summary>
    /// Checks consent, builds the candidate and runs discovery, reporting Connecting and then
    /// DiscoveringModels through progress. Nothing is written to the store.
    /// </summary>
    public async ValueTask<OpenAiCompatibleModelDiscoveryResult> TestCloudSetupAsync(
        CloudAiProviderSetup setup,
        IProgress<AiCompatibilityTestPhase>? progress = null,
        CancellationToken ct = default)
    {
        if (!setup.HasTranscriptTransferConsent)
        {
            return FailedDiscovery(OpenAiCompatibleConfigurationFailure.ConsentRequired);
        }

        progress?.Report(AiCompatibilityTestPhase.Connecting);
        var candidate = await CreateCloudCandidateAsync(setup, string.Empty, ct).ConfigureAwait(false);
        if (candidate.Failure is not OpenAiCompatibleConfigurationFailure.None)
        {
            return FailedDiscovery(candidate.Failure);
        }

        try
        {
            var discovery = await CreateRegistrationModelDiscoveryAsync(candidate.Configuration, ct)
                .ConfigureAwait(false);
            progress?.Report(AiCompatibilityTestPhase.DiscoveringModels);
            var result = await discovery.DiscoverModelsAsync(ct).ConfigureAwait(false);
            if (!result.IsSuccess)
            {
                return result;
            }

            // Success also requires at least one discovered model that is not excluded from chat.
            // Example: if every listed model is excluded, the same model list comes back with
            // ModelUnavailable.
            return result.Models.Any(model =>
                !DefaultChatModelSelector.IsExcludedFromChat(model.ModelId))
                ? result
                : result with
                {
                    Failure = OpenAiCompatibleConfigurationFailure.ModelUnavailable
                };
        }
        finally
        {
            // Runs on every exit path, so the temporary secret never outlives the test. The
            // deletion result is ignored here, unlike in DiscoverCloudModelsAsync.
            if (candidate.IsTemporaryCredential)
            {
                await DeleteCredentialQuietlyAsync(candidate.Configuration.CredentialId!).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Consent is checked before any secret is stored, so a refused setup leaves nothing behind in
    /// the credential store.
    /// </summary>
    public async ValueTask<OpenAiCompatibleConfigurationResult> ValidateAndSaveCloudAsync(CloudAiProviderSetup setup,
        string modelId, CancellationToken ct = default)
    {
        if (!setup.HasTranscriptTransferConsent)
        {
            return new OpenAiCompatibleConfigurationResult(OpenAiCompatibleConfigurationFailure.ConsentRequired);
        }

        var candidate = await CreateCloudCandidateAsync(setup, modelId, ct).ConfigureAwait(false);
        if (candidate.Failure != OpenAiCompatibleConfigurationFailure.None)
        {
            return new OpenAiCompatibleConfigurationResult(candidate.Failure);
        }

        var configuration = candidate.Configuration;
        CompatibilityValidationResult validation;
        try
        {
            var discovery = await CreateRegistrationModelDiscoveryAsync(configuration, ct).ConfigureAwait(false);
            validation = await ValidateCompatibilityAsync(discovery, configuration, modelId, ct).ConfigureAwait(false);
        }
        catch
        {
            // On an exception during discovery or the probe, the new secret is removed before
            // rethrowing. A reused active credential is never temporary and so is never deleted.
            if (candidate.IsTemporaryCredential)
            {
                await DeleteCredentialQuietlyAsync(configuration.CredentialId!).ConfigureAwait(false);
            }

            throw;
        }

        if (validation is CompatibilityValidationResult.Failed failed)
        {
            // A failed validation must also remove the new secret. If that removal fails,
            // CredentialStore is reported instead of the validation failure.
            if (candidate.IsTemporaryCredential
                && !await DeleteCredentialQuietlyAsync(configuration.CredentialId!).ConfigureAwait(false))
            {
                return new OpenAiCompatibleConfigurationResult(OpenAiCompatibleConfigurationFailure.CredentialStore);
            }

            return new OpenAiCompatibleConfigurationResult(failed.Failure);
        }

        // On success the temporary secret is not deleted, because the saved configuration now
        // refers to it by CredentialId.
        var selected = ((CompatibilityValidationResult.Succeeded)validation).Model;
        configuration = WithPersistedCapabilities(configuration, selected);
        var verificationKey = await CreateVerificationKeyAsync(configuration, ct).ConfigureAwait(false);
        _store.AddOrActivate(configuration);
        _verificationCache.RetainOnly(verificationKey);
        ResetConfiguredChatClient();
        return new OpenAiCompatibleConfigurationResult(OpenAiCompatibleConfigurationFailure.None);
    }

    /// <summary>
    /// Returns a lease-carrying client for the current configuration, or null when there is none,
    /// it is not trusted, its secret changed during the check, or the factory returns null. A
    /// cached client is reused when the configuration, the key and the lifetime all still match.
    /// Otherwise a new client is built outside the lock and adopted, and the loop retries only when
    /// a generation change made the build stale.
    /// </summary>
    public async ValueTask<ConfiguredChatClient?> CreateConfiguredChatClientAsync(CancellationToken ct = default)
    {
        await _configuredChatClientCreationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            while (true)
            {
                var configuration = _store.Configuration;
                if (configuration is null)
                {
                    return null;
                }

                // The key includes the secret read now, so a configuration whose stored key was
                // replaced gets a different key and is not matched against an older cache entry.
                var verificationKey = await CreateVerificationKeyAsync(configuration, ct).ConfigureAwait(false);
                if (!IsTrustedConfiguration(configuration, verificationKey))
                {
                    return null;
                }

                // A second read catches a secret that changed during the first trust check. If the
                // two keys differ, null is returned instead of trusting either one.
                var currentVerificationKey = await CreateVerificationKeyAsync(configuration, ct).ConfigureAwait(false);
                if (currentVerificationKey != verificationKey
                    || !IsTrustedConfiguration(configuration, currentVerificationKey))
                {
                    return null;
                }

                verificationKey = currentVerificationKey;
                var creationGeneration = 0L;
                using (_configuredChatClientGate.EnterScope())
                {
                    // The `==` here is record value equality, so an equal configuration held in
                    // the store still counts as a match.
                    if (_store.Configuration == configuration
                        && _configuredChatClient is not null
                        && _configuredChatClientLifetime is not null
                        && _configuredChatClientKey == verificationKey)
                    {
                        var lease = _configuredChatClientLifetime.AcquireLease();
                        // The cached instance carries no Release. Each caller gets a copy whose
                        // Release disposes its own lease, so disposing one copy leaves other
                        // holders unaffected.
                        return _configuredChatClient with { Release = lease.Dispose };
                    }

                    // Captures the generation while the lock is held, so
                    // TryAdoptConfiguredChatClient can tell whether a reset, an invalidation or a
                    // credential change happened during the unlocked build.
                    creationGeneration = _configuredChatClientGeneration;
                }

                // Creating the provider may perform a network-bound operation.
                // Keep that outside the configuration lock.
                var client = await _chatClientFactory.CreateAsync(configuration, ct).ConfigureAwait(false);
                if (client is null)
                {
                    return null;
                }

                // Wraps the factory's client so that the service lifetime and each consumer lease
                // can be tracked separately.
                var retainedClient = new RetainedChatClient(client);
                ConfiguredChatClient? configured = null;
                try
                {
                    // The factory and the transport factory may resolve API keys independently. Adopt the
                    // client only after proving that this instance has the same identity as the trusted key.
                    var adoptedVerificationKey = await CreateVerificationKeyAsync(configuration, ct)
                        .ConfigureAwait(false);
                    configured = TryAdoptConfiguredChatClient(
                        retainedClient,
                        configuration,
                        verificationKey,
                        adoptedVerificationKey,
                        creationGeneration,
                        out var retry);
                    if (retry)
                    {
                        // `continue` leaves the try block, so the finally below disposes this
                        // unadopted client before the next attempt builds another.
                        continue;
                    }

                    return configured;
                }
                finally
                {
                    // Disposes the new client unless it was adopted. When adoption succeeds,
                    // configured.Client is this same instance and the cache now owns it.
                    if (configured?.Client != retainedClient)
                    {
                        retainedClient.Dispose();
                    }
                }
            }
        }
        finally
        {
            // Released in an outer finally, so an early null return, a retry or an exception never
            // leaves later callers waiting.
            _configuredChatClientCreationGate.Release();
        }
    }

    /// <summary>
    /// Decides, under the lock, whether a freshly built client may become the cached one. A key
    /// that changed during the build returns null and retries only if state also went stale.
    /// Unchanged keys with stale state retry only when the generation moved. A store or trust
    /// change alone returns null without a retry.
    /// </summary>
    private ConfiguredChatClient? TryAdoptConfiguredChatClient(RetainedChatClient retainedClient,
        OpenAiCompatibleConfiguration configuration,
        ProviderVerificationKey verificationKey,
        ProviderVerificationKey currentVerificationKey,
        long creationGeneration,
        out bool retry)
    {
        using var scope = _configuredChatClientGate.EnterScope();
        var staleGeneration = creationGeneration != _configuredChatClientGeneration;
        var staleState = staleGeneration
                         || _store.Configuration != configuration
                         || !IsTrustedConfiguration(configuration, verificationKey);
        if (currentVerificationKey != verificationKey
            || !IsTrustedConfiguration(configuration, currentVerificationKey))
        {
            retry = staleState;
            return null;
        }

        if (staleState)
        {
            // Unlike the branch above, only a generation change asks for a retry here. A
            // configuration that was swapped or stopped being trusted ends the attempt with null.
            retry = creationGeneration != _configuredChatClientGeneration;
            return null;
        }

        retry = false;
        // The previous lifetime is disposed before being replaced, because the service itself
        // holds one lifetime at a time.
        _configuredChatClientLifetime?.Dispose();
        _configuredChatClientKey = verificationKey;
        _configuredChatClientLifetime = retainedClient;
        var configured = _configuredChatClient = new ConfiguredChatClient(
            retainedClient,
            configuration.ProviderId,
            DescribeModel(configuration),
            () => InvalidateConfiguredChatClient(verificationKey, retainedClient),
            ComputeProviderFor(configuration));
        var lease = retainedClient.AcquireLease();
        return configured with { Release = lease.Dispose };
    }

    /// <summary>
    /// Re-validates the endpoint under the configuration's own location, re-discovers models
    /// without fetching the live catalog, and re-probes the model. The store is updated only when
    /// its current configuration still equals the one that was checked.
    /// </summary>
    public async ValueTask<OpenAiCompatibleConfigurationResult> CheckHealthAsync(
        OpenAiCompatibleConfiguration configuration,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var validation = await _endpointPolicy
            .ValidateAsync(configuration.Endpoint.ToString(), configuration.Location, ct)
            .ConfigureAwait(false);
        if (!validation.IsValid)
        {
            return new OpenAiCompatibleConfigurationResult(OpenAiCompatibleConfigurationFailure.InvalidEndpoint);
        }

        // Adopts the endpoint as normalized by the policy, so a stored URI that normalizes
        // differently is rewritten on success.
        var candidate = configuration with { Endpoint = validation.Endpoint };
        var discovery = CreateModelDiscovery(candidate);
        var compatibility = await ValidateCompatibilityAsync(discovery, candidate, candidate.ModelId, ct)
            .ConfigureAwait(false);
        if (compatibility is CompatibilityValidationResult.Failed failed)
        {
            return new OpenAiCompatibleConfigurationResult(failed.Failure);
        }

        var verificationKey = await CreateVerificationKeyAsync(candidate, ct).ConfigureAwait(false);
        using (_configuredChatClientGate.EnterScope())
        {
            // If another call changed the current configuration during the awaits, success is
            // still reported but the newer selection is left alone.
            if (!EqualityComparer<OpenAiCompatibleConfiguration?>.Default.Equals(_store.Configuration, configuration))
            {
                return new OpenAiCompatibleConfigurationResult(OpenAiCompatibleConfigurationFailure.None);
            }

            _store.Configuration = candidate;
            // Clears a closed-endpoint mark, because the probe just proved that the endpoint
            // answers again.
            _invalidatedCatalogEntries.Remove(ConfigurationIdentity.Create(candidate));
            _verificationCache.RetainOnly(verificationKey);
        }

        ResetConfiguredChatClient();
        return new OpenAiCompatibleConfigurationResult(OpenAiCompatibleConfigurationFailure.None);
    }

    /// <summary>
    /// Activates an existing catalog entry that matches the given provider, endpoint and model,
    /// without any network check. The stored entry is used, not the argument, so its credential and
    /// limits come from the catalog.
    /// </summary>
    public ValueTask<OpenAiCompatibleConfigurationResult> SaveSelectionAsync(
        OpenAiCompatibleConfiguration configuration,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ct.ThrowIfCancellationRequested();
        var selected = _store.Catalog.FirstOrDefault(entry => entry.HasSameIdentity(configuration));
        if (selected is null)
        {
            return ValueTask.FromResult(
                new OpenAiCompatibleConfigurationResult(OpenAiCompatibleConfigurationFailure.ModelUnavailable));
        }

        using (_configuredChatClientGate.EnterScope())
        {
            _store.Configuration = selected;
            // Selecting an entry again clears its closed-endpoint mark, so trust falls back to
            // catalog membership.
            _invalidatedCatalogEntries.Remove(ConfigurationIdentity.Create(selected));
        }

        ResetConfiguredChatClient();
        return ValueTask.FromResult(new OpenAiCompatibleConfigurationResult(
            OpenAiCompatibleConfigurationFailure.None));
    }

    /// <summary>
    /// Clears the current configuration and deletes its secret unless another catalog entry refers
    /// to the same credential id. The verification cache is cleared for the whole provider.
    /// </summary>
    public async ValueTask RemoveAsync(CancellationToken ct = default)
    {
        var active = Current;
        var credentialId = active?.CredentialId;
        var providerId = active?.ProviderId;
        // A credential shared with another catalog entry is kept for that entry.
        var credentialShared = credentialId is not null
                               && _store.Catalog.Any(entry =>
                                   !entry.HasSameIdentity(active!)
                                   && string.Equals(entry.CredentialId, credentialId,
                                       StringComparison.Ordinal));
        if (credentialId is not null && !credentialShared)
        {
            await _credentials.DeleteAsync(credentialId, ct).ConfigureAwait(false);
            // The generation bump makes any creation still in flight discard a client that may
            // have been built with the deleted secret.
            MarkConfiguredChatClientStateChanged();
        }

        _store.Configuration = null;
        if (providerId is not null)
        {
            _verificationCache.RemoveProvider(providerId);
        }

        ResetConfiguredChatClient();
    }

    /// <summary>
    /// Removes one entry and deletes its secret only when no other entry shares the credential id.
    /// The provider's verification cache entries are dropped only when no remaining entry uses that
    /// provider.
    /// </summary>
    public async ValueTask DeregisterAsync(OpenAiCompatibleConfiguration configuration,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var credentialId = configuration.CredentialId;
        // Checked before the entry is removed, so the entry being removed is excluded by identity
        // rather than by its absence from the catalog.
        var credentialStillReferenced = credentialId is not null
                                        && _store.Catalog.Any(entry =>
                                            !entry.HasSameIdentity(configuration)
                                            && string.Equals(entry.CredentialId, credentialId,
                                                StringComparison.Ordinal));
        if (credentialId is not null && !credentialStillReferenced)
        {
            await _credentials.DeleteAsync(credentialId, ct).ConfigureAwait(false);
            MarkConfiguredChatClientStateChanged();
        }

        _store.Remove(configuration);
        if (!_store.Catalog.Any(entry =>
                string.Equals(entry.ProviderId, configuration.ProviderId, StringComparison.Ordinal)))
        {
            _verificationCache.RemoveProvider(configuration.ProviderId);
        }

        // Only when the removed entry was the current one are the current configuration and the
        // cached client cleared.
        if (Current is { } current && current.HasSameIdentity(configuration))
        {
            _store.Configuration = null;
            ResetConfiguredChatClient();
        }
    }

    /// <summary>
    /// Builds an unsaved cloud configuration from a preset or the custom provider id, either
    /// reusing the active secret or storing the entered key under a new temporary id. Any failure
    /// returns a candidate with a null configuration and a failure code.
    /// </summary>
    private async ValueTask<CloudCandidate> CreateCloudCandidateAsync(CloudAiProviderSetup setup,
        string modelId,
        CancellationToken ct)
    {
        var preset = AiProviderPresets.Find(setup.ProviderId, _presets);
        var isCustom = string.Equals(setup.ProviderId, "openai-compatible-cloud", StringComparison.Ordinal);
        if (preset is null && !isCustom)
        {
            return CloudCandidate.Failed(OpenAiCompatibleConfigurationFailure.InvalidEndpoint);
        }

        try
        {
            // A cancellation requested by the caller propagates. Any other exception, including a
            // cancellation not caused by ct, becomes a CredentialStore failure.
            if (!await _credentials.IsAvailableAsync(ct).ConfigureAwait(false))
            {
                return CloudCandidate.Failed(OpenAiCompatibleConfigurationFailure.CredentialStore);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return CloudCandidate.Failed(OpenAiCompatibleConfigurationFailure.CredentialStore);
        }

        // A preset's endpoint always wins over the endpoint typed into the setup.
        var endpoint = preset?.Endpoint.ToString() ?? setup.Endpoint;
        var endpointScheme = Uri.TryCreate(endpoint, UriKind.Absolute, out var endpointUri)
            ? endpointUri.Scheme
            : null;
        var location = _allowInsecurePresetEndpoints
                       && !string.Equals(endpointScheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            ? AiProviderLocation.Local
            : AiProviderLocation.Cloud;
        var endpointValidation = await _endpointPolicy.ValidateAsync(endpoint, location, ct)
            .ConfigureAwait(false);
        if (!endpointValidation.IsValid)
        {
            return CloudCandidate.Failed(OpenAiCompatibleConfigurationFailure.InvalidEndpoint);
        }

        // A blank key reuses the active secret only when the active configuration has the same
        // provider and the same normalized endpoint. Any other blank key yields
        // CredentialRequired.
        var reusesActiveCredential = string.IsNullOrWhiteSpace(setup.ApiKey)
                                     && Current is { CredentialId: not null } current
                                     && string.Equals(current.ProviderId, setup.ProviderId, StringComparison.Ordinal)
                                     && current.Endpoint == endpointValidation.Endpoint;
        var temporary = false;
        string credentialId;
        if (reusesActiveCredential)
        {
            credentialId = Current?.CredentialId!;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(setup.ApiKey))
            {
                return CloudCandidate.Failed(OpenAiCompatibleConfigurationFailure.CredentialRequired);
            }

            // Each new secret gets a unique id: the prefix followed by a 32-digit hexadecimal GUID
            // with no hyphens.
            credentialId = $"ai-provider-{Guid.NewGuid():N}";
            try
            {
                await _credentials.StoreAsync(credentialId, setup.ApiKey, ct).ConfigureAwait(false);
                MarkConfiguredChatClientStateChanged();
                // Only a newly stored secret is marked temporary, so callers never delete the
                // active configuration's reused credential.
                temporary = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A concurrent/platform store may complete despite cancellation, so try to clean up.
                await DeleteCredentialQuietlyAsync(credentialId).ConfigureAwait(false);
                throw;
            }
            catch
            {
                // Tries to delete the id in case a partial store left a secret behind. The cleanup
                // result is ignored because a failure is already being reported.
                await DeleteCredentialQuietlyAsync(credentialId).ConfigureAwait(false);
                return CloudCandidate.Failed(OpenAiCompatibleConfigurationFailure.CredentialStore);
            }
        }

        var configuration = new OpenAiCompatibleConfiguration(endpointValidation.Endpoint, modelId)
        {
            ProviderId = setup.ProviderId,
            Location = location,
            CredentialId = credentialId,
            FallbackModelIds = preset?.FallbackModelIds ?? []
        };
        return new CloudCandidate(configuration, OpenAiCompatibleConfigurationFailure.None, temporary);
    }

    /// <summary>
    /// Requires successful discovery and an exact, case-sensitive match for the requested model id,
    /// then runs or reuses the chat probe. The probe's failure code is passed through unchanged.
    /// </summary>
    private async ValueTask<CompatibilityValidationResult> ValidateCompatibilityAsync(
        OpenAiCompatibleModelDiscovery discovery,
        OpenAiCompatibleConfiguration configuration,
        string modelId,
        CancellationToken ct)
    {
        var discovered = await discovery.DiscoverModelsAsync(ct).ConfigureAwait(false);
        if (!discovered.IsSuccess)
        {
            return new CompatibilityValidationResult.Failed(discovered.Failure);
        }

        var selected = discovered.Models
            .FirstOrDefault(model => string.Equals(model.ModelId, modelId, StringComparison.Ordinal));
        // A blank id fails even if discovery listed a model with that same blank id.
        if (string.IsNullOrWhiteSpace(modelId) || selected is null)
        {
            return new CompatibilityValidationResult.Failed(
                OpenAiCompatibleConfigurationFailure.ModelUnavailable);
        }

        var verificationKey = await CreateVerificationKeyAsync(configuration, ct).ConfigureAwait(false);
        var compatibility = await VerifyCompatibilityAsync(configuration, verificationKey, modelId, null, ct)
            .ConfigureAwait(false);
        return compatibility.IsSuccess
            ? new CompatibilityValidationResult.Succeeded(selected)
            : new CompatibilityValidationResult.Failed(compatibility.Failure);
    }

    /// <summary>
    /// A limit that came from a conservative default is saved as null. Example: a real 128000-token
    /// window is kept, while a default window is not, so later lookups can improve it.
    /// </summary>
    private static OpenAiCompatibleConfiguration WithPersistedCapabilities(
        OpenAiCompatibleConfiguration configuration,
        TextGenerationModelDescriptor model)
        => configuration with
        {
            ContextWindowTokens = model.ContextWindowUsesConservativeDefault
                ? null
                : model.ContextWindowTokens,
            MaxOutputTokens = model.MaxOutputUsesConservativeDefault
                ? null
                : model.MaxOutputTokens
        };

    /// <summary>
    /// Configuration is non-null exactly when Failure is None. IsTemporaryCredential tells callers
    /// whether they must delete the secret on cleanup.
    /// </summary>
    private sealed record CloudCandidate(
        OpenAiCompatibleConfiguration? Configuration,
        OpenAiCompatibleConfigurationFailure Failure,
        bool IsTemporaryCredential = false)
    {
        public static CloudCandidate Failed(OpenAiCompatibleConfigurationFailure failure)
            => new(null, failure);
    }

    /// <summary>
    /// A cached key skips the network entirely. Otherwise a new client is built, probed and
    /// disposed, and the cache records a pass or drops the key on a failure.
    /// </summary>
    private async ValueTask<OpenAiCompatibleConfigurationResult> VerifyCompatibilityAsync(
        OpenAiCompatibleConfiguration configuration,
        ProviderVerificationKey verificationKey,
        string modelId,
        IProgress<AiCompatibilityTestPhase>? progress,
        CancellationToken ct)
    {
        if (_verificationCache.Contains(verificationKey))
        {
            return new OpenAiCompatibleConfigurationResult(OpenAiCompatibleConfigurationFailure.None);
        }

        // Build and dispose a fresh chat client to cover the full connect/transport/provider path.
        var client = await _chatClientFactory.CreateAsync(configuration, ct).ConfigureAwait(false);
        try
        {
            // A factory that returns null, for example for a blank secret, counts as a
            // Compatibility failure and is not treated as an exception.
            var result = client is null
                ? new OpenAiCompatibleConfigurationResult(OpenAiCompatibleConfigurationFailure.Compatibility)
                : await ChatClientCompatibilityProbe.CheckAsync(client, modelId, progress, ct).ConfigureAwait(false);
            if (result.IsSuccess)
            {
                _verificationCache.Record(verificationKey);
            }
            else
            {
                // A failed probe removes the key, so an earlier pass cannot keep an endpoint
                // trusted after it has stopped working.
                _verificationCache.Remove(verificationKey);
            }

            return result;
        }
        finally
        {
            // Disposed even when the probe throws, so a probing client never outlives this check.
            client?.Dispose();
        }
    }

    /// <summary>
    /// Drops the cached client and disposes the lifetime held by the service. The generation bump
    /// makes an in-flight creation that captured the old value refuse to adopt its client.
    /// </summary>
    private void ResetConfiguredChatClient()
    {
        using var scope = _configuredChatClientGate.EnterScope();
        _configuredChatClientGeneration++;
        _configuredChatClient = null;
        _configuredChatClientKey = null;
        _configuredChatClientLifetime?.Dispose();
        _configuredChatClientLifetime = null;
    }

    /// <summary>Releases the cached chat client and the creation gate.</summary>
    public void Dispose()
    {
        // The cache is reset first, while the lock is still usable, and the semaphore is disposed
        // last.
        ResetConfiguredChatClient();
        _configuredChatClientCreationGate.Dispose();
    }

    /// <summary>
    /// Only bumps the generation. It is used after a secret is stored or deleted, when the cached
    /// client may no longer match the stored credential.
    /// </summary>
    private void MarkConfiguredChatClientStateChanged()
    {
        using var scope = _configuredChatClientGate.EnterScope();
        _configuredChatClientGeneration++;
    }

    /// <summary>
    /// The InvalidateReadiness callback of a handed-out client. It acts only if that client is
    /// still the cached lifetime, and then drops its key from the verification cache, marks the
    /// current configuration as invalidated and clears the cached client, so the next request
    /// returns null until the entry is re-validated.
    /// </summary>
    private void InvalidateConfiguredChatClient(ProviderVerificationKey verificationKey, RetainedChatClient client)
    {
        using var scope = _configuredChatClientGate.EnterScope();
        if (!ReferenceEquals(_configuredChatClientLifetime, client))
        {
            // A host-held reference may surface a provider presentation marker after the service has
            // already reloaded (or failed to rebuild) a newer, distinct client.  Ignore it: only the
            // current lifetime may invalidate compatibility or catalog-discovery caches.
            return;
        }

        _verificationCache.Remove(verificationKey);
        if (_store.Configuration is { } configuration)
        {
            _invalidatedCatalogEntries.Add(ConfigurationIdentity.Create(configuration));
        }
        _configuredChatClientGeneration++;
        _configuredChatClient = null;
        _configuredChatClientKey = null;
        _configuredChatClientLifetime?.Dispose();
        _configuredChatClientLifetime = null;
    }

    /// <summary>
    /// The discovery callback, keyed by the secret that discovery used. The verification key is
    /// always removed, but the cached client is torn down only when it was built with that same key
    /// for the configuration that is still current.
    /// </summary>
    private void InvalidateConfiguredChatClient(
        ProviderVerificationKey verificationKey,
        OpenAiCompatibleConfiguration configuration)
    {
        using var scope = _configuredChatClientGate.EnterScope();
        _verificationCache.Remove(verificationKey);
        if (_configuredChatClientLifetime is null
            || _configuredChatClientKey != verificationKey
            || !EqualityComparer<OpenAiCompatibleConfiguration?>.Default.Equals(_store.Configuration, configuration))
        {
            return;
        }

        _invalidatedCatalogEntries.Add(ConfigurationIdentity.Create(configuration));
        _configuredChatClientGeneration++;
        _configuredChatClient = null;
        _configuredChatClientKey = null;
        _configuredChatClientLifetime?.Dispose();
        _configuredChatClientLifetime = null;
    }

    /// <summary>
    /// The callback rebuilds the key from this configuration and the secret that discovery reports.
    /// A null liveCatalog, as passed by the health check, means no live catalog is used.
    /// </summary>
    private OpenAiCompatibleModelDiscovery CreateModelDiscovery(
        OpenAiCompatibleConfiguration configuration,
        ModelsDevCapabilityCatalog? liveCatalog = null,
        IReadOnlyDictionary<string, int>? nativeContextWindows = null)
        => new(configuration, _endpointPolicy, _modelCatalog, _credentials, _httpClientFactory,
            apiKey => InvalidateConfiguredChatClient(
                ProviderVerificationKey.Create(configuration, apiKey), configuration),
            liveCatalog, GetModelsDevProviderId(configuration), nativeContextWindows);

    /// <summary>
    /// Returns null for a provider id with no matching preset, such as the loopback provider or the
    /// custom cloud id, which makes DescribeModel use the plain catalog lookup.
    /// </summary>
    private string? GetModelsDevProviderId(OpenAiCompatibleConfiguration configuration)
        => _presets.FirstOrDefault(preset =>
            string.Equals(preset.Id, configuration.ProviderId, StringComparison.Ordinal))?.ModelsDevProviderId;

    /// <summary>
    /// Fetches the live capability catalog on every call before building discovery, so registration
    /// and setup use current data rather than a cached copy.
    /// </summary>
    private async ValueTask<OpenAiCompatibleModelDiscovery> CreateRegistrationModelDiscoveryAsync(
        OpenAiCompatibleConfiguration configuration, CancellationToken ct,
        IReadOnlyDictionary<string, int>? nativeContextWindows = null)
    {
        var liveCatalog = await _modelsDevCatalogClient.FetchAsync(ct).ConfigureAwait(false);
        return CreateModelDiscovery(configuration, liveCatalog, nativeContextWindows);
    }

    /// <summary>
    /// Any location other than Local is reported as the remote compute provider and becomes the
    /// client's ComputeProvider.
    /// </summary>
    private static string ComputeProviderFor(OpenAiCompatibleConfiguration configuration)
        => configuration.Location != AiProviderLocation.Local ? "remote-api" : "loopback-server";

    /// <summary>
    /// Reads the secret each time rather than caching it, so a replaced or deleted credential
    /// yields a different key. A configuration without a credential id gets a null secret.
    /// </summary>
    private async ValueTask<ProviderVerificationKey> CreateVerificationKeyAsync(
        OpenAiCompatibleConfiguration configuration,
        CancellationToken ct)
    {
        var apiKey = configuration.CredentialId is { } credentialId
            ? await _credentials.GetAsync(credentialId, ct).ConfigureAwait(false)
            : null;
        return ProviderVerificationKey.Create(configuration, apiKey);
    }

    /// <summary>
    /// A cached verification trusts the key immediately. Otherwise the configuration is trusted
    /// only while it is not marked as invalidated and an entry with the same provider, endpoint and
    /// model is in the catalog.
    /// </summary>
    private bool IsTrustedConfiguration(OpenAiCompatibleConfiguration configuration,
        ProviderVerificationKey verificationKey)
    {
        if (_verificationCache.Contains(verificationKey))
        {
            return true;
        }

        using var scope = _configuredChatClientGate.EnterScope();
        return !_invalidatedCatalogEntries.Contains(ConfigurationIdentity.Create(configuration))
               && _store.Catalog.Any(entry => entry.HasSameIdentity(configuration));
    }

    private void ClearInvalidation(OpenAiCompatibleConfiguration configuration)
    {
        using var scope = _configuredChatClientGate.EnterScope();
        _invalidatedCatalogEntries.Remove(ConfigurationIdentity.Create(configuration));
    }

    /// <summary>
    /// No token is passed by any caller, so cleanup still runs after the caller's request was
    /// cancelled. Any exception yields false, and success bumps the generation.
    /// </summary>
    private async ValueTask<bool> DeleteCredentialQuietlyAsync(string credentialId, CancellationToken ct = default)
    {
        try
        {
            await _credentials.DeleteAsync(credentialId, ct).ConfigureAwait(false);
            MarkConfiguredChatClientStateChanged();
            return true;
        }
        catch
        {
            // Do not persist a verified endpoint after cleanup could not prove the temporary secret is gone.
            return false;
        }
    }

    /// <summary>
    /// A failed discovery always carries an empty model list alongside its failure code.
    /// </summary>
    private static OpenAiCompatibleModelDiscoveryResult FailedDiscovery(
        OpenAiCompatibleConfigurationFailure failure)
        => new([], failure);

    /// <summary>
    /// The value key for the invalidated-entries set. It compares provider, endpoint and model
    /// only, so the same entry with a different location, credential or limits still matches.
    /// </summary>
    private readonly record struct ConfigurationIdentity(
        string ProviderId,
        Uri Endpoint,
        string ModelId)
    {
        public static ConfigurationIdentity Create(OpenAiCompatibleConfiguration configuration)
            => new(configuration.ProviderId, configuration.Endpoint, configuration.ModelId);
    }

    /// <summary>
    /// A closed pair of results. Callers test for Failed and then cast to Succeeded, which relies
    /// on no third subtype existing.
    /// </summary>
    private abstract record CompatibilityValidationResult
    {
        public sealed record Succeeded(TextGenerationModelDescriptor Model) : CompatibilityValidationResult;
        public sealed record Failed(OpenAiCompatibleConfigurationFailure Failure) : CompatibilityValidationResult;
    }
}
