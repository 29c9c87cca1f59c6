using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Core.Platform;
using Core.Services;
using NLog;

namespace Platform.Desktop;

/// <summary>
/// Fetches an update into the running AppImage's place through the external updater, which writes the
/// new AppImage over the old one and keeps the old beside it (<c>.zs-old</c>) until the new version has
/// started and shown its window; the relauncher then starts the file at the same path.
/// </summary>
internal sealed partial class LinuxAppImageUpdateInstaller : IAppImageUpdateInstaller, IAppImageUpdateRecovery
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private const string OldCopySuffix = ".zs-old";

    private readonly IRuntimeEnvironmentService _runtime;
    private readonly string? _updaterPath;
    private readonly Func<string, bool> _canWrite;
    private readonly Func<ProcessStartInfo, Action<string>?, CancellationToken, Task<AppImageUpdateProcessResult>> _runUpdater;
    private readonly SemaphoreSlim _staging = new(1, 1);

    /// <param name="runtime">Tells whether the program runs from an AppImage, and which.</param>
    /// <param name="updaterPath">The external updater; null looks for it beside the AppImage and on the PATH.</param>
    /// <param name="canWrite">Whether a folder takes new files; null tries to create one there.</param>
    /// <param name="runUpdater">Runs the updater; null starts the process.</param>
    public LinuxAppImageUpdateInstaller(
        IRuntimeEnvironmentService runtime,
        string? updaterPath,
        Func<string, bool>? canWrite,
        Func<ProcessStartInfo, Action<string>?, CancellationToken, Task<AppImageUpdateProcessResult>>? runUpdater)
    {
        _runtime = runtime;
        _updaterPath = updaterPath;
        _canWrite = canWrite ?? CanWriteFolder;
        _runUpdater = runUpdater ?? AppImageUpdater.RunAsync;
    }

    public bool IsSupported => AppImagePath is { } path && AppImageUpdater.Find(_updaterPath, path) is not null;

    private string? AppImagePath => _runtime.IsLinux && _runtime.IsRunningFromAppImage
        ? GetCanonicalAppImagePath(_runtime.AppImagePath)
        : null;

    /// <summary>The AppImage's full path with links resolved; null when there is no such file.</summary>
    public static string? GetCanonicalAppImagePath(string? appImagePath)
    {
        if (string.IsNullOrWhiteSpace(appImagePath))
        {
            return null;
        }

        try
        {
            var file = new FileInfo(Path.GetFullPath(appImagePath));
            string path = file.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? file.FullName;
            return File.Exists(path) ? path : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    public async Task<AppImageUpdateStageResult> StageAsync(
        AppUpdateCheckResult update,
        CancellationToken cancellationToken = default,
        Action<double>? progress = null)
    {
        if (update.Outcome != AppUpdateCheckOutcome.UpdateAvailable
            || AppImagePath is not { } path
            || AppImageUpdater.Find(_updaterPath, path) is not { } updater)
        {
            return new AppImageUpdateStageResult(AppImageUpdateStageOutcome.Unsupported);
        }

        if (!_canWrite(Path.GetDirectoryName(path)!))
        {
            return new AppImageUpdateStageResult(AppImageUpdateStageOutcome.NotWritable, $"{Path.GetDirectoryName(path)} is not writable.");
        }

        if (!await _staging.WaitAsync(0, CancellationToken.None).ConfigureAwait(false))
        {
            return new AppImageUpdateStageResult(AppImageUpdateStageOutcome.Busy);
        }

        try
        {
            var result = await _runUpdater(
                new ProcessStartInfo(updater, ["--overwrite", path]),
                line =>
                {
                    if (progress is not null && Percentage().Match(line) is { Success: true } match
                        && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double percent))
                    {
                        progress(Math.Clamp(percent, 0, 100));
                    }
                },
                cancellationToken).ConfigureAwait(false);
            if (result.Canceled)
            {
                return new AppImageUpdateStageResult(AppImageUpdateStageOutcome.Canceled);
            }

            if (result.ExitCode != 0)
            {
                return new AppImageUpdateStageResult(AppImageUpdateStageOutcome.Failed, $"The AppImage updater ended with exit code {result.ExitCode}.");
            }

            return new AppImageUpdateStageResult(AppImageUpdateStageOutcome.Staged);
        }
        finally
        {
            _staging.Release();
        }
    }

    /// <summary>Once the updated program shows its window, the old AppImage kept beside it is no longer needed.</summary>
    public Task CompleteAfterUiReadyAsync()
    {
        if (AppImagePath is { } path && File.Exists(path + OldCopySuffix))
        {
            File.Delete(path + OldCopySuffix);
            Log.Info("Removed the AppImage replaced by the update");
        }

        return Task.CompletedTask;
    }

    private static bool CanWriteFolder(string folder)
    {
        try
        {
            string probe = Path.Combine(folder, $".{Guid.NewGuid():N}.write-test");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    [GeneratedRegex(@"(\d{1,3}(?:\.\d+)?)\s*%")]
    private static partial Regex Percentage();
}
