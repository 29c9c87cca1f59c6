/*
 * Runs the app update flow: checking for a new version, downloading and verifying it, and
 * restarting into it. Each step is published as an immutable AppUpdateState through StateChanged
 * and a toast. Check, stage and restart share a single-slot semaphore. Automatic checks and
 * staging give up at once when it is held, while manual checks and restart wait for it. A found
 * update is kept in _availableUpdate and moves to _stagedUpdate once staged, and a background poll
 * then turns Staged into RestartReady when no work is active. OnUiReadyAsync must be called after
 * the UI is shown to run recovery, the first check and the periodic timer.
 */
using System.Collections.Generic;
using Core.Localization;
using Core.Platform;
using Core.Services.Notifications;
using ReactiveUI;

namespace Core.Services;

/// <summary>
/// Owns the explicit AppImage update actions and their Toast feedback.
/// </summary>
public sealed class AppUpdateCoordinator : IDisposable
{
    /// <summary>
    /// Delay before the first active-work poll after staging, and between later polls while the
    /// staged update waits to offer a restart.
    /// </summary>
    private static readonly TimeSpan ActivityPollInterval = TimeSpan.FromMilliseconds(100);
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
    private readonly IAppUpdateService _updates;
    private readonly IUserPreferencesService _preferences;
    private readonly IToastService _toasts;
    private readonly ILocalizationService _localizer;
    private readonly IAppImageUpdateInstaller? _installer;

    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Allows one check, stage or restart at a time; every path that acquires it releases it in a
    /// finally block.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// When no delegate is given, the constructor puts in one that returns false, so opening the
    /// update page and restarting report failure.
    /// </summary>
    private readonly Func<Uri, Task<bool>> _launchUri;
    /// <summary>
    /// When no delegate is given, the default reports no active work, so a staged update becomes
    /// RestartReady after the first poll.
    /// </summary>
    private readonly Func<bool> _hasActiveWork;
    private readonly Func<Task<bool>> _restart;
    private readonly IMessageBus _bus;
    /// <summary>
    /// Token source for the current download; it is non-null only while StageCoreAsync is
    /// downloading, which CanCancel relies on.
    /// </summary>
    private CancellationTokenSource? _stageCancellation;
    /// <summary>
    /// Result of the latest check or stage attempt that has not been staged; the parameterless
    /// StageAsync reads it.
    /// </summary>
    private AppUpdateCheckResult? _availableUpdate;
    /// <summary>
    /// Verified update. The restart poll compares it by reference, so clearing it or staging
    /// another object ends an older poll.
    /// </summary>
    private AppUpdateCheckResult? _stagedUpdate;
    private ITimer? _automaticCheckTimer;
    /// <summary>
    /// Handle of the one tracked phase toast, which is dismissed before the next phase toast is
    /// shown.
    /// </summary>
    private ToastHandle _phaseToast;
    /// <summary>
    /// True once _phaseToast holds a handle returned by Show, so the first phase toast does not
    /// dismiss an unset handle.
    /// </summary>
    private bool _hasPhaseToast;

    public AppUpdateCoordinator(
        IAppUpdateService updates,
        IUserPreferencesService preferences,
        IToastService toasts,
        ILocalizationService localizer,
        TimeProvider? timeProvider = null,
        IAppImageUpdateInstaller? installer = null,
        Func<Uri, Task<bool>>? launchUri = null,
        Func<bool>? hasActiveWork = null,
        Func<Task<bool>>? restart = null,
        IMessageBus? bus = null)
    {
        _updates = updates;
        _preferences = preferences;
        _toasts = toasts;
        _localizer = localizer;
        _installer = installer;
        // Missing collaborators get defaults here, so the rest of the class never null-checks
        // these fields.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _launchUri = launchUri ?? ((_) => Task.FromResult(false));
        _hasActiveWork = hasActiveWork ?? (() => false);
        _restart = restart ?? (() => Task.FromResult(false));
        _bus = bus ?? ReactiveUI.MessageBus.Current;
        // Assigned directly rather than through SetState, so no StateChanged event is raised for
        // the initial Idle state.
        State = new AppUpdateState(AppUpdatePhase.Idle);
    }

    /// <summary>Gets whether the current install layout supports update actions.</summary>
    public bool IsSupported => _updates.IsSupported;

    /// <summary>Gets the current action state for Settings and Toast buttons.</summary>
    public AppUpdateState State { get; private set; }

    /// <summary>Gets whether the active update operation can be cancelled.</summary>
    public bool CanCancel => State.Phase == AppUpdatePhase.Downloading && _stageCancellation is not null;

    /// <summary>Gets whether the staged update is ready to restart.</summary>
    public bool CanRestart => State.Phase == AppUpdatePhase.RestartReady;

    /// <summary>
    /// Raised when the coordinator publishes a new state snapshot.
    /// </summary>
    public event EventHandler<AppUpdateState>? StateChanged;

    /// <summary>
    /// Checks for updates and shows result feedback.
    /// </summary>
    public Task CheckManuallyAsync() => CheckAsync(isAutomatic: false);

    /// <summary>
    /// Checks for updates in the background and stays silent when current or unsupported.
    /// </summary>
    public Task CheckAutomaticallyAsync() => CheckAsync(isAutomatic: true);

    /// <summary>
    /// Completes crash recovery and starts the first check after the shell has rendered.
    /// </summary>
    public async Task OnUiReadyAsync()
    {
        // Recovery runs only when the installer also implements IAppImageUpdateRecovery.
        if (_installer is IAppImageUpdateRecovery recovery)
        {
            try
            {
                await recovery.CompleteAfterUiReadyAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // The failure is logged and not rethrown, so the first automatic check below still
                // runs.
                Log.Warn(exception, "AppImage update recovery cleanup failed");
            }
        }

        // This first check follows the same preference and interval rules as timer ticks, so it
        // may do nothing.
        await CheckAutomaticallyAsync().ConfigureAwait(false);

        // Unsupported layouts get no timer; the check above has already published the Unsupported
        // phase.
        if (!_updates.IsSupported)
        {
            return;
        }

        // The ??= keeps repeated calls from creating a second timer. Each tick still passes the
        // last-success test in CheckAsync: with a 24h interval and a success 23h ago, the tick is
        // skipped.
        _automaticCheckTimer ??= _timeProvider.CreateTimer(
            static state => ((AppUpdateCoordinator)state!).CheckAutomaticallyAsync(),
            this,
            _updates.AutomaticCheckInterval,
            _updates.AutomaticCheckInterval);
    }

    /// <summary>
    /// Downloads and verifies the staged update from the latest Toast/Settings action.
    /// </summary>
    public Task<AppImageUpdateStageResult> StageAsync()
    {
        // No stored update, because none was found, it was already staged, or a later check
        // cleared it, returns Unsupported instead of throwing.
        if (_availableUpdate is not { } update)
        {
            return Task.FromResult(new AppImageUpdateStageResult(
                AppImageUpdateStageOutcome.Unsupported));
        }

        return StageAsync(update, CancellationToken.None);
    }

    /// <summary>
    /// Downloads and verifies the supplied update result.
    /// </summary>
    public Task<AppImageUpdateStageResult> StageAsync(
        AppUpdateCheckResult update,
        CancellationToken cancellationToken = default) =>
        StageCoreAsync(update, cancellationToken);

    /// <summary>
    /// Cancels the active staging operation, if any.
    /// </summary>
    public void CancelUpdate()
    {
        // Cancel only works while downloading. StageCoreAsync clears the source as soon as the
        // installer returns, so later calls do nothing.
        if (CanCancel)
        {
            // The in-progress stage task publishes the Canceled state when it
            // observes the linked cancellation token.
            _stageCancellation?.Cancel();
        }
    }

    /// <summary>
    /// Prepares any helper and restarts into the verified staged image.
    /// </summary>
    public Task RestartAsync() => RestartCoreAsync();

    private async Task CheckAsync(bool isAutomatic)
    {
        // Taken before the remote check and stored as the success time, so a slow check does not
        // push back the next due time.
        var now = _timeProvider.GetUtcNow();
        // Because && binds tighter than ||, the recent-success pattern is part of the automatic
        // branch. Example: interval 24h, last success yesterday 10:00, now 09:00. lastCheck is
        // later than yesterday 09:00, so the check is skipped.
        if (!_updates.IsSupported ||
            (isAutomatic && (!_preferences.AutomaticallyCheckForUpdates ||
                _preferences.LastSuccessfulAutomaticUpdateCheck is { } lastCheck &&
                lastCheck > now - _updates.AutomaticCheckInterval)))
        {
            // Only the unsupported case changes state; a skip for a disabled preference or a
            // recent success leaves State as it was.
            if (!_updates.IsSupported)
            {
                SetState(new AppUpdateState(AppUpdatePhase.Unsupported));
            }
            return;
        }

        if (isAutomatic)
        {
            // A zero timeout only tries to take the gate; a background check drops quietly when a
            // check, download or restart is in progress.
            if (!await _operationGate.WaitAsync(0).ConfigureAwait(false))
            {
                return;
            }
        }
        else
        {
            // Manual checks queue behind any running operation instead of being dropped.
            await _operationGate.WaitAsync().ConfigureAwait(false);
        }

        // Saved before Checking replaces it, so a recheck that finds an already staged version can
        // restore the earlier phase.
        var previousState = State;
        SetState(new AppUpdateState(AppUpdatePhase.Checking));

        try
        {
            var result = await _updates.CheckAsync().ConfigureAwait(false);
            // Any returned outcome other than Unsupported or Failed counts as a success for
            // scheduling; a thrown exception never updates the timestamp.
            if (isAutomatic &&
                result.Outcome is not (
                    AppUpdateCheckOutcome.Unsupported or AppUpdateCheckOutcome.Failed))
            {
                _preferences.LastSuccessfulAutomaticUpdateCheck = now;
            }

            switch (result.Outcome)
            {
                case AppUpdateCheckOutcome.Unsupported:
                    _availableUpdate = null;
                    _stagedUpdate = null;
                    SetState(new AppUpdateState(AppUpdatePhase.Unsupported));
                    break;

                // Being current drops any staged or pending update, so a later restart or
                // parameterless stage has nothing to act on.
                case AppUpdateCheckOutcome.Current:
                    _availableUpdate = null;
                    _stagedUpdate = null;
                    SetState(new AppUpdateState(
                        AppUpdatePhase.Current,
                        result.AvailableVersion));
                    if (!isAutomatic)
                    {
                        ShowToast("Updates.Current.Title", _localizer.GetString("Updates.Current.Message"));
                    }
                    break;

                case AppUpdateCheckOutcome.UpdateAvailable:
                    // A staged copy of the same version is kept along with its prior phase.
                    if (_stagedUpdate is { } staged &&
                        string.Equals(staged.AvailableVersion, result.AvailableVersion))
                    {
                        // Any earlier poll stops once it sees the Checking phase. So when the
                        // restored phase is Staged, a new poll is started to reach RestartReady.
                        SetState(previousState);
                        if (previousState.Phase == AppUpdatePhase.Staged)
                        {
                            _ = WaitForIdleAndOfferRestartAsync(staged);
                        }
                        break;
                    }

                    // A different version replaces both the pending and the staged update.
                    _availableUpdate = result;
                    _stagedUpdate = null;
                    SetState(new AppUpdateState(
                        AppUpdatePhase.Available,
                        result.AvailableVersion,
                        result.DownloadSizeBytes));
                    ShowUpdateAvailable(result);
                    break;

                // Failed and any other unlisted outcome are treated as a failure.
                default:
                    _availableUpdate = null;
                    _stagedUpdate = null;
                    SetState(new AppUpdateState(AppUpdatePhase.Failed));
                    if (isAutomatic)
                    {
                        Log.Warn("Automatic app update check failed");
                    }
                    else
                    {
                        ShowManualFailure();
                    }
                    break;
            }
        }
        catch (Exception exception)
        {
            _availableUpdate = null;
            _stagedUpdate = null;
            SetState(new AppUpdateState(AppUpdatePhase.Failed));
            Log.Warn(exception, "{0} app update check failed", isAutomatic ? "Automatic" : "Manual");
            if (!isAutomatic)
            {
                ShowManualFailure();
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    private async Task<AppImageUpdateStageResult> StageCoreAsync(
        AppUpdateCheckResult update,
        CancellationToken cancellationToken)
    {
        // A null installer fails the != true test, so _installer is known to be non-null from here
        // on.
        if (update.Outcome != AppUpdateCheckOutcome.UpdateAvailable ||
            !_updates.IsSupported ||
            _installer?.IsSupported != true)
        {
            return new AppImageUpdateStageResult(AppImageUpdateStageOutcome.Unsupported);
        }

        // Staging never queues; it returns Busy while a check, another stage or a restart holds
        // the gate.
        if (!await _operationGate.WaitAsync(0).ConfigureAwait(false))
        {
            return new AppImageUpdateStageResult(AppImageUpdateStageOutcome.Busy);
        }

        // Disposes any leftover source before replacing it, so only one linked source exists at a
        // time.
        _stageCancellation?.Dispose();
        // Linking lets either the caller's token or CancelUpdate stop the download.
        var stageCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        _stageCancellation = stageCancellation;
        // Recorded so that the parameterless StageAsync and retry actions refer to the update
        // being downloaded.
        _availableUpdate = update;
        _stagedUpdate = null;
        SetState(new AppUpdateState(
            AppUpdatePhase.Downloading,
            update.AvailableVersion,
            update.DownloadSizeBytes));
        // Ties the download toast to the ToastProgressChanged messages sent on the bus by the
        // progress callback below.
        var progressId = Guid.NewGuid();
        ShowPhaseToast(
            "Updates.Downloading.Title",
            _localizer.GetString("Updates.Downloading.Message"),
            [
                new ToastAction(
                    _localizer.GetString("Updates.Cancel"),
                    CancelUpdate)
            ],
            progressId: progressId);

        try
        {
            var result = await _installer.StageAsync(
                update,
                stageCancellation.Token,
                percentage =>
                {
                    _bus.SendMessage(new ToastProgressChanged(progressId, percentage));
                }).ConfigureAwait(false);
            // Cleared before verification, so CancelUpdate no longer has a source to cancel once
            // the installer has returned.
            ClearStageCancellation();
            // Verifying and its toast are published for every returned outcome, then replaced
            // right away by the outcome's state and toast below.
            SetState(new AppUpdateState(
                AppUpdatePhase.Verifying,
                update.AvailableVersion,
                update.DownloadSizeBytes));
            ShowPhaseToast(
                "Updates.Verifying.Title",
                _localizer.GetString("Updates.Verifying.Message"));

            switch (result.Outcome)
            {
                // _availableUpdate is cleared, so the parameterless StageAsync returns Unsupported
                // until a new check finds another version. The restart poll is started and not
                // awaited.
                case AppImageUpdateStageOutcome.Staged:
                    _availableUpdate = null;
                    _stagedUpdate = update;
                    SetState(new AppUpdateState(
                        AppUpdatePhase.Staged,
                        update.AvailableVersion,
                        update.DownloadSizeBytes));
                    ShowPhaseToast(
                        "Updates.Staged.Title",
                        _localizer.GetString("Updates.Staged.Message"),
                        severity: ToastSeverity.Success);
                    _ = WaitForIdleAndOfferRestartAsync(update);
                    break;

                // _availableUpdate is left set, so a retry or the parameterless StageAsync can
                // download it again.
                case AppImageUpdateStageOutcome.Canceled:
                    _stagedUpdate = null;
                    SetState(new AppUpdateState(
                        AppUpdatePhase.Canceled,
                        update.AvailableVersion,
                        update.DownloadSizeBytes));
                    ShowCanceled(update);
                    break;

                // The installer reported that it cannot write the new image, so the toast offers
                // the download page instead of a retry.
                case AppImageUpdateStageOutcome.NotWritable:
                    _stagedUpdate = null;
                    SetState(new AppUpdateState(
                        AppUpdatePhase.Failed,
                        update.AvailableVersion,
                        update.DownloadSizeBytes,
                        result.Error));
                    ShowNotWritable();
                    break;

                default:
                    _stagedUpdate = null;
                    SetState(new AppUpdateState(
                        AppUpdatePhase.Failed,
                        update.AvailableVersion,
                        update.DownloadSizeBytes,
                        result.Error));
                    ShowStageFailure(update);
                    break;
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            // Reached when the installer throws on the cancelled token rather than returning a
            // Canceled outcome; both cases end in the same state and toast.
            _stagedUpdate = null;
            var result = new AppImageUpdateStageResult(
                AppImageUpdateStageOutcome.Canceled);
            SetState(new AppUpdateState(
                AppUpdatePhase.Canceled,
                update.AvailableVersion,
                update.DownloadSizeBytes));
            ShowCanceled(update);
            return result;
        }
        catch (Exception exception)
        {
            // Any other installer exception becomes a Failed result, so callers get a result
            // instead of an exception.
            _stagedUpdate = null;
            Log.Warn(exception, "AppImage update staging failed");
            var result = new AppImageUpdateStageResult(
                AppImageUpdateStageOutcome.Failed);
            SetState(new AppUpdateState(
                AppUpdatePhase.Failed,
                update.AvailableVersion,
                update.DownloadSizeBytes));
            ShowStageFailure(update);
            return result;
        }
        finally
        {
            // The source may already be cleared at this point; clearing again is harmless because
            // the field is null after the first call.
            ClearStageCancellation();
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Stops coordinator-owned timers and cancellation resources.
    /// </summary>
    public void Dispose()
    {
        // Stops further automatic checks; nulling the field lets a later OnUiReadyAsync create a
        // new timer.
        _automaticCheckTimer?.Dispose();
        _automaticCheckTimer = null;
        ClearStageCancellation();
    }

    private void ClearStageCancellation()
    {
        _stageCancellation?.Dispose();
        _stageCancellation = null;
    }

    private async Task WaitForIdleAndOfferRestartAsync(AppUpdateCheckResult update)
    {
        // Waits one interval before the first poll, so the Staged state and its toast are
        // published before RestartReady can replace them.
        await Task.Delay(ActivityPollInterval).ConfigureAwait(false);

        try
        {
            // Stops as soon as the phase leaves Staged or a different object is staged. With a
            // 100ms interval and 1s of active work, this runs about ten polls.
            while (State.Phase == AppUpdatePhase.Staged &&
                   ReferenceEquals(_stagedUpdate, update) &&
                   HasActiveWork())
            {
                await Task.Delay(ActivityPollInterval).ConfigureAwait(false);
            }

            // The loop can also end because the phase changed, so the checks are repeated to make
            // sure only the still-current staged update becomes RestartReady.
            if (State.Phase != AppUpdatePhase.Staged ||
                !ReferenceEquals(_stagedUpdate, update))
            {
                return;
            }

            SetState(new AppUpdateState(
                AppUpdatePhase.RestartReady,
                update.AvailableVersion,
                update.DownloadSizeBytes));
            ShowPhaseToast(
                "Updates.RestartReady.Title",
                _localizer.GetString("Updates.RestartReady.Message"),
                [
                    new ToastAction(
                        _localizer.GetString("Updates.Restart"),
                        () => _ = RestartAsync())
                ],
                ToastSeverity.Success,
                ToastUrgency.Polite);
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "Waiting for AppImage update restart readiness failed");
        }
    }

    private bool HasActiveWork()
    {
        try
        {
            return _hasActiveWork();
        }
        catch (Exception exception)
        {
            // Failing closed avoids restarting during ambiguous or unknown
            // background activity.
            Log.Warn(exception, "Could not determine whether AppImage restart is safe");
            return true;
        }
    }

    private async Task RestartCoreAsync()
    {
        // Checked before waiting for the gate, so a click in the wrong phase does not queue.
        // Failed is allowed because every stage or check failure clears _stagedUpdate, so Failed
        // with a staged update means a restart failed and can be retried.
        if (_stagedUpdate is null ||
            State.Phase is not (AppUpdatePhase.RestartReady or AppUpdatePhase.Failed))
        {
            return;
        }

        // Restart waits for the gate, unlike staging, so it runs after any check that is in
        // progress.
        await _operationGate.WaitAsync().ConfigureAwait(false);

        try
        {
            // The state may have changed while this call waited for the gate, so the same
            // conditions are checked again under it.
            if (_stagedUpdate is not { } update ||
                State.Phase is not (AppUpdatePhase.RestartReady or AppUpdatePhase.Failed))
            {
                return;
            }

            // Re-check after the restart action can wait for an active
            // background task to quiesce.
            if (HasActiveWork())
            {
                // The phase goes back to Staged and a new poll starts, so the restart offer
                // returns once the work ends.
                SetState(new AppUpdateState(
                    AppUpdatePhase.Staged,
                    update.AvailableVersion,
                    update.DownloadSizeBytes));
                _ = WaitForIdleAndOfferRestartAsync(update);
                return;
            }

            SetState(new AppUpdateState(
                AppUpdatePhase.Restarting,
                update.AvailableVersion,
                update.DownloadSizeBytes));
            ShowPhaseToast(
                "Updates.Restarting.Title",
                _localizer.GetString("Updates.Restarting.Message"));
            try
            {
                // True means the restart went ahead, so the state stays Restarting; the finally
                // block still releases the gate.
                var restarted = await _restart().ConfigureAwait(false);
                if (restarted)
                {
                    return;
                }
            }
            catch (Exception exception)
            {
                Log.Warn(exception, "AppImage restart failed");
            }

            // Reached when _restart returns false or throws. The localized message is also stored
            // as the state's Error, and the toast offers another restart.
            SetState(new AppUpdateState(
                AppUpdatePhase.Failed,
                update.AvailableVersion,
                update.DownloadSizeBytes,
                _localizer.GetString("Updates.RestartFailed.Message")));
            ShowPhaseToast(
                "Updates.RestartFailed.Title",
                _localizer.GetString("Updates.RestartFailed.Message"),
                [
                    new ToastAction(
                        _localizer.GetString("Updates.Restart"),
                        () => _ = RestartAsync())
                ],
                ToastSeverity.Error,
                ToastUrgency.Assertive);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    private void ShowUpdateAvailable(AppUpdateCheckResult result)
    {
        // Stays empty when there is neither an installer nor an update page, so the toast has no
        // buttons.
        ToastAction[] actions = [];
        if (_installer?.IsSupported == true)
        {
            // AppImage installs get the inline download action.
            actions =
            [
                new ToastAction(
                    _localizer.GetString("Updates.Download"),
                    () => StageAsync(result, CancellationToken.None))
            ];
        }
        else if (_updates.UpdatePageUri is not null)
        {
            // Non-AppImage layouts get a browser action.
            actions =
            [
                new ToastAction(
                    _localizer.GetString("Updates.OpenUpdatePage"),
                    OpenUpdatePage)
            ];
        }

        _toasts.Show(new ToastRequest
        {
            Title = _localizer.GetString("Updates.Available.Title"),
            Message = result.AvailableVersion is { Length: > 0 } version
                ? _localizer.Format("Updates.Available.Message", version)
                : _localizer.GetString("Updates.Available.GenericMessage"),
            Duration = null,
            Actions = actions,
            Urgency = ToastUrgency.Polite
        });
    }

    /// <summary>
    /// Covers both failed checks and failed attempts to open the update page. The flag picks the
    /// text keys and what Retry does.
    /// </summary>
    private void ShowManualFailure(bool openingUpdatePage = false)
    {
        _toasts.Show(new ToastRequest
        {
            Title = _localizer.GetString(
                openingUpdatePage
                    ? "Updates.OpenUpdatePageFailed.Title"
                    : "Updates.Failed.Title"),
            Message = _localizer.GetString(
                openingUpdatePage
                    ? "Updates.OpenUpdatePageFailed.Message"
                    : "Updates.Failed.Message"),
            Severity = ToastSeverity.Error,
            Duration = null,
            Actions =
            [
                new ToastAction(
                    _localizer.GetString("Updates.Retry"),
                    openingUpdatePage ? OpenUpdatePage : () => CheckManuallyAsync())
            ],
            Urgency = ToastUrgency.Assertive
        });
    }

    /// <summary>
    /// Retry restages the same update object with no caller token.
    /// </summary>
    private void ShowCanceled(AppUpdateCheckResult update)
    {
        ShowPhaseToast(
            "Updates.Canceled.Title",
            _localizer.GetString("Updates.Canceled.Message"),
            [
                new ToastAction(
                    _localizer.GetString("Updates.Retry"),
                    () => StageAsync(update, CancellationToken.None))
            ]);
    }

    private void ShowNotWritable()
    {
        ShowPhaseToast(
            "Updates.NotWritable.Title",
            _localizer.GetString("Updates.NotWritable.Message"),
            [
                new ToastAction(
                    _localizer.GetString("Updates.OpenDownload"),
                    OpenUpdatePage)
            ],
            ToastSeverity.Warning);
    }

    private void ShowStageFailure(AppUpdateCheckResult update)
    {
        ShowPhaseToast(
            "Updates.StageFailed.Title",
            _localizer.GetString("Updates.StageFailed.Message"),
            [
                new ToastAction(
                    _localizer.GetString("Updates.Retry"),
                    () => StageAsync(update, CancellationToken.None))
            ],
            ToastSeverity.Error,
            ToastUrgency.Assertive);
    }

    private void OpenUpdatePage() => _ = OpenUpdatePageAsync();

    private async Task OpenUpdatePageAsync()
    {
        var opened = false;
        try
        {
            // A missing URI, a false result from the launcher, or an exception all lead to the
            // failure toast, whose Retry tries to open the page again.
            if (_updates.UpdatePageUri is { } uri)
            {
                opened = await _launchUri(uri).ConfigureAwait(false);
                if (opened)
                {
                    return;
                }
            }
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "Could not open the update page");
        }

        ShowManualFailure(openingUpdatePage: true);
    }

    private void ShowPhaseToast(
        string titleKey,
        string message,
        IReadOnlyList<ToastAction>? actions = null,
        ToastSeverity severity = ToastSeverity.Information,
        ToastUrgency urgency = ToastUrgency.Polite,
        Guid? progressId = null)
    {
        // Only phase toasts are replaced here; toasts from ShowToast, ShowUpdateAvailable and
        // ShowManualFailure are not tracked and stay up.
        if (_hasPhaseToast)
        {
            _toasts.Dismiss(_phaseToast);
        }

        _phaseToast = _toasts.Show(new ToastRequest
        {
            Title = _localizer.GetString(titleKey),
            Message = message,
            Severity = severity,
            Duration = null,
            Actions = actions ?? [],
            Urgency = urgency,
            ProgressId = progressId
        });
        _hasPhaseToast = true;
    }

    /// <summary>
    /// Severity and Duration are not set, so the ToastRequest defaults apply, unlike phase toasts,
    /// which set Duration to null.
    /// </summary>
    private void ShowToast(string titleKey, string message)
    {
        _toasts.Show(new ToastRequest
        {
            Title = _localizer.GetString(titleKey),
            Message = message,
            Urgency = ToastUrgency.Polite
        });
    }

    private void SetState(AppUpdateState state)
    {
        // State is set before the event, so handlers that read State see the new snapshot. Because
        // of ConfigureAwait(false), handlers may run on a thread-pool thread.
        State = state;
        try
        {
            StateChanged?.Invoke(this, state);
        }
        catch (Exception exception)
        {
            // Observer errors are logged and not propagated, so the update flow goes on and its
            // finally blocks still release the gate.
            Log.Warn(exception, "App update state observer failed");
        }
    }
}
