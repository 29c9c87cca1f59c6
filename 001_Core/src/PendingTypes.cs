// Temporary, for the build while the work is shared out: each block goes when its real types land.
// Nothing may remain here at the end. Keep the separator lines between blocks.

// ---- recognition
// ---- licensing
// ---- feedback
namespace Core.Services.Diagnostics { public record DiagnosticEnvelope; public record DiagnosticEnvelopeRequest; }
namespace Core.Services.Feedback { public record ProblemReportReceipt; public record ProblemReportRequest; public record ProblemDiagnosticRequest; }
// ---- about, shortcuts
// ---- document view
// ---- home view
// ---- AI
namespace Core.Services.AI { public class OllamaModelMetadataClient{} }
namespace Core.Converters { public class EnumEqualsConverter{} }
// ---- end
