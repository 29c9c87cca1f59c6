using System;
using System.Collections.Generic;
using System.Linq;
using Core.Localization;
using Core.Platform;
using Core.Queue;
using Core.Services;
using Core.Services.AI;
using Core.Services.Export;
using Core.Services.Licensing;
using Core.Services.Recognition;
using Core.Services.Recognition.Selection;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Signals;
using JobOutput = Core.Queue.JobOutput;
using Disposables = ReactiveUI.Primitives.Disposables;

namespace Core.ViewModels;

/// <summary>
/// The sidebar-and-detail window behind Preferences. General answers for
/// the app-wide knobs — launch, theme and language — and Output for where
/// documents land and what else is written each time an OCR job finishes.
/// </summary>
public sealed class PreferencesViewModel : ViewModelBase
{
    private readonly IMenuCommandSource _menuCommands;
    private readonly IUserPreferencesService? _preferences;

    /// <summary>
    /// Login-item registration for the app, or null where the platform
    /// has none.
    /// </summary>
    private readonly IStartAtLogin? _startAtLogin;
    private readonly ILocalizationService _localizer;
    private readonly ILicenseService _licenses;
    private readonly IProUpsellService? _upsell;
    private readonly ReactiveCommand<OutputPlacement, RxVoid> _confirmReplaceOriginal;
    private readonly ReactiveCommand<OutputPlacement, RxVoid> _showReplaceOriginalUpsell;
    private readonly ReactiveCommand<bool, RxVoid> _setStartAtLogin;
    private readonly IMessageBus _bus;
    private readonly ObservableAsPropertyHelper<bool> _isGeneralSelected;
    private readonly ObservableAsPropertyHelper<bool> _isOutputSelected;
    private readonly ObservableAsPropertyHelper<bool> _isScanSelected;
    private readonly ObservableAsPropertyHelper<bool> _isHotFoldersSelected;
    private readonly ObservableAsPropertyHelper<bool> _isRecognitionSelected;
    private readonly ObservableAsPropertyHelper<bool> _isLicenseSelected;
    private readonly ObservableAsPropertyHelper<bool> _isChatModelsSelected;
    private readonly PreferencesCategory _generalCategory;
    private readonly PreferencesCategory _outputCategory;
    private readonly PreferencesCategory _scanCategory;
    private readonly PreferencesCategory? _hotFoldersCategory;
    private readonly PreferencesCategory? _recognitionCategory;
    private readonly PreferencesCategory _licenseCategory;
    private readonly PreferencesCategory _chatModelsCategory;
    private PreferencesCategory _selectedCategory;
    private string _selectedLanguagePreference;
    private LanguagePreferenceOption _selectedLanguageOption;
    private ThemeMode _selectedThemeMode;
    private ThemeModeOption _selectedThemeOption;
    private bool _automaticallyCheckForUpdates;
    private bool _keepsInTray;
    private bool _trayForcedByHotFolders;
    private bool _startsAtLogin;
    private bool _isOutputNamePatternValid = true;
    private string? _outputNamePattern;
    private bool _writesArchivalPdf;
    private bool _writesSmallerImages;
    private bool _dropsBlankPages;
    private bool _blankPagesSeparate;
    private OutputPlacement _outputPlacement;
    private int _filingSizeLimitMb;
    private string? _outputFolder;
    private string? _scansFolder;

    /// <summary>
    /// The sidebar's entries, top to bottom. Recognition and hot folders
    /// appear only when their services are wired.
    /// </summary>
    public IReadOnlyList<PreferencesCategory> Categories { get; }

    public Interaction<RxVoid, LicenseTier?> ConfirmUpgradePurchase { get; } = new();
    public Interaction<RxVoid, bool> ConfirmReplaceOriginal { get; } = new();

    public IReadOnlyList<ThemeModeOption> ThemeModes { get; }
    public IReadOnlyList<LanguagePreferenceOption> LanguageOptions { get; }

    public PreferencesCategory SelectedCategory
    {
        get => _selectedCategory;
        set => this.RaiseAndSetIfChanged(ref _selectedCategory, value);
    }

    public bool IsGeneralSelected => _isGeneralSelected.Value;
    public bool IsOutputSelected => _isOutputSelected.Value;
    public bool IsScanSelected => _isScanSelected.Value;
    public bool IsHotFoldersSelected => _isHotFoldersSelected.Value;
    public bool IsRecognitionSelected => _isRecognitionSelected.Value;
    public bool IsLicenseSelected => _isLicenseSelected.Value;
    public bool IsChatModelsSelected => _isChatModelsSelected.Value;

    public RecognitionPreferencesViewModel? Recognition { get; }
    public HotFoldersPreferencesViewModel? HotFolders { get; }
    public ChatModelsPreferencesViewModel ChatModels { get; }
    public LicensePreferencesViewModel License { get; }
    public ReactiveCommand<RxVoid, RxVoid> UpgradeCommand { get; }

    public LanguagePreferenceOption SelectedLanguageOption
    {
        get => _selectedLanguageOption;
        set
        {
            if (value is null)
            {
                return;
            }

            SetSelectedLanguagePreference(value.PreferenceValue, applyToLocalizer: true);
        }
    }

    public string SelectedLanguagePreference
    {
        get => _selectedLanguagePreference;
        set => SetSelectedLanguagePreference(value, applyToLocalizer: true);
    }

    public ThemeMode SelectedThemeMode
    {
        get => _selectedThemeMode;
        set
        {
            // Taken before RaiseAndSetIfChanged overwrites the field, since afterwards the old and
            // new values always compare equal. The theme command runs only on a real change, so a
            // setter round trip through SelectedThemeOption never applies the same theme twice.
            var changed = _selectedThemeMode != value;
            this.RaiseAndSetIfChanged(ref _selectedThemeMode, value);
            if (changed)
            {
                // The command may be null where the menu has no theme entry; the field still
                // changes.
                _menuCommands.SetThemeCommand?.Execute(value);
            }

            // Keeps the option in step with the mode. The option setter's reference check ends the
            // mode-to-option-to-mode round trip, so the two setters cannot call each other
            // forever.
            SelectedThemeOption = ThemeModes.First(option => option.Mode == _selectedThemeMode);
        }
    }

    public ThemeModeOption SelectedThemeOption
    {
        get => _selectedThemeOption;
        set
        {
            // Stops the recursion with SelectedThemeMode: that setter assigns this same option
            // back, and this check returns before setting the mode again.
            if (ReferenceEquals(value, _selectedThemeOption))
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _selectedThemeOption, value);
            SelectedThemeMode = value.Mode;
        }
    }

    public bool IsAppUpdateSupported => _menuCommands.CheckForUpdatesCommand is not null;

    public bool AutomaticallyCheckForUpdates
    {
        get => _automaticallyCheckForUpdates;
        set
        {
            this.RaiseAndSetIfChanged(ref _automaticallyCheckForUpdates, value);
            if (_preferences is not null)
            {
                // With no preferences service the switch still moves but nothing is stored.
                _preferences.AutomaticallyCheckForUpdates = value;
            }
        }
    }

    public bool KeepsInTray
    {
        // The stored preference is left alone while hot folders force the tray. When the last hot
        // folder goes, the switch falls back to the user's own choice.
        get => _keepsInTray || _trayForcedByHotFolders;
        set
        {
            // Hot folders keep the app resident outright, so
            // the switch shows — and stays — on while any is configured.
            if (_trayForcedByHotFolders)
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref _keepsInTray, value);
            if (_preferences is not null)
            {
                _preferences.KeepInTray = value;
            }
        }
    }

    /// <summary>Whether a hot folder is forcing the tray on. Drives the
    /// switch's disabled style, so flip it before <see cref="KeepsInTray"/>
    /// answers.</summary>
    public bool TrayForcedByHotFolders
    {
        get => _trayForcedByHotFolders;
        private set
        {
            // KeepsInTray's getter reads this flag, so it needs its own change notice or the
            // switch would not redraw.
            this.RaiseAndSetIfChanged(ref _trayForcedByHotFolders, value);
            this.RaisePropertyChanged(nameof(KeepsInTray));
        }
    }

    /// <summary>
    /// Whether the platform can register a login item. False on Linux;
    /// the General panel shows the switch only when it can act.
    /// </summary>
    public bool CanStartAtLogin => _startAtLogin is not null;

    public bool StartsAtLogin
    {
        get => _startsAtLogin;
        set
        {
            // Only a user edit reaches the OS; when the switch snaps back
            // to the registration, _startsAtLogin is already that value
            // and the early return absorbs it.
            if (value == _startsAtLogin)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _startsAtLogin, value);
            // Fired after the field is updated, so the switch shows the new state at once while
            // the OS call runs.
            _setStartAtLogin.Fire(value);
        }
    }

    public string? OutputNamePattern
    {
        get => _outputNamePattern;
        set
        {
            // Has-name-token is the old fact; the upsell fires only when
            // the edit adds one.
            var wasValid = IsOutputNamePatternValid;
            // Read before the field is overwritten. A pattern that was invalid counts as having no
            // name token, so finishing a token after a half-typed one still shows the upsell once.
            var hadNameToken = wasValid && JobOutput.HasNameToken(_outputNamePattern);
            this.RaiseAndSetIfChanged(ref _outputNamePattern, value);
            // Checked on every keystroke; the text box shows the edit even when nothing is stored.
            IsOutputNamePatternValid = JobOutput.IsValidNamePattern(value);
            if (!IsOutputNamePatternValid)
            {
                // Wait out an unfinished token: nothing is stored until
                // the pattern reads out.
                return;
            }
            if (JobOutput.HasNameToken(value) && !_licenses.CanUse(GatedFeature.NameTokens))
            {
                // The stored pattern stays as it was while the name token
                // is locked. The upsell fires at the crossing, never once
                // per keystroke.
                if (!hadNameToken)
                {
                    _upsell?.ShowAsync(GatedFeature.NameTokens);
                }
                return;
            }
            if (_preferences is not null)
            {
                _preferences.OutputNamePattern = value;
            }
        }
    }

    public bool IsOutputNamePatternValid
    {
        get => _isOutputNamePatternValid;
        private set => this.RaiseAndSetIfChanged(ref _isOutputNamePatternValid, value);
    }

    /// <summary>
    /// Where results land, as the Output panel's three-way choice. Each
    /// option reads checked on its own two-state switch.
    /// </summary>
    public bool SavesBesideOriginal
    {
        get => _outputPlacement == OutputPlacement.BesideOriginal;
        set
        {
            // False is ignored for the same reason: another option's setter moves the placement.
            if (value)
            {
                SetOutputPlacement(OutputPlacement.BesideOriginal);
            }
        }
    }

    public bool SavesToOutputFolder
    {
        get => _outputPlacement == OutputPlacement.Folder;
        // The folder picker asks only on a choose: reverting to any
        // other option never prompts.
        set
        {
            // Only the option being chosen acts. Unticking happens through SetOutputPlacement when
            // another option is chosen, so a false here is ignored.
            if (!value || SavesToOutputFolder)
            {
                return;
            }
            // When a folder was already chosen, switching persists at
            // once. The picker opens only on a choose with no
            // destination yet.
            SetOutputPlacement(OutputPlacement.Folder);
            if (_outputFolder is null)
            {
                // Placement is set to Folder before the picker opens. The command then decides
                // what is stored, based on whether a folder came back.
                ChooseOutputFolderCommand.Fire();
            }
        }
    }

    public bool ReplacesOriginal
    {
        get => _outputPlacement == OutputPlacement.ReplaceOriginal;
        // An unlocked, already-confirmed choice persists at once. A locked
        // one shows the upsell instead; an unlocked first turn asks for a
        // one-time confirm.
        set
        {
            if (!value || ReplacesOriginal)
            {
                return;
            }
            var before = _outputPlacement;
            // A null preferences service counts as already confirmed, so the confirm dialog never
            // opens without somewhere to store the answer.
            if (!IsReplaceOriginalLocked
                && (_preferences?.HasConfirmedReplaceOriginal ?? true))
            {
                SetOutputPlacement(OutputPlacement.ReplaceOriginal);
                return;
            }
            // Show replace checked without persisting until the user
            // decides; the commands restore the previous option otherwise.
            SetOutputPlacement(OutputPlacement.ReplaceOriginal, persist: false);
            if (IsReplaceOriginalLocked)
            {
                _showReplaceOriginalUpsell.Fire(before);
            }
            else
            {
                _confirmReplaceOriginal.Fire(before);
            }
        }
    }

    /// <summary>
    /// Whether switching to replace is a Pro unlock, read from the
    /// license state at each call. Drives the row's "Pro" badge and the
    /// switch setter's branch.
    /// </summary>
    public bool IsReplaceOriginalLocked
        => !_licenses.CanUse(GatedFeature.ReplaceOriginal);

    public string? OutputFolder
    {
        get => _outputFolder;
        private set => this.RaiseAndSetIfChanged(ref _outputFolder, value);
    }

    /// <summary>
    /// The derivatives Output also writes, as a switch per format in the
    /// registry's order. Ticked switches persist at once; a gated format
    /// reads locked while its feature is unavailable.
    /// </summary>
    public IReadOnlyList<AlsoWriteOption> AlsoWriteFormats { get; }

    private bool IsFormatLocked(ExportFormat format)
        => format.Gate is { } gate && !_licenses.CanUse(gate);

    /// <summary>
    /// Persists the whole ticked set in registry order, so the same checks
    /// always store — and read back — the same way. Ticking a locked
    /// format shows its upsell.
    /// </summary>
    private void OnAlsoWriteChanged(AlsoWriteOption option)
    {
        if (_preferences is not null)
        {
            // The whole ticked set is stored on every change, in ExportFormats.All order, not as
            // one added or removed id.
            _preferences.AlsoWrite = AlsoWriteFormats
                .Where(each => each.IsChecked)
                .Select(each => each.Format.Id)
                .ToList();
        }
        // A locked format is still stored as ticked; the upsell is shown after it is saved.
        if (option is { IsChecked: true, IsLocked: true })
        {
            _upsell?.ShowAsync(option.Format.Gate!.Value);
        }
    }

    public ReactiveCommand<RxVoid, RxVoid> ChooseOutputFolderCommand { get; }
    public Interaction<RxVoid, string?> PickOutputFolder { get; } = new();

    public string? ScansFolder
    {
        get => _scansFolder;
        private set => this.RaiseAndSetIfChanged(ref _scansFolder, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> ChooseScansFolderCommand { get; }
    public Interaction<RxVoid, string?> PickScansFolder { get; } = new();

    public bool WritesArchivalPdf
    {
        get => _writesArchivalPdf;
        set
        {
            this.RaiseAndSetIfChanged(ref _writesArchivalPdf, value);
            if (_preferences is not null)
            {
                _preferences.ArchivalPdf = value;
            }
        }
    }

    public bool WritesSmallerImages
    {
        get => _writesSmallerImages;
        set
        {
            this.RaiseAndSetIfChanged(ref _writesSmallerImages, value);
            if (_preferences is not null)
            {
                _preferences.SmallerImages = value;
            }
        }
    }

    public bool DropsBlankPages
    {
        get => _dropsBlankPages;
        set
        {
            this.RaiseAndSetIfChanged(ref _dropsBlankPages, value);
            if (_preferences is not null)
            {
                _preferences.DropBlankPages = value;
            }
        }
    }

    public bool BlankPagesSeparate
    {
        get => _blankPagesSeparate;
        set
        {
            this.RaiseAndSetIfChanged(ref _blankPagesSeparate, value);
            if (_preferences is not null)
            {
                _preferences.BlankSeparators = value;
            }
        }
    }

    /// <summary>
    /// The filing size limit, in whole megabytes. A change is stored and
    /// reported on the message bus.
    /// </summary>
    public decimal? FilingSizeLimitMb
    {
        get => _filingSizeLimitMb;
        set
        {
            // The decimal is cut down to whole megabytes, not rounded: 12.7 becomes 12. A null
            // entry, such as a cleared box, keeps the current limit.
            var mb = (int)(value ?? _filingSizeLimitMb);
            var changed = mb != _filingSizeLimitMb;
            _filingSizeLimitMb = mb;
            // Raised even when unchanged, so the control snaps back to the
            // whole-megabyte value.
            this.RaisePropertyChanged();
            if (!changed)
            {
                return;
            }
            if (_preferences is not null)
            {
                _preferences.FilingSizeLimitMb = mb;
            }
            // Sent only after a real change. A value that cuts down to the current limit, such as
            // 35.4 when it is 35, sends nothing.
            _bus.SendMessage(new FilingSizeLimitChanged(mb));
        }
    }

    internal PreferencesViewModel(
        IMenuCommandSource menuCommands,
        IUserPreferencesService? preferences,
        ILocalizationService? localizer = null,
        IMessageBus? bus = null,
        IOpenAiCompatibleConfigurationService? aiConfiguration = null,
        IAiOnboardingWizard? aiOnboardingWizard = null,
        ILicenseService? licenses = null,
        IProUpsellService? upsell = null,
        PreferencesSection? initialSection = null,
        RecognitionActivator? recognition = null,
        SpeedProbeService? speedProbe = null,
        HotFolderWatcher? hotFolders = null,
        IStartAtLogin? startAtLogin = null)
    {
        _menuCommands = menuCommands;
        _preferences = preferences;
        _startAtLogin = startAtLogin;
        _setStartAtLogin = RegisterDisposable(ReactiveCommand.CreateFromTask<bool>(
            async (bool enabled) =>
            {
                // The OS may not honour the request. ShowStartsAtLogin shows the registration the
                // OS reports and writes the field directly, so the StartsAtLogin setter and this
                // command do not run again.
                var actual = await _startAtLogin!.SetEnabledAsync(enabled);
                ShowStartsAtLogin(actual);
            }));
        _localizer = localizer ?? LocalizationService.Current;
        _upsell = upsell;
        _confirmReplaceOriginal = RegisterDisposable(
            ReactiveCommand.CreateFromTask<OutputPlacement>(
                async before =>
                {
                    // Only Output's switch calls this, and only when the
                    // current option is not replace, so there is no
                    // doing-this-already case to guard.
                    var confirmed = await ConfirmReplaceOriginal.Handle(RxVoid.Default);
                    if (confirmed)
                    {
                        // This branch runs only when HasConfirmedReplaceOriginal read false. A
                        // null preferences service reads as confirmed and never gets here, so
                        // _preferences is non-null.
                        _preferences!.HasConfirmedReplaceOriginal = true;
                        SetOutputPlacement(OutputPlacement.ReplaceOriginal);
                    }
                    else
                    {
                        // Nothing was stored when replace was shown checked, so going back only
                        // needs to redraw the previous option.
                        SetOutputPlacement(before, persist: false);
                    }
                }));
        _showReplaceOriginalUpsell = RegisterDisposable(
            ReactiveCommand.CreateFromTask<OutputPlacement>(
                async before =>
                {
                    if (_upsell is not null)
                    {
                        await _upsell.ShowAsync(GatedFeature.ReplaceOriginal);
                    }
                    // Runs whether or not the upsell leads to a purchase. Replace becomes the
                    // setting only if the user picks it again.
                    SetOutputPlacement(before, persist: false);
                }));
        bus ??= MessageBus.Current;
        _bus = bus;

        _generalCategory = RegisterDisposable(
            new PreferencesCategory("Preferences.Category.General", _localizer));
        _outputCategory = RegisterDisposable(
            new PreferencesCategory("Preferences.Category.Output", _localizer));
        _scanCategory = RegisterDisposable(
            new PreferencesCategory("Preferences.Category.Scan", _localizer));
        _licenseCategory = RegisterDisposable(
            new PreferencesCategory("Preferences.Category.License", _localizer));
        _chatModelsCategory = RegisterDisposable(new PreferencesCategory(
            "Preferences.Category.ChatModels", _localizer));

        if (recognition is not null && speedProbe is not null)
        {
            _recognitionCategory = RegisterDisposable(
                new PreferencesCategory("Preferences.Category.Recognition", _localizer));
            Recognition = RegisterDisposable(new RecognitionPreferencesViewModel(
                recognition, speedProbe, preferences, _localizer));
        }

        // A local license service when none is injected.
        var licenseService =
            licenses ?? RegisterDisposable(new LicenseService());
        _licenses = licenseService;
        AlsoWriteFormats = ExportFormats.All
            .Select(format => new AlsoWriteOption(
                format,
                preferences?.AlsoWrite.Contains(format.Id) ?? false,
                IsFormatLocked,
                OnAlsoWriteChanged,
                _localizer))
            .ToArray();
        // A license change refreshes the replace row's and every format
        // row's Pro badge.
        RegisterDisposable(licenseService.StateChanged
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ =>
            {
                // Read fresh from the license at each call, so a change notice is enough to redraw
                // the badge.
                this.RaisePropertyChanged(nameof(IsReplaceOriginalLocked));
                foreach (var option in AlsoWriteFormats)
                {
                    option.Refresh(_localizer);
                }
            }));
        if (hotFolders is not null)
        {
            _hotFoldersCategory = RegisterDisposable(new PreferencesCategory(
                "Preferences.Category.HotFolders", _localizer));
            HotFolders = RegisterDisposable(new HotFoldersPreferencesViewModel(
                hotFolders, licenseService, upsell, _localizer, preferences));
        }

        // The order the sidebar reads in; optional panels appear only
        // when their services are wired.
        var categories = new List<PreferencesCategory> { _generalCategory };
        // The sidebar reads General, Recognition, Output, Hot Folders, Scan, Chat models, License.
        categories.AddRange(_recognitionCategory is null
            ? Array.Empty<PreferencesCategory>()
            : [_recognitionCategory]);
        categories.Add(_outputCategory);
        categories.AddRange(_hotFoldersCategory is null
            ? Array.Empty<PreferencesCategory>()
            : [_hotFoldersCategory]);
        categories.Add(_scanCategory);
        categories.Add(_chatModelsCategory);
        categories.Add(_licenseCategory);
        Categories = categories;

        ChatModels = RegisterDisposable(new ChatModelsPreferencesViewModel(
            aiConfiguration
            ?? Splat.Locator.Current.GetService<IOpenAiCompatibleConfigurationService>()
            ?? throw new InvalidOperationException("AI configuration service is not registered."),
            aiOnboardingWizard,
            _localizer,
            bus));

        License = RegisterDisposable(new LicensePreferencesViewModel(licenseService, _localizer));
        // The card's purchase link: asks the pricing dialog for a tier and
        // opens checkout for it. Enabled only when an upsell service is
        // wired.
        UpgradeCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(async () =>
        {
            var tier = await ConfirmUpgradePurchase.Handle(RxVoid.Default);
            if (tier is { } chosen)
            {
                // The command is enabled only when _upsell is non-null, so the null-forgiving
                // operator holds here.
                await _upsell!.OpenCheckoutAsync(chosen);
            }
        }, Signal.Return(_upsell is not null)));
        ThemeModes =
        [
            new ThemeModeOption(ThemeMode.System, "Preferences.Theme.System", _localizer),
            new ThemeModeOption(ThemeMode.Light, "Preferences.Theme.Light", _localizer),
            new ThemeModeOption(ThemeMode.Dark, "Preferences.Theme.Dark", _localizer)
        ];
        LanguageOptions = _localizer.SupportedLanguages
            .Select(option => new LanguagePreferenceOption(option.PreferenceValue, _localizer))
            .ToList();
        // Backing fields are set directly, not through the setters, so building the window stores
        // nothing and sends no theme or language command.
        _selectedCategory = CategoryFor(initialSection);
        _selectedThemeMode = menuCommands.ThemeMode;
        _selectedThemeOption = ThemeModes.First(option => option.Mode == _selectedThemeMode);
        _selectedLanguagePreference = _localizer.LanguagePreference;
        _selectedLanguageOption = LanguageOptionFor(_selectedLanguagePreference);
        _automaticallyCheckForUpdates = preferences?.AutomaticallyCheckForUpdates ?? true;
        _keepsInTray = preferences?.KeepInTray ?? false;
        _outputNamePattern = preferences?.OutputNamePattern ?? "{name}_ocr";
        _outputFolder = preferences?.OutputFolder;
        // Placement is not stored as its own value. A stored folder means Folder, no folder means
        // BesideOriginal, and the replace flag below overrides both.
        _outputPlacement = _outputFolder is null
            ? OutputPlacement.BesideOriginal
            : OutputPlacement.Folder;
        if (preferences?.ReplaceOriginal ?? false)
        {
            _outputPlacement = OutputPlacement.ReplaceOriginal;
        }
        ChooseOutputFolderCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(async () =>
        {
            var folder = await PickOutputFolder.Handle(RxVoid.Default);
            if (folder is not null)
            {
                OutputFolder = folder;
            }

            // A cancelled picker still leaves the folder row showing the
            // saved placement.
            SetOutputPlacement(_outputFolder is null
                ? OutputPlacement.BesideOriginal
                : OutputPlacement.Folder);
        }));
        _scansFolder = preferences?.ScansFolder ?? ScanFile.DefaultFolder;
        // A cancelled picker leaves both the shown and the stored folder unchanged.
        ChooseScansFolderCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(async () =>
        {
            var folder = await PickScansFolder.Handle(RxVoid.Default);
            if (folder is null)
            {
                return;
            }

            ScansFolder = folder;
            if (_preferences is not null)
            {
                _preferences.ScansFolder = folder;
            }
        }));
        _writesArchivalPdf = preferences?.ArchivalPdf ?? false;
        _writesSmallerImages = preferences?.SmallerImages ?? false;
        _dropsBlankPages = preferences?.DropBlankPages ?? false;
        _blankPagesSeparate = preferences?.BlankSeparators ?? false;
        // The default limit is 35 MB when nothing is stored.
        _filingSizeLimitMb = preferences?.FilingSizeLimitMb ?? 35;

        // Categories compare by reference. A category that was not created stays null and never
        // matches, because SelectedCategory always holds a created category.
        _isGeneralSelected = RegisterDisposable(this.WhenAnyValue(x => x.SelectedCategory)
            .Select(category => ReferenceEquals(category, _generalCategory))
            .ToProperty(this, x => x.IsGeneralSelected));
        _isOutputSelected = RegisterDisposable(this.WhenAnyValue(x => x.SelectedCategory)
            .Select(category => ReferenceEquals(category, _outputCategory))
            .ToProperty(this, x => x.IsOutputSelected));
        _isScanSelected = RegisterDisposable(this.WhenAnyValue(x => x.SelectedCategory)
            .Select(category => ReferenceEquals(category, _scanCategory))
            .ToProperty(this, x => x.IsScanSelected));
        _isHotFoldersSelected = RegisterDisposable(this.WhenAnyValue(x => x.SelectedCategory)
            .Select(category => ReferenceEquals(category, _hotFoldersCategory))
            .ToProperty(this, x => x.IsHotFoldersSelected));
        _isRecognitionSelected = RegisterDisposable(this.WhenAnyValue(x => x.SelectedCategory)
            .Select(category => ReferenceEquals(category, _recognitionCategory))
            .ToProperty(this, x => x.IsRecognitionSelected));
        _isLicenseSelected = RegisterDisposable(this.WhenAnyValue(x => x.SelectedCategory)
            .Select(category => ReferenceEquals(category, _licenseCategory))
            .ToProperty(this, x => x.IsLicenseSelected));
        _isChatModelsSelected = RegisterDisposable(this.WhenAnyValue(x => x.SelectedCategory)
            .Select(category => ReferenceEquals(category, _chatModelsCategory))
            .ToProperty(this, x => x.IsChatModelsSelected));

        // Opening the License panel refreshes the machine list while a
        // paid tier is active or a machine must be deactivated.
        RegisterDisposable(
            this.WhenAnyValue(x => x.IsLicenseSelected)
                .Where(selected => selected
                    && (License.IsPaidTier || License.IsChoosingMachineToDeactivate))
                .SelectMany(_ => License.RefreshMachinesCommand.Execute())
                .Subscribe());

        if (hotFolders is not null)
        {
            // Run each time General opens, since the hot folders panel can add or remove folders
            // while the window is up.
            var refreshTrayForced = RegisterDisposable(ReactiveCommand
                .CreateFromTask<bool>(async () => TrayForcedByHotFolders = await hotFolders.WatchesAnyAsync()));
            RegisterDisposable(this.WhenAnyValue(x => x.IsGeneralSelected)
                .Where(selected => selected)
                .SelectMany(_ => refreshTrayForced.Execute())
                .Subscribe());
        }

        if (startAtLogin is not null)
        {
            // The checkbox reflects the OS registration, not a stored pref,
            // so opening the window reads the true value. With no login
            // item (Linux), the switch stays off and the General panel
            // hides it.
            RegisterDisposable(ReactiveCommand.CreateFromTask(async () =>
            {
                var enabled = await startAtLogin.IsEnabledAsync();
                ShowStartsAtLogin(enabled);
            })).Fire();
        }

        // Removed on dispose, so the app-wide localizer does not keep a closed window alive or
        // refresh it.
        _localizer.CultureChanged += OnCultureChanged;
        RegisterDisposable(Disposables.Scope.Create(() => _localizer.CultureChanged -= OnCultureChanged));
    }

    private void ShowStartsAtLogin(bool enabled)
        => this.RaiseAndSetIfChanged(ref _startsAtLogin, enabled, nameof(StartsAtLogin));

    private enum OutputPlacement
    {
        BesideOriginal,
        Folder,
        ReplaceOriginal
    }

    private void SetOutputPlacement(OutputPlacement placement, bool persist = true)
    {
        _outputPlacement = placement;
        if (persist && _preferences is not null)
        {
            // Only the Folder placement keeps the folder path. After saving BesideOriginal or
            // ReplaceOriginal the stored folder is null, and the next window derives its placement
            // from that.
            _preferences.OutputFolder = placement == OutputPlacement.Folder ? _outputFolder : null;
            _preferences.ReplaceOriginal = placement == OutputPlacement.ReplaceOriginal;
        }

        this.RaisePropertyChanged(nameof(SavesBesideOriginal));
        this.RaisePropertyChanged(nameof(SavesToOutputFolder));
        this.RaisePropertyChanged(nameof(ReplacesOriginal));
    }

    private void OnCultureChanged(object? sender, EventArgs e)
    {
        foreach (var category in Categories)
        {
            category.Refresh(_localizer);
        }

        foreach (var option in ThemeModes)
        {
            option.Refresh(_localizer);
        }

        foreach (var option in LanguageOptions)
        {
            option.Refresh(_localizer);
        }

        foreach (var option in AlsoWriteFormats)
        {
            option.Refresh(_localizer);
        }

        ChatModels.Refresh();
        Recognition?.Refresh();
        SetSelectedLanguagePreference(_localizer.LanguagePreference, applyToLocalizer: false);
    }

    private void SetSelectedLanguagePreference(string? preference, bool applyToLocalizer)
    {
        // A blank preference is ignored, so the selection never turns empty.
        if (string.IsNullOrWhiteSpace(preference))
        {
            return;
        }

        var selected = LanguageOptionFor(preference);
        // Compared after mapping through LanguageOptionFor. An unknown value that falls back to
        // the system option counts as a change only if the system option differs from the current
        // one.
        var changed = !string.Equals(
            _selectedLanguagePreference,
            selected.PreferenceValue,
            StringComparison.Ordinal);
        if (changed)
        {
            this.RaiseAndSetIfChanged(ref _selectedLanguagePreference, selected.PreferenceValue, nameof(SelectedLanguagePreference));
        }

        if (!ReferenceEquals(_selectedLanguageOption, selected))
        {
            this.RaiseAndSetIfChanged(ref _selectedLanguageOption, selected, nameof(SelectedLanguageOption));
        }

        // The culture-change handler passes false. That path already reflects the localizer, and
        // applying it again would set the same preference in a loop.
        if (changed && applyToLocalizer)
        {
            _localizer.SetLanguagePreference(selected.PreferenceValue);
        }
    }

    /// <summary>
    /// The category a section name selects, General when the name does
    /// not match one — General is the window's landing page.
    /// </summary>
    internal PreferencesCategory CategoryFor(PreferencesSection? section) => section switch
    {
        PreferencesSection.Output => _outputCategory,
        PreferencesSection.Scan => _scanCategory,
        PreferencesSection.HotFolders => _hotFoldersCategory ?? _generalCategory,
        PreferencesSection.Recognition => _recognitionCategory ?? _generalCategory,
        PreferencesSection.License => _licenseCategory,
        PreferencesSection.ChatModels => _chatModelsCategory,
        _ => _generalCategory
    };

    /// <summary>
    /// Unknown values fall back to the system language's option. First throws if that option is
    /// missing from SupportedLanguages, so that list must contain the system preference.
    /// </summary>
    private LanguagePreferenceOption LanguageOptionFor(string preference)
        => LanguageOptions.FirstOrDefault(option => string.Equals(
               option.PreferenceValue,
               preference,
               StringComparison.Ordinal))
           ?? LanguageOptions.First(option => string.Equals(
               option.PreferenceValue,
               _localizer.SystemLanguagePreference,
               StringComparison.Ordinal));
}
