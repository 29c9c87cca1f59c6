using System;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Platform;

public sealed record AppUpdateCheckResult(
    AppUpdateCheckOutcome Outcome,
    string? AvailableVersion = null,
    long? DownloadSizeBytes = null);

/// <summary>
/// Optional native distribution behind the app's update page.
/// </summary>
public interface IAppUpdateService
{
    bool IsSupported { get; }
    TimeSpan AutomaticCheckInterval { get; }
    System.Uri? UpdatePageUri { get; }
    Task<AppUpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default);
}

public sealed class NullAppUpdateService : IAppUpdateService
{
    private NullAppUpdateService()
    {
    }

    public static NullAppUpdateService Instance { get; } = new();
    public bool IsSupported => false;
    public TimeSpan AutomaticCheckInterval => Timeout.InfiniteTimeSpan;
    public System.Uri? UpdatePageUri => null;

    /// <summary>
    /// One completed task is cached and returned by every CheckAsync call, which ignores its token.
    /// </summary>
    private static readonly Task<AppUpdateCheckResult> UnsupportedResult = Task.FromResult(
        new AppUpdateCheckResult(AppUpdateCheckOutcome.Unsupported));

    public Task<AppUpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
        => UnsupportedResult;
}
