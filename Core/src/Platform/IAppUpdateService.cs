/*
 * Describes update checking: support flag, automatic check interval, update page, and a
 * cancellable check.
 */
namespace Core.Platform;

public interface IAppUpdateService
{
    bool IsSupported { get; }

    TimeSpan AutomaticCheckInterval { get; }

    Uri UpdatePageUri { get; }

    Task<AppUpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default);
}
