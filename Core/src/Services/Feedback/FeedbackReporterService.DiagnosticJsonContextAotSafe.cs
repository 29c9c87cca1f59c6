using System.Text.Json.Serialization;
using Core.Services.Diagnostics;

namespace Core.Services.Feedback;

public sealed partial class FeedbackReporterService : IFeedbackReporterService
{
    /// <summary>
    /// AOT-safe serializer context for the feedback submission body and its
    /// <see cref="DiagnosticEnvelope"/>.
    /// </summary>
    [JsonSerializable(typeof(FeedbackSubmission))]
    [JsonSerializable(typeof(DiagnosticEnvelope))]
    private sealed partial class DiagnosticJsonContext : JsonSerializerContext;
}
