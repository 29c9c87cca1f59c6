using System.Text.Json.Serialization;
using Core.Services.Diagnostics;

namespace Core.Services.Feedback;

public sealed partial class FeedbackReporterService : IFeedbackReporterService
{
    /// <summary>
    /// Compile-time JSON serialization for the diagnostic envelope.
    /// </summary>
    [JsonSerializable(typeof(DiagnosticEnvelope))]
    [JsonSerializable(typeof(FeedbackSubmission))]
    private sealed partial class DiagnosticJsonContext : JsonSerializerContext;
}
