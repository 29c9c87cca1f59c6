/*
 * Defines feedback and problem reporting. The reporter service builds diagnostics text and sends
 * problem reports or feedback, while a transport submits a FeedbackSubmission and returns the same
 * FeedbackDeliveryResult type that SendFeedbackAsync returns.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Services.Feedback;

public enum FeedbackDeliveryStatus
{
    Submitted = 0,
    Queued = 1,
}

public enum FeedbackKind
{
    Problem = 0,
    Feedback = 1,
}

public interface IFeedbackReporterService
{
    string CreateProblemDiagnostics(ProblemDiagnosticRequest request);
    Task<ProblemReportReceipt> SendProblemAsync(ProblemReportRequest request, CancellationToken ct = default);
    Task<FeedbackDeliveryResult> SendFeedbackAsync(
        string message,
        string contactEmail,
        IReadOnlyList<FeedbackAttachment> attachments,
        CancellationToken ct = default);
}

public interface IFeedbackTransport
{
    Task<FeedbackDeliveryResult> SubmitAsync(FeedbackSubmission submission, CancellationToken ct = default);
}
