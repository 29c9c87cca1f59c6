/*
 * Checks an OpenAI-compatible endpoint string and returns either a normalized URI or a rejection.
 * Local endpoints are handed entirely to the loopback policy. Other endpoints must pass syntax
 * checks as an HTTPS URI, and then their host is resolved through the injected resolver; the
 * endpoint is rejected if any resolved address is loopback or a wildcard. Every rejection yields
 * IsValid false with a null Endpoint, while cancellation requested by the caller propagates as an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Services.AI;

/// <summary>
/// Immutable endpoint-validation result. Endpoint is null when rejected.
/// </summary>
public sealed record OpenAiCompatibleEndpointValidationResult(
    bool IsValid,
    Uri? Endpoint);

/// <summary>
/// Validates local (restricted) and cloud (HTTPS) OpenAI-compatible endpoints.
/// Enforces fail-closed on every rejection path.
/// </summary>
public sealed class OpenAiCompatibleEndpointPolicy
{
    private readonly LoopbackEndpointPolicy _loopback;
    private readonly IHostAddressResolver _resolver;

    public OpenAiCompatibleEndpointPolicy(
        LoopbackEndpointPolicy loopback,
        IHostAddressResolver? resolver = null)
    {
        _loopback = loopback;
        // Without an explicit resolver, cloud lookups share the loopback policy's resolver.
        _resolver = resolver ?? _loopback.Resolver;
    }

    /// <summary>
    /// This returns the loopback policy's resolver, not _resolver, so the two can differ when a
    /// resolver was passed in.
    /// </summary>
    internal IHostAddressResolver LoopbackResolver => _loopback.Resolver;

    public async ValueTask<OpenAiCompatibleEndpointValidationResult> ValidateAsync(
        string endpoint,
        AiProviderLocation location,
        CancellationToken ct = default)
    {
        // Local endpoints bypass every cloud check below, and the loopback result is copied field
        // by field into this record.
        if (location == AiProviderLocation.Local)
        {
            var local = await _loopback
                .ValidateAsync(endpoint, ct)
                .ConfigureAwait(false);
            return new OpenAiCompatibleEndpointValidationResult(
                local.IsValid,
                local.Endpoint);
        }

        if (string.IsNullOrWhiteSpace(endpoint)
            || endpoint.Any(char.IsControl)
            || endpoint.Contains('\\')
            || !Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri)
            || !string.Equals(
                uri.Scheme,
                Uri.UriSchemeHttps,
                StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || uri.Port is <= 0 or > 65535
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            return new OpenAiCompatibleEndpointValidationResult(false, null);
        }

        IReadOnlyList<IPAddress> addresses;
        try
        {
            addresses = await _resolver
                .ResolveAsync(uri.DnsSafeHost, ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation from the caller's token is rethrown; any other resolver failure,
            // including cancellation from another source, becomes a rejection.
            throw;
        }
        catch
        {
            return new OpenAiCompatibleEndpointValidationResult(false, null);
        }

        // An empty lookup rejects, and so does a single disallowed address among several.
        if (addresses.Count == 0 || addresses.Any(IsDisallowedCloudAddress))
        {
            return new OpenAiCompatibleEndpointValidationResult(false, null);
        }

        // The path ends up with exactly one trailing slash: "/v1" and "/v1//" both become "/v1/",
        // and a root path stays "/".
        var normalized = new UriBuilder(uri)
        {
            Path = uri.AbsolutePath.TrimEnd('/') + "/",
            Query = string.Empty,
            Fragment = string.Empty
        }.Uri;
        return new OpenAiCompatibleEndpointValidationResult(true, normalized);
    }

    private static bool IsDisallowedCloudAddress(IPAddress address)
    {
        // Loopback and wildcard (:: / 0.0.0.0) are always prohibited for cloud.
        return IPAddress.IsLoopback(address)
            || address.Equals(IPAddress.Any)
            || address.Equals(IPAddress.IPv6Any);
    }
}
