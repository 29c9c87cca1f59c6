/*
 * Drives a multi-step wizard that sets up a text-generation model from either a locally detected
 * runtime or a cloud provider that speaks the OpenAI-compatible protocol. Commands move a single
 * Step value through the local branch (path choice, detection, install or pull guidance, model
 * choice) or the cloud branch (provider, connection, consent, connection test, model choice).
 * Whether each command is enabled is derived reactively from Step, IsBusy and the form fields.
 * Detection, the cloud test and the final save run through injected services under a shared
 * disposal token. A successful save or a cancel is published on CloseRequested. Every user-visible
 * string is rebuilt from stored resource keys when the culture changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Localization;
using Core.Services.AI;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Concurrency;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Signals;

namespace Core.ViewModels;

/// <summary>
/// The view model is single-use: once ReleaseLifetime has run, its tokens and the close signal are
/// disposed and its async operations return early through cancellation.
/// </summary>
public sealed class AiOnboardingWizardViewModel : ViewModelBase
{
    private readonly ILocalAiRuntimeDetector _detector;
    private readonly IOpenAiCompatibleConfigurationService _configuration;
    private readonly Core.Localization.ILocalizationService _localizer;
    /// <summary>
    /// Cancelled on release; detection and save pass this token directly, and each cloud test gets
    /// a linked source derived from it.
    /// </summary>
    private readonly CancellationTokenSource _disposal = new();
    private readonly Signal<bool> _closeRequests = new();
    /// <summary>
    /// Holds the main-thread callbacks scheduled by SchedulerProgress, so that callbacks which have
    /// not yet run are disposed together with the view model.
    /// </summary>
    private readonly MultipleDisposable _pendingPhaseReports = new();
    /// <summary>
    /// Linked source for the current cloud test only. Back during CloudTest cancels it, and the
    /// next test disposes it before replacing it.
    /// </summary>
    private CancellationTokenSource? _testCancellation;

    // Status text and error text are transient strings rendered by their
    // own visual elements. Holding the resource keys here lets them
    // retranslate when the host culture changes.
    private string? _statusResourceKey;
    private string? _errorResourceKey;
    private AiOnboardingStep _step;
    private bool _isBusy;
    private int _activeStepIndex;
    /// <summary>
    /// The local path is preselected, so the first Next runs detection unless the user switches to
    /// cloud.
    /// </summary>
    private bool _isLocalPathSelected = true;
    private AiProviderOption _selectedCloudProvider;
    private string _endpoint;
    private bool _hasCloudConsent;
    private AiOnboardingModelOption? _selectedModel;
    /// <summary>
    /// Set to the first detected runtime's name when no runtime reports any model. While it is
    /// empty, the zero-model headline and guidance stay blank.
    /// </summary>
    private string _zeroModelRuntimeName = string.Empty;

    /// <summary>
    /// The order of work matters here. Fields and options are set first, the can-execute streams
    /// and commands come next, and the step indicators are built last, because
    /// RefreshStepIndicators reads Step, IsLocalPathSelected and the localizer.
    /// </summary>
    public AiOnboardingWizardViewModel(
        ILocalAiRuntimeDetector detector,
        IOpenAiCompatibleConfigurationService configuration,
        Core.Localization.ILocalizationService localizer)
    {
        _detector = detector;
        _configuration = configuration;
        _localizer = localizer;
        this.RegisterDisposable(Scope.Create(ReleaseLifetime));
        this.RegisterDisposable(_pendingPhaseReports);

        // Presets come first and the custom cloud entry is always appended last, so the list is
        // never empty and index 0 is always valid.
        var providers = new List<AiProviderOption>();
        providers.AddRange(AiProviderPresets.All.Select(preset =>
            AiProviderOption.Preset(preset, localizer)));
        providers.Add(AiProviderOption.CustomCloud(localizer));
        CloudProviderOptions = providers;
        _selectedCloudProvider = CloudProviderOptions[0];
        // The endpoint text starts out as the first option's endpoint, or as empty text when that
        // option has none.
        _endpoint = _selectedCloudProvider.Endpoint?.ToString() ?? string.Empty;
        TestPhases = new[]
        {
            new AiOnboardingTestPhase(
                AiCompatibilityTestPhase.Connecting,
                "AiOnboarding.Test.Phase.Connecting",
                localizer),
            new AiOnboardingTestPhase(
                AiCompatibilityTestPhase.DiscoveringModels,
                "AiOnboarding.Test.Phase.DiscoveringModels",
                localizer)
        };

        // Next is disabled while busy. It is also disabled on LocalInstall, LocalModelPull and
        // CloudTest, which fall to false; on those steps CheckAgain or TryAgain advance the flow
        // instead. For example, on CloudConnection with an endpoint filled in but an API key of
        // only spaces, Next stays disabled.
        var nextCanExecute = this.WhenChanged(
            x => x.Step,
            x => x.IsBusy,
            x => x.SelectedModel,
            x => x.ApiKey,
            x => x.Endpoint,
            x => x.HasCloudConsent,
            (step, busy, model, apiKey, endpoint, consent) => !busy && step switch
            {
                AiOnboardingStep.PathChoice => true,
                AiOnboardingStep.CloudProvider => true,
                AiOnboardingStep.CloudConnection =>
                    !string.IsNullOrWhiteSpace(endpoint) &&
                    !string.IsNullOrWhiteSpace(apiKey),
                AiOnboardingStep.CloudConsent => consent,
                AiOnboardingStep.LocalModelSelect or AiOnboardingStep.CloudModelSelect =>
                    model is not null,
                _ => false
            });
        // Back remains usable while busy only on CloudTest, so a running connection test can be
        // abandoned. It is never available on the first step.
        var backCanExecute = this.WhenChanged(x => x.Step, x => x.IsBusy, (step, busy) =>
            step != AiOnboardingStep.PathChoice && (!busy || step == AiOnboardingStep.CloudTest));
        var checkAgainCanExecute = this.WhenChanged(x => x.Step, x => x.IsBusy, (step, busy) =>
            !busy && step is AiOnboardingStep.LocalInstall or AiOnboardingStep.LocalModelPull);
        // TryAgain is offered only after a cloud test has finished and left error text behind.
        var tryAgainCanExecute = this.WhenChanged(x => x.Step, x => x.IsBusy, x => x.ErrorText, (step, busy, error) =>
            step == AiOnboardingStep.CloudTest && !busy && !string.IsNullOrEmpty(error));

        NextCommand = this.RegisterDisposable(
            ReactiveCommand.CreateFromTask(NextAsync, nextCanExecute));
        BackCommand = this.RegisterDisposable(ReactiveCommand.Create(GoBack, backCanExecute));
        CancelCommand = this.RegisterDisposable(ReactiveCommand.Create(
            () => _closeRequests.OnNext(false)));
        CheckAgainCommand = this.RegisterDisposable(ReactiveCommand.CreateFromTask(
            RunDetectionAsync,
            checkAgainCanExecute));
        TryAgainCommand = this.RegisterDisposable(ReactiveCommand.CreateFromTask(
            RunCloudTestAsync,
            tryAgainCanExecute));
        ClearModelFilterCommand = this.RegisterDisposable(ReactiveCommand.Create(
            () => { ModelFilter = string.Empty; }));
        // The collection has to exist before RefreshStepIndicators runs, because that method
        // clears it and fills it again.
        StepIndicators = new ObservableCollection<AiOnboardingStepIndicator>();
        RefreshStepIndicators();

        // This subscription is removed in ReleaseLifetime.
        _localizer.CultureChanged += OnCultureChanged;
    }

    public IObservable<bool> CloseRequested => _closeRequests;

    /// <summary>
    /// The equality check skips the derived notifications and the indicator rebuild when the step
    /// is assigned its current value.
    /// </summary>
    public AiOnboardingStep Step
    {
        get => _step;
        private set
        {
            if (_step == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _step, value);
            RaiseStepDerivedProperties();
        }
    }

    public bool IsStepPathChoice => Step == AiOnboardingStep.PathChoice;
    public bool IsStepLocalInstall => Step == AiOnboardingStep.LocalInstall;
    public bool IsStepLocalModelPull => Step == AiOnboardingStep.LocalModelPull;
    public bool IsStepCloudProvider => Step == AiOnboardingStep.CloudProvider;
    public bool IsStepCloudConnection => Step == AiOnboardingStep.CloudConnection;
    public bool IsStepCloudConsent => Step == AiOnboardingStep.CloudConsent;
    public bool IsStepCloudTest => Step == AiOnboardingStep.CloudTest;
    public bool IsStepModelSelect => Step is AiOnboardingStep.LocalModelSelect or AiOnboardingStep.CloudModelSelect;
    /// <summary>
    /// Finishing happens on either model-selection step. The continue button is hidden there and on
    /// the two steps served by CheckAgain.
    /// </summary>
    public bool IsFinishStep => IsStepModelSelect;
    public bool IsCheckAgainStep => Step is AiOnboardingStep.LocalInstall or AiOnboardingStep.LocalModelPull;
    public bool ShowContinueAction => !IsFinishStep && !IsCheckAgainStep;

    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public bool IsLocalPathSelected
    {
        get => _isLocalPathSelected;
        set
        {
            if (_isLocalPathSelected == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _isLocalPathSelected, value);
            this.RaisePropertyChanged(nameof(IsCloudPathSelected));
            // On PathChoice the indicator order depends on the selected path, so the indicators
            // are rebuilt as soon as the user changes it.
            RefreshStepIndicators();
        }
    }

    /// <summary>
    /// Mirror of IsLocalPathSelected, so that two radio bindings share one backing field.
    /// </summary>
    public bool IsCloudPathSelected
    {
        get => !IsLocalPathSelected;
        set => IsLocalPathSelected = !value;
    }

    public ObservableCollection<AiOnboardingStepIndicator> StepIndicators { get; }

    /// <summary>
    /// Zero-based position of the current step in StepIndicators for the active path.
    /// </summary>
    public int ActiveStepIndex
    {
        get => _activeStepIndex;
        private set => this.RaiseAndSetIfChanged(ref _activeStepIndex, value);
    }

    private string _stepAnnouncement = string.Empty;
    public string StepAnnouncement
    {
        get => _stepAnnouncement;
        private set => this.RaiseAndSetIfChanged(ref _stepAnnouncement, value);
    }

    private IReadOnlyList<DetectedLocalAiRuntime> _detectedRuntimes = Array.Empty<DetectedLocalAiRuntime>();
    public IReadOnlyList<DetectedLocalAiRuntime> DetectedRuntimes
    {
        get => _detectedRuntimes;
        private set => this.RaiseAndSetIfChanged(ref _detectedRuntimes, value);
    }

    public static string WindowsInstallCommand => "winget install Ollama.Ollama";
    public static string LinuxInstallCommand => "curl -fsSL https://ollama.com/install.sh | sh";
    public static Uri DownloadUrl => LocalAiSetupGuidance.OllamaDownloadUrl;

    private string _zeroModelHeadline = string.Empty;
    public string ZeroModelHeadline
    {
        get => _zeroModelHeadline;
        private set => this.RaiseAndSetIfChanged(ref _zeroModelHeadline, value);
    }

    private bool _showPullCommand;
    public bool ShowPullCommand
    {
        get => _showPullCommand;
        private set => this.RaiseAndSetIfChanged(ref _showPullCommand, value);
    }

    public static string PullCommand => "ollama pull llama3.2:3b";

    private string _zeroModelGuidance = string.Empty;
    public string ZeroModelGuidance
    {
        get => _zeroModelGuidance;
        private set => this.RaiseAndSetIfChanged(ref _zeroModelGuidance, value);
    }

    public IReadOnlyList<AiProviderOption> CloudProviderOptions { get; }

    /// <summary>
    /// Changing the provider clears the API key and consent and resets the endpoint. Comparison is
    /// by reference, so reassigning the same option instance keeps what the user has typed.
    /// </summary>
    public AiProviderOption SelectedCloudProvider
    {
        get => _selectedCloudProvider;
        set
        {
            if (ReferenceEquals(_selectedCloudProvider, value))
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _selectedCloudProvider, value);
            this.RaisePropertyChanged(nameof(IsEndpointReadOnly));
            this.RaisePropertyChanged(nameof(CloudConsentWarningText));
            // Reset endpoint and key so leftover text from the previous provider does not
            // carry over into a different provider configuration. Consent is also reset since
            // it is per-provider (the disclosure mentions the specific provider).
            Endpoint = value.Endpoint?.ToString() ?? string.Empty;
            ApiKey = string.Empty;
            HasCloudConsent = false;
        }
    }

    public string Endpoint
    {
        get => _endpoint;
        set => this.RaiseAndSetIfChanged(ref _endpoint, value);
    }

    /// <summary>
    /// The endpoint is locked whenever the selected option carries an endpoint of its own.
    /// </summary>
    public bool IsEndpointReadOnly => SelectedCloudProvider.Endpoint is not null;

    private string _apiKey = string.Empty;
    public string ApiKey
    {
        get => _apiKey;
        set => this.RaiseAndSetIfChanged(ref _apiKey, value);
    }

    public bool HasCloudConsent
    {
        get => _hasCloudConsent;
        set => this.RaiseAndSetIfChanged(ref _hasCloudConsent, value);
    }

    public string CloudConsentWarningText => _localizer.Format("AiOnboarding.Consent.Warning", SelectedCloudProvider.DisplayName);

    public IReadOnlyList<AiOnboardingTestPhase> TestPhases { get; }

    public ObservableCollection<AiOnboardingModelOption> ModelOptions { get; } = [];
    public ObservableCollection<AiOnboardingModelOption> VisibleModelOptions { get; } = [];

    private string _modelFilter = string.Empty;
    /// <summary>
    /// Null is stored as empty text. The ordinal check avoids rebuilding the visible list when the
    /// text has not changed.
    /// </summary>
    public string ModelFilter
    {
        get => _modelFilter;
        set
        {
            var normalized = value ?? string.Empty;
            if (string.Equals(_modelFilter, normalized, StringComparison.Ordinal))
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _modelFilter, normalized);
            RefreshVisibleModelOptions();
        }
    }

    public AiOnboardingModelOption? SelectedModel
    {
        get => _selectedModel;
        set
        {
            if (ReferenceEquals(_selectedModel, value))
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _selectedModel, value);
            this.RaisePropertyChanged(nameof(SelectedVisibleModel));
        }
    }

    /// <summary>
    /// Returns null when the chosen model is hidden by the filter, so the list shows no selection
    /// while SelectedModel keeps its value. The setter ignores null, so a list that clears its
    /// selection during filtering cannot erase the user's choice.
    /// </summary>
    public AiOnboardingModelOption? SelectedVisibleModel
    {
        get => SelectedModel is { } model && VisibleModelOptions.Contains(model) ? model : null;
        set
        {
            if (value is not null)
            {
                SelectedModel = value;
            }
        }
    }

    private string _statusText = string.Empty;
    public string StatusText
    {
        get => _statusText;
        private set => this.RaiseAndSetIfChanged(ref _statusText, value);
    }

    /// <summary>
    /// Computed from StatusText, so SetStatus and ClearStatus raise its change notification
    /// explicitly.
    /// </summary>
    public bool ShowStatus => StatusText.Length > 0;

    private string _errorText = string.Empty;
    public string ErrorText
    {
        get => _errorText;
        private set => this.RaiseAndSetIfChanged(ref _errorText, value);
    }

    public bool ShowError => !string.IsNullOrEmpty(ErrorText);

    public ReactiveCommand<RxVoid, RxVoid> NextCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> BackCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CheckAgainCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> TryAgainCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ClearModelFilterCommand { get; }

    /// <summary>
    /// Clears any previous error first. On the local path, RunDetectionAsync picks the next step
    /// itself. On CloudConsent the step changes to CloudTest before the test is awaited, so the
    /// test screen, with Back enabled, is shown while it runs.
    /// </summary>
    private async Task NextAsync()
    {
        ClearError();
        switch (Step)
        {
            case AiOnboardingStep.PathChoice:
                if (IsLocalPathSelected)
                {
                    await RunDetectionAsync();
                }
                else
                {
                    Step = AiOnboardingStep.CloudProvider;
                }

                break;
            case AiOnboardingStep.CloudProvider:
                Step = AiOnboardingStep.CloudConnection;
                break;
            case AiOnboardingStep.CloudConnection:
                Step = AiOnboardingStep.CloudConsent;
                break;
            case AiOnboardingStep.CloudConsent:
                Step = AiOnboardingStep.CloudTest;
                await RunCloudTestAsync();
                break;
            case AiOnboardingStep.LocalModelSelect:
                await FinishLocalAsync();
                break;
            case AiOnboardingStep.CloudModelSelect:
                await FinishCloudAsync();
                break;
        }
    }

    /// <summary>
    /// CloudModelSelect goes back to CloudConnection, skipping consent and test, so the user can
    /// change credentials directly. Every local step goes back to PathChoice. The test token is
    /// cancelled before the step changes, so the awaiting RunCloudTestAsync returns through its
    /// cancellation branch.
    /// </summary>
    private void GoBack()
    {
        ClearError();
        if (Step == AiOnboardingStep.CloudTest)
        {
            _testCancellation?.Cancel();
        }

        Step = Step switch
        {
            AiOnboardingStep.CloudConnection => AiOnboardingStep.CloudProvider,
            AiOnboardingStep.CloudConsent => AiOnboardingStep.CloudConnection,
            AiOnboardingStep.CloudTest => AiOnboardingStep.CloudConsent,
            AiOnboardingStep.CloudModelSelect => AiOnboardingStep.CloudConnection,
            _ => AiOnboardingStep.PathChoice
        };
    }

    /// <summary>
    /// The outcome has three cases. If any runtime has models, the model list is shown; if runtimes
    /// exist but none has models, the pull guidance is shown; if nothing is found, the install
    /// guidance is shown. For example, runtimes A with 0 models and B with 3 models lead to
    /// LocalModelSelect. Cancellation returns without changing the step, and the finally block
    /// still clears busy and status.
    /// </summary>
    private async Task RunDetectionAsync()
    {
        ClearError();
        SetStatus("AiOnboarding.Busy.Detecting");
        IsBusy = true;
        IReadOnlyList<DetectedLocalAiRuntime> detected;
        try
        {
            detected = await _detector.DetectAsync(_disposal.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            // Any other detection failure is treated as finding nothing, which leads to
            // LocalInstall.
            detected = Array.Empty<DetectedLocalAiRuntime>();
        }
        finally
        {
            IsBusy = false;
            ClearStatus();
        }

        DetectedRuntimes = detected;
        if (detected.Any(runtime => runtime.Models.Count > 0))
        {
            BuildLocalModelOptions(detected);
            Step = AiOnboardingStep.LocalModelSelect;
        }
        else if (detected.Count > 0)
        {
            _zeroModelRuntimeName = detected[0].Runtime.Name;
            RefreshZeroModelTexts();
            Step = AiOnboardingStep.LocalModelPull;
        }
        else
        {
            Step = AiOnboardingStep.LocalInstall;
        }
    }

    /// <summary>
    /// Resets all phases to Pending, runs the test under a fresh linked token, and maps the result
    /// onto the phase states. A thrown error other than cancellation becomes a Connection failure.
    /// On cancellation the method returns, leaving the phase states as they were and the step
    /// unchanged.
    /// </summary>
    private async Task RunCloudTestAsync()
    {
        ClearError();
        foreach (var phase in TestPhases)
        {
            phase.State = AiOnboardingTestPhaseState.Pending;
        }

        SetStatus("AiOnboarding.Busy.Testing");
        IsBusy = true;
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_disposal.Token);
        _testCancellation?.Dispose();
        _testCancellation = cancellation;

        OpenAiCompatibleModelDiscoveryResult discovery;
        try
        {
            // Progress reports can arrive on any thread; SchedulerProgress moves them onto the
            // main-thread scheduler.
            var progress = new SchedulerProgress(this);
            discovery = await _configuration.TestCloudSetupAsync(CloudSetup(), progress, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            discovery = new OpenAiCompatibleModelDiscoveryResult(
                Array.Empty<TextGenerationModelDescriptor>(),
                OpenAiCompatibleConfigurationFailure.Connection);
        }
        finally
        {
            IsBusy = false;
            ClearStatus();
        }

        if (!discovery.IsSuccess)
        {
            // Only the phase that was Running when the test ended is marked Failed. Phases already
            // Passed keep that state, and Pending ones stay Pending.
            foreach (var phase in TestPhases)
            {
                if (phase.State == AiOnboardingTestPhaseState.Running)
                {
                    phase.State = AiOnboardingTestPhaseState.Failed;
                }
            }

            SetFailure(discovery.Failure);
            return;
        }

        foreach (var phase in TestPhases)
        {
            phase.State = AiOnboardingTestPhaseState.Passed;
        }

        BuildCloudModelOptions(discovery.Models);
        Step = AiOnboardingStep.CloudModelSelect;
    }

    /// <summary>
    /// Only local options carry a Runtime. With nothing selected, or with a cloud option, this
    /// returns without saving.
    /// </summary>
    private async Task FinishLocalAsync()
    {
        var model = SelectedModel;
        if (model?.Runtime is not { } runtime)
        {
            return;
        }

        await FinishAsync(() => _configuration.ValidateAndSaveAsync(runtime.Runtime, model.Model.ModelId, _disposal.Token));
    }

    private async Task FinishCloudAsync()
    {
        if (SelectedModel is not { } model)
        {
            return;
        }

        await FinishAsync(() => _configuration.ValidateAndSaveCloudAsync(CloudSetup(), model.Model.ModelId, _disposal.Token));
    }

    /// <summary>
    /// Wraps a save call with the busy and status handling. On success it publishes true on
    /// CloseRequested. On failure it shows the error and stays on the current step. A thrown error
    /// other than cancellation is reported as a Connection failure.
    /// </summary>
    private async Task FinishAsync(Func<ValueTask<OpenAiCompatibleConfigurationResult>> save)
    {
        SetStatus("AiOnboarding.Busy.Saving");
        IsBusy = true;

        OpenAiCompatibleConfigurationResult result;
        try
        {
            result = await save();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            result = new OpenAiCompatibleConfigurationResult(OpenAiCompatibleConfigurationFailure.Connection);
        }
        finally
        {
            IsBusy = false;
            ClearStatus();
        }

        if (!result.IsSuccess)
        {
            SetFailure(result.Failure);
            return;
        }

        _closeRequests.OnNext(true);
    }

    /// <summary>
    /// Builds a snapshot of the current form each time it is called. The test and the final save
    /// each call it, so edits made between them are included.
    /// </summary>
    private CloudAiProviderSetup CloudSetup() => new(
        SelectedCloudProvider.ProviderId,
        Endpoint,
        ApiKey,
        HasCloudConsent);

    /// <summary>
    /// The recommended pick is the first runtime, in detection order, for which the default
    /// selector returns a model. If none qualifies, FirstOrDefault yields a pair of nulls, nothing
    /// is flagged, and the first option in the list becomes the initial selection. The flag is
    /// matched by reference against the runtime and model instances.
    /// </summary>
    private void BuildLocalModelOptions(IReadOnlyList<DetectedLocalAiRuntime> detected)
    {
        // One runtime wins the default pick; the others stay available from the list.
        var (recommendedRuntime, recommendedModel) = detected
            .Select(runtime => (Runtime: runtime, Model: DefaultChatModelSelector.SelectDefault(runtime.Models)))
            .FirstOrDefault(candidate => candidate.Model is not null);

        ModelOptions.Clear();
        foreach (var runtime in detected)
        {
            foreach (var model in runtime.Models)
            {
                ModelOptions.Add(new AiOnboardingModelOption
                {
                    Model = model,
                    SourceName = runtime.Runtime.Name,
                    Runtime = runtime,
                    IsRecommended = ReferenceEquals(runtime, recommendedRuntime) && ReferenceEquals(model, recommendedModel)
                });
            }
        }

        PresentLoadedCatalog(ModelOptions.FirstOrDefault(option => option.IsRecommended) ?? ModelOptions.FirstOrDefault());
    }

    /// <summary>
    /// SelectedModel starts as null here, so Next stays disabled until the user picks a model.
    /// </summary>
    private void BuildCloudModelOptions(IReadOnlyList<TextGenerationModelDescriptor> models)
    {
        // Nothing is flagged as the default; the user picks one from the provider's catalogue.
        ModelOptions.Clear();
        foreach (var model in models)
        {
            ModelOptions.Add(new AiOnboardingModelOption
            {
                Model = model,
                SourceName = SelectedCloudProvider.DisplayName
            });
        }

        PresentLoadedCatalog(initialSelection: null);
    }

    /// <summary>
    /// The field is reset directly, with a manual notification, instead of through the ModelFilter
    /// setter, which would rebuild the visible list a second time. The visible list is refreshed
    /// before the selection is set, so SelectedVisibleModel resolves against the new catalogue.
    /// </summary>
    private void PresentLoadedCatalog(AiOnboardingModelOption? initialSelection)
    {
        // A filter from a previous provider's catalogue must not hide the new one's models, and
        // the chosen model may not even be visible under it.
        if (_modelFilter.Length > 0)
        {
            _modelFilter = string.Empty;
            this.RaisePropertyChanged(nameof(ModelFilter));
        }

        RefreshVisibleModelOptions();
        SelectedModel = initialSelection;
    }

    /// <summary>
    /// Matching is a case-insensitive substring search on DisplayName after the filter is trimmed.
    /// For example, the filter " 3b " matches a model named "model-3B". Whitespace-only text shows
    /// every option.
    /// </summary>
    private void RefreshVisibleModelOptions()
    {
        var filter = _modelFilter.Trim();
        VisibleModelOptions.Clear();
        foreach (var option in ModelOptions)
        {
            if (filter.Length == 0 || option.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                VisibleModelOptions.Add(option);
            }
        }

        // The selected model may have become visible or hidden, so the list's selection binding is
        // refreshed.
        this.RaisePropertyChanged(nameof(SelectedVisibleModel));
    }

    /// <summary>
    /// Uses the enum order of the phases: the reported phase becomes Running, phases with a lower
    /// enum value become Passed, and later phases are left unchanged.
    /// </summary>
    private void OnTestPhase(AiCompatibilityTestPhase phase)
    {
        foreach (var item in TestPhases)
        {
            if (item.Phase == phase)
            {
                item.State = AiOnboardingTestPhaseState.Running;
            }
            else if (item.Phase < phase)
            {
                item.State = AiOnboardingTestPhaseState.Passed;
            }
        }
    }

    private void RaiseStepDerivedProperties()
    {
        this.RaisePropertyChanged(nameof(IsStepPathChoice));
        this.RaisePropertyChanged(nameof(IsStepLocalInstall));
        this.RaisePropertyChanged(nameof(IsStepLocalModelPull));
        this.RaisePropertyChanged(nameof(IsStepCloudProvider));
        this.RaisePropertyChanged(nameof(IsStepCloudConnection));
        this.RaisePropertyChanged(nameof(IsStepCloudConsent));
        this.RaisePropertyChanged(nameof(IsStepCloudTest));
        this.RaisePropertyChanged(nameof(IsStepModelSelect));
        this.RaisePropertyChanged(nameof(IsFinishStep));
        this.RaisePropertyChanged(nameof(IsCheckAgainStep));
        this.RaisePropertyChanged(nameof(ShowContinueAction));
        RefreshStepIndicators();
    }

    /// <summary>
    /// The announcement uses a 1-based position. For example, on the cloud path at CloudConsent the
    /// index is 3, which is announced as step 4 of 6 with the Consent label.
    /// </summary>
    private void RefreshStepIndicators()
    {
        var ordered = BuildStepIndicators();
        StepIndicators.Clear();
        foreach (var indicator in ordered)
        {
            StepIndicators.Add(indicator);
        }

        var currentIndex = ordered.FindIndex(indicator => indicator.IsCurrent);
        ActiveStepIndex = currentIndex;
        StepAnnouncement = _localizer.Format("AiOnboarding.Step.Announcement", currentIndex + 1, ordered.Count, ordered[currentIndex].Label);
    }

    // The local and cloud paths have different steps, so the indicator is
    // built per-path: Pull is a branch of the local flow (it shares the
    // Setup step) so it maps to the same indicator slot as LocalInstall.
    private static readonly AiOnboardingStep[] LocalStepOrder =
    [
        AiOnboardingStep.PathChoice,
        AiOnboardingStep.LocalInstall,
        AiOnboardingStep.LocalModelSelect
    ];

    /// <summary>
    /// Order of the steps on the cloud path, which BuildStepIndicators uses to set each indicator's
    /// position and done state.
    /// </summary>
    private static readonly AiOnboardingStep[] CloudStepOrder =
    [
        AiOnboardingStep.PathChoice,
        AiOnboardingStep.CloudProvider,
        AiOnboardingStep.CloudConnection,
        AiOnboardingStep.CloudConsent,
        AiOnboardingStep.CloudTest,
        AiOnboardingStep.CloudModelSelect
    ];

    /// <summary>
    /// While on PathChoice, the order follows the path the user has selected. After that it follows
    /// which branch the current step belongs to. For example, on LocalModelPull the current index
    /// is 1, the LocalInstall slot, so only PathChoice is marked done.
    /// </summary>
    private List<AiOnboardingStepIndicator> BuildStepIndicators()
    {
        var useCloudOrder = Step == AiOnboardingStep.PathChoice
            ? !IsLocalPathSelected
            : Step is AiOnboardingStep.CloudProvider or AiOnboardingStep.CloudConnection
                or AiOnboardingStep.CloudConsent or AiOnboardingStep.CloudTest or AiOnboardingStep.CloudModelSelect;
        var order = useCloudOrder ? CloudStepOrder : LocalStepOrder;

        var currentIndex = Step == AiOnboardingStep.LocalModelPull
            ? Array.IndexOf(order, AiOnboardingStep.LocalInstall)
            : Array.IndexOf(order, Step);

        // Done flags describe progress, not focus, so they are
        // stored on each indicator and derived from this single
        // index assignment pass.
        return order
            .Select((step, index) => new AiOnboardingStepIndicator(
                LabelKeyFor(step),
                position: index + 1,
                count: order.Length,
                localizer: _localizer)
            {
                IsCurrent = index == currentIndex,
                IsDone = index < currentIndex
            })
            .ToList();
    }

    /// <summary>
    /// Both model-selection steps, and any step not listed, fall through to the shared Model label.
    /// </summary>
    private static string LabelKeyFor(AiOnboardingStep step) => step switch
    {
        AiOnboardingStep.PathChoice => "AiOnboarding.Step.Path",
        AiOnboardingStep.LocalInstall => "AiOnboarding.Step.Setup",
        AiOnboardingStep.CloudProvider => "AiOnboarding.Step.Provider",
        AiOnboardingStep.CloudConnection => "AiOnboarding.Step.Connection",
        AiOnboardingStep.CloudConsent => "AiOnboarding.Step.Consent",
        AiOnboardingStep.CloudTest => "AiOnboarding.Step.Test",
        _ => "AiOnboarding.Step.Model"
    };

    /// <summary>
    /// Posts each reported phase to the main-thread scheduler, where OnTestPhase updates the phase
    /// states. Reports that arrive after disposal has been requested are dropped.
    /// </summary>
    private sealed class SchedulerProgress(AiOnboardingWizardViewModel owner)
        : IProgress<AiCompatibilityTestPhase>
    {
        public void Report(AiCompatibilityTestPhase value)
        {
            if (owner._disposal.IsCancellationRequested)
            {
                return;
            }

            owner._pendingPhaseReports.Add(RxSchedulers.MainThreadScheduler.Schedule(value, (_, phase) =>
            {
                owner.OnTestPhase(phase);
                return Scope.Empty;
            }));
        }
    }

    /// <summary>
    /// The pull command is shown only when the runtime name exactly matches, by ordinal comparison,
    /// the runtime literal used here; other runtimes get a hint that names them. This method is
    /// also called on culture change, so it rebuilds all three texts from the stored name.
    /// </summary>
    private void RefreshZeroModelTexts()
    {
        ShowPullCommand = string.Equals(_zeroModelRuntimeName, "Ollama", StringComparison.Ordinal);
        ZeroModelHeadline = _zeroModelRuntimeName.Length == 0
            ? string.Empty
            : _localizer.Format("AiOnboarding.LocalPull.RuntimeFound", _zeroModelRuntimeName);
        if (_zeroModelRuntimeName.Length == 0)
        {
            ZeroModelGuidance = string.Empty;
            return;
        }

        ZeroModelGuidance = ShowPullCommand
            ? _localizer.GetString("AiOnboarding.LocalPull.PullHint")
            : _localizer.Format("AiOnboarding.LocalPull.InAppHint", _zeroModelRuntimeName);
    }

    /// <summary>
    /// The resource key is kept so OnCultureChanged can translate the message again. ShowError is
    /// computed, so its notification is raised by hand.
    /// </summary>
    private void SetFailure(OpenAiCompatibleConfigurationFailure failure)
    {
        _errorResourceKey = AiConfigurationFailureMessages.ResourceKeyFor(failure);
        ErrorText = _localizer.GetString(_errorResourceKey);
        this.RaisePropertyChanged(nameof(ShowError));
    }

    private void ClearError()
    {
        _errorResourceKey = null;
        ErrorText = string.Empty;
        this.RaisePropertyChanged(nameof(ShowError));
    }

    private void SetStatus(string resourceKey)
    {
        _statusResourceKey = resourceKey;
        StatusText = _localizer.GetString(resourceKey);
        this.RaisePropertyChanged(nameof(ShowStatus));
    }

    private void ClearStatus()
    {
        _statusResourceKey = null;
        StatusText = string.Empty;
        this.RaisePropertyChanged(nameof(ShowStatus));
    }

    /// <summary>
    /// Re-translates everything that is built from resource keys: provider options, the consent
    /// warning, test phases, any status or error still shown, the zero-model texts, and the
    /// indicator labels together with the announcement.
    /// </summary>
    private void OnCultureChanged(object? sender, EventArgs e)
    {
        foreach (var option in CloudProviderOptions)
        {
            option.Refresh(_localizer);
        }

        this.RaisePropertyChanged(nameof(CloudConsentWarningText));

        foreach (var phase in TestPhases)
        {
            phase.Refresh(_localizer);
        }

        if (_statusResourceKey is not null)
        {
            StatusText = _localizer.GetString(_statusResourceKey);
        }

        if (_errorResourceKey is not null)
        {
            ErrorText = _localizer.GetString(_errorResourceKey);
        }

        RefreshZeroModelTexts();
        RefreshStepIndicators();
    }

    /// <summary>
    /// The handler is removed first, so no culture change runs against disposed state. Cancelling
    /// the token ends any detection, test or save in progress through its cancellation branch, and
    /// completing the signal ends CloseRequested subscriptions.
    /// </summary>
    private void ReleaseLifetime()
    {
        _localizer.CultureChanged -= OnCultureChanged;
        _disposal.Cancel();
        _disposal.Dispose();
        _testCancellation?.Dispose();
        _testCancellation = null;
        _closeRequests.OnCompleted();
        _closeRequests.Dispose();
    }
}
