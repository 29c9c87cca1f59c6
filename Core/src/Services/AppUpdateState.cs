using Core.Platform;

namespace Core.Services;

/// <summary>
/// Immutable snapshot of an update operation's current lifecycle phase.
/// </summary>
public sealed record AppUpdateState(
    AppUpdatePhase Phase,
    string? AvailableVersion = null,
    long? DownloadSizeBytes = null,
    string? Error = null);
