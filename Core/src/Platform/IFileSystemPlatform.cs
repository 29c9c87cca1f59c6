namespace Core.Platform;

/// <summary>
/// Groups the path concerns that differ by operating system: how names compare and owner-only
/// access.
/// </summary>
public interface IFileSystemPlatform
{
    /// <summary>
    /// Current-platform path comparison.
    /// </summary>
    StringComparison PathComparison { get; }

    /// <summary>
    /// Restrict <paramref name="path"/> to the current user.
    /// </summary>
    void RestrictToOwner(string path);
}
