using System.Security.Cryptography;
using System.Text;
using Core.Platform;

namespace Core.Services.Licensing;

/// <summary>
/// Turns the platform's hardware identifiers into the fingerprint a machine file is bound to: the
/// raw identifiers never leave the machine, only their SHA-256 hash does.
/// </summary>
internal sealed class MachineFingerprintProvider : IMachineFingerprintProvider
{
    private readonly IPlatformMachineIdentitySource _source;

    public MachineFingerprintProvider(IPlatformMachineIdentitySource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
    }

    public async Task<MachineIdentity> GetAsync(CancellationToken ct)
    {
        PlatformMachineIdentity identity = await _source.ReadAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(identity.StableId))
            throw new InvalidOperationException("The platform reported no machine identifier.");
        return new MachineIdentity(Hash(identity.StableId), identity.DisplayName, identity.Platform);
    }

    public async Task<string?> GetLegacyFingerprintAsync(CancellationToken ct)
    {
        string legacy = await _source.ReadLegacyIdAsync(ct).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(legacy) ? null : Hash(legacy);
    }

    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim())));
}
