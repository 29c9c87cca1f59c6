/*
 * Describes the current machine by fingerprint, display name and platform, and abstracts how that
 * description is read. The legacy fingerprint lookup completes with null unless an implementation
 * overrides it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Core.Services.Licensing;

internal sealed record MachineIdentity(
    string Fingerprint,
    string DisplayName,
    string Platform);

internal interface IMachineFingerprintProvider
{
    Task<MachineIdentity> GetAsync(CancellationToken ct);

    Task<string?> GetLegacyFingerprintAsync(CancellationToken ct)
        => Task.FromResult<string?>(null);
}
