/*
 * Sends a feedback submission through the Sentry SDK. The message, contact email and optional
 * event id become a SentryFeedback, while user attachments and optional diagnostic text go into a
 * hint. Tags derived from the submission are applied through the capture's scope callback. The
 * work completes synchronously: a capture result other than Success becomes an exception, and
 * success is reported as Queued.
 */
using Core.Versioning;
using Sentry;

namespace Core.Services.Feedback;

public sealed class SentryFeedbackTransport(ApplicationVersion? versionIdentity = null) : IFeedbackTransport
{
    /// <summary>
    /// A null argument falls back to ApplicationVersion.Current.
    /// </summary>
    private readonly ApplicationVersion _versionIdentity = versionIdentity ?? ApplicationVersion.Current;

    public Task<FeedbackDeliveryResult> SubmitAsync(FeedbackSubmission submission, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(submission);
        ct.ThrowIfCancellationRequested();
        var message = new SentryFeedback(submission.Message)
        {
            ContactEmail = submission.ContactEmail,
            AssociatedEventId = submission.AssociatedEventId is { } id ? (SentryId)id : null,
        };
        var hint = new SentryHint();
        foreach (var attachment in submission.Attachments)
        {
            hint.AddAttachment(attachment.Content, attachment.FileName,
                contentType: attachment.MediaType);
        }

        if (submission.DiagnosticDetails is { } details)
        {
            // The envelope's presence, not the text of the details, decides between the JSON and
            // plain-text file name and content type.
            var json = submission.DiagnosticEnvelope is not null;
            hint.AddAttachment(System.Text.Encoding.UTF8.GetBytes(details),
                json ? "diagnostics.json" : "diagnostics.txt",
                contentType: json ? "application/json" : "text/plain");
        }

        var tags = BuildTags(submission);
        // Tags are built before the capture, so the scope callback only copies them onto the
        // scope.
        SentrySdk.CaptureFeedback(message, out var result, configureScope: scope =>
        {
            foreach (var (key, value) in tags)
            {
                scope.SetTag(key, value);
            }
        }, hint: hint);
        // Any result other than Success throws, so a caller never receives Queued for feedback the
        // SDK did not accept.
        if (result != CaptureFeedbackResult.Success)
        {
            throw new InvalidOperationException($"Sentry rejected feedback: {result}.");
        }

        return Task.FromResult(new FeedbackDeliveryResult(FeedbackDeliveryStatus.Queued));
    }

    internal IReadOnlyDictionary<string, string> BuildTags(FeedbackSubmission submission)
    {
        ArgumentNullException.ThrowIfNull(submission);
        // Ids use format "N", which is 32 hex digits without hyphens, and the kind is lowercased,
        // so a kind printed as Bug becomes "bug".
        var tags = new Dictionary<string, string>
        {
            ["feedback.kind"] = submission.Kind.ToString().ToLowerInvariant(),
            ["reporter.install_id"] = submission.InstallId.ToString("N"),
            ["reporter.session_id"] = submission.SessionId.ToString("N"),
        };
        if (submission.FeatureArea is { } area)
        {
            tags["feedback.feature_area"] = area.ToString();
        }

        // Version, release channel and report id tags are added only when a diagnostic envelope is
        // present.
        if (submission.DiagnosticEnvelope is { } envelope)
        {
            tags["app.version"] = _versionIdentity.DiagnosticVersion;
            tags["release.channel"] = _versionIdentity.ReleaseChannel;
            tags["feedback.report_id"] = envelope.ReportId.ToString("N");
        }

        return tags;
    }
}
