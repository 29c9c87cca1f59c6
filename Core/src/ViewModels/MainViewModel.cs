/*
 * Serves as the main window's view model. It turns menu commands into interactions the view
 * answers, applies and saves the theme choice, and keeps the window title and license warning in
 * step with license state, trial page counts and culture changes. License updates, queue page
 * counts, culture events and a one-shot timer all lead to UpdateLicensePresentation or
 * UpdateTrialPresentation, which recompute the localized texts and re-arm that timer. Trial
 * welcome and expiry notices are held back until OnUiReadyAsync runs, and flags stored in
 * preferences keep each from showing twice. The three option classes keep a resource key or
 * preference value so Refresh can re-read their display text after a language change.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Styling;
using Core.Platform;
using Core.Localization;
using Core.Queue;
using Core.Services;
using Core.Services.Licensing;
using NLog;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Signals;
using Splat;

namespace Core.ViewModels;

public class MainViewModel : ViewModelBase, IMenuCommandSource
{
    private readonly IUserPreferencesService? _preferences;
    private readonly ILicenseService? _licenses;
    private readonly ILocalizationService _localizer;
    private readonly Services.Notifications.IToastService? _toasts;
    private string _licenseWarningText = string.Empty;
    private string _windowTitle = string.Empty;
    private ThemeMode _themeMode;
    private bool _isLicenseWarningVisible;
    private readonly TimeProvider _trialTime;
    /// <summary>
    /// The ready flag is set only by OnUiReadyAsync; the two shown flags start from preferences and
    /// are set before a notice is presented.
    /// </summary>
    private bool _trialPresentationReady, _trialWelcomeShown, _trialExpiryShown;
    /// <summary>
    /// Created lazily the first time trial time remains, and used as a one-shot timer that each
    /// presentation update re-arms or disarms.
    /// </summary>
    private ITimer? _trialDisplayTimer;
    private readonly ProcessingQueue? _queue;
    /// <summary>
    /// Latest count pushed by the queue's TrialPages stream, used to work out the remaining trial
    /// page allowance.
    /// </summary>
    private int _trialPages;

    public ICommand OpenFilesCommand { get; }
    public ICommand ScanCommand { get; }
    public ICommand QuitCommand { get; }
    public ICommand PreferencesCommand { get; }
    public ICommand KeyboardShortcutsCommand { get; }
    public ICommand AboutCommand { get; }
    public ICommand ReportProblemCommand { get; }
    public ICommand SendFeedbackCommand { get; }
    public ICommand CheckForUpdatesCommand { get; }
    public ICommand SetThemeCommand { get; }
    public ThemeMode ThemeMode
    {
        get => _themeMode;
        private set => this.RaiseAndSetIfChanged(ref _themeMode, value);
    }

    public bool IsLicenseWarningVisible
    {
        get => _isLicenseWarningVisible;
        private set => this.RaiseAndSetIfChanged(ref _isLicenseWarningVisible, value);
    }

    public string LicenseWarningText
    {
        get => _licenseWarningText;
        private set => this.RaiseAndSetIfChanged(ref _licenseWarningText, value);
    }

    public string WindowTitle
    {
        get => _windowTitle;
        private set => this.RaiseAndSetIfChanged(ref _windowTitle, value);
    }

    /// <summary>
    /// Resolves services from the Splat locator; localizer and time provider are passed as null, so
    /// the internal constructor falls back to LocalizationService.Current and TimeProvider.System.
    /// </summary>
    public MainViewModel()
        : this(
            Locator.Current.GetService<IUserPreferencesService>(),
            Locator.Current.GetService<ILicenseService>(),
            null,
            Locator.Current.GetService<AppUpdateCoordinator>(),
            Locator.Current.GetService<Services.Notifications.IToastService>(),
            null,
            Locator.Current.GetService<ProcessingQueue>())
    {
    }

    /// <summary>
    /// Each command below completes when the view's handler for the matching interaction completes.
    /// </summary>
    public Interaction<RxVoid, RxVoid> OpenFilesInteraction { get; } = new();
    public Interaction<RxVoid, RxVoid> ScanInteraction { get; } = new();
    public Interaction<RxVoid, RxVoid> ShowAboutInteraction { get; } = new();
    public Interaction<RxVoid, RxVoid> ShowKeyboardShortcutsInteraction { get; } = new();
    public Interaction<RxVoid, RxVoid> ShowTrialWelcomeInteraction { get; } = new();
    public Interaction<PreferencesSection?, RxVoid> ShowPreferencesInteraction { get; } = new();
    public Interaction<RxVoid, RxVoid> ShowReportProblemInteraction { get; } = new();
    public Interaction<RxVoid, RxVoid> ShowSendFeedbackInteraction { get; } = new();

    internal MainViewModel(
        IUserPreferencesService? preferences,
        ILicenseService? licenses = null,
        ILocalizationService? localizer = null,
        AppUpdateCoordinator? updates = null,
        Services.Notifications.IToastService? toasts = null,
        TimeProvider? timeProvider = null,
        ProcessingQueue? queue = null)
    {
        _preferences = preferences;
        _licenses = licenses;
        _localizer = localizer ?? LocalizationService.Current;
        _toasts = toasts ?? Locator.Current.GetService<Services.Notifications.IToastService>();
        _queue = queue;
        _trialTime = timeProvider ?? TimeProvider.System;
        // Comparing with true makes a missing preferences service count as not yet shown.
        _trialWelcomeShown = preferences?.HasShownTrialWelcome == true;
        _trialExpiryShown = preferences?.HasShownTrialExpiryNotice == true;

        OpenFilesCommand = this.RegisterDisposable(ReactiveCommand.CreateFromTask(() =>
            OpenFilesInteraction.Handle(RxVoid.Default)));
        ScanCommand = this.RegisterDisposable(ReactiveCommand.CreateFromTask(() =>
            ScanInteraction.Handle(RxVoid.Default)));
        // Does nothing unless the application runs under a classic desktop lifetime.
        QuitCommand = this.RegisterDisposable(ReactiveCommand.Create(() =>
            (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown()));
        AboutCommand = this.RegisterDisposable(ReactiveCommand.CreateFromTask(() =>
            ShowAboutInteraction.Handle(RxVoid.Default)));
        // The section may be null and is passed unchanged to the interaction.
        PreferencesCommand = this.RegisterDisposable(ReactiveCommand.CreateFromTask<PreferencesSection?, RxVoid>(
            section => ShowPreferencesInteraction.Handle(section)));
        KeyboardShortcutsCommand = this.RegisterDisposable(ReactiveCommand.CreateFromTask(() =>
            ShowKeyboardShortcutsInteraction.Handle(RxVoid.Default)));
        ReportProblemCommand = this.RegisterDisposable(ReactiveCommand.CreateFromTask(() =>
            ShowReportProblemInteraction.Handle(RxVoid.Default)));
        SendFeedbackCommand = this.RegisterDisposable(ReactiveCommand.CreateFromTask(() =>
            ShowSendFeedbackInteraction.Handle(RxVoid.Default)));
        // Left null when no coordinator is given or updates are unsupported, so bindings receive
        // no command.
        if (updates?.IsSupported == true)
        {
            CheckForUpdatesCommand = this.RegisterDisposable(
                ReactiveCommand.CreateFromTask(updates.CheckManuallyAsync));
        }
        // Sets the bound property, saves it when preferences exist, then applies it to the running
        // application.
        SetThemeCommand = this.RegisterDisposable(ReactiveCommand.Create<ThemeMode>(mode =>
        {
            ThemeMode = mode;
            if (_preferences is not null)
                _preferences.ThemeMode = mode;
            ApplyTheme(mode);
        }));

        // Without preferences the theme starts as System, which ApplyTheme maps to the default
        // variant.
        ThemeMode = _preferences is null ? ThemeMode.System : _preferences.ThemeMode;
        ApplyTheme(ThemeMode);
        ObserveTrialPages();

        if (_licenses is not null)
        {
            // License updates are moved to the main thread because they set bound properties.
            this.RegisterDisposable(_licenses.StateChanged
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(state =>
                {
                    UpdateLicensePresentation(state);
                }));
        }

        // A missing license service is treated as the Free state everywhere in this class.
        UpdateLicensePresentation(_licenses?.State ?? LicenseState.Free);
        // Kept in a local so the disposal scope can detach the same delegate and the localizer
        // stops holding this view model.
        var cultureChanged = new EventHandler((_, _) => UpdateLicensePresentation(_licenses?.State ?? LicenseState.Free));
        _localizer.CultureChanged += cultureChanged;
        this.RegisterDisposable(Scope.Create(() => _localizer.CultureChanged -= cultureChanged));
    }

    private void UpdateLicensePresentation(LicenseState state)
    {
        UpdateLicenseWarning(state);
        UpdateTrialPresentation(state);
    }

    private void UpdateLicenseWarning(LicenseState state)
    {
        // Only the grace period and lapsed proof states produce a warning; any other state clears
        // the text.
        LicenseWarningText = state.ProofState switch
        {
            LicenseProofState.GracePeriod => _localizer.GetString("License.Warning.GracePeriod"),
            LicenseProofState.Lapsed => _localizer.GetString("License.Warning.Lapsed"),
            _ => string.Empty
        };
        // Visibility follows the text, so a state whose warning resource is empty also hides the
        // banner.
        IsLicenseWarningVisible = LicenseWarningText.Length > 0;
    }

    private static void ApplyTheme(ThemeMode mode)
    {
        var application = Avalonia.Application.Current;
        if (application is null)
            return;

        // Light and Dark map directly; System and any other value map to the default variant.
        application.RequestedThemeVariant = mode switch
        {
            ThemeMode.Light => ThemeVariant.Light,
            ThemeMode.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };

        // With Default, Avalonia isn't designed to follow OS appearance changes live.
        // Force only the resulting Light/Dark side effect; preserve the saved mode.
        if (mode is not (ThemeMode.Light or ThemeMode.Dark) &&
            application.PlatformSettings is { } platformSettings)
        {
            application.SetValue(
                Avalonia.Application.ActualThemeVariantProperty,
                (ThemeVariant)platformSettings.GetColorValues().ThemeVariant);
        }
    }

    /// <summary>
    /// Called by the view once it can show dialogs; it presents any due notice for the current
    /// state at once.
    /// </summary>
    public Task OnUiReadyAsync()
    {
        _trialPresentationReady = true;
        return PresentTrialNoticeAsync(_licenses?.State ?? LicenseState.Free);
    }

    private void UpdateTrialPresentation(LicenseState state)
    {
        // Stays zero for a null state, the Free tier or a state with no trial expiry, which leads
        // to the plain title.
        var trialRemaining = TimeSpan.Zero;
        if (state is not null && state.Tier != LicenseTier.Free && state.TrialExpiresAt is { } trialExpiry)
        {
            var expiry = trialExpiry;
            // Uses the earlier of trial and proof expiry; with the trial ending in 10 days and the
            // proof in 3, the countdown shows 3 days.
            if (state.ProofExpiresAt is { } proofExpiry && proofExpiry < expiry)
                expiry = proofExpiry;
            trialRemaining = expiry - _trialTime.GetUtcNow();
        }
        if (trialRemaining > TimeSpan.Zero)
        {
            // Under a full day shows the less-than-a-day text, exactly one day the one-day text,
            // otherwise whole days rounded up, so 1 day 1 hour shows 2 days.
            var timeLeft = trialRemaining.Ticks is < TimeSpan.TicksPerDay and not TimeSpan.TicksPerDay
                ? _localizer.GetString("Trial.Status.LessThanOneDay")
                : trialRemaining.Ticks == TimeSpan.TicksPerDay
                    ? _localizer.GetString("Trial.Status.OneDay")
                    : _localizer.Format("Trial.Status.Days",
                        (int)Math.Ceiling(trialRemaining.TotalDays));
            // The page allowance appears only for a trial license ID with a queue; 37 processed
            // pages give 63 left, and 120 give 0 rather than a negative count.
            if (state.TrialLicenseId is not null && _queue is not null)
            {
                var remainingPages = Math.Max(0,
                    100 - _trialPages);
                // Only exactly one page uses the singular text; zero uses the plural form.
                timeLeft = remainingPages == 1
                    ? _localizer.Format("Trial.Status.OnePageLeft", timeLeft)
                    : _localizer.Format(
                        "Trial.Status.PagesLeft",
                        timeLeft,
                        remainingPages);
            }
            WindowTitle = _localizer.Format("Window.Title.Trial", TierTitle(state.Tier), timeLeft);
        }
        else WindowTitle = state.IsTrial ? _localizer.GetString("Window.Title") : TierTitle(state.Tier);
        // The timer callback only pushes into the signal, so the recompute runs on the main thread
        // scheduler.
        if (trialRemaining > TimeSpan.Zero && _trialDisplayTimer is null)
        {
            var ticks = this.RegisterDisposable(new Signal<RxVoid>());
            this.RegisterDisposable(ticks.ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(_ =>
                UpdateTrialPresentation(_licenses?.State ?? LicenseState.Free)));
            // Starts disarmed, with an infinite due time and period; the Change call below sets
            // when it fires.
            _trialDisplayTimer = this.RegisterDisposable(_trialTime.CreateTimer(_ =>
                ticks.OnNext(RxVoid.Default), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan));
        }
        var delay = Timeout.InfiniteTimeSpan;
        if (trialRemaining > TimeSpan.Zero)
        {
            // Fires when the rounded-up day count next drops, capped at one minute; with 2 days 30
            // seconds left it fires in 30 seconds, and with 5 hours past whole days it refreshes
            // every minute.
            var ticksUntilChange = trialRemaining.Ticks % TimeSpan.TicksPerDay;
            delay = TimeSpan.FromTicks(Math.Min(
                ticksUntilChange == 0 ? 1 : ticksUntilChange,
                TimeSpan.TicksPerMinute));
        }
        // An infinite delay disarms the timer once trial time is gone; otherwise each firing
        // reaches this line again and re-arms it.
        _trialDisplayTimer?.Change(delay, Timeout.InfiniteTimeSpan);

        // The task is discarded; PresentTrialNoticeAsync logs its own dialog failures, and its
        // flags stop repeated notices on later updates.
        if (_trialPresentationReady)
            _ = PresentTrialNoticeAsync(state);
    }

    private void ObserveTrialPages()
    {
        // Without a queue, no page count is observed and the page allowance text is never shown.
        if (_queue is null) return;
        this.RegisterDisposable(_queue.TrialPages
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(pages =>
            {
                _trialPages = pages;
                UpdateTrialPresentation(_licenses?.State ?? LicenseState.Free);
            }));
    }

    /// <summary>
    /// Free uses the base title key; any other tier uses Window.Title followed by the tier's enum
    /// name.
    /// </summary>
    private string TierTitle(LicenseTier tier) => _localizer.GetString(tier == LicenseTier.Free
        ? "Window.Title"
        : $"Window.Title.{tier}");

    private async Task PresentTrialNoticeAsync(LicenseState state)
    {
        // The welcome needs a trial of a non-Free tier not yet welcomed, whose trial expiry and
        // proof expiry (or the trial expiry when there is none) both lie in the future.
        if (state.IsTrial && state.Tier != LicenseTier.Free && !_trialWelcomeShown &&
            state.TrialExpiresAt is { } trialExpiry && trialExpiry > _trialTime.GetUtcNow() &&
            (state.ProofExpiresAt ?? trialExpiry) > _trialTime.GetUtcNow())
        {
            // Marked shown before awaiting, so updates arriving while the dialog is open don't
            // start a second one, and the preference is saved even if showing fails.
            _trialWelcomeShown = true;
            if (_preferences is not null) _preferences.HasShownTrialWelcome = true;
            try { await ShowTrialWelcomeInteraction.Handle(RxVoid.Default); }
            catch (Exception exception)
            {
                // Logged, not rethrown, because callers discard the returned task.
                LogManager.GetCurrentClassLogger().Warn(exception, "Trial welcome could not be shown");
            }
        }
        else if (state.TrialEnded && !_trialExpiryShown && _toasts is not null)
        {
            _trialExpiryShown = true;
            if (_preferences is not null) _preferences.HasShownTrialExpiryNotice = true;
            _toasts.Show(new Services.Notifications.ToastRequest
            {
                Title = _localizer.GetString("Trial.Ended.Title"),
                Message = _localizer.GetString("Trial.Ended.Message"),
                Severity = Services.Notifications.ToastSeverity.Information,
                Urgency = Services.Notifications.ToastUrgency.Polite
            });
        }
    }
}

/// <summary>
/// Keeps the resource key so Refresh can re-resolve the name after the language changes.
/// </summary>
public sealed class PreferencesCategory(string resourceKey, ILocalizationService localizer) : ViewModelBase
{
    private string _resourceKey = resourceKey;
    private string _name = localizer.GetString(resourceKey);

    public string Name
    {
        get => _name;
        private set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public void Refresh(ILocalizationService currentLocalizer)
        => Name = currentLocalizer.GetString(_resourceKey);
}

/// <summary>
/// Pairs a theme mode with a localized label that Refresh re-reads from the stored resource key.
/// </summary>
public sealed class ThemeModeOption : ViewModelBase
{
    private string _resourceKey;
    private string _displayName;

    public ThemeModeOption(ThemeMode mode, string resourceKey, ILocalizationService localizer)
    {
        _resourceKey = resourceKey;
        Mode = mode;
        _displayName = localizer.GetString(resourceKey);
    }

    public ThemeMode Mode { get; }

    public string DisplayName
    {
        get => _displayName;
        private set => this.RaiseAndSetIfChanged(ref _displayName, value);
    }

    public void Refresh(ILocalizationService currentLocalizer)
        => DisplayName = currentLocalizer.GetString(_resourceKey);
}

/// <summary>
/// Labels a language preference with the name of the matching supported language.
/// </summary>
public sealed class LanguagePreferenceOption : ViewModelBase
{
    private string _displayName;

    public LanguagePreferenceOption(string preferenceValue, ILocalizationService localizer)
    {
        PreferenceValue = preferenceValue;
        _displayName = FindDisplayName(preferenceValue, localizer);
    }

    public string PreferenceValue { get; }

    public string DisplayName
    {
        get => _displayName;
        private set => this.RaiseAndSetIfChanged(ref _displayName, value);
    }

    public void Refresh(ILocalizationService currentLocalizer)
        => DisplayName = FindDisplayName(PreferenceValue, currentLocalizer);

    /// <summary>
    /// Matches the preference value ordinally against supported languages and falls back to the raw
    /// value when none matches.
    /// </summary>
    private static string FindDisplayName(string preferenceValue, ILocalizationService localizer)
        => localizer.SupportedLanguages
            .FirstOrDefault(option => string.Equals(option.PreferenceValue, preferenceValue,
                StringComparison.Ordinal))?.DisplayName ?? preferenceValue;
}
