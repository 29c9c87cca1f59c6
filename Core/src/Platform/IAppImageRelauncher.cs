namespace Core.Platform;

/// <summary>
/// Re-launches the owning AppImage after an auto-update so the user lands on
/// the new version without an extra double click.
/// </summary>
public interface IAppImageRelauncher
{
    /// <summary>
    /// Issues the relaunch of the updated AppImage. Returns true when the
    /// relaunch was issued — the caller is expected to exit the current
    /// process promptly afterward.
    /// </summary>
    Task<bool> LaunchAsync();
}
