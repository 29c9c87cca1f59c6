/*
 * Runs the chat-model configuration service against a fake local runtime, with no network
 * involved. ClientFactory gives the service HttpClients that all share one RuntimeHandler. The
 * handler records each request's method and path, then answers the model list, model details and
 * chat routes. Chat replies go back through TrickleStream one event per read, as a live stream
 * would. ConfigurationStore keeps the saved catalog in memory so the tests can check it after the
 * call. Each test builds its own handler and store, so the request log and the catalog start empty
 * every time.
 */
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
    /// <summary>
    /// The handler answers the details route only for this id, and the validation calls use it as
    /// well.
    /// </summary>
    private const string Model = "llama3.2:3b";

    [Fact]
    public async Task ValidateAndSave_LocalRuntime_ProbesTheModelAndSavesItWithItsWindow()
    {
        // With callsTools true, the forced-tool-choice probe gets a tool call back, so validation
        // can pass.
        var runtime = new RuntimeHandler(callsTools: true);
        var store = new ConfigurationStore();
        using var service = new OpenAiCompatibleConfigurationService(
            store, new LoopbackEndpointPolicy(), ExternalModelCapabilityCatalogReader.ReadBundled(), new ClientFactory(runtime));

        // This uses the first known local runtime, and the saved endpoint asserted below is the
        // one it produces.
        OpenAiCompatibleConfigurationResult result = await service.ValidateAndSaveAsync(LocalAiRuntimes.Known[0], Model);

        Assert.Equal(OpenAiCompatibleConfigurationFailure.None, result.Failure);
        OpenAiCompatibleConfiguration saved = Assert.Single(store.Catalog);
        Assert.Equal(Model, saved.ModelId);
        Assert.Equal(new Uri("http://127.0.0.1:11434/"), saved.Endpoint);
        // Ollama's own window (from /api/show) wins over the bundled catalog's 131072.
        Assert.Equal(6144, saved.ContextWindowTokens);
        // The readiness probes: a streamed reply, a stream cancelled midway, the forced tool call.
        Assert.Equal(3, runtime.Requests.Count(request => request == "POST /v1/chat/completions"));
    }

    [Fact]
    public async Task ValidateAndSave_ModelWithoutToolCalls_IsRefusedAndNotSaved()
    {
        var store = new ConfigurationStore();
        // With callsTools false, the chat route streams plain words even when a tool is forced, so
        // the tool probe fails.
        using var service = new OpenAiCompatibleConfigurationService(
            store, new LoopbackEndpointPolicy(), ExternalModelCapabilityCatalogReader.ReadBundled(),
            new ClientFactory(new RuntimeHandler(callsTools: false)));

        OpenAiCompatibleConfigurationResult result = await service.ValidateAndSaveAsync(LocalAiRuntimes.Known[0], Model);

        // The failure shows in the result, and nothing reaches the catalog.
        Assert.Equal(OpenAiCompatibleConfigurationFailure.Compatibility, result.Failure);
        Assert.Empty(store.Catalog);
    }

    [Fact]
    public async Task TestCloudSetup_WithoutACredentialStore_EndsInTheCredentialStoreFailure()
    {
        var runtime = new RuntimeHandler(callsTools: true);
        // The credential store is the unavailable one, so the cloud setup has to stop before it
        // asks for models, which the last assertion checks against the request log.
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
            // Any entry with the same identity is dropped before the new one is added, so saving a
            // configuration again leaves one entry, and that entry is the active one.
            _catalog.RemoveAll(configuration.HasSameIdentity);
            _catalog.Add(configuration);
            Configuration = configuration;
        }

        /// <summary>
        /// This removes only from the catalog and leaves Configuration as it was.
        /// </summary>
        public void Remove(OpenAiCompatibleConfiguration configuration) => _catalog.RemoveAll(configuration.HasSameIdentity);
    }

    private sealed class ClientFactory(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// With disposeHandler false, the shared handler and its request log stay usable after the
        /// service disposes each client it created.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }

    /// <summary>
    /// Ollama's routes for one model with a 6144-token window; the chat route streams the words of
    /// the request back one event at a time, or the required tool call when
    /// <paramref name="callsTools"/>.
    /// </summary>
    private sealed class RuntimeHandler(bool callsTools) : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            string route = $"{request.Method} {request.RequestUri!.AbsolutePath}";
            // The lock keeps the list whole if the service sends requests at the same time.
            lock (Requests)
                Requests.Add(route);
            // A GET has no content, so its body is null, and a routing guard that reads the body
            // then fails and returns 404 instead of throwing.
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
            // This is null unless the request forces a named tool through tool_choice.
            string? tool = request["tool_choice"]?["function"]?["name"]?.GetValue<string>();
            // The last message's content is split on spaces, and each word becomes its own content
            // event. For example, "say hello" gives two content events, then the stop event.
            string[] words = request["messages"]!.AsArray().Last()!["content"]!.ToString().Split(' ');
            var events = new List<string>();
            // Each event is one server-sent "data:" line ending in a blank line. finish becomes a
            // quoted string, or JSON null while the reply continues.
            void Event(string delta, string? finish) => events.Add(
                $$"""data: {"id":"c1","object":"chat.completion.chunk","created":0,"model":"{{Model}}","choices":[{"index":0,"delta":{{delta}},"finish_reason":{{(finish is null ? "null" : $"\"{finish}\"")}}}]}""" + "\n\n");
            if (tool is not null && callsTools)
            {
                // The arguments value is itself a JSON string holding {"ready":true}.
                Event($$$"""{"role":"assistant","tool_calls":[{"index":0,"id":"call_1","type":"function","function":{"name":"{{{tool}}}","arguments":"{\"ready\":true}"}}]}""", null);
                Event("{}", "tool_calls");
            }
            else
            {
                foreach (string word in words)
                    Event($$"""{"role":"assistant","content":"{{word}} "}""", null);
                Event("{}", "stop");
            }
            // The [DONE] marker ends the stream the way the client expects.
            events.Add("data: [DONE]\n\n");
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StreamContent(new TrickleStream(events)) { Headers = { { "Content-Type", "text/event-stream" } } },
            };
        }

        private static HttpResponseMessage Json(string json) =>
            new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }

    /// <summary>
    /// Hands out one event per read, the later ones after a pause, as a runtime generating tokens
    /// does; a read ends early when its token is cancelled.
    /// </summary>
    private sealed class TrickleStream(IEnumerable<string> events) : Stream
    {
        /// <summary>
        /// Every event is encoded to UTF-8 once, at construction, and reads then dequeue the bytes.
        /// </summary>
        private readonly Queue<byte[]> _events = new(events.Select(Encoding.UTF8.GetBytes));
        private bool _started;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            // An empty queue means the stream has ended, so the read returns 0.
            if (!_events.TryPeek(out byte[]? next))
                return 0;
            // The first read returns at once, and each later read waits 20 ms. Task.Delay throws
            // when ct is cancelled, which gives the midway-cancellation probe a read to interrupt.
            if (_started)
                await Task.Delay(20, ct);
            _started = true;
            // The read copies as much of the event as fits. For example, a 4096-byte buffer and a
            // 300-byte event copy all 300 bytes and remove that event.
            int count = Math.Min(buffer.Length, next.Length);
            next.AsSpan(0, count).CopyTo(buffer.Span);
            _events.Dequeue();
            if (count < next.Length)
                _events.Enqueue(next[count..]);
            return count;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        /// <summary>
        /// The synchronous Read blocks on the same path, so it gets the same pause and cancellation
        /// behaviour.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, default).GetAwaiter().GetResult();

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// The stream only moves forward and its length is unknown, so Length, Position and seeking
        /// throw.
        /// </summary>
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
