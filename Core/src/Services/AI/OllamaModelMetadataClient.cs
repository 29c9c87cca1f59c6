using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Core.Services.AI;

/// <summary>
/// Reads the context window of one Ollama model.
/// </summary>
/// <remarks>
/// Ollama's OpenAI-compatible model list carries no window, so it is read from the native
/// <c>POST /api/show</c> route: the <c>num_ctx</c> the model is served with when its parameters
/// set one, else the <c>&lt;architecture&gt;.context_length</c> of its model info.
/// </remarks>
internal sealed class OllamaModelMetadataClient
{
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly TimeSpan _timeout;

    public OllamaModelMetadataClient(
        IHttpClientFactory httpClientFactory,
        TimeSpan? timeout = null)
    {
        _httpClientFactory = httpClientFactory;
        // A null timeout falls back to the five-second default.
        _timeout = timeout ?? DefaultTimeout;
    }

    /// <summary>
    /// The model's context window in tokens, or null when Ollama does not answer or reports none.
    /// </summary>
    public async ValueTask<int?> GetContextWindowAsync(
        Uri endpoint,
        string modelId,
        CancellationToken ct)
    {
        try
        {
            using CancellationTokenSource timeoutCts =
                CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout is linked to the caller's token, so either source can stop the request.
            timeoutCts.CancelAfter(_timeout);
            CancellationToken token = timeoutCts.Token;

            using HttpClient client = _httpClientFactory.CreateClient("openai-compatible-local");
            using HttpRequestMessage request = new(HttpMethod.Post, new Uri(endpoint, "/api/show"))
            {
                Content = JsonContent.Create(new Dictionary<string, string> { ["model"] = modelId }),
            };
            using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return null;

            await using Stream content = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using JsonDocument document = await JsonDocument.ParseAsync(content, cancellationToken: token).ConfigureAwait(false);
            return ServedWindow(document.RootElement) ?? NativeWindow(document.RootElement);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // Any other failure, such as a network error or unexpected JSON, means no window.
            return null;
        }
    }

    /// <summary>
    /// The <c>num_ctx</c> line of the model's parameters text, such as "num_ctx 8192".
    /// </summary>
    private static int? ServedWindow(JsonElement show)
    {
        if (!show.TryGetProperty("parameters", out JsonElement parameters) ||
            parameters.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        foreach (string line in parameters.GetString()!.Split('\n'))
        {
            string[] parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts is ["num_ctx", var value] &&
                int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int window) &&
                window > 0)
            {
                return window;
            }
        }

        return null;
    }

    private static int? NativeWindow(JsonElement show)
    {
        if (!show.TryGetProperty("model_info", out JsonElement info) ||
            info.ValueKind != JsonValueKind.Object ||
            !info.TryGetProperty("general.architecture", out JsonElement architecture) ||
            architecture.ValueKind != JsonValueKind.String ||
            !info.TryGetProperty(architecture.GetString() + ".context_length", out JsonElement window) ||
            window.ValueKind != JsonValueKind.Number ||
            !window.TryGetInt32(out int tokens) ||
            tokens <= 0)
        {
            return null;
        }

        return tokens;
    }
}
