namespace Core.Platform;

/// <summary>
/// Reads OS-level hardware identifiers that are hashed into the machine-bound license key.
/// </summary>
public interface IPlatformMachineIdentitySource
{
    /// <summary>
    /// These values feed the machine-bound licence key, so changing what is read changes the key
    /// and can unbind existing licences.
    /// </summary>
    Task<PlatformMachineIdentity> ReadAsync(CancellationToken ct);

    /// <summary>
    /// Legacy single-source ID, used only to migrate existing licences.
    /// Platforms without a legacy source return empty.
    /// </summary>
    Task<string> ReadLegacyIdAsync(CancellationToken ct);
}
