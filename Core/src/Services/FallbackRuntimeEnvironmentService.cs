namespace Core.Services;

/// <summary>
/// Process-environment fallback used by tests and minimal hosts without a
/// platform/desktop environment service.
/// </summary>
public sealed class FallbackRuntimeEnvironmentService : RuntimeEnvironmentServiceBase
{
    /// <inheritdoc />
    public override bool IsReducedMotionRequested =>
        AppReducedMotionOverrideRequested(Environment.GetEnvironmentVariable);
}
