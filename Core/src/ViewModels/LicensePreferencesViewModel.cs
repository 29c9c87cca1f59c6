/*
 * Backs a license preferences screen: it mirrors the license service's state into bindable text
 * and flags, and runs activation, machine listing, license refresh, business upgrade and machine
 * deactivation as reactive commands. State comes from the service's StateChanged stream, observed
 * on the main thread, and from direct reads after operations. Both paths go through UpdateState,
 * which re-raises every derived property. Apart from the upgrade, operations run inside RunAsync,
 * so one started while IsBusy is set returns at once. When activation hits the machine limit, the
 * view model enters a choosing mode, lists the machines, and after a confirmed deactivation
 * retries activation by itself.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Core.Localization;
using Core.Queue;
using Core.Services.Licensing;
using Core.Services.Notifications;
using NLog;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Signals;
using Splat;
using Disposables = ReactiveUI.Primitives.Disposables;

namespace Core.ViewModels;

public sealed class LicensePreferencesViewModel : ViewModelBase
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private readonly ILicenseService _licenses;
    private readonly ILocalizationService _localizer;
    private readonly IToastService? _toasts;
    private readonly ProcessingQueue? _queue;
    private string _licenseKey = string.Empty;
    private LicenseState _state;
    /// <summary>
    /// Localization key of the error now shown, kept so OnCultureChanged can translate the message
    /// again; null when no error is shown.
    /// </summary>
    private string? _errorKey;
    private string _errorMessage = string.Empty;
    private bool _isBusy;
    private bool _isChoosingMachineToDeactivate;
    /// <summary>
    /// Last value pushed by the queue's TrialPages stream; only TrialPagesText reads it.
    /// </summary>
    private int _trialPages;

    /// <summary>
    /// Missing dependencies fall back to LocalizationService.Current or the Splat locator. Toasts
    /// and queue may still end up null, in which case toasts are skipped and TrialPagesText stays
    /// empty.
    /// </summary>
    public LicensePreferencesViewModel(ILicenseService licenses, ILocalizationService? localizer = null, IToastService? toasts = null, ProcessingQueue? queue = null)
    {
        _licenses = licenses;
        _localizer = localizer ?? LocalizationService.Current;
        _toasts = toasts ?? Locator.Current.GetService<IToastService>();
        _queue = queue ?? Locator.Current.GetService<ProcessingQueue>();
        if (_queue is not null)
        {
            // The subscription is registered for disposal, and updates are marshalled to the main
            // thread before the bound text is raised.
            RegisterDisposable(_queue.TrialPages.ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(pages => {
                _trialPages = pages;
                this.RaisePropertyChanged(nameof(TrialPagesText));
            }));
        }
        // State is assigned before UpdateState, so UpdateState sees the same failure as before and
        // after; its clearing branch cannot fire on this first call.
        State = licenses.State;
        UpdateState(licenses.State);

        // ActivateCommand is enabled only while no operation is running and the key has
        // non-whitespace text.
        IObservable<bool> canActivate = this.WhenAnyValue(viewModel => viewModel.LicenseKey, viewModel => viewModel.IsBusy,
            (key, busy) => !busy && !string.IsNullOrWhiteSpace(key));
        ActivateCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(ActivateAsync, canActivate));
        RefreshMachinesCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(RefreshMachinesAsync));
        RefreshLicenseCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(RefreshLicenseAsync));
        UpgradeToBusinessCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(UpgradeToBusinessAsync));
        DeactivateMachineCommand = RegisterDisposable(ReactiveCommand.CreateFromTask<LicenseMachine>(DeactivateMachineAsync));
        // A limit failure pushed by the service also loads the machine list; if an operation is
        // already running, RunAsync skips that load.
        RegisterDisposable(_licenses.StateChanged.ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(state => {
            UpdateState(state);
            if (state.ActivationFailure == LicenseFailure.ActivationLimitReached)
            {
                _ = RefreshMachinesAsync();
            }
        }));
        // The handler is detached by a registered scope, so disposing the view model unhooks it
        // from the localizer.
        _localizer.CultureChanged += OnCultureChanged;
        RegisterDisposable(Disposables.Scope.Create(() => _localizer.CultureChanged -= OnCultureChanged));
    }

    public ObservableCollection<LicenseMachine> Machines { get; } = new();

    public ReactiveCommand<RxVoid, RxVoid> ActivateCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> RefreshMachinesCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> RefreshLicenseCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> UpgradeToBusinessCommand { get; }

    public ReactiveCommand<LicenseMachine, RxVoid> DeactivateMachineCommand { get; }

    /// <summary>
    /// The view answers whether the given machine should really be deactivated; false cancels
    /// before any service call.
    /// </summary>
    public Interaction<LicenseMachine, bool> ConfirmDeactivateMachine { get; } = new(null);

    /// <summary>
    /// Passed to the service as the callback that opens the checkout URI, and its answer is
    /// returned to the service.
    /// </summary>
    public Interaction<Uri, bool> LaunchUpgrade { get; } = new(null);

    public string LicenseKey
    {
        get => _licenseKey;
        set => this.RaiseAndSetIfChanged(ref _licenseKey, value);
    }

    public LicenseState State
    {
        get => _state;
        private set => this.RaiseAndSetIfChanged(ref _state, value);
    }

    /// <summary>
    /// Trial wins over proof state, and any proof state other than the three listed shows the free
    /// text.
    /// </summary>
    public string StateText => State.IsTrial
        ? _localizer.Format("Preferences.License.State.Trial", TierName)
        : State.ProofState switch
        {
            LicenseProofState.Valid => _localizer.Format("Preferences.License.State.Activated", TierName),
            LicenseProofState.GracePeriod => _localizer.Format("Preferences.License.State.Warning", TierName),
            LicenseProofState.Lapsed => _localizer.GetString("Preferences.License.State.Lapsed"),
            _ => _localizer.GetString("Preferences.License.State.Free")
        };

    /// <summary>
    /// The key is built from the enum name, so the Free tier looks up "License.Tier.Free".
    /// </summary>
    public string TierName => _localizer.GetString($"License.Tier.{State.Tier}");

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public bool HasMachines => Machines.Count > 0;

    public bool IsPaidTier => State.Tier != LicenseTier.Free;

    public bool CanEnterLicenseKey => !IsPaidTier || State.IsTrial;

    /// <summary>
    /// Machine management is hidden during a trial unless the user is picking a machine to free up.
    /// </summary>
    public bool ShowMachineManagement => !State.IsTrial || IsChoosingMachineToDeactivate;

    public string TrialExpiryText
    {
        get
        {
            // No trial expiry means no text. Otherwise the earlier of trial and proof expiry is
            // shown in local time, so a proof ending before the trial sets the date shown.
            if (State.TrialExpiresAt is not { } trialExpiry)
            {
                return string.Empty;
            }

            DateTimeOffset expiry = trialExpiry;
            if (State.ProofExpiresAt is { } proofExpiry && proofExpiry < expiry)
            {
                expiry = proofExpiry;
            }
            return _localizer.Format("Preferences.License.TrialExpiry", expiry.ToLocalTime());
        }
    }

    public bool ShowUpgradeToBusiness => State.CanUpgradeToBusiness;

    /// <summary>
    /// Shown only for a trial license with a queue present.
    /// </summary>
    public string TrialPagesText => State.TrialLicenseId is not null && _queue is not null
        ? _localizer.Format("Preferences.License.TrialPages", _trialPages, 100)
        : string.Empty;

    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public bool IsChoosingMachineToDeactivate
    {
        get => _isChoosingMachineToDeactivate;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isChoosingMachineToDeactivate, value);
            // ShowMachineManagement depends on this flag, so it is raised along with it.
            this.RaisePropertyChanged(nameof(ShowMachineManagement));
        }
    }

    private async Task ActivateAsync()
    {
        // The key is read and trimmed before the busy guard runs.
        string key = LicenseKey.Trim();
        await RunAsync(async () =>
        {
            ClearFailure();
            LicenseOperationResult result = await _licenses.ActivateAsync(key);
            if (result.Succeeded)
            {
                await ApplySuccessfulActivationAsync();
            }
            else
            {
                SetFailure(result.Failure);
                if (result.Failure == LicenseFailure.ActivationLimitReached)
                {
                    // This must be set before loading, because LoadMachinesAsync returns early
                    // when machine management is hidden, as during a trial.
                    IsChoosingMachineToDeactivate = true;
                    await LoadMachinesAsync(preserveFailure: true);
                }
            }
        });
    }

    private async Task RefreshMachinesAsync()
    {
        // An error already shown stays visible, because a successful list load only clears errors
        // when preserveFailure is false.
        await RunAsync(() => LoadMachinesAsync(preserveFailure: HasError));
    }

    private async Task UpgradeToBusinessAsync()
    {
        // Runs outside RunAsync, so it ignores IsBusy. Failures are only logged and show no error,
        // while cancellation still reaches the command.
        try
        {
            await _licenses.OpenUpgradeAsync(async uri => await LaunchUpgrade.Handle(uri));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log.Warn(exception, "Opening the Upgrade checkout failed");
        }
    }

    private async Task RefreshLicenseAsync()
    {
        await RunAsync(async () =>
        {
            await _licenses.CheckOutProofAsync();
            // The list reload keeps any error that CheckOutProofAsync left through StateChanged.
            await LoadMachinesAsync(preserveFailure: HasError);
        });
    }

    private async Task DeactivateMachineAsync(LicenseMachine machine)
    {
        // A null machine or a declined confirmation returns before the busy flag is set.
        if (machine is null || !await ConfirmDeactivateMachine.Handle(machine))
        {
            return;
        }

        await RunAsync(async () =>
        {
            ClearFailure();
            LicenseOperationResult result = await _licenses.DeactivateMachineAsync(machine.Id);
            if (!result.Succeeded)
            {
                SetFailure(result.Failure);
                return;
            }

            // The machine is removed locally instead of reloading the whole list.
            Machines.Remove(machine);
            this.RaisePropertyChanged(nameof(HasMachines));
            if (IsChoosingMachineToDeactivate)
            {
                // Runs inside the same RunAsync call, so the retry is covered by the busy flag and
                // the exception mapping.
                await ActivateAfterReassignmentAsync();
            }
        });
    }

    private async Task ActivateAfterReassignmentAsync()
    {
        string key = LicenseKey.Trim();
        LicenseOperationResult result;
        // With no typed key, the pending failure came from service state rather than from this
        // form, so the service is refreshed instead of activating again. The result is then the
        // remaining failure if there is one, ServerUnavailable if still free or trial, else
        // success.
        if (key.Length == 0 && State.ActivationFailure != LicenseFailure.None)
        {
            await _licenses.RefreshAsync();
            LicenseState state = _licenses.State;
            UpdateState(state);
            result = state.ActivationFailure != LicenseFailure.None
                ? new LicenseOperationResult(state.ActivationFailure)
                : state.Tier == LicenseTier.Free || state.IsTrial
                    ? new LicenseOperationResult(LicenseFailure.ServerUnavailable)
                    : LicenseOperationResult.Success;
        }
        else
        {
            result = await _licenses.ActivateAsync(key);
        }

        if (!result.Succeeded)
        {
            SetFailure(result.Failure);
            if (result.Failure == LicenseFailure.ActivationLimitReached)
            {
                await LoadMachinesAsync(preserveFailure: true);
            }
        }
        else
        {
            await ApplySuccessfulActivationAsync();
        }
    }

    private async Task ApplySuccessfulActivationAsync()
    {
        // The state is read directly instead of waiting for StateChanged, so the screen updates
        // before the toast appears.
        UpdateState(_licenses.State);
        LicenseKey = string.Empty;
        IsChoosingMachineToDeactivate = false;
        ClearFailure();
        ShowActivationSuccessToast();
        // Trials hide machine management, so no list is fetched for them.
        if (!_licenses.State.IsTrial)
        {
            await LoadMachinesAsync(preserveFailure: false);
        }
    }

    private void ShowActivationSuccessToast()
    {
        _toasts?.DismissPersistent();
        _toasts?.Show(new ToastRequest
        {
            Title = _localizer.GetString("Preferences.License.Toast.Activated.Title"),
            Message = _localizer.GetString("Preferences.License.Toast.Activated.Message"),
            Severity = ToastSeverity.Success,
            Urgency = ToastUrgency.Polite
        });
    }

    /// <summary>
    /// When preserveFailure is true, a failed load shows no error and a successful one keeps the
    /// current error, so the limit message stays visible beside the machine list.
    /// </summary>
    private async Task LoadMachinesAsync(bool preserveFailure)
    {
        if (!ShowMachineManagement)
        {
            return;
        }

        LicenseMachineListResult result = await _licenses.ListMachinesAsync();
        if (!result.Succeeded)
        {
            if (!preserveFailure)
            {
                SetFailure(result.Failure);
            }
            return;
        }

        // The collection is replaced only after a successful call, so a failed fetch leaves the
        // old list in place.
        Machines.Clear();
        foreach (LicenseMachine? machine in result.Machines)
        {
            Machines.Add(machine);
        }
        this.RaisePropertyChanged(nameof(HasMachines));
        if (!preserveFailure)
        {
            ClearFailure();
        }
    }

    /// <summary>
    /// Exceptions other than cancellation are logged and shown as ServerUnavailable. The finally
    /// block always resets IsBusy, even when cancellation propagates.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await operation();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log.Warn(exception, "License preferences operation failed");
            SetFailure(LicenseFailure.ServerUnavailable);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void UpdateState(LicenseState state)
    {
        // Captured before State is overwritten; the else-if below needs it to detect a failure
        // that has just gone away.
        LicenseFailure previousFailure = State.ActivationFailure;
        State = state;
        this.RaisePropertyChanged(nameof(StateText));
        this.RaisePropertyChanged(nameof(IsPaidTier));
        this.RaisePropertyChanged(nameof(TierName));
        this.RaisePropertyChanged(nameof(CanEnterLicenseKey));
        this.RaisePropertyChanged(nameof(ShowMachineManagement));
        this.RaisePropertyChanged(nameof(TrialExpiryText));
        this.RaisePropertyChanged(nameof(ShowUpgradeToBusiness));
        this.RaisePropertyChanged(nameof(TrialPagesText));
        // Entering a trial drops the machine list unless the user is choosing a machine to
        // deactivate.
        if (state.IsTrial && !IsChoosingMachineToDeactivate)
        {
            Machines.Clear();
            this.RaisePropertyChanged(nameof(HasMachines));
        }
        if (state.ActivationFailure != LicenseFailure.None)
        {
            SetFailure(state.ActivationFailure);
            // Any failure other than the limit ends choosing mode.
            IsChoosingMachineToDeactivate = state.ActivationFailure == LicenseFailure.ActivationLimitReached;
        }
        else if (previousFailure != LicenseFailure.None && IsPaidTier)
        {
            IsChoosingMachineToDeactivate = false;
            ClearFailure();
        }
    }

    private void SetFailure(LicenseFailure failure)
    {
        Log.Info("License operation was rejected; failure={0}", failure);
        // Failures not listed, including ServerUnavailable itself, fall through to the
        // ServerUnavailable text.
        ShowError(failure switch
        {
            LicenseFailure.InvalidKey => "Preferences.License.Error.InvalidKey",
            LicenseFailure.Suspended => "Preferences.License.Error.Suspended",
            LicenseFailure.ActivationLimitReached => "Preferences.License.Error.ActivationLimit",
            LicenseFailure.ProofAuthenticityFailed => "Preferences.License.Error.ProofAuthenticity",
            LicenseFailure.DeactivationCooldown => "Preferences.License.Error.Cooldown",
            LicenseFailure.NotConfigured => "Preferences.License.Error.NotConfigured",
            _ => "Preferences.License.Error.ServerUnavailable"
        });
    }

    private void ShowError(string key)
    {
        _errorKey = key;
        ErrorMessage = _localizer.GetString(key);
        this.RaisePropertyChanged(nameof(HasError));
    }

    private void ClearFailure()
    {
        _errorKey = null;
        ErrorMessage = string.Empty;
        this.RaisePropertyChanged(nameof(HasError));
    }

    private void OnCultureChanged(object? sender, EventArgs eventArgs)
    {
        this.RaisePropertyChanged(nameof(TierName));
        this.RaisePropertyChanged(nameof(StateText));
        this.RaisePropertyChanged(nameof(TrialExpiryText));
        this.RaisePropertyChanged(nameof(TrialPagesText));
        // The stored key lets the visible error be translated again into the new culture.
        if (_errorKey is { } key)
        {
            ShowError(key);
        }
    }
}
