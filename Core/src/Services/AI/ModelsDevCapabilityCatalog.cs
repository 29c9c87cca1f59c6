/*
 * Downloads an online model capability catalog and parses it into context and output token limits
 * per provider and model. ModelsDevCapabilityCatalogClient sends one GET under a linked timeout
 * and streams the response into the reader. Any failure along the way, except caller cancellation,
 * becomes a null catalog. The reader is all-or-nothing: a single malformed provider or model entry
 * discards the whole document. The resulting catalog answers lookups either by provider and model
 * id together, or by model id alone when exactly one entry has it.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Core.Services.AI;

internal sealed class ModelsDevCapabilityCatalogClient
{
  private static readonly Uri DefaultCatalogUri = new("https://models.dev/api.json");
  private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

  private readonly IHttpClientFactory _httpClientFactory;
  private readonly Uri _catalogUri;
  private readonly TimeSpan _timeout;

  public ModelsDevCapabilityCatalogClient(
      IHttpClientFactory httpClientFactory,
      Uri? catalogUri = null,
      TimeSpan? timeout = null)
  {
    ArgumentNullException.ThrowIfNull(httpClientFactory);
    _httpClientFactory = httpClientFactory;
    // A null catalogUri or timeout falls back to the built-in catalog address and a five-second
    // limit.
    _catalogUri = catalogUri ?? DefaultCatalogUri;
    _timeout = timeout ?? DefaultTimeout;
  }

  public async ValueTask<ModelsDevCapabilityCatalog?> FetchAsync(CancellationToken ct)
  {
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
    // The same token goes to the send, the body stream and the JSON parse, so this one limit
    // covers the whole request including parsing.
    timeout.CancelAfter(_timeout);

    try
    {
      using var request = new HttpRequestMessage(HttpMethod.Get, _catalogUri);
      request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

      using var client = _httpClientFactory.CreateClient("models-dev-capabilities");
      using HttpResponseMessage response = await client.SendAsync(
          request,
          HttpCompletionOption.ResponseHeadersRead,
          timeout.Token).ConfigureAwait(false);
      // Any non-success status yields null instead of throwing.
      if (!response.IsSuccessStatusCode)
      {
        return null;
      }

      await using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
      return await ModelsDevCapabilityCatalogReader.ReadAsync(stream, timeout.Token).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
    {
      // Only the internal timeout lands here; caller cancellation is rethrown because the filter
      // checks ct.
      return null;
    }
    catch (Exception exception) when (
        exception is HttpRequestException
        || exception is IOException
        || exception is JsonException)
    {
      // Network, stream and malformed-JSON failures all degrade to no catalog; other exception
      // types propagate to the caller.
      return null;
    }
  }
}

internal static class ModelsDevCapabilityCatalogReader
{
  public static async ValueTask<ModelsDevCapabilityCatalog?> ReadAsync(Stream stream, CancellationToken ct)
  {
    using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
    // A root that is an array, string or any other non-object is rejected outright.
    if (document.RootElement.ValueKind != JsonValueKind.Object)
    {
      return null;
    }

    var models = new List<ModelsDevCapability>();
    var providerIds = new HashSet<string>(StringComparer.Ordinal);
    foreach (JsonProperty provider in document.RootElement.EnumerateObject())
    {
      // Any bad provider entry aborts parsing and returns null for the entire catalog: a repeated
      // key, a blank key, a non-object value, an id that does not match the key exactly, or a
      // missing or non-object models member.
      if (!providerIds.Add(provider.Name)
          || string.IsNullOrWhiteSpace(provider.Name)
          || provider.Value.ValueKind != JsonValueKind.Object
          || !HasExactId(provider.Value, provider.Name)
          || !provider.Value.TryGetProperty("models", out JsonElement modelsElement)
          || modelsElement.ValueKind != JsonValueKind.Object)
      {
        return null;
      }

      var modelIds = new HashSet<string>(StringComparer.Ordinal);
      foreach (JsonProperty modelProperty in modelsElement.EnumerateObject())
      {
        // Model entries follow the same rules within their provider, so each provider and model id
        // pair is unique across the catalog, which Find relies on.
        if (!modelIds.Add(modelProperty.Name)
            || string.IsNullOrWhiteSpace(modelProperty.Name)
            || modelProperty.Value.ValueKind != JsonValueKind.Object
            || !HasExactId(modelProperty.Value, modelProperty.Name))
        {
          return null;
        }

        // A missing or non-object limit leaves both token counts null without rejecting the model.
        bool hasLimit = modelProperty.Value.TryGetProperty("limit", out JsonElement limit)
            && limit.ValueKind == JsonValueKind.Object;
        int? contextWindowTokens = hasLimit ? ReadPositiveInteger(limit, "context") : null;
        int? maxOutputTokens = hasLimit ? ReadPositiveInteger(limit, "output") : null;
        models.Add(new ModelsDevCapability(
            provider.Name,
            modelProperty.Name,
            contextWindowTokens,
            maxOutputTokens));
      }
    }

    // A well-formed document with no models, such as one whose providers all have empty models
    // objects, still yields null.
    return models.Count == 0 ? null : new ModelsDevCapabilityCatalog(models);
  }

  private static bool HasExactId(JsonElement value, string expected)
  {
    // The comparison is ordinal and case-sensitive, so an id of "GPT" under the key "gpt" fails
    // and rejects the document.
    return value.TryGetProperty("id", out JsonElement id)
        && id.ValueKind == JsonValueKind.String
        && string.Equals(id.GetString(), expected, StringComparison.Ordinal);
  }

  private static int? ReadPositiveInteger(JsonElement value, string propertyName)
  {
    // Only whole numbers from 1 to Int32.MaxValue survive. For example, 128000 is kept, 0 or -5
    // gives null, 4096.5 fails TryGetInt32, and 3000000000 overflows Int32 and also gives null.
    return value.TryGetProperty(propertyName, out JsonElement number)
        && number.ValueKind == JsonValueKind.Number
        && number.TryGetInt32(out int result)
        && result > 0
        ? result
        : null;
  }
}

internal sealed record ModelsDevCapability(
    string ProviderId,
    string ModelId,
    int? ContextWindowTokens,
    int? MaxOutputTokens);

public sealed class ModelsDevCapabilityCatalog
{
  private readonly IReadOnlyList<ModelsDevCapability> _models;

  internal ModelsDevCapabilityCatalog(IReadOnlyList<ModelsDevCapability> models)
  {
    _models = models;
  }

  internal ModelsDevCapability? Find(string providerId, string modelId)
  {
    // SingleOrDefault throws on two matches, but the reader's uniqueness checks leave at most one
    // entry per provider and model pair in catalogs it builds.
    return _models.SingleOrDefault(model =>
        string.Equals(model.ProviderId, providerId, StringComparison.Ordinal)
        && string.Equals(model.ModelId, modelId, StringComparison.Ordinal));
  }

  internal ModelsDevCapability? FindUniqueByModelId(string modelId)
  {
    // Take(2) stops scanning at the second match, which is enough to tell unique from ambiguous: a
    // model id listed by two providers returns null rather than either entry.
    ModelsDevCapability[] matches = _models
        .Where(model => string.Equals(model.ModelId, modelId, StringComparison.Ordinal))
        .Take(2)
        .ToArray();
    return matches.Length == 1 ? matches[0] : null;
  }
}
