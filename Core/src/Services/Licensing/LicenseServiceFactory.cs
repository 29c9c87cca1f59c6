/*
 * Builds a LicenseService from a machine identity source, a runtime configuration provider and an
 * optional HTTP client factory. Every public overload funnels into CreateAsyncCore, and the first
 * two supply a provider built over BuildLicenseRuntimeConfigurationSource. CreateAsyncCore loads
 * the configuration. When nothing loads, it returns a service in the Free state. Otherwise it
 * takes the HTTP factory from Splat's Locator if none was passed, then hands off to
 * CreateFromConfiguration, which wires the local store, the optional proof validator and the
 * Keygen transport. Services read from Locator must be registered before these calls run.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Core.Platform;
using NLog;
using Splat;

namespace Core.Services.Licensing;

internal static class LicenseServiceFactory
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// No HTTP factory is passed here, so one is resolved from Locator only if configuration loads;
    /// a null identity source is rejected later in CreateAsyncCore.
    /// </summary>
    public static Task<LicenseService> CreateAsync(
        IPlatformMachineIdentitySource machineIdentitySource,
        CancellationToken ct = default)
        => CreateAsyncCore(
            machineIdentitySource,
            new LicenseRuntimeConfigurationProvider(new BuildLicenseRuntimeConfigurationSource()),
            null,
            ct);

    public static Task<LicenseService> CreateAsync(
        IPlatformMachineIdentitySource machineIdentitySource,
        IHttpClientFactory httpClientFactory,
        CancellationToken ct = default)
    {
        // The factory is checked here because CreateAsyncCore replaces a null factory with the
        // Locator one, which would silently ignore a caller's explicit null.
        ArgumentNullException.ThrowIfNull(machineIdentitySource);
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        return CreateAsyncCore(
            machineIdentitySource,
            new LicenseRuntimeConfigurationProvider(new BuildLicenseRuntimeConfigurationSource()),
            httpClientFactory,
            ct);
    }

    public static Task<LicenseService> CreateAsync(
        IPlatformMachineIdentitySource machineIdentitySource,
        ILicenseRuntimeConfigurationProvider configurationProvider,
        CancellationToken ct = default)
        => CreateAsyncCore(machineIdentitySource, configurationProvider, null, ct);

    public static Task<LicenseService> CreateAsync(
        IPlatformMachineIdentitySource machineIdentitySource,
        IHttpClientFactory httpClientFactory,
        ILicenseRuntimeConfigurationProvider configurationProvider,
        CancellationToken ct = default)
    {
        // Only the factory is checked here, for the same reason as the other overload; the other
        // arguments are checked in CreateAsyncCore.
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        return CreateAsyncCore(machineIdentitySource, configurationProvider, httpClientFactory, ct);
    }

    private static async Task<LicenseService> CreateAsyncCore(
        IPlatformMachineIdentitySource machineIdentitySource,
        ILicenseRuntimeConfigurationProvider configurationProvider,
        IHttpClientFactory? httpClientFactory,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(machineIdentitySource);
        ArgumentNullException.ThrowIfNull(configurationProvider);
        var configuration = await configurationProvider.LoadAsync(ct);
        // A null configuration is not treated as an error. The Free-state service is returned
        // before the HTTP factory is resolved, so a missing Locator registration does not surface
        // on this path.
        if (configuration is null)
        {
            Log.Warn(
                "Licensing remains unavailable because runtime configuration did not load");
            return new LicenseService(LicenseState.Free);
        }

        // This throws InvalidOperationException when no IHttpClientFactory is registered in
        // Locator.
        httpClientFactory ??= ResolveHttpClientFactory();
        return CreateFromConfiguration(
            new MachineFingerprintProvider(machineIdentitySource),
            httpClientFactory,
            configuration);
    }

    private static LicenseService CreateFromConfiguration(
        IMachineFingerprintProvider machineFingerprint,
        IHttpClientFactory httpClientFactory,
        LicenseRuntimeConfiguration configuration)
    {
        // Splat returns null when IFileSystemPlatform is unregistered, and that null is handed
        // unchanged to LocalLicenseStore.
        var fileSystem = Locator.Current.GetService<IFileSystemPlatform>();
        var localStore = new LocalLicenseStore(
            Path.Combine(AppConstants.AppDataDirectory, "license.json"),
            fileSystem);

        IMachineProofValidator? machineProofValidator = null;
        // A whitespace-only key counts as absent, leaving the validator null when it reaches
        // LicenseService.
        if (!string.IsNullOrWhiteSpace(configuration.PublicKeyPem))
        {
            machineProofValidator = new KeygenMachineProofValidator(
                configuration.PublicKeyPem,
                configuration.PaidPolicyId,
                configuration.TrialPolicyId,
                configuration.BusinessPolicyId);
        }
        else
        {
            Log.Warn("Licensing public key was not supplied; machine-proof verification is disabled");
        }

        // Two named clients are created, and each name selects whatever per-name configuration was
        // registered with the factory.
        var transport = new KeygenLicenseTransport(
            httpClientFactory.CreateClient("License.Keygen"),
            httpClientFactory.CreateClient("License.Backend"),
            configuration);

        // The checkout endpoint is passed as a delegate that reads the configuration on each call,
        // while the upgrade URI is computed once here.
        return new LicenseService(
            transport,
            localStore,
            machineFingerprint,
            machineProofValidator,
            null,
            () => configuration.CheckoutEndpoint,
            configuration.BackendUri("upgrade"));
    }

    private static IHttpClientFactory ResolveHttpClientFactory()
        => Locator.Current.GetService<IHttpClientFactory>()
           ?? throw new InvalidOperationException(
               "The desktop IHttpClientFactory must be registered before licensing starts.");
}
