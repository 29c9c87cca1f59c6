using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Clipper2Lib;
using Core.Services.Diagnostics;
using Core.Services.HardwareProbe;
using Core.Services.Recognition.Selection;
using Sentry;

namespace Core.Services.Feedback;

public sealed partial class FeedbackReporterService : IFeedbackReporterService
{
    [JsonSerializable(typeof(DiagnosticEnvelope))]
    [JsonSerializable(typeof(FeedbackSubmission))]
    private sealed partial class DiagnosticJsonContext : JsonSerializerContext
    {
    }
}
