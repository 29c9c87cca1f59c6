/*
 * Finds which local AI runtimes are responding and which models each one serves. DetectAsync first
 * fetches the online capability catalog once. It then probes every configured runtime in parallel
 * and hands each probe the same catalog, which is null if the fetch failed. Each probe runs an
 * OpenAI-compatible model discovery against the runtime's endpoint, passing along the loopback
 * policy and the static catalog, and adds native context-window metadata for LM Studio. Runtimes
 * whose discovery fails or times out yield null and are filtered out of the result.
 */
using System.Net.Http;
using System.Text.Json;

namespace Core.Services.AI;

/// <summary>
/// Probes the known local AI runtimes on the loopback interface concurrently.
/// Each probe runs under its own short timeout, so a down or unreachable
/// runtime simply drops out of the result instead of stalling the rest.
/// </summary>
public sealed class LocalAiRuntimeDetector : ILocalAiRuntimeDetector
{
  public static readonly TimeSpan DefaultModelDiscoveryTimeout = TimeSpan.FromSeconds(3);
  public static readonly TimeSpan DefaultNativeMetadataTimeout = TimeSpan.FromSeconds(3);

  private readonly LoopbackEndpointPolicy _endpointPolicy;
  private readonly ExternalModelCapabilityCatalog _modelCatalog;
  private readonly IHttpClientFactory _httpClientFactory;
  private readonly IReadOnlyList<LocalAiRuntime> _runtimes;
  private readonly TimeSpan _modelDiscoveryTimeout;
  private readonly LmStudioModelMetadataClient _lmStudioModelMetadataClient;
  private readonly ModelsDevCapabilityCatalogClient _modelsDevCatalogClient;

  public LocalAiRuntimeDetector(
      LoopbackEndpointPolicy endpointPolicy,
      ExternalModelCapabilityCatalog modelCatalog,
      IHttpClientFactory httpClientFactory,
      IReadOnlyList<LocalAiRuntime>? runtimes = null,
      TimeSpan? modelDiscoveryTimeout = null,
      TimeSpan? nativeMetadataTimeout = null,
      Uri? modelsDevEndpoint = null,
      TimeSpan? modelsDevTimeout = null)
  {
    _endpointPolicy = endpointPolicy;
    _modelCatalog = modelCatalog;
    _httpClientFactory = httpClientFactory;
    // With no list supplied, every runtime in LocalAiRuntimes.Known is probed; an empty list makes
    // DetectAsync return an empty result.
    _runtimes = runtimes ?? LocalAiRuntimes.Known;
    _modelDiscoveryTimeout = modelDiscoveryTimeout ?? DefaultModelDiscoveryTimeout;
    _lmStudioModelMetadataClient = new LmStudioModelMetadataClient(
        httpClientFactory,
        nativeMetadataTimeout ?? DefaultNativeMetadataTimeout);
    _modelsDevCatalogClient = new ModelsDevCapabilityCatalogClient(
        httpClientFactory,
        modelsDevEndpoint,
        modelsDevTimeout);
  }

  public async ValueTask<IReadOnlyList<DetectedLocalAiRuntime>> DetectAsync(CancellationToken ct = default)
  {
    // The catalog fetch finishes before any probe starts, so its time adds to total detection
    // time; a null catalog still lets every probe run.
    var liveCatalog = await _modelsDevCatalogClient.FetchAsync(ct).ConfigureAwait(false);

    DetectedLocalAiRuntime?[] probes = await Task.WhenAll(
        _runtimes.Select(runtime => ProbeAsync(runtime, liveCatalog, ct))).ConfigureAwait(false);

    // Task.WhenAll keeps the order of _runtimes, so the runtimes that answered come back in
    // configured order with the nulls dropped.
    return [.. probes.OfType<DetectedLocalAiRuntime>()];
  }

  private async Task<DetectedLocalAiRuntime?> ProbeAsync(
      LocalAiRuntime runtime,
      ModelsDevCapabilityCatalog? liveCatalog,
      CancellationToken ct)
  {
    try
    {
      // This metadata call runs before the discovery timeout below is created, so
      // _modelDiscoveryTimeout does not bound it.
      IReadOnlyDictionary<string, int>? contextWindows = runtime.Kind == LocalAiRuntimeKind.LmStudio
          ? await _lmStudioModelMetadataClient.GetContextWindowsAsync(runtime.Endpoint, ct).ConfigureAwait(false)
          : null;
      // Linking to ct lets either the caller or the discovery timeout cancel; the catch filter
      // tells them apart by checking ct, so caller cancellation still propagates.
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
      timeout.CancelAfter(_modelDiscoveryTimeout);

      var discovery = new OpenAiCompatibleModelDiscovery(
          new OpenAiCompatibleConfiguration(runtime.Endpoint, string.Empty),
          _endpointPolicy,
          _modelCatalog,
          _httpClientFactory,
          liveCatalog,
          contextWindows);
      OpenAiCompatibleModelDiscoveryResult result = await discovery.DiscoverModelsAsync(timeout.Token).ConfigureAwait(false);
      // A discovery that reports failure counts as the runtime being absent, the same as a
      // timeout.
      if (!result.IsSuccess)
      {
        return null;
      }

      return new DetectedLocalAiRuntime(runtime, result.Models);
    }
    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
    {
      // The per-runtime timeout elapsed — treat it like "runtime not
      // running" rather than aborting detection for the other runtimes.
      return null;
    }
  }
}
