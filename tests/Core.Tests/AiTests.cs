using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Core.Services.AI;
using Xunit;

namespace Core.Tests;

/// <summary>
/// The chat-model configuration service against a local runtime's routes, answered by the test's
/// own HTTP handler in the manner of stubs/LocalAiRuntime.
/// </summary>
public sealed class AiTests
{
    private const string Model = "llama3.2:3b";

    [Fact]
    public async Task ValidateAndSave_LocalRuntime_ProbesTheModelAndSavesItWithItsWindow()
    {
        var runtime = new RuntimeHandler(callsTools: true);
        var store = new ConfigurationStore();
        using var service = new OpenAiCompatibleConfigurationService(
            store, new LoopbackEndpointPolicy(), ExternalModelCapabilityCatalogReader.ReadBundled(), new ClientFactory(runtime));

        OpenAiCompatibleConfigurationResult result = await service.ValidateAndSaveAsync(LocalAiRuntimes.Known[0], Model);

        Assert.Equal(OpenAiCompatibleConfigurationFailure.None, result.Failure);
        OpenAiCompatibleConfiguration saved = Assert.Single(store.Catalog);
        Assert.Equal(Model, saved.ModelId);
        Assert.Equal(new Uri("http://127.0.0.1:11434/"), saved.Endpoint);
        // Ollama's own window (from /api/show) wins over the bundled catalog's 131072.
        Assert.Equal(6144, saved.ContextWindowTokens);
        Assert.Equal(2, runtime.Requests.Count(request => request == "POST /v1/chat/completions"));
    }

    [Fact]
    public async Task ValidateAndSave_ModelWithoutToolCalls_IsRefusedAndNotSaved()
    {
        var store = new ConfigurationStore();
        using var service = new OpenAiCompatibleConfigurationService(
            store, new LoopbackEndpointPolicy(), ExternalModelCapabilityCatalogReader.ReadBundled(),
            new ClientFactory(new RuntimeHandler(callsTools: false)));

        OpenAiCompatibleConfigurationResult result = await service.ValidateAndSaveAsync(LocalAiRuntimes.Known[0], Model);

        Assert.Equal(OpenAiCompatibleConfigurationFailure.Compatibility, result.Failure);
        Assert.Empty(store.Catalog);
    }

    [Fact]
    public async Task TestCloudSetup_WithoutACredentialStore_EndsInTheCredentialStoreFailure()
    {
        var runtime = new RuntimeHandler(callsTools: true);
        using var service = new OpenAiCompatibleConfigurationService(
            new ConfigurationStore(),
            new OpenAiCompatibleEndpointPolicy(new LoopbackEndpointPolicy()),
            ExternalModelCapabilityCatalogReader.ReadBundled(),
            UnavailableAiCredentialStore.Instance,
            new ClientFactory(runtime));

        OpenAiCompatibleModelDiscoveryResult result = await service.TestCloudSetupAsync(
            new CloudAiProviderSetup("openai", "https://api.openai.com/v1/", "sk-test-key", true));

        Assert.Equal(OpenAiCompatibleConfigurationFailure.CredentialStore, result.Failure);
        Assert.DoesNotContain(runtime.Requests, request => request.Contains("/v1/models"));
    }

    private sealed class ConfigurationStore : IAiProviderConfigurationStore
    {
        private readonly List<OpenAiCompatibleConfiguration> _catalog = [];

        public OpenAiCompatibleConfiguration Configuration { get; set; } = null!;

        public IReadOnlyList<OpenAiCompatibleConfiguration> Catalog => _catalog;

        public void AddOrActivate(OpenAiCompatibleConfiguration configuration)
        {
            _catalog.RemoveAll(configuration.HasSameIdentity);
            _catalog.Add(configuration);
            Configuration = configuration;
        }

        public void Remove(OpenAiCompatibleConfiguration configuration) => _catalog.RemoveAll(configuration.HasSameIdentity);
    }

    private sealed class ClientFactory(HttpMessageHandler handler) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }

    /// <summary>
    /// Ollama's routes for one model with a 6144-token window; the chat route streams the first
    /// word of the request back, or the required tool call when <paramref name="callsTools"/>.
    /// </summary>
    private sealed class RuntimeHandler(bool callsTools) : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            string route = $"{request.Method} {request.RequestUri!.AbsolutePath}";
            lock (Requests)
                Requests.Add(route);
            JsonNode? body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
            return route switch
            {
                "GET /v1/models" => Json("""{"object":"list","data":[{"id":"llama3.2:3b","object":"model","owned_by":"library"}]}"""),
                "POST /api/show" when body?["model"]?.GetValue<string>() == Model =>
                    Json("""{"model_info":{"general.architecture":"llama","llama.context_length":6144}}"""),
                "POST /v1/chat/completions" => Chat(body!),
                _ => new HttpResponseMessage(HttpStatusCode.NotFound),
            };
        }

        private HttpResponseMessage Chat(JsonNode request)
        {
            string? tool = request["tool_choice"]?["function"]?["name"]?.GetValue<string>();
            string reply = request["messages"]!.AsArray().Last()!["content"]!.ToString().Split(' ')[0];
            var events = new StringBuilder();
            void Event(string delta, string? finish) => events.Append(
                $$"""data: {"id":"c1","object":"chat.completion.chunk","created":0,"model":"{{Model}}","choices":[{"index":0,"delta":{{delta}},"finish_reason":{{(finish is null ? "null" : $"\"{finish}\"")}}}]}""" + "\n\n");
            if (tool is not null && callsTools)
            {
                Event($$"""{"role":"assistant","tool_calls":[{"index":0,"id":"call_1","type":"function","function":{"name":"{{tool}}","arguments":"{\"ready\":true}"}}]}""", null);
                Event("{}", "tool_calls");
            }
            else
            {
                Event($$"""{"role":"assistant","content":"{{reply}}"}""", null);
                Event("{}", "stop");
            }
            events.Append("data: [DONE]\n\n");
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(events.ToString(), Encoding.UTF8, "text/event-stream"),
            };
        }

        private static HttpResponseMessage Json(string json) =>
            new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }
}
