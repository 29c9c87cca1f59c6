using Core.Platform;

namespace Platform.Desktop.Services.FileSystem;

/// <summary>Unix paths: compared by case where the file system tells case apart, owner-only through the mode bits.</summary>
internal sealed class UnixFileSystemPlatform(bool ignoreCase) : IFileSystemPlatform
{
    public StringComparison PathComparison => ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public void RestrictToOwner(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        File.SetUnixFileMode(path, Directory.Exists(path)
            ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
            : UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
