using System;
using System.Collections.Generic;
using Core.Services.Diagnostics;

namespace Core.Services.Feedback;

/// <summary>
/// A fully-composed feedback report handed to <see cref="IFeedbackReporterService"/>.
/// </summary>
/// <param name="Kind">The submission taxonomy.</param>
/// <param name="Message">The body of the report.</param>
/// <param name="ContactEmail">Optional contact address for a follow-up.</param>
/// <param name="FeatureArea">Optional feature area the report concerns.</param>
/// <param name="DiagnosticEnvelope">The diagnostics snapshot, if any.</param>
/// <param name="DiagnosticDetails">The human-readable diagnostics text, if any.</param>
/// <param name="Attachments">Optional attachment contents, already read by the caller.</param>
/// <param name="InstallId">Anonymous per-installation identifier.</param>
/// <param name="SessionId">Per-process identifier.</param>
/// <param name="AssociatedEventId">An associated event record, if any.</param>
public sealed record FeedbackSubmission(
    FeedbackKind Kind,
    string Message,
    string? ContactEmail,
    FeedbackFeatureArea? FeatureArea,
    DiagnosticEnvelope? DiagnosticEnvelope,
    string? DiagnosticDetails,
    IReadOnlyList<FeedbackAttachment>? Attachments,
    Guid InstallId,
    Guid SessionId,
    Guid? AssociatedEventId = null);
