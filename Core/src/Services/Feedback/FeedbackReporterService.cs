/*
 * Builds outbound problem reports and general feedback and hands them to the feedback transport,
 * stamping each with the install and session ids from the identity service.
 * CreateProblemDiagnostics produces indented camelCase JSON from the optional envelope collector.
 * SendProblemAsync takes that text back as TechnicalDetails, tries to parse it into an envelope,
 * and sends both the parsed envelope and the raw text. Both directions share one static serializer
 * context, so the JSON written earlier reads back with the same naming and enum rules.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Core.Services.Diagnostics;
using Core.Services.HardwareProbe;
using Core.Services.Recognition;
using Core.Services.Recognition.Selection;

namespace Core.Services.Feedback;

/// <summary>
/// Composes outbound feedback submissions and forwards them to the feedback transport.
/// </summary>
public sealed partial class FeedbackReporterService : IFeedbackReporterService
{
    private IFeedbackTransport                   transport;
    private IReporterIdentityService             identity;
    private IDiagnosticEnvelopeCollector?        diagnostics;

    /// <summary>
    /// Enums are written as their names, so the JSON stays readable and is parsed back by name
    /// rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions DiagnosticJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters =
        {
            new JsonStringEnumConverter<FeedbackKind>(),
            new JsonStringEnumConverter<FeedbackFeatureArea>(),
            new JsonStringEnumConverter<ReporterScreen>(),
            new JsonStringEnumConverter<ComputeDevice>(),
            new JsonStringEnumConverter<AcceleratorKind>(),
        },
    };

    /// <summary>
    /// The generated context is built from these options, so its typed metadata also applies the
    /// naming policy and the enum converters.
    /// </summary>
    private static readonly DiagnosticJsonContext DiagnosticJsonTypeInfoContext = new(DiagnosticJsonOptions);

    public FeedbackReporterService(
        IFeedbackTransport                 transport,
        IReporterIdentityService           identity,
        IDiagnosticEnvelopeCollector? diagnostics = null)
    {
        this.transport   = transport;
        this.identity    = identity;
        this.diagnostics = diagnostics;
    }

    public string CreateProblemDiagnostics(ProblemDiagnosticRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Description);
        ArgumentNullException.ThrowIfNull(request.ActiveViewType);
        ArgumentNullException.ThrowIfNull(request.Attachments);

        // The collector is an optional constructor argument; without one this method throws, while
        // the send methods still work.
        if (diagnostics == null)
        {
            throw new InvalidOperationException("Problem-report diagnostics are not configured.");
        }

        // Only each attachment's file name, media type and content length go into the envelope,
        // not its content.
        var attachments = request.Attachments.Select(
            attachment => new DiagnosticAttachmentMetadata(
                attachment.FileName,
                attachment.MediaType,
                attachment.Content.Length));

        return JsonSerializer.Serialize(
            diagnostics.Collect(new DiagnosticEnvelopeRequest(
                request.FeatureArea,
                request.Description.Trim(),
                request.ActiveViewType,
                [.. attachments])),
            DiagnosticJsonTypeInfoContext.DiagnosticEnvelope);
    }

    public async Task<ProblemReportReceipt> SendProblemAsync(
        ProblemReportRequest request,
        CancellationToken    ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Description must contain text here, whereas CreateProblemDiagnostics only requires it to
        // be non-null; TechnicalDetails only has to be non-null.
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Description);
        ArgumentNullException.ThrowIfNull(request.TechnicalDetails);
        ArgumentNullException.ThrowIfNull(request.Attachments);

        DiagnosticEnvelope?  diagnosticEnvelope = null;
        string?              diagnosticContent  = null;
        // Empty or whitespace-only details produce neither a parsed envelope nor raw content in
        // the submission.
        if (!string.IsNullOrWhiteSpace(request.TechnicalDetails))
        {
            diagnosticContent = request.TechnicalDetails;

            try
            {
                diagnosticEnvelope = JsonSerializer.Deserialize(
                    request.TechnicalDetails,
                    DiagnosticJsonTypeInfoContext.DiagnosticEnvelope);
            }
            catch (JsonException)
            {
                // Retain the raw details rather than rejecting a report whose
                // details do not parse as a diagnostic envelope.
            }
        }

        var submission = new FeedbackSubmission(
            FeedbackKind.Problem,
            request.Description.Trim(),
            string.IsNullOrWhiteSpace(request.ContactEmail)
                ? null
                : request.ContactEmail.Trim(),
            request.FeatureArea,
            diagnosticEnvelope,
            diagnosticContent,
            request.Attachments.ToArray(),
            identity.InstallId,
            identity.SessionId);
        var result = await transport.SubmitAsync(submission, ct);
        // The receipt is built only after the transport call completes, so if SubmitAsync throws,
        // no receipt is returned.
        return new ProblemReportReceipt(
            result,
            JsonSerializer.Serialize(
                submission,
                DiagnosticJsonTypeInfoContext.FeedbackSubmission));
    }

    public Task<FeedbackDeliveryResult> SendFeedbackAsync(
        string                       message,
        string?                      contactEmail,
        IReadOnlyList<FeedbackAttachment> attachments,
        CancellationToken            ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        ArgumentNullException.ThrowIfNull(attachments);
        // Plain feedback passes null for the feature area, the envelope and the raw details.
        var submission = new FeedbackSubmission(
            FeedbackKind.Feedback,
            message.Trim(),
            string.IsNullOrWhiteSpace(contactEmail)
                ? null
                : contactEmail.Trim(),
            null,
            null,
            null,
            attachments.ToArray(),
            identity.InstallId,
            identity.SessionId);
        // The transport task is returned without awaiting it, so the argument checks above throw
        // straight to the caller rather than inside the returned task.
        return transport.SubmitAsync(submission, ct);
    }

    [JsonSerializable(typeof(DiagnosticEnvelope))]
    [JsonSerializable(typeof(FeedbackSubmission))]
    private sealed partial class DiagnosticJsonContext : JsonSerializerContext;
}
