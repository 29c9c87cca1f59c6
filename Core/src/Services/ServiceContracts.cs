/*
 * Gathers app-wide contracts: AppImage update staging and recovery, reporter identity, and user
 * preferences with settable properties for language, theme, notices, updates, output, scanning,
 * recognition and queue view. Enums give update phases, staging outcomes and queue view modes, and
 * CardWidth fixes the width bounds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Core.Platform;

namespace Core.Services;

public enum AppImageUpdateStageOutcome
{
    Unsupported = 0,
    Staged = 1,
    Canceled = 2,
    Busy = 3,
    NotWritable = 4,
    Failed = 5,
}

public enum AppUpdatePhase
{
    Idle = 0,
    Unsupported = 1,
    Checking = 2,
    Current = 3,
    Available = 4,
    Downloading = 5,
    Verifying = 6,
    Staged = 7,
    RestartReady = 8,
    Restarting = 9,
    Canceled = 10,
    Failed = 11,
}

/// <summary>
/// Default 220 lies between Min 140 and Max 400.
/// </summary>
public static class CardWidth
{
    public const double Min = 140d;
    public const double Max = 400d;
    public const double Default = 220d;
}

public interface IAppImageUpdateInstaller
{
    bool IsSupported { get; }

    /// <summary>
    /// Progress comes after the token, so a caller passing progress by position must also pass a
    /// token, or else name the argument.
    /// </summary>
    Task<AppImageUpdateStageResult> StageAsync(
        AppUpdateCheckResult update,
        CancellationToken cancellationToken = default,
        Action<double>? progress = null);
}

public interface IAppImageUpdateRecovery
{
    Task CompleteAfterUiReadyAsync();
}

public interface IReporterIdentityService
{
    Guid InstallId { get; }
    Guid SessionId { get; }
}

/// <summary>
/// Exposes only InstallId, while IReporterIdentityService adds SessionId.
/// </summary>
public interface IReporterIdentityStore
{
    Guid InstallId { get; }
}

public interface IUserPreferencesService
{
    string LanguagePreference { get; set; }
    ThemeMode ThemeMode { get; set; }
    bool HasShownTrialWelcome { get; set; }
    bool HasShownTrialExpiryNotice { get; set; }
    bool HasShownWatermarkNotice { get; set; }
    bool HasShownTrialCapNotice { get; set; }
    bool AutomaticallyCheckForUpdates { get; set; }
    bool KeepInTray { get; set; }
    DateTimeOffset? LastSuccessfulAutomaticUpdateCheck { get; set; }
    string OutputNamePattern { get; set; }
    string OutputFolder { get; set; }
    string ScansFolder { get; set; }
    /// <summary>
    /// The dictionary is read-only through this interface, so a change means assigning a new
    /// dictionary through the setter.
    /// </summary>
    IReadOnlyDictionary<string, ScanSettings> ScannerSettings { get; set; }
    string LastScannerId { get; set; }
    bool ReplaceOriginal { get; set; }
    bool HasConfirmedReplaceOriginal { get; set; }
    bool ArchivalPdf { get; set; }
    bool SmallerImages { get; set; }
    bool DropBlankPages { get; set; }
    bool BlankSeparators { get; set; }
    int FilingSizeLimitMb { get; set; }
    IReadOnlyList<string> AlsoWrite { get; set; }
    string RecognitionPresetId { get; set; }
    QueueViewMode QueueViewMode { get; set; }
    double CardWidth { get; set; }
    bool QueueNeedsReview { get; set; }
}

public enum QueueViewMode
{
    Cards = 0,
    List = 1,
}
