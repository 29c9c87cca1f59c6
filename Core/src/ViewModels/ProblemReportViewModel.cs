/*
 * Backs a problem-report form: the user picks a feature area, writes a description, may give a
 * contact email and attach images, then submits through the feedback reporter service. The
 * reporter builds the technical details from the area, description, active view type and
 * attachments. The details are rebuilt when the area or attachments change and just before
 * submitting, but not once the user has edited them by hand. Picking an image and saving a copy go
 * through interactions that the view handles. Submitting needs a non-blank description; success
 * sets a localized confirmation and the submission copy, and failure sets a localized error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Core.Localization;
using Core.Services.Diagnostics;
using Core.Services.Feedback;
using Core.Views;
using NLog;
using ReactiveUI;
using ReactiveUI.Binding;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Signals;
using Splat;

namespace Core.ViewModels;

public sealed record FeedbackFeatureAreaOption(
    FeedbackFeatureArea Value,
    string DisplayName);

public sealed class ProblemReportViewModel : ViewModelBase
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private readonly IFeedbackReporterService _reporter;
    private readonly ILocalizationService _localizer;
    private readonly Type _activeViewType;
    /// <summary>
    /// Starts at Other, which is one of the listed options, so SelectedFeatureAreaOption can
    /// resolve before the user chooses anything.
    /// </summary>
    private FeedbackFeatureArea _selectedFeatureArea = FeedbackFeatureArea.Other;
    private string _description = string.Empty;
    private string _contactEmail = string.Empty;
    private string _technicalDetails = string.Empty;
    private FeedbackAttachment? _screenshot;
    private FeedbackAttachment? _attachedImage;
    private bool _technicalDetailsEdited;
    /// <summary>
    /// True only while SetGeneratedTechnicalDetails writes TechnicalDetails, so that write is not
    /// counted as a user edit.
    /// </summary>
    private bool _settingGeneratedTechnicalDetails;
    private bool _isSubmitted;
    private string _confirmationMessage = string.Empty;
    private string SubmissionCopy { get; set; } = string.Empty;
    private string _submissionError = string.Empty;

    /// <summary>
    /// Resolves the reporter and localizer from the Splat locator, with no screenshot and HomeView
    /// as the active view.
    /// </summary>
    public ProblemReportViewModel() : this(
        Locator.Current.GetService<IFeedbackReporterService>(),
        screenshot: null,
        activeViewType: typeof(Core.Views.HomeView),
        localizer: Locator.Current.GetService<ILocalizationService>())
    { }

    internal ProblemReportViewModel(
        IFeedbackReporterService reporter,
        FeedbackAttachment? screenshot,
        Type activeViewType,
        ILocalizationService? localizer = null)
    {
        _reporter = reporter;
        // Uses LocalizationService.Current when no localizer is passed.
        _localizer = localizer ?? LocalizationService.Current;
        _activeViewType = activeViewType;
        _screenshot = screenshot;
        FeatureAreas =
        [
            Option(FeedbackFeatureArea.ProcessingQueue, "Problem.FeatureArea.ProcessingQueue"),
            Option(FeedbackFeatureArea.DetailCheck, "Problem.FeatureArea.DetailCheck"),
            Option(FeedbackFeatureArea.Output, "Problem.FeatureArea.Output"),
            Option(FeedbackFeatureArea.RecognitionModels, "Problem.FeatureArea.RecognitionModels"),
            Option(FeedbackFeatureArea.Licensing, "Problem.FeatureArea.Licensing"),
            Option(FeedbackFeatureArea.Other, "Problem.FeatureArea.Other")
        ];
        // Fills TechnicalDetails at start from the default Other area, the empty description and
        // the given screenshot, if any.
        SetGeneratedTechnicalDetails();
        RemoveScreenshotCommand = RegisterDisposable(ReactiveCommand.Create(RemoveScreenshot));
        RemoveAttachedImageCommand = RegisterDisposable(ReactiveCommand.Create(RemoveAttachedImage));
        AttachImageInteraction = new Interaction<RxVoid, FeedbackAttachment?>();
        AttachImageCommand = RegisterDisposable(
            ReactiveCommand.CreateFromTask(AttachImageAsync));
        SaveCopyInteraction = new Interaction<string, RxVoid>();
        SaveCopyCommand = RegisterDisposable(
            ReactiveCommand.CreateFromTask(SaveCopyAsync));
        // SubmitCommand is enabled only while Description has non-whitespace text; for example, "
        // " keeps it disabled.
        var canSubmit = this.ObserveValue(viewModel => viewModel.Description)
            .Select(description => !string.IsNullOrWhiteSpace(description));
        SubmitCommand = RegisterDisposable(
            ReactiveCommand.CreateFromTask(SubmitAsync, canSubmit));
        // On a failed send, SubmitAsync stops before IsSubmitted is set, so the form stays open
        // and only SubmissionError changes.
        RegisterDisposable(SubmitCommand.ThrownExceptions.Subscribe(_ =>
        {
            Log.Warn("Problem report submission failed");
            SubmissionError = _localizer.GetString("Problem.SendFailed");
        }));
    }

    public IReadOnlyList<FeedbackFeatureAreaOption> FeatureAreas { get; }

    public FeedbackFeatureAreaOption SelectedFeatureAreaOption
    {
        // SelectedFeatureArea must be one of the six listed values, or First throws.
        get => FeatureAreas.First(option => option.Value == SelectedFeatureArea);
        set
        {
            if (value == null)
                return;
            SelectedFeatureArea = value.Value;
        }
    }

    public FeedbackFeatureArea SelectedFeatureArea
    {
        get => _selectedFeatureArea;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedFeatureArea, value);
            // The option wrapper depends on the enum value, so a change is reported for it too.
            this.RaisePropertyChanged(nameof(SelectedFeatureAreaOption));
            // The area is part of the diagnostic request, so details are rebuilt unless the user
            // has taken them over.
            if (!_technicalDetailsEdited)
                SetGeneratedTechnicalDetails();
        }
    }

    public string Description
    {
        get => _description;
        set => this.RaiseAndSetIfChanged(ref _description, value);
    }

    public string ContactEmail
    {
        get => _contactEmail;
        set => this.RaiseAndSetIfChanged(ref _contactEmail, value);
    }

    public string TechnicalDetails
    {
        get => _technicalDetails;
        set
        {
            this.RaiseAndSetIfChanged(ref _technicalDetails, value);
            // Any outside write marks the details as user-owned, and nothing here clears that
            // flag, so automatic rebuilding stops for good.
            if (!_settingGeneratedTechnicalDetails)
                _technicalDetailsEdited = true;
        }
    }
    public byte[]? Screenshot => _screenshot?.Content;
    public bool HasScreenshot => _screenshot is not null;
    public byte[]? AttachedImage => _attachedImage?.Content;
    public bool HasAttachedImage => _attachedImage is not null;

    public bool IsSubmitted
    {
        get => _isSubmitted;
        private set => this.RaiseAndSetIfChanged(ref _isSubmitted, value);
    }

    public string ConfirmationMessage
    {
        get => _confirmationMessage;
        private set => this.RaiseAndSetIfChanged(ref _confirmationMessage, value);
    }

    public string SubmissionError
    {
        get => _submissionError;
        private set => this.RaiseAndSetIfChanged(ref _submissionError, value);
    }

    public Interaction<RxVoid, FeedbackAttachment?> AttachImageInteraction { get; }
    public Interaction<string, RxVoid> SaveCopyInteraction { get; }
    public ReactiveCommand<RxVoid, RxVoid> RemoveScreenshotCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> RemoveAttachedImageCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> AttachImageCommand { get; }
    public ReactiveCommand<RxVoid, ProblemReportReceipt> SubmitCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> SaveCopyCommand { get; }

    private FeedbackFeatureAreaOption Option(FeedbackFeatureArea value, string resourceKey)
    {
        return new FeedbackFeatureAreaOption(value, _localizer.GetString(resourceKey));
    }

    /// <summary>
    /// Screenshot comes first, then the attached image; with neither present the list is empty.
    /// </summary>
    private IReadOnlyList<FeedbackAttachment> Attachments =>
        _screenshot is { } screenshot && _attachedImage is { } image
            ? new[] { screenshot, image }
            : _screenshot is { } screenshotOnly
                ? new[] { screenshotOnly }
                : _attachedImage is { } imageOnly
                    ? new[] { imageOnly }
                    : Array.Empty<FeedbackAttachment>();

    private async Task AttachImageAsync()
    {
        var attachment = await AttachImageInteraction.Handle(RxVoid.Default);
        if (attachment is null)
            return;

        // Replaces any earlier attached image; a null result from the interaction leaves the
        // current one unchanged.
        _attachedImage = attachment;
        this.RaisePropertyChanged(nameof(AttachedImage));
        this.RaisePropertyChanged(nameof(HasAttachedImage));
        RegenerateTechnicalDetailsIfUnedited();
    }

    private async Task<ProblemReportReceipt> SubmitAsync()
    {
        SubmissionError = string.Empty;
        // Description changes do not rebuild the details, so they are rebuilt here to include the
        // final text.
        if (!_technicalDetailsEdited)
            SetGeneratedTechnicalDetails();

        var receipt = await _reporter.SendProblemAsync(new ProblemReportRequest(
            SelectedFeatureArea,
            Description,
            ContactEmail,
            TechnicalDetails,
            Attachments));
        // The blank-email check and the delivery status pick the message. For example, Queued with
        // an empty email gives QueuedAnonymous. The discard arm covers Submitted with an email and
        // any other status.
        ConfirmationMessage = _localizer.GetString(
            (receipt.Status, string.IsNullOrWhiteSpace(ContactEmail)) switch
            {
                (FeedbackDeliveryStatus.Queued, true) => "Problem.Confirmation.QueuedAnonymous",
                (FeedbackDeliveryStatus.Queued, false) => "Problem.Confirmation.QueuedWithEmail",
                (FeedbackDeliveryStatus.Submitted, true) => "Problem.Confirmation.SubmittedAnonymous",
                _ => "Problem.Confirmation.SubmittedWithEmail"
            });
        // Kept for SaveCopyCommand, which does nothing until this holds a non-empty value.
        SubmissionCopy = receipt.SubmissionCopy;
        IsSubmitted = true;
        return receipt;
    }

    private async Task SaveCopyAsync()
    {
        if (!string.IsNullOrEmpty(SubmissionCopy))
            await SaveCopyInteraction.Handle(SubmissionCopy);
    }

    private void RemoveScreenshot()
    {
        RemoveAttachment(
            ref _screenshot,
            nameof(Screenshot),
            nameof(HasScreenshot));
    }

    private void RemoveAttachedImage()
    {
        RemoveAttachment(
            ref _attachedImage,
            nameof(AttachedImage),
            nameof(HasAttachedImage));
    }

    private void RemoveAttachment(
        ref FeedbackAttachment? attachment,
        string contentProperty,
        string presenceProperty)
    {
        // Removing an attachment that is already absent raises no notifications and does not
        // rebuild the details.
        if (attachment is null)
            return;

        // Clears the field through the ref, so the Screenshot and AttachedImage getters see null
        // at once.
        attachment = null;
        this.RaisePropertyChanged(contentProperty);
        this.RaisePropertyChanged(presenceProperty);
        RegenerateTechnicalDetailsIfUnedited();
    }

    private void RegenerateTechnicalDetailsIfUnedited()
    {
        if (!_technicalDetailsEdited)
            SetGeneratedTechnicalDetails();
    }

    private void SetGeneratedTechnicalDetails()
    {
        // The finally block resets the flag even if CreateProblemDiagnostics throws, so later
        // writes are still seen as user edits.
        _settingGeneratedTechnicalDetails = true;
        try
        {
            TechnicalDetails = _reporter.CreateProblemDiagnostics(new ProblemDiagnosticRequest(
                SelectedFeatureArea,
                Description,
                _activeViewType,
                Attachments));
        }
        finally
        {
            _settingGeneratedTechnicalDetails = false;
        }
    }
}
