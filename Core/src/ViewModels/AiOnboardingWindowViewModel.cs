using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Core.Localization;
using Core.Services;
using Core.Services.AI;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Signals;

namespace Core.ViewModels;

/// <summary>
/// One model offered by the onboarding model picker, together with the source it was found at.
/// </summary>
public sealed class AiOnboardingModelOption
{
    /// <summary>
    /// The model offered; its ModelId also decides whether the option is suitable for chat.
    /// </summary>
    public required TextGenerationModelDescriptor Model { get; init; }

    public required string SourceName { get; init; }

    /// <summary>
    /// Null when the option did not come from a detected local runtime.
    /// </summary>
    public DetectedLocalAiRuntime? Runtime { get; init; }

    public bool IsRecommended { get; init; }

    /// <summary>Whether this model cannot serve a chat request (embedding / fill-in-the-middle).</summary>
    public bool IsNotSuitedForChat => DefaultChatModelSelector.IsExcludedFromChat(Model.ModelId);

    /// <summary>Something like <c>OpenAI · gpt-4o-mini</c>; duplicate ids across sources stay distinguishable.</summary>
    public string DisplayName => $"{SourceName} · {Model.ModelId}";
}

/// <summary>
/// One step of the onboarding progress indicator.
/// </summary>
public sealed class AiOnboardingStepIndicator : ViewModelBase
{
    private readonly string _labelKey;
    private readonly int _position;
    private readonly int _count;
    private string label = string.Empty;
    private string automationName = string.Empty;

    internal AiOnboardingStepIndicator(
        string labelKey, int position, int count, ILocalizationService localizer)
    {
        _labelKey = labelKey;
        _position = position;
        _count = count;
        // Label is set before the announcement is formatted, because the announcement embeds the
        // localized label.
        Refresh(localizer);
    }

    public string Label { get => label; private set => this.RaiseAndSetIfChanged(ref label, value); }

    /// <summary>The step currently on screen.</summary>
    public bool IsCurrent { get; init; }

    /// <summary>Whether this step is already completed.</summary>
    public bool IsDone { get; init; }

    /// <summary>
    /// Screen-reader announcement: which step this is out of how many, and what it is.
    /// </summary>
    public string AutomationName
    {
        get => automationName;
        private set => this.RaiseAndSetIfChanged(ref automationName, value);
    }

    /// <summary>
    /// Called again after the UI language changes, because the label and announcement hold
    /// already-localized text.
    /// </summary>
    public void Refresh(ILocalizationService localizer)
    {
        Label = localizer.GetString(_labelKey);
        // The announcement holds position, count and label, for example position 2 and count 4
        // with the label, so a language switch must call Refresh to rebuild both strings.
        AutomationName = localizer.Format("AiOnboarding.Step.Announcement", _position, _count, Label);
    }
}

/// <summary>
/// One row of the connection test gating setup.
/// </summary>
public sealed class AiOnboardingTestPhase : ViewModelBase
{
    private readonly string _labelKey;
    private string label;
    private AiOnboardingTestPhaseState state;

    internal AiOnboardingTestPhase(
        AiCompatibilityTestPhase phase, string labelKey, ILocalizationService localizer)
    {
        Phase = phase;
        _labelKey = labelKey;
        Label = localizer.GetString(labelKey);
    }

    public AiCompatibilityTestPhase Phase { get; }

    public string Label { get => label; private set => this.RaiseAndSetIfChanged(ref label, value); }

    public AiOnboardingTestPhaseState State
    {
        get => state;
        internal set
        {
            // Returning early on an unchanged state keeps the four derived flags from raising
            // change notifications that carry no change.
            if (state == value)
            {
                return;
            }

            // The derived IsPending, IsRunning, IsPassed and IsFailed flags read State, so each is
            // raised after State is stored; raising them earlier would let bindings read the old
            // value.
            this.RaiseAndSetIfChanged(ref state, value);
            this.RaisePropertyChanged(nameof(IsPending));
            this.RaisePropertyChanged(nameof(IsRunning));
            this.RaisePropertyChanged(nameof(IsPassed));
            this.RaisePropertyChanged(nameof(IsFailed));
        }
    }

    public bool IsPending => State == AiOnboardingTestPhaseState.Pending;

    public bool IsRunning => State == AiOnboardingTestPhaseState.Running;

    public bool IsPassed => State == AiOnboardingTestPhaseState.Passed;

    public bool IsFailed => State == AiOnboardingTestPhaseState.Failed;

    /// <summary>
    /// Only the label is localized; Phase and State keep their values across a language switch.
    /// </summary>
    public void Refresh(ILocalizationService localizer) => Label = localizer.GetString(_labelKey);
}

/// <summary>Resolves the display name of a configured provider.</summary>
internal static class AiProviderDisplayName
{
    public static string For(
        OpenAiCompatibleConfiguration configuration, ILocalizationService localizer)
    {
        // Local runtime names first; everything else maps through the preset table.
        string? engineName = LocalAiRuntimes.NameForEndpoint(configuration.Endpoint);
        // A known local runtime endpoint wins over the provider id, so a local server is named by
        // its engine even when its configuration carries a preset's id.
        if (engineName is not null)
        {
            return engineName;
        }

        AiProviderPreset? preset = AiProviderPresets.Find(configuration.ProviderId);
        if (preset is not null)
        {
            return localizer.GetString(preset.NameResourceKey);
        }

        // With neither a runtime match nor a known preset, only the location decides between the
        // generic local and custom labels.
        return localizer.GetString(
            configuration.Location == AiProviderLocation.Local
                ? "Preferences.AI.Provider.Local"
                : "Preferences.AI.Provider.Custom");
    }
}

/// <summary>
/// One selectable provider on the single provider-selection page.
/// </summary>
public sealed class AiProviderOption : ViewModelBase
{
    private readonly string _nameResourceKey;
    private string accessibleHelp;
    private string displayName;

    private AiProviderOption(
        string providerId,
        string nameResourceKey,
        AiProviderLocation location,
        Uri? endpoint,
        string iconGlyph,
        AiProviderIcon icon,
        ILocalizationService localizer)
    {
        ProviderId = providerId;
        _nameResourceKey = nameResourceKey;
        Location = location;
        Endpoint = endpoint;
        IconGlyph = iconGlyph;
        Icon = icon;
        DisplayName = localizer.GetString(nameResourceKey);
        // Computed after Location and Endpoint are assigned, since IsCustomCloud reads both.
        AccessibleHelp = CustomEndpointHelp(localizer);
    }

    public string ProviderId { get; }

    public AiProviderLocation Location { get; }

    /// <summary>Null only for a custom cloud endpoint, whose URL is entered on the credentials page.</summary>
    public Uri? Endpoint { get; }

    /// <summary>Font glyph for entries without a mark of their own; empty for presets.</summary>
    public string IconGlyph { get; }

    /// <summary>Which mark stands for this entry; <see cref="AiProviderIcon.Fallback"/> when it has none.</summary>
    public AiProviderIcon Icon { get; }

    /// <summary>
    /// Needs an endpoint URL typed on the credentials page before its model check can run.
    /// Every listed cloud provider carries its own endpoint, so only this entry qualifies.
    /// </summary>
    public bool IsCustomCloud => Location == AiProviderLocation.Cloud && Endpoint is null;

    public string AccessibleHelp
    {
        get => accessibleHelp;
        private set => this.RaiseAndSetIfChanged(ref accessibleHelp, value);
    }

    public string DisplayName { get => displayName; private set => this.RaiseAndSetIfChanged(ref displayName, value); }

    public static AiProviderOption Preset(AiProviderPreset preset, ILocalizationService localizer) =>
        new(
            preset.Id,
            preset.NameResourceKey,
            AiProviderLocation.Cloud,
            preset.Endpoint,
            string.Empty,
            IconFor(preset),
            localizer);

    /// <summary>
    /// This entry alone has a null endpoint, which makes IsCustomCloud true and gives it the
    /// endpoint help text.
    /// </summary>
    public static AiProviderOption CustomCloud(ILocalizationService localizer) =>
        new(
            "openai-compatible-cloud",
            "Preferences.AI.Provider.Custom",
            AiProviderLocation.Cloud,
            null,
            "\uF0c1",
            AiProviderIcon.Fallback,
            localizer);

    /// <summary>
    /// Rebuilds both localized strings after a language switch; the id, endpoint and icon stay
    /// fixed.
    /// </summary>
    public void Refresh(ILocalizationService localizer)
    {
        DisplayName = localizer.GetString(_nameResourceKey);
        AccessibleHelp = CustomEndpointHelp(localizer);
    }

    private string CustomEndpointHelp(ILocalizationService localizer) =>
        IsCustomCloud ? localizer.GetString("AiOnboarding.Cloud.Endpoint.Custom") : string.Empty;

    /// <summary>
    /// Presets are matched by reference to the shared instances in AiProviderPresets, so an equal
    /// copy built elsewhere falls through to the fallback icon.
    /// </summary>
    private static AiProviderIcon IconFor(AiProviderPreset preset) =>
        ReferenceEquals(preset, AiProviderPresets.OpenAi) ? AiProviderIcon.OpenAi :
        ReferenceEquals(preset, AiProviderPresets.Grok) ? AiProviderIcon.Grok :
        ReferenceEquals(preset, AiProviderPresets.Anthropic) ? AiProviderIcon.Anthropic :
        ReferenceEquals(preset, AiProviderPresets.OpenRouter) ? AiProviderIcon.OpenRouter :
        ReferenceEquals(preset, AiProviderPresets.Mistral) ? AiProviderIcon.Mistral :
        ReferenceEquals(preset, AiProviderPresets.Groq) ? AiProviderIcon.Groq :
        AiProviderIcon.Fallback;
}

/// <summary>
/// One row of the registered catalog: a validated configuration plus its display name and whether it
/// is the active selection. Record equality keeps re-showing the list from churning the list box.
/// </summary>
/// <param name="Configuration">The registered configuration, validated at registration.</param>
/// <param name="ModelId">Its model identifier, also identifying it in the catalog.</param>
/// <param name="ProviderName">The provider's display name, local, cloud or custom.</param>
/// <param name="IsActive">True when this entry is the currently selected model.</param>
public sealed record ChatModelCatalogEntryViewModel(
    OpenAiCompatibleConfiguration Configuration, string ModelId, string ProviderName, bool IsActive);

/// <summary>
/// Backs the preferences list of registered chat models. The Add button runs the onboarding wizard;
/// deregistering a configuration asks for confirmation first.
/// </summary>
public sealed class ChatModelsPreferencesViewModel : ViewModelBase
{
    private readonly IOpenAiCompatibleConfigurationService _configuration;
    private readonly IAiOnboardingWizard? _onboardingWizard;
    private readonly ILocalizationService _localizer;
    private readonly IMessageBus _bus;

    public ChatModelsPreferencesViewModel(
        IOpenAiCompatibleConfigurationService configuration,
        IAiOnboardingWizard? onboardingWizard = null,
        ILocalizationService? localizer = null,
        IMessageBus? bus = null)
    {
        _configuration = configuration;
        _onboardingWizard = onboardingWizard;
        // Without an injected localizer or bus, the process-wide current instances are used.
        _localizer = localizer ?? LocalizationService.Current;
        _bus = bus ?? MessageBus.Current;

        // Both commands are registered for disposal with this view model, which ends their
        // subscriptions when it is disposed.
        AddCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(AddAsync));
        DeregisterCommand = RegisterDisposable(
            ReactiveCommand.CreateFromTask<ChatModelCatalogEntryViewModel>(DeregisterAsync));

        Refresh();
    }

    public ObservableCollection<ChatModelCatalogEntryViewModel> Models { get; } = [];

    public bool IsEmpty => Models.Count == 0;

    /// <summary>False with no UI host to present the onboarding flow from.</summary>
    public bool CanAdd => _onboardingWizard is not null;

    public ReactiveCommand<RxVoid, RxVoid> AddCommand { get; }

    public ReactiveCommand<ChatModelCatalogEntryViewModel, RxVoid> DeregisterCommand { get; }

    /// <summary>Asks the view to confirm a deregistration.</summary>
    public Interaction<ChatModelCatalogEntryViewModel, bool> ConfirmDeregistration { get; } = new();

    /// <summary>
    /// Add button: raises the onboarding wizard, and refreshes the catalog once it completes.
    /// </summary>
    private async Task AddAsync()
    {
        // A missing wizard and a wizard that closes without completing both leave the catalog
        // untouched, with no refresh and no bus message.
        if (_onboardingWizard is null || !await _onboardingWizard.ShowAsync().ConfigureAwait(true))
        {
            return;
        }

        Refresh();
        // Other listeners learn of the change only through this message; the refresh above updates
        // this list alone.
        _bus.SendMessage(new AiProviderCatalogChanged());
    }

    private async Task DeregisterAsync(ChatModelCatalogEntryViewModel row)
    {
        // Declining the confirmation returns before the service is called, so nothing is
        // deregistered or refreshed.
        if (!await ConfirmDeregistration.Handle(row))
        {
            return;
        }

        // Refresh runs only after deregistration finishes, so the rebuilt list no longer holds the
        // removed row; if deregistration throws, neither the refresh nor the message happens.
        await _configuration.DeregisterAsync(row.Configuration).ConfigureAwait(true);
        Refresh();
        _bus.SendMessage(new AiProviderCatalogChanged());
    }

    internal void Refresh()
    {
        // The list is rebuilt from the service's catalog on every call rather than patched, so a
        // row's IsActive flag always reflects the current selection at the time of the last
        // refresh.
        Models.Clear();

        foreach (OpenAiCompatibleConfiguration configuration in _configuration.Catalog)
        {
            Models.Add(new ChatModelCatalogEntryViewModel(
                configuration,
                configuration.ModelId,
                AiProviderDisplayName.For(configuration, _localizer),
                _configuration.Current?.HasSameIdentity(configuration) ?? false));
        }

        // Models.Add and Clear do not notify IsEmpty, so it is raised by hand once the list is
        // rebuilt; without this a view bound to IsEmpty keeps showing the old empty state.
        this.RaisePropertyChanged(nameof(IsEmpty));
    }
}
