using System.Net;

namespace Core.Services.AI;

public sealed class SystemHostAddressResolver : IHostAddressResolver
{
  public async ValueTask<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken ct = default)
  {
    return await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
  }
}

public sealed record LoopbackEndpointValidationResult(bool IsValid, Uri? Endpoint);

/// <summary>
/// Validates user-configured AI Endpoints before an adapter sends an API key
/// or prompt anywhere. An Endpoint qualifies only when every resolved host
/// address is loopback.
/// </summary>
public sealed class LoopbackEndpointPolicy
{
  private readonly IHostAddressResolver _resolver;

  public LoopbackEndpointPolicy(IHostAddressResolver? resolver = null)
  {
    _resolver = resolver ?? new SystemHostAddressResolver();
  }

  internal IHostAddressResolver Resolver => _resolver;

  public async ValueTask<LoopbackEndpointValidationResult> ValidateAsync(
      string? endpoint,
      CancellationToken ct = default)
  {
    // Rejects anything beyond a bare http origin: no https, credentials, path, query or fragment,
    // and no backslashes or control characters that parsers could read differently.
    if (string.IsNullOrWhiteSpace(endpoint)
        || endpoint.Any(char.IsControl)
        || endpoint.Contains('\\')
        || !Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri)
        || !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrEmpty(uri.UserInfo)
        || uri.Port <= 0
        || uri.Port > ushort.MaxValue
        || uri.AbsolutePath != "/"
        || !string.IsNullOrEmpty(uri.Query)
        || !string.IsNullOrEmpty(uri.Fragment))
    {
      return new LoopbackEndpointValidationResult(false, null);
    }

    IReadOnlyList<IPAddress> addresses;
    try
    {
      // DnsSafeHost strips brackets from IPv6 literals so the resolver gets a plain address.
      addresses = await _resolver.ResolveAsync(uri.DnsSafeHost, ct).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (ct.IsCancellationRequested)
    {
      throw;
    }
    catch
    {
      return new LoopbackEndpointValidationResult(false, null);
    }

    // Every resolved address must be loopback. Otherwise a name that
    // resolves to one loopback address plus one remote address would route
    // prompts off the machine on half of all resolutions.
    if (addresses.Count == 0 || addresses.Any(address => !IPAddress.IsLoopback(address)))
    {
      return new LoopbackEndpointValidationResult(false, null);
    }

    // The endpoint is rebuilt from the parsed parts so callers receive a normalized root URI
    // instead of the raw string.
    UriBuilder builder = new(uri)
    {
      Path = "/",
      Query = string.Empty,
      Fragment = string.Empty
    };

    return new LoopbackEndpointValidationResult(true, builder.Uri);
  }
}
