using System.Diagnostics;
using Core.Platform;
using NLog;

namespace Platform.Desktop;

/// <summary>
/// Updates for the AppImage build. Only a program started from an AppImage (<c>APPIMAGE</c>) that the
/// external updater can reach is supported; everywhere else the service says so and checks nothing, as the
/// null service does. A check asks the updater whether the AppImage's update information names a newer
/// file; where that information is a zsync address, the download size is read from the zsync file.
/// </summary>
internal sealed class LinuxAppUpdateService : IAppUpdateService
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private static readonly TimeSpan DefaultCheckInterval = TimeSpan.FromDays(1);
    /// <summary>The updater's --check-for-update exit codes.</summary>
    private const int UpToDate = 0;
    private const int ChangesAvailable = 1;

    private readonly IHttpClientFactory _http;
    private readonly string? _updaterPath;
    private readonly IRuntimeEnvironmentService _runtime;
    private readonly Func<ProcessStartInfo, Action<string>?, CancellationToken, Task<AppImageUpdateProcessResult>> _runUpdater;
    private readonly Func<string, string?> _readUpdateInformation;

    /// <param name="httpClientFactory">Gives the "app-image-updates" client that reads zsync files.</param>
    /// <param name="updaterPath">The external updater; null looks for it beside the AppImage and on the PATH.</param>
    /// <param name="updatePageUri">Where a user can fetch the update by hand; null when there is no such page.</param>
    /// <param name="runtime">Tells whether the program runs from an AppImage, and which.</param>
    /// <param name="automaticCheckInterval">How often the automatic check runs; null is once a day.</param>
    /// <param name="runUpdater">Runs the updater; null starts the process.</param>
    /// <param name="readUpdateInformation">Reads an AppImage's update information; null reads its ELF section.</param>
    public LinuxAppUpdateService(
        IHttpClientFactory httpClientFactory,
        string? updaterPath,
        Uri? updatePageUri,
        IRuntimeEnvironmentService runtime,
        TimeSpan? automaticCheckInterval,
        Func<ProcessStartInfo, Action<string>?, CancellationToken, Task<AppImageUpdateProcessResult>>? runUpdater,
        Func<string, string?>? readUpdateInformation)
    {
        _http = httpClientFactory;
        _updaterPath = updaterPath;
        UpdatePageUri = updatePageUri;
        _runtime = runtime;
        AutomaticCheckInterval = automaticCheckInterval ?? DefaultCheckInterval;
        _runUpdater = runUpdater ?? AppImageUpdater.RunAsync;
        _readUpdateInformation = readUpdateInformation ?? AppImageUpdater.ReadUpdateInformation;
    }

    public bool IsSupported => AppImagePath is { } path && AppImageUpdater.Find(_updaterPath, path) is not null;

    public TimeSpan AutomaticCheckInterval { get; }

    public Uri? UpdatePageUri { get; }

    private string? AppImagePath => _runtime.IsLinux && _runtime.IsRunningFromAppImage
        ? LinuxAppImageUpdateInstaller.GetCanonicalAppImagePath(_runtime.AppImagePath)
        : null;

    public async Task<AppUpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (AppImagePath is not { } path || AppImageUpdater.Find(_updaterPath, path) is not { } updater)
        {
            return new AppUpdateCheckResult(AppUpdateCheckOutcome.Unsupported);
        }

        var result = await _runUpdater(new ProcessStartInfo(updater, ["--check-for-update", path]), null, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        switch (result.ExitCode)
        {
            case UpToDate:
                return new AppUpdateCheckResult(AppUpdateCheckOutcome.Current);
            case ChangesAvailable:
                return new AppUpdateCheckResult(
                    AppUpdateCheckOutcome.UpdateAvailable,
                    DownloadSizeBytes: await ReadDownloadSizeAsync(path, cancellationToken).ConfigureAwait(false));
            default:
                Log.Warn("The AppImage updater's check ended with exit code {0}", result.ExitCode);
                return new AppUpdateCheckResult(AppUpdateCheckOutcome.Failed);
        }
    }

    /// <summary>The new file's size from its zsync control file (its <c>Length:</c> header); null where it cannot be read.</summary>
    private async Task<long?> ReadDownloadSizeAsync(string appImagePath, CancellationToken ct)
    {
        try
        {
            if (_readUpdateInformation(appImagePath) is not { } information
                || !information.StartsWith("zsync|", StringComparison.Ordinal)
                || !Uri.TryCreate(information["zsync|".Length..], UriKind.Absolute, out var zsync))
            {
                return null;
            }

            using var client = _http.CreateClient("app-image-updates");
            using var response = await client.GetAsync(zsync, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
            // The control file opens with "Name: value" headers up to a blank line.
            for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync(ct).ConfigureAwait(false));)
            {
                if (line.StartsWith("Length:", StringComparison.Ordinal) && long.TryParse(line["Length:".Length..].Trim(), out long length))
                {
                    return length;
                }
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            Log.Info(exception, "The size of the update could not be read");
        }

        return null;
    }
}
