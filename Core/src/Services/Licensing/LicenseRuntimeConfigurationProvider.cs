/*
 * Loads licensing runtime settings from an injected source and checks them before use, returning
 * null instead of throwing when loading or checking fails. LoadAsync awaits the source, then runs
 * Validate, which rejects an undefined backend contract, blank or repeated policy ids, endpoints
 * that are not absolute http or https URIs, a backend URI with a query or fragment, and a public
 * key that is blank or fails to import.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Core.Services.Licensing;

internal sealed class LicenseRuntimeConfigurationProvider : ILicenseRuntimeConfigurationProvider
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private ILicenseRuntimeConfigurationSource _source;
    public LicenseRuntimeConfigurationProvider(ILicenseRuntimeConfigurationSource source) { _source = source; }
    public async Task<LicenseRuntimeConfiguration?> LoadAsync(CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(_source, "source");
        // Cancellation passes through to the caller, while any other failure from the source or
        // from Validate is logged and becomes a null result.
        try
        {
            var configuration = await _source.LoadAsync(ct);
            Validate(configuration);
            return configuration;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception type name is logged, not its message.
            Log.Error("Licensing configuration is unavailable; exceptionType={0}", ex.GetType().Name);
            return null;
        }
    }

    private static void Validate(LicenseRuntimeConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));
        ArgumentNullException.ThrowIfNull(configuration.Endpoints, "configuration.Endpoints");
        // All three policy ids must be non-blank and pairwise distinct; for example, a paid id
        // equal to the trial id is rejected.
        if (!Enum.IsDefined(configuration.BackendContract) || string.IsNullOrWhiteSpace(configuration.PaidPolicyId) || string.IsNullOrWhiteSpace(configuration.TrialPolicyId)
                || string.IsNullOrWhiteSpace(configuration.BusinessPolicyId)
                || configuration.PaidPolicyId == configuration.TrialPolicyId || configuration.BusinessPolicyId == configuration.PaidPolicyId || configuration.BusinessPolicyId == configuration.TrialPolicyId)
            throw new InvalidDataException("The licensing contract or policy binding is invalid.");
        RequireAbsoluteEndpoint(configuration.Endpoints.CheckoutEndpoint, "checkout");
        RequireAbsoluteEndpoint(configuration.Endpoints.KeygenEndpoint, "Keygen");
        RequireAbsoluteEndpoint(configuration.Endpoints.BackendEndpoint, "backend");
        if (configuration.BackendEndpoint.Query.Length != 0 || configuration.BackendEndpoint.Fragment.Length != 0)
            throw new InvalidDataException("The licensing backend must not contain a query or fragment.");
        if (string.IsNullOrWhiteSpace(configuration.PublicKeyPem))
            throw new InvalidDataException("The licensing public key is missing.");
        // The key is imported only to prove that it can be, and the imported anchor is disposed
        // when Validate returns.
        using var trustAnchor = LicenseTrustAnchor.ImportPublicP256(configuration.PublicKeyPem);
    }

    private static void RequireAbsoluteEndpoint(Uri endpoint, string name)
    {
        // IsAbsoluteUri is tested first because reading Scheme on a relative Uri throws
        // InvalidOperationException.
        if (!endpoint.IsAbsoluteUri || (endpoint.Scheme != Uri.UriSchemeHttps && endpoint.Scheme != Uri.UriSchemeHttp))
            throw new InvalidDataException(string.Concat("The licensing ", name, " endpoint is invalid."));
    }
}
