namespace Core.Services.AI;

using System.ClientModel;
using System.ClientModel.Primitives;
using System.Net.Http.Headers;
using Microsoft.Extensions.AI;
using OpenAI;
using OpenAI.Chat;

/// <summary>
/// Builds OpenAI-wire-protocol clients for a validated endpoint plus its discovered model.
/// Credentials resolve from the credential store at creation.
/// </summary>
sealed class OpenAiCompatibleChatClientFactory : IOpenAiCompatibleChatClientFactory
{
    /// <summary>
    /// Sent as the bearer value when no credential id is stored. The credentialless transport then
    /// removes the header.
    /// </summary>
    const string LocalPlaceholderCredential = "local-openai-compatible-endpoint";

    IHttpClientFactory _httpClientFactory;
    IAiCredentialStore _credentials;

    public OpenAiCompatibleChatClientFactory(IHttpClientFactory httpClientFactory, IAiCredentialStore credentials)
    {
        _httpClientFactory = httpClientFactory;
        _credentials = credentials;
    }

    public async ValueTask<IChatClient> CreateAsync(OpenAiCompatibleConfiguration configuration, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // A stored credential that resolves to null, empty or whitespace is treated the same as a
        // missing one.
        string? credential = configuration.CredentialId is { } credentialId
            ? await _credentials.GetAsync(credentialId, ct).ConfigureAwait(false)
            : LocalPlaceholderCredential; // A local service usually ignores this bearer value.

        if (string.IsNullOrWhiteSpace(credential))
        {
            // Callers get null rather than an exception when a configured credential cannot be
            // resolved.
            return null;
        }

        // Named HttpClient registrations let local and cloud traffic use different handler
        // settings.
        string transport = configuration.Location == AiProviderLocation.Local
            ? "openai-compatible-local"
            : "openai-compatible-cloud";
        // The HttpClient comes from the factory, which manages its handler lifetime, so this
        // method does not dispose it.
        HttpClient httpClient = _httpClientFactory.CreateClient(transport);

        // A configuration without a stored credential sends no Authorization header.
        HttpClientPipelineTransport pipelineTransport = configuration.CredentialId is null
            ? new CredentiallessHttpClientPipelineTransport(httpClient)
            : new HttpClientPipelineTransport(httpClient);

        OpenAIClientOptions options = new()
        {
            Endpoint = ApiEndpoint(configuration.Endpoint),

            // A local model may take minutes on the first request, so disable the SDK's network
            // timeout; the explicit user Stop is the cancellation boundary instead.
            NetworkTimeout = Timeout.InfiniteTimeSpan,

            // Keep this facade path from adding an invisible second retry layer around longer calls.
            RetryPolicy = new ClientRetryPolicy(maxRetries: 0),
            Transport = pipelineTransport
        };

        // ApiKeyCredential needs a non-empty value, so local configurations pass the placeholder
        // instead of null.
        return new ChatClient(configuration.ModelId, new ApiKeyCredential(credential), options).AsIChatClient();
    }

    internal static Uri ApiEndpoint(Uri endpoint)
    {
        // Trimming first makes "/x" and "/x/" produce the same result, and turns the root path "/"
        // into an empty string.
        string path = endpoint.AbsolutePath.TrimEnd('/');

        return new UriBuilder(endpoint)
        {
            // Add exactly one terminal "v1" and exactly one trailing slash after any nested prefix.
            Path = path.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
                ? path + "/"
                : path + "/v1/"
        }.Uri;
    }

    /// <summary>Omits the OpenAI API's standard bearer header for the keyless local service.</summary>
    sealed class CredentiallessHttpClientPipelineTransport(HttpClient client) : HttpClientPipelineTransport(client)
    {
        /// <summary>
        /// Runs for every request, clearing the header the SDK added from the placeholder
        /// credential.
        /// </summary>
        protected override void OnSendingRequest(PipelineMessage message, HttpRequestMessage httpRequest) =>
            httpRequest.Headers.Authorization = null;
    }
}
