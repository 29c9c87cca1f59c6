using System;
using System.Collections.Generic;
using Core.Services.HardwareProbe;
using Core.Services.Recognition.Selection;

namespace Core.Services.Diagnostics;

/// <summary>
/// What a diagnostics envelope is collected for.
/// </summary>
/// <param name="FeatureArea">The area the report concerns.</param>
/// <param name="Description">The user's description, trimmed.</param>
/// <param name="ActiveViewType">The view that was active; mapped to a <see cref="ReporterScreen"/>.</param>
/// <param name="Attachments">Name, media type and size of each attachment, never the bytes.</param>
public sealed record DiagnosticEnvelopeRequest(
    FeedbackFeatureArea FeatureArea,
    string Description,
    Type ActiveViewType,
    IReadOnlyList<DiagnosticAttachmentMetadata> Attachments);

/// <summary>
/// The hardware part of a diagnostics envelope: the machine fingerprint, its accelerators and the
/// stored speed probe, if any.
/// </summary>
public sealed record DiagnosticHardware(
    string Fingerprint,
    IReadOnlyList<Accelerator> Accelerators,
    StoredSpeedProbe? SpeedProbe);

/// <summary>
/// The technical summary of a problem report, shown to the user before sending and sent with it.
/// </summary>
public sealed record DiagnosticEnvelope(
    Guid ReportId,
    DateTimeOffset CreatedAt,
    Guid InstallId,
    Guid SessionId,
    string AppVersion,
    string ReleaseChannel,
    string OperatingSystem,
    string Architecture,
    string Locale,
    FeedbackFeatureArea FeatureArea,
    string Description,
    ReporterScreen Screen,
    IReadOnlyList<DiagnosticAttachmentMetadata> Attachments,
    DiagnosticHardware? Hardware,
    IReadOnlyList<string> RecentLogs);
