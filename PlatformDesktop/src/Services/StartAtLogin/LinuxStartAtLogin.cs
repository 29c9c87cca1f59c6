/*
 * Start at login is on exactly when a per-user .desktop entry exists at EntryPath. Enabling writes
 * an entry whose Exec names the AppImage or the process executable, and disabling deletes it.
 * Apart from a delete that succeeds, each result re-reads the disk, so a caught failure reports
 * the state actually left.
 */
using Core;
using Core.Platform;
using NLog;

namespace Platform.Desktop.Services.StartAtLogin;

/// <summary>
/// Start at login through the XDG autostart folder (<c>$XDG_CONFIG_HOME/autostart</c>, else
/// <c>~/.config/autostart</c>): an entry there starts the program, from its AppImage when it runs from one.
/// </summary>
internal sealed class LinuxStartAtLogin(IRuntimeEnvironmentService runtime) : IStartAtLogin
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    internal static string EntryPath
    {
        get
        {
            string? configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (string.IsNullOrWhiteSpace(configHome))
            {
                configHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            }

            return Path.Combine(configHome, "autostart", AppConstants.StorageFolderName + ".desktop");
        }
    }

    public Task<bool> IsEnabledAsync() => Task.FromResult(File.Exists(EntryPath));

    public async Task<bool> SetEnabledAsync(bool enabled)
    {
        string path = EntryPath;
        try
        {
            if (!enabled)
            {
                // A missing file is no error for File.Delete, and a missing folder throws
                // DirectoryNotFoundException, an IOException that the catch handles, so disabling
                // an entry that never existed still ends false.
                File.Delete(path);
                return false;
            }

            string? program = runtime.IsRunningFromAppImage ? runtime.AppImagePath : Environment.ProcessPath;
            if (program is null)
            {
                return File.Exists(path);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Exec wraps the path in quotes and escapes each inner quote with a backslash, so
            // /opt/My App/app stays one argument; the raw literal ends without a newline, so one
            // is appended.
            await File.WriteAllTextAsync(path, $"""
                [Desktop Entry]
                Type=Application
                Name={AppConstants.AppName}
                Exec="{program.Replace("\"", "\\\"")}"
                X-GNOME-Autostart-enabled=true
                """ + "\n").ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Warn(exception, "The autostart entry {0} could not be changed", path);
        }

        return File.Exists(path);
    }
}
