/*
 * Backs a feedback form in which Message and ContactEmail are bound fields and an optional
 * screenshot can be dropped with RemoveScreenshotCommand, while SubmitCommand sends all three
 * through IFeedbackReporterService. Submitting is enabled only while Message has non-whitespace
 * text. Each send clears SubmissionError first, and a failed send sets it to a localized message
 * instead of surfacing the exception.
 */
using Core.Localization;
using Core.Services.Feedback;
using NLog;
using ReactiveUI;
using ReactiveUI.Primitives;
using Splat;

namespace Core.ViewModels;

public sealed class SendFeedbackViewModel : ViewModelBase
{
    private static readonly NLog.ILogger Log = LogManager.GetCurrentClassLogger();

    private readonly IFeedbackReporterService _reporter;
    private readonly ILocalizationService _localizer;
    private string message = string.Empty;
    private string contactEmail = string.Empty;
    private FeedbackAttachment? _screenshot;
    private string submissionError = string.Empty;

    /// <summary>
    /// The parameterless form resolves the reporter and localizer from Splat's locator and starts
    /// without a screenshot.
    /// </summary>
    public SendFeedbackViewModel()
        : this(Locator.Current.GetService<IFeedbackReporterService>()!, null, Locator.Current.GetService<ILocalizationService>()!)
    {
    }

    internal SendFeedbackViewModel(IFeedbackReporterService reporter, FeedbackAttachment? screenshot, ILocalizationService? localizer = null)
    {
        _reporter = reporter;
        // Falls back to the current localization service when none is given.
        _localizer = localizer ?? LocalizationService.Current;
        _screenshot = screenshot;
        RemoveScreenshotCommand = RegisterDisposable(ReactiveCommand.Create(RemoveScreenshot));
        // SubmitCommand is enabled only while Message holds non-whitespace text, and this is
        // re-evaluated on every change.
        var canSubmit = this.WhenAnyValue(viewModel => viewModel.Message)
            .Select(message => !string.IsNullOrWhiteSpace(message));
        SubmitCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(SendAsync, canSubmit));
        // Any send error is logged without its details and shown to the user through
        // SubmissionError.
        RegisterDisposable(SubmitCommand.ThrownExceptions.Subscribe(_ =>
        {
            Log.Warn("Feedback submission failed");
            SubmissionError = _localizer.GetString("Feedback.SendFailed");
        }));
    }

    public string Message
    {
        get => message;
        set => this.RaiseAndSetIfChanged(ref message, value);
    }

    public string ContactEmail
    {
        get => contactEmail;
        set => this.RaiseAndSetIfChanged(ref contactEmail, value);
    }

    public byte[]? Screenshot => _screenshot?.Content;

    public bool HasScreenshot => _screenshot is not null;

    public string SubmissionError
    {
        get => submissionError;
        private set => this.RaiseAndSetIfChanged(ref submissionError, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> RemoveScreenshotCommand { get; }

    public ReactiveCommand<RxVoid, FeedbackDeliveryResult> SubmitCommand { get; }

    private Task<FeedbackDeliveryResult> SendAsync()
    {
        // Cleared first so an earlier failure message disappears when the user retries.
        SubmissionError = string.Empty;
        // The screenshot, if still present, is the only attachment.
        IReadOnlyList<FeedbackAttachment> attachments = _screenshot is null
            ? Array.Empty<FeedbackAttachment>()
            : [_screenshot];

        return _reporter.SendFeedbackAsync(
            Message,
            ContactEmail,
            attachments,
            CancellationToken.None);
    }

    private void RemoveScreenshot()
    {
        if (_screenshot is null)
            return;

        _screenshot = null;
        // Both properties are computed from _screenshot, so they are raised by hand.
        this.RaisePropertyChanged(nameof(Screenshot));
        this.RaisePropertyChanged(nameof(HasScreenshot));
    }
}
