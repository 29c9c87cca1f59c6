using System;
using System.Collections.Generic;
using Core.Services.Diagnostics;

namespace Core.Services.Feedback;

/// <summary>
/// What the problem-report dialog knows when it asks for the technical summary it shows.
/// </summary>
/// <param name="FeatureArea">The area the user picked.</param>
/// <param name="Description">The description typed so far.</param>
/// <param name="ActiveViewType">The view that was active when the dialog opened.</param>
/// <param name="Attachments">The attachments that will go with the report.</param>
public sealed record ProblemDiagnosticRequest(
    FeedbackFeatureArea FeatureArea,
    string Description,
    Type ActiveViewType,
    IReadOnlyList<FeedbackAttachment> Attachments);

/// <summary>
/// A problem report as the user sends it.
/// </summary>
/// <param name="FeatureArea">The area the problem concerns.</param>
/// <param name="Description">The user's description; must have text.</param>
/// <param name="ContactEmail">Optional contact address.</param>
/// <param name="TechnicalDetails">The technical summary, as generated or as edited by the user.</param>
/// <param name="Attachments">Screenshot and attached image, if any.</param>
public sealed record ProblemReportRequest(
    FeedbackFeatureArea FeatureArea,
    string Description,
    string? ContactEmail,
    string TechnicalDetails,
    IReadOnlyList<FeedbackAttachment> Attachments);

/// <summary>
/// The outcome of a sent problem report and the JSON copy of the submission the user may save.
/// </summary>
/// <param name="Result">The transport's result.</param>
/// <param name="SubmissionCopy">The submission as sent, serialized to JSON.</param>
public sealed record ProblemReportReceipt(
    FeedbackDeliveryResult Result,
    string SubmissionCopy)
{
    public FeedbackDeliveryStatus Status => Result.Status;
}
