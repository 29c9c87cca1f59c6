/*
 * Supplies license runtime settings from the build-time configuration, overlaying a deployment
 * contract taken from the BACKEND_CONTRACT environment variable.
 */
namespace Core.Services.Licensing;

internal sealed class BuildLicenseRuntimeConfigurationSource : ILicenseRuntimeConfigurationSource
{
    public async Task<LicenseRuntimeConfiguration> LoadAsync(CancellationToken ct = default)
    {
        // Cancellation is checked only once, before the load; the load itself runs synchronously
        // and cannot be interrupted.
        ct.ThrowIfCancellationRequested();
        LicenseRuntimeConfiguration configuration = await Task.FromResult(LicenseBuildConfiguration.Load()).ConfigureAwait(false);
        return configuration
            .WithDeploymentContract(Environment.GetEnvironmentVariable("BACKEND_CONTRACT"));
    }
}
