namespace Core.Services;

/// <summary>
///     Value-semantics description of an AppImage update stage: an
///     <see cref="AppImageUpdateStageOutcome" /> and, when the stage
///     failed, an error message.
/// </summary>
/// <param name="Outcome">Success / failure signal the stage reports.</param>
/// <param name="Error">Error message for a failed stage; <c>null</c> by default.</param>
public sealed record AppImageUpdateStageResult(AppImageUpdateStageOutcome Outcome, string? Error = null);
