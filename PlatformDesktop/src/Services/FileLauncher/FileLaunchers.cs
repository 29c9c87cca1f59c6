using System.Diagnostics;
using Core.Platform;
using NLog;

namespace Platform.Desktop.Services.FileLauncher;

/// <summary>Opens files, folders and addresses with the desktop's handler through xdg-open.</summary>
internal sealed class LinuxFileLauncher : IFileLauncher
{
    public Task<bool> OpenAsync(string file) => Launcher.RunAsync("xdg-open", file);

    /// <summary>Shows the folder that holds the file.</summary>
    public Task<bool> RevealAsync(string file) =>
        Path.GetDirectoryName(Path.GetFullPath(file)) is { } folder
            ? Launcher.RunAsync("xdg-open", folder)
            : Task.FromResult(false);

    public Task<bool> OpenUriAsync(Uri uri) => Launcher.RunAsync("xdg-open", uri.AbsoluteUri);
}

/// <summary>Opens files the desktop's way: <c>open</c> on macOS (with <c>-R</c> to reveal), xdg-open elsewhere.</summary>
internal sealed class DesktopFileLauncher : IFileLauncher
{
    public Task<bool> OpenAsync(string file) =>
        OperatingSystem.IsMacOS() ? Launcher.RunAsync("open", file) : Launcher.RunAsync("xdg-open", file);

    public Task<bool> RevealAsync(string file)
    {
        if (OperatingSystem.IsMacOS())
        {
            return Launcher.RunAsync("open", "-R", file);
        }

        return Path.GetDirectoryName(Path.GetFullPath(file)) is { } folder
            ? Launcher.RunAsync("xdg-open", folder)
            : Task.FromResult(false);
    }

    public Task<bool> OpenUriAsync(Uri uri) =>
        OperatingSystem.IsMacOS() ? Launcher.RunAsync("open", uri.AbsoluteUri) : Launcher.RunAsync("xdg-open", uri.AbsoluteUri);
}

internal static class Launcher
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Runs the opener; true when it started and did not report failure. An opener still running after a
    /// while has handed the request on, which counts as done.
    /// </summary>
    public static async Task<bool> RunAsync(string program, params string[] arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
            });
            if (process is null)
            {
                return false;
            }

            using var wait = new CancellationTokenSource(ExitWait);
            try
            {
                await process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return true;
            }

            if (process.ExitCode != 0)
            {
                Log.Warn("{0} {1} failed with exit code {2}: {3}", program, string.Join(' ', arguments), process.ExitCode, (await process.StandardError.ReadToEndAsync().ConfigureAwait(false)).Trim());
            }

            return process.ExitCode == 0;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Warn(exception, "{0} could not be started", program);
            return false;
        }
    }
}
