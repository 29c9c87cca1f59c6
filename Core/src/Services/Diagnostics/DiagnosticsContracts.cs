/*
 * Declares a collector that builds a DiagnosticEnvelope from a request in one synchronous call,
 * plus enums naming feature areas and reporter screens.
 */
namespace Core.Services.Diagnostics;

public enum FeedbackFeatureArea
{
    ProcessingQueue = 0,
    DetailCheck = 1,
    Output = 2,
    RecognitionModels = 3,
    Licensing = 4,
    Other = 5,
}

public interface IDiagnosticEnvelopeCollector
{
    DiagnosticEnvelope Collect(DiagnosticEnvelopeRequest request);
}

public enum ReporterScreen
{
    Home = 0,
    Detail = 1,
    Check = 2,
}
