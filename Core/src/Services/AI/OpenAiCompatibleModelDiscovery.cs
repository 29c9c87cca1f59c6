/*
 * Finds which models an OpenAI-compatible provider offers. It validates the configured endpoint,
 * attaches a bearer key from the credential store when a credential id is set, and sends a GET to
 * the provider's models route. Redirects are followed only for local providers, and every new
 * destination is checked against the endpoint policy again. The JSON list becomes model
 * descriptors whose limits combine values reported by the provider with a static catalog and an
 * optional live catalog. Some failures are replaced by configured fallback model ids. A separate
 * locked set records provider verification keys and can remove them by key, by provider, or all
 * but one.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Core.Services.AI;

/// <summary>Safely discovers models from loopback or configured cloud OpenAI-compatible providers.</summary>
public sealed class OpenAiCompatibleModelDiscovery
{
    private readonly OpenAiCompatibleConfiguration configuration;
    private readonly OpenAiCompatibleEndpointPolicy endpointPolicy;
    private readonly ExternalModelCapabilityCatalog modelCatalog;
    private readonly IAiCredentialStore credentials;
    private readonly IHttpClientFactory httpClientFactory;
    /// <summary>
    /// Called on a 401 or 403 response with the rejected request's bearer parameter, or with null
    /// when that request had no Authorization header.
    /// </summary>
    private readonly Action<string?>? authenticationFailed;
    private readonly ModelsDevCapabilityCatalog? liveCatalog;
    /// <summary>
    /// When set, both catalog lookups are scoped to this provider id. When null, the static catalog
    /// is searched by model id alone and the live catalog needs a unique match on the model id.
    /// </summary>
    private readonly string? modelsDevProviderId;
    /// <summary>
    /// When supplied, this replaces every context field read from the response. A model id missing
    /// from it yields 0 rather than null, because GetValueOrDefault returns the int default.
    /// </summary>
    private readonly IReadOnlyDictionary<string, int>? nativeContextWindows;
    /// <summary>
    /// The hop counter starts at 0 and a redirect is refused once the counter reaches this value.
    /// Traced: hops 0, 1 and 2 are followed, and a redirect arriving at hop 3 throws.
    /// </summary>
    private const int MaxRedirects = 3;

    public OpenAiCompatibleModelDiscovery(
        OpenAiCompatibleConfiguration configuration,
        OpenAiCompatibleEndpointPolicy endpointPolicy,
        ExternalModelCapabilityCatalog modelCatalog,
        IAiCredentialStore credentials,
        IHttpClientFactory httpClientFactory,
        Action<string?>? authenticationFailed = null,
        ModelsDevCapabilityCatalog? liveCatalog = null,
        string? modelsDevProviderId = null,
        IReadOnlyDictionary<string, int>? nativeContextWindows = null)
    {
        this.configuration = configuration;
        this.endpointPolicy = endpointPolicy;
        this.modelCatalog = modelCatalog;
        this.credentials = credentials;
        this.httpClientFactory = httpClientFactory;
        this.authenticationFailed = authenticationFailed;
        this.liveCatalog = liveCatalog;
        this.modelsDevProviderId = modelsDevProviderId;
        this.nativeContextWindows = nativeContextWindows;
    }

    // Compatibility constructor used by loopback callers.
    public OpenAiCompatibleModelDiscovery(
        OpenAiCompatibleConfiguration configuration,
        LoopbackEndpointPolicy endpointPolicy,
        ExternalModelCapabilityCatalog modelCatalog,
        IHttpClientFactory httpClientFactory,
        ModelsDevCapabilityCatalog? liveCatalog = null,
        IReadOnlyDictionary<string, int>? nativeContextWindows = null)
        : this(configuration, new OpenAiCompatibleEndpointPolicy(endpointPolicy, null), modelCatalog,
               UnavailableAiCredentialStore.Instance, httpClientFactory, liveCatalog: liveCatalog,
               nativeContextWindows: nativeContextWindows) { }

    /// <summary>
    /// Any location other than Local gets the cloud client name, so each named client can carry its
    /// own handler settings.
    /// </summary>
    private static HttpClient CreateClient(
        IHttpClientFactory httpClientFactory,
        OpenAiCompatibleConfiguration configuration) =>
        httpClientFactory.CreateClient(configuration.Location == AiProviderLocation.Local
            ? "openai-compatible-local"
            : "openai-compatible-cloud");

    /// <summary>Queries the provider's model list without accepting any HTTP/auth fallback.</summary>
    internal async ValueTask<OpenAiCompatibleModelDiscoveryResult> DiscoverModelsAsync(CancellationToken ct)
    {
        // Failures come back as result values rather than exceptions. Only cancellation of the
        // caller's own token escapes.
        try
        {
            // The endpoint is validated for its location before any request is built or any
            // credential is read.
            OpenAiCompatibleEndpointValidationResult endpoint = await endpointPolicy
                .ValidateAsync(configuration.Endpoint.ToString(), configuration.Location, ct)
                .ConfigureAwait(false);
            if (!endpoint.IsValid)
                return new OpenAiCompatibleModelDiscoveryResult(
                    Array.Empty<TextGenerationModelDescriptor>(),
                    OpenAiCompatibleConfigurationFailure.InvalidEndpoint);

            using HttpRequestMessage request = new(HttpMethod.Get, ApiUri("models"));
            // A configured credential id with no stored key yields a Compatibility failure, and no
            // request is sent.
            if (!await AddAuthorizationAsync(request, ct).ConfigureAwait(false))
                return new OpenAiCompatibleModelDiscoveryResult(
                    Array.Empty<TextGenerationModelDescriptor>(),
                    OpenAiCompatibleConfigurationFailure.Compatibility);
            using HttpClient client = CreateClient(httpClientFactory, configuration);
            using HttpResponseMessage response = await SendWithRedirectValidationAsync(
                client, request, configuration.Location == AiProviderLocation.Local, 0, ct).ConfigureAwait(false);
            // Non-success statuses notify the callback on 401 or 403 before mapping. A 404 can
            // still turn into fallback models inside DiscoveryFailure.
            if (!response.IsSuccessStatusCode)
            {
                InvalidateVerificationOnAuthenticationFailure(response);
                return DiscoveryFailure(MapDiscoveryFailure(response.StatusCode));
            }

            // The client was asked for headers only, so the body is read here as a stream.
            await using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
            JsonElement root = document.RootElement;
            // Both a bare JSON array and an object with a data property are accepted. Any other
            // shape leaves root undefined, which the array check below rejects.
            if (root.ValueKind != JsonValueKind.Array)
                root = root.TryGetProperty("data", out JsonElement data) ? data : default;

            // A local server with no loaded models may answer with an
            // object-style list whose `data` field is null.
            if (configuration.IsLocalProvider &&
                document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("object", out JsonElement objectKind) &&
                objectKind.ValueKind == JsonValueKind.String &&
                string.Equals(objectKind.GetString(), "list", StringComparison.Ordinal) &&
                root.ValueKind == JsonValueKind.Null)
                return new OpenAiCompatibleModelDiscoveryResult(
                    Array.Empty<TextGenerationModelDescriptor>(),
                    OpenAiCompatibleConfigurationFailure.None);

            // Example: {"data":{}} or an object without data ends here as InvalidResponse, which
            // is fallback-eligible.
            if (root.ValueKind != JsonValueKind.Array)
                return DiscoveryFailure(OpenAiCompatibleConfigurationFailure.InvalidResponse);

            List<TextGenerationModelDescriptor> models = [];
            foreach (JsonElement item in root.EnumerateArray())
            {
                // One item without a non-blank string id rejects the whole list; such items are
                // not skipped.
                if (!item.TryGetProperty("id", out JsonElement identity) ||
                    identity.ValueKind != JsonValueKind.String ||
                    string.IsNullOrWhiteSpace(identity.GetString()))
                    return DiscoveryFailure(OpenAiCompatibleConfigurationFailure.InvalidResponse);
                models.Add(DescribeModel(item, identity.GetString()!));
            }

            // Duplicate ids reject the list. The comparison is ordinal, so "gpt" and "GPT" count
            // as different models.
            if (models.Select(model => model.ModelId).Distinct(StringComparer.Ordinal).Count() != models.Count)
                return DiscoveryFailure(OpenAiCompatibleConfigurationFailure.InvalidResponse);
            return new OpenAiCompatibleModelDiscoveryResult(models,
                OpenAiCompatibleConfigurationFailure.None);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Other cancellations, such as an HttpClient timeout while the caller's token is still
            // live, fall through to the Connection result below.
            throw;
        }
        catch (InvalidLoopbackDestinationException)
        {
            // Thrown by the redirect handling when a redirect is refused or its destination fails
            // validation.
            return new OpenAiCompatibleModelDiscoveryResult(
                Array.Empty<TextGenerationModelDescriptor>(),
                OpenAiCompatibleConfigurationFailure.InvalidEndpoint);
        }
        catch (JsonException)
        {
            return new OpenAiCompatibleModelDiscoveryResult(
                Array.Empty<TextGenerationModelDescriptor>(),
                OpenAiCompatibleConfigurationFailure.InvalidResponse);
        }
        catch (AiCredentialStoreUnavailableException)
        {
            return new OpenAiCompatibleModelDiscoveryResult(
                Array.Empty<TextGenerationModelDescriptor>(),
                OpenAiCompatibleConfigurationFailure.CredentialStore);
        }
        catch
        {
            // Network and any other errors map to Connection. They bypass DiscoveryFailure, so
            // they never use fallback ids.
            return new OpenAiCompatibleModelDiscoveryResult(
                Array.Empty<TextGenerationModelDescriptor>(),
                OpenAiCompatibleConfigurationFailure.Connection);
        }
    }

    /// <summary>OpenRouter credits the complete hidden reasoning outcome against
    /// the request output allowance before streaming visible text.</summary>
    internal const int OpenRouterReasoningOutputTokenReserve = 1024;

    /// <summary>
    /// Returns a record copy whose ReasoningOutputTokenReserve is 1024 for the OpenRouter provider
    /// id and 0 for any other provider, overwriting whatever value the input held.
    /// </summary>
    internal static TextGenerationModelDescriptor DescribeModel(
        TextGenerationModelDescriptor model,
        string providerId) => model with
        {
            ReasoningOutputTokenReserve = string.Equals(
                providerId,
                AiProviderPresets.OpenRouter.Id,
                StringComparison.Ordinal)
                ? OpenRouterReasoningOutputTokenReserve
                : 0
        };

    private TextGenerationModelDescriptor DescribeModel(JsonElement item, string modelId)
    {
        bool openRouter = string.Equals(
            configuration.ProviderId,
            AiProviderPresets.OpenRouter.Id,
            StringComparison.Ordinal);
        // Without native windows, OpenRouter tries top_provider.context_length first, then
        // context_window, then context_length. Example:
        // {"context_length":8192,"top_provider":{"context_length":4096}} gives 4096 on OpenRouter
        // and 8192 elsewhere.
        int? context = nativeContextWindows is null
            // For OpenRouter the nested top_provider object holds the
            // route-specific limits.
            ? (openRouter ? ReadPositiveInteger(item, "top_provider", "context_length") : null)
                ?? ReadPositiveInteger(item, "context_window")
                ?? ReadPositiveInteger(item, "context_length")
            : nativeContextWindows.GetValueOrDefault(modelId);
        // For OpenRouter, the nested top_provider limit is tried first.
        int? output = openRouter
            ? ReadPositiveInteger(item, "top_provider", "max_completion_tokens")
            : null;
        // Flat fields fill in only when no nested value was found. They are tried in the order
        // max_output_tokens, max_completion_tokens, max_tokens.
        output ??= ReadPositiveInteger(item, "max_output_tokens")
            ?? ReadPositiveInteger(item, "max_completion_tokens")
            ?? ReadPositiveInteger(item, "max_tokens");
        // Catalog resolution runs first, and the provider-specific reasoning reserve is applied to
        // its result.
        return DescribeModel(DescribeModel(modelId, context, output), configuration.ProviderId);
    }

    private TextGenerationModelDescriptor DescribeModel(
        string modelId,
        int? providerContext = null,
        int? providerOutput = null)
    {
        // The static catalog always produces a descriptor. The live catalog may produce nothing,
        // in which case null limits are passed on.
        TextGenerationModelDescriptor descriptor = modelsDevProviderId is null
            ? modelCatalog.Describe(modelId)
            : modelCatalog.Describe(modelsDevProviderId, modelId);
        ModelsDevCapability? liveCapability = modelsDevProviderId is null
            ? liveCatalog?.FindUniqueByModelId(modelId)
            : liveCatalog?.Find(modelsDevProviderId, modelId);
        // Provider-reported values and live-catalog values are both handed over;
        // ResolveCapabilities decides how they combine with the static descriptor.
        return descriptor.ResolveCapabilities(
            providerContext,
            providerOutput,
            liveCapability?.ContextWindowTokens,
            liveCapability?.MaxOutputTokens);
    }

    /// <summary>
    /// Returns null for a missing field, a non-number, a value outside Int32 such as 4.5 or
    /// 3000000000, and zero or negative values, so the caller's ?? chain moves on to the next
    /// field.
    /// </summary>
    private static int? ReadPositiveInteger(JsonElement item, string propertyName)
    {
        if (!item.TryGetProperty(propertyName, out JsonElement element) ||
            element.ValueKind != JsonValueKind.Number ||
            !element.TryGetInt32(out int value) ||
            value <= 0)
            return null;
        return value;
    }

    /// <summary>
    /// Reads the value only when the named property is a JSON object; any other kind yields null.
    /// </summary>
    private static int? ReadPositiveInteger(
        JsonElement item,
        string objectPropertyName,
        string valuePropertyName) =>
        item.TryGetProperty(objectPropertyName, out JsonElement nested) &&
        nested.ValueKind == JsonValueKind.Object
            ? ReadPositiveInteger(nested, valuePropertyName)
            : null;

    private async Task<HttpResponseMessage> SendWithRedirectValidationAsync(
        HttpClient client,
        HttpRequestMessage request,
        bool allowRedirect,
        int redirect,
        CancellationToken ct)
    {
        // Reading headers only lets a redirect be inspected and disposed without downloading its
        // body.
        HttpResponseMessage response = await client.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // Error statuses are returned unchanged, so the caller maps them.
        if (!IsRedirect(response.StatusCode))
            return response;
        Uri destination;
        using (response)
        {
            // Cloud providers never follow redirects. A redirect without a Location header is
            // refused at any hop.
            if (!allowRedirect || redirect >= MaxRedirects || response.Headers.Location is null)
                throw new InvalidLoopbackDestinationException();
            // A relative Location is resolved against the URI of the request that received the
            // redirect.
            destination = new Uri(request.RequestUri!, response.Headers.Location);
            // Only the scheme and authority of the target are validated, and always under the
            // Local location, because only local providers reach this point.
            if (!(await endpointPolicy.ValidateAsync(
                    destination.GetLeftPart(UriPartial.Authority), AiProviderLocation.Local, ct)
                .ConfigureAwait(false)).IsValid)
                throw new InvalidLoopbackDestinationException();
        }

        using HttpRequestMessage redirected = new(HttpMethod.Get, destination);
        // The follow-up is a new GET with no headers copied, so it carries no Authorization
        // header.
        return await SendWithRedirectValidationAsync(
            client, redirected, allowRedirect, redirect + 1, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 404 means the models route is missing, 401 and 403 mean authentication failed, and every
    /// other unsuccessful status counts as a connection problem.
    /// </summary>
    private static OpenAiCompatibleConfigurationFailure MapDiscoveryFailure(
        System.Net.HttpStatusCode statusCode) => statusCode switch
        {
            System.Net.HttpStatusCode.NotFound => OpenAiCompatibleConfigurationFailure.ModelDiscovery,
            System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden =>
                OpenAiCompatibleConfigurationFailure.Authentication,
            _ => OpenAiCompatibleConfigurationFailure.Connection
        };

    private void InvalidateVerificationOnAuthenticationFailure(HttpResponseMessage response)
    {
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized
            or System.Net.HttpStatusCode.Forbidden)
            authenticationFailed?.Invoke(response.RequestMessage?.Headers.Authorization?.Parameter);
    }

    /// <summary>
    /// Only 301, 302, 303, 307 and 308 count as redirects; 300 and 304 are returned as ordinary
    /// responses.
    /// </summary>
    private static bool IsRedirect(System.Net.HttpStatusCode statusCode) => statusCode is
        System.Net.HttpStatusCode.Moved or System.Net.HttpStatusCode.Redirect or
        System.Net.HttpStatusCode.RedirectMethod or
        System.Net.HttpStatusCode.TemporaryRedirect or
        System.Net.HttpStatusCode.PermanentRedirect;

    private Uri ApiUri(string relativePath)
    {
        bool endpointIsApiRoot = configuration.Endpoint.AbsolutePath
            .EndsWith("/v1/", StringComparison.OrdinalIgnoreCase);
        return new Uri(configuration.Endpoint,
            endpointIsApiRoot ? relativePath : "v1/" + relativePath);
    }

    private OpenAiCompatibleModelDiscoveryResult DiscoveryFailure(
        OpenAiCompatibleConfigurationFailure failure)
    {
        // The is-or pattern binds before &&, so fallback needs at least one configured id and
        // either a ModelDiscovery or an InvalidResponse failure.
        bool fallbackEligible = configuration.FallbackModelIds.Count > 0 &&
            failure is OpenAiCompatibleConfigurationFailure.ModelDiscovery or
                OpenAiCompatibleConfigurationFailure.InvalidResponse;
        // Example: a 404 with fallback ids ["m1"] returns one catalog-only descriptor and no
        // failure. A 401 with the same ids returns an empty list with Authentication.
        return fallbackEligible
            ? new OpenAiCompatibleModelDiscoveryResult(
                configuration.FallbackModelIds
                    .Select(modelId => DescribeModel(DescribeModel(modelId), configuration.ProviderId))
                    .ToArray(),
                OpenAiCompatibleConfigurationFailure.None)
            : new OpenAiCompatibleModelDiscoveryResult(
                Array.Empty<TextGenerationModelDescriptor>(),
                failure);
    }

    private async ValueTask<bool> AddAuthorizationAsync(
        HttpRequestMessage request,
        CancellationToken ct)
    {
        // Providers without a credential id are queried with no Authorization header.
        if (configuration.CredentialId is null)
            return true;
        // If the store is unavailable, its exception reaches the CredentialStore catch in
        // DiscoverModelsAsync.
        string? apiKey = await credentials.GetAsync(configuration.CredentialId, ct).ConfigureAwait(false);
        // Missing credentials are discoverable configuration state, not
        // transport failures.
        if (string.IsNullOrEmpty(apiKey))
            return false;
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        return true;
    }

    /// <summary>
    /// Carries no data; it only signals a refused redirect, which is caught and reported as
    /// InvalidEndpoint.
    /// </summary>
    private sealed class InvalidLoopbackDestinationException : Exception;
}

/// <summary>In-memory provider/model/fingerprint cache. Failures are intentionally never cached.</summary>
internal sealed class ProviderCompatibilityVerificationCache
{
    /// <summary>
    /// Guards every read and write, so the HashSet is never touched by two threads at once.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Membership depends on the equality of ProviderVerificationKey.
    /// </summary>
    private readonly HashSet<ProviderVerificationKey> _verified = [];

    public bool Contains(ProviderVerificationKey key)
    {
        lock (_gate)
            return _verified.Contains(key);
    }

    public void Record(ProviderVerificationKey key)
    {
        lock (_gate)
            _verified.Add(key);
    }

    public void Remove(ProviderVerificationKey key)
    {
        lock (_gate)
            _verified.Remove(key);
    }

    /// <summary>
    /// Matches provider ids ordinally, so ids that differ only by case are kept.
    /// </summary>
    public void RemoveProvider(string providerId)
    {
        lock (_gate)
            _verified.RemoveWhere(key => string.Equals(key.ProviderId, providerId, StringComparison.Ordinal));
    }

    /// <summary>
    /// The clear and the add run under one lock, so other callers never see the set empty between
    /// the two steps.
    /// </summary>
    public void RetainOnly(ProviderVerificationKey key)
    {
        lock (_gate)
        {
            _verified.Clear();
            _verified.Add(key);
        }
    }
}
