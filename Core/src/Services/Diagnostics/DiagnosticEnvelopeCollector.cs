using Core.Logging;
using NLog;

namespace Core.Services.Diagnostics;

/// <summary>
/// Builds the diagnostics envelope of a problem report: identity, version and host, the screen,
/// the attachments' metadata, the hardware and the recent log lines with personal details redacted.
/// </summary>
public sealed class DiagnosticEnvelopeCollector(
    IReporterIdentityService identity,
    RecentLogTarget recentLogs,
    Func<DiagnosticHardware>? getHardware = null) : IDiagnosticEnvelopeCollector
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public DiagnosticEnvelope Collect(DiagnosticEnvelopeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var runtime = DiagnosticRuntimeMetadata.Capture();
        return new DiagnosticEnvelope(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            identity.InstallId,
            identity.SessionId,
            runtime.AppVersion,
            runtime.ReleaseChannel,
            runtime.OperatingSystem,
            runtime.Architecture,
            runtime.Locale,
            request.FeatureArea,
            request.Description,
            ReporterScreenResolver.FromActiveViewType(request.ActiveViewType),
            request.Attachments,
            CollectHardware(),
            [.. recentLogs.Snapshot().Select(DiagnosticLogRedactor.Redact)]);
    }

    /// <summary>
    /// A report still goes out when the hardware cannot be read; the envelope then has none.
    /// </summary>
    private DiagnosticHardware? CollectHardware()
    {
        if (getHardware is null)
            return null;
        try
        {
            return getHardware();
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "Hardware details could not be collected for the problem report");
            return null;
        }
    }
}
