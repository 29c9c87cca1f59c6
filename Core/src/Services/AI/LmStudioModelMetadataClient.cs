/*
 * Fetches a local server's model list over HTTP and turns it into a map from model id to
 * context-window token count. GetContextWindowsAsync sends a GET to "/api/v0/models", which
 * replaces any path the endpoint has because the relative path starts with a slash. It parses the
 * "data" array and keeps each entry that ReadContext accepts. Every failure other than caller
 * cancellation yields an empty dictionary with ordinal keys.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace Core.Services.AI;

/// <summary>
/// Reads LM Studio's current serving-window metadata.
/// </summary>
/// <remarks>
/// OpenAI-compatible chat endpoints identify models but do not always share this application's
/// context-window vocabulary. LM Studio's v0 model list calls the serving window
/// "max_context_length", so isolating the parsing here keeps the provider neutral.
/// </remarks>
internal sealed class LmStudioModelMetadataClient
{
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly TimeSpan _timeout;

    public LmStudioModelMetadataClient(
        IHttpClientFactory httpClientFactory,
        TimeSpan? timeout = null)
    {
        _httpClientFactory = httpClientFactory;
        // A null timeout falls back to the five-second default.
        _timeout = timeout ?? DefaultTimeout;
    }

    public async ValueTask<IReadOnlyDictionary<string, int>> GetContextWindowsAsync(
        Uri endpoint,
        CancellationToken ct)
    {
        try
        {
            using CancellationTokenSource timeoutCts =
                CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout cancels only the linked source, so the caller's ct stays uncancelled,
            // and the catch filter below can tell a timeout apart from caller cancellation.
            timeoutCts.CancelAfter(_timeout);
            CancellationToken token = timeoutCts.Token;

            using HttpClient client = _httpClientFactory.CreateClient("openai-compatible-local");
            using HttpRequestMessage request = new(HttpMethod.Get, new Uri(endpoint, "/api/v0/models"));
            using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return Empty();

            await using Stream content = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using JsonDocument document = await JsonDocument.ParseAsync(content, cancellationToken: token).ConfigureAwait(false);

            // An id that appears more than once is dropped entirely: entries a/4096, a/8192 and
            // b/2048 give only {b: 2048}. If "data" is missing or is not an array, the exception
            // goes to the catch below.
            return document.RootElement
                .GetProperty("data")
                .EnumerateArray()
                .Select(ReadContext)
                .OfType<ModelContext>()
                .GroupBy(model => model.ModelId, StringComparer.Ordinal)
                .Where(group => group.Count() == 1)
                .ToDictionary(
                    group => group.Key,
                    group => group.Single().ContextWindowTokens,
                    StringComparer.Ordinal);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only caller cancellation propagates; a timeout falls through to the general catch
            // and returns empty.
            throw;
        }
        catch
        {
            return Empty();
        }
    }

    private static ModelContext? ReadContext(JsonElement model)
    {
        // A fractional window such as 4096.5 fails TryGetInt32. Zero or negative windows are also
        // rejected.
        if (model.ValueKind != JsonValueKind.Object ||
            !model.TryGetProperty("id", out JsonElement id) ||
            id.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(id.GetString()) ||
            !model.TryGetProperty("max_context_length", out JsonElement window) ||
            window.ValueKind != JsonValueKind.Number ||
            !window.TryGetInt32(out int contextWindowTokens) ||
            contextWindowTokens <= 0)
        {
            return null;
        }

        return new ModelContext(id.GetString()!, contextWindowTokens);
    }

    private static IReadOnlyDictionary<string, int> Empty() =>
        new Dictionary<string, int>(StringComparer.Ordinal);

    private sealed record ModelContext(string ModelId, int ContextWindowTokens);
}
